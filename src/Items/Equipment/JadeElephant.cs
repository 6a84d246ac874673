/*
 * Makes the Jade Elephant armor buff configurable. Buff Duration replaces the constant 5 in
 * FireGainArmor, and Armour replaces the constant 500 in RecalculateStats, registered with
 * ElephantArmorBoost. The description is built from the live values.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RaldaLio;
using UnityEngine;

namespace Tweaks.Items.Equipment {
	internal static class JadeElephant {
		private static EquipmentConfig config;
		internal static void Init() {
			config = new EquipmentConfig("Jade Elephant", "GainArmor", true, 30);
			config.N("Armour", 500, "Armour granted while active. Vanilla: 500.");
			config.N("Buff Duration", 5, "Buff duration in seconds. Vanilla: 5.");
			config.Literal("FireGainArmor", 5, "Buff Duration", 1, 0);
			config.Values.Literal("RoR2.CharacterBody", "RecalculateStats", 500, () => config.F("Armour"), "ElephantArmorBoost");
			config.Text(() => "Gain <style=cIsHealing>" + config.F("Armour") + " armor</style> for " + config.V("Buff Duration", " seconds", "cIsUtility") + ".", () => "Gain massive armor for a short time.");
		}
	}
}
