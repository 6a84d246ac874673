/*
 * Makes the wing flight equipment configurable. The movement bonus rewrites the 0.2 constant in
 * RecalculateStats. Flight duration, acceleration, boost speed and boost cooldown are registered
 * at load with the prefab's own values as defaults, then copied onto each JetpackController when
 * it starts.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RaldaLio;
using UnityEngine;

namespace Tweaks.Items.Equipment {
	internal static class MilkyChrysalis {
		private static EquipmentConfig config;
		internal static void Init() {
			config = new EquipmentConfig("Milky Chrysalis", "Jetpack", true, 45);
			config.N("Movement Speed (%)", 20, "Movement speed increase while flying. Vanilla: 20%.");
			// The setting is in percent, so 35 becomes 0.35 in place of 0.2.
			config.Values.Literal("RoR2.CharacterBody", "RecalculateStats", 0.2f, () => config.F("Movement Speed (%)") / 100f, "BugWings", 0, 15);
			// If the prefab or its JetpackController is missing, none of the four flight settings
			// are registered, and Start then leaves controllers untouched.
			RoR2Application.onLoad += () => {
				GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BodyAttachments/JetpackController");
				if (!prefab) return;
				JetpackController j = prefab.GetComponent<JetpackController>();
				if (!j) return;
				config.N("Flight Duration", j.duration, "Flight duration in seconds. Default read from the native prefab.");
				config.N("Flight Acceleration", j.acceleration, "Flight acceleration. Default read from the native prefab.");
				config.N("Boost Speed Multiplier", j.boostSpeedMultiplier, "Flight boost speed multiplier. Default read from the native prefab.");
				config.N("Boost Cooldown", j.boostCooldown, "Seconds between flight boosts. Default read from the native prefab.", 0.01f);
			};
			config.Patch(typeof(JetpackController), "Start", typeof(MilkyChrysalis), "Start");
			config.Text(() => "Sprout wings and <style=cIsUtility>fly</style> for " + config.V("Flight Duration", " seconds", "cIsUtility") + ". Gain " + config.V("Movement Speed (%)", "%", "cIsUtility") + " <style=cIsUtility>movement speed</style> for the duration.", () => "Gain temporary flight.");
		}
		private static void Start(JetpackController __instance) {
			// Flight Duration stands in for all four flight settings, since they are registered
			// together.
			if (!config.Active || !config.Values.Numbers.ContainsKey("Flight Duration")) return;
			__instance.duration = config.F("Flight Duration");
			__instance.acceleration = config.F("Flight Acceleration");
			__instance.boostSpeedMultiplier = config.F("Boost Speed Multiplier");
			__instance.boostCooldown = config.F("Boost Cooldown");
		}
	}
}
