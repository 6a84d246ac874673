/*
 * Reworks the gummy clone equipment with Harmony hooks. Begin and End bracket SpawnGummyClone:
 * they zero the projectile's boost counts and raise a thread-local counter, which lets Copy decide
 * item copying only inside that spawn. A RecalculateStats transpiler scales the health and damage
 * of bodies holding the clone identifier, and Limit sets the per-owner clone cap.
 */
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Equipment {
	internal static class GooboJr {
		private static EquipmentConfig config;
		/// <summary>
		/// Counts the spawns in progress on this thread. Copy acts only while it is above zero.
		/// </summary>
		[ThreadStatic] private static int spawning;
		internal static void Init() {
			config = new EquipmentConfig("Goobo Jr.", "GummyClone", true);
			config.Flag("Inherits Your Items", true, "Copy the owner's items when the clone spawns. Equipment is never copied. Vanilla: false.");
			config.N("Health (%)", 100, "Clone health as a percentage of its normal maximum, with inherited items. Default: 100%.", 0.01f, 100000f);
			config.N("Damage (%)", 100, "Clone damage as a percentage of its normal damage, with inherited items. Default: 100%.", 0.01f, 100000f);
			config.N("Clone Duration", 30, "Clone lifetime in seconds. Vanilla: 30.", 0.01f, 100000f);
			config.N("Maximum Clones", 3, "Maximum active clones per owner. Vanilla: 3.", 1, 100000f);
			if (config.Values.Enabled.Value) UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(GummyCloneProjectile), "SpawnGummyClone"), prefix: new HarmonyMethod(typeof(GooboJr), "Begin"), finalizer: new HarmonyMethod(typeof(GooboJr), "End"));
			if (config.Values.Enabled.Value) UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(CharacterBody), "RecalculateStats"), transpiler: new HarmonyMethod(typeof(GooboJr), "StatsIL"));
			config.Patch(typeof(MasterCopySpawnCard), "FromMaster", typeof(GooboJr), "Copy");
			config.Patch(typeof(CharacterMaster), "GetDeployableSameSlotLimit", typeof(GooboJr), null, "Limit");
			// Ties the constant 30 in SetUpGummyClone to Clone Duration.
			config.Values.Literal("RoR2.CharacterMaster", "SetUpGummyClone", 30, () => config.F("Clone Duration"));
			config.Text(() => "Create a gummy clone with " + config.V("Damage (%)", "%", "cIsDamage") + " damage and " + config.V("Health (%)", "%", "cIsHealing") + " health. Expires in " + config.V("Clone Duration", " seconds", "cIsUtility") + "." + (config.B("Inherits Your Items") ? " <style=cIsUtility>Inherits your items</style>." : ""), () => "Create a temporary gummy clone." + (config.B("Inherits Your Items") ? " Inherits your items." : ""));
		}
		/// <summary>
		/// __state keeps the original counts for End. It stays null while the equipment is
		/// inactive, which tells End to skip both the restore and the decrement.
		/// </summary>
		private static void Begin(GummyCloneProjectile __instance, out int[] __state) {
			__state = null;
			if (!config.Active) return;
			FieldInfo damage = ReflectionTools.Field(typeof(GummyCloneProjectile), "damageBoostCount"), health = ReflectionTools.Field(typeof(GummyCloneProjectile), "hpBoostCount");
			__state = new[] { (int)damage.GetValue(__instance), (int)health.GetValue(__instance) };
			damage.SetValue(__instance, 0);
			health.SetValue(__instance, 0);
			spawning++;
		}
		/// <summary>
		/// As a finalizer it runs even when the spawn throws. Returning __exception unchanged lets
		/// Harmony rethrow it after the fields are restored.
		/// </summary>
		private static Exception End(GummyCloneProjectile __instance, int[] __state, Exception __exception) {
			if (__state != null) {
				spawning--;
				ReflectionTools.Field(typeof(GummyCloneProjectile), "damageBoostCount").SetValue(__instance, __state[0]);
				ReflectionTools.Field(typeof(GummyCloneProjectile), "hpBoostCount").SetValue(__instance, __state[1]);
			}
			return __exception;
		}
		/// <summary>
		/// Before the first set_maxHealth call and the first set_damage call, pushes the body and
		/// calls Health or Damage. The value about to be stored therefore passes through the scaler
		/// first. The applied set limits this to one rewrite per setter, and later setter calls
		/// pass through unchanged.
		/// </summary>
		private static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> input) {
			HashSet<string> applied = new HashSet<string>();
			foreach (CodeInstruction ins in input) {
				object operand = ins.operand;
				if (operand is MethodInfo setter && (setter.Name == "set_maxHealth" || setter.Name == "set_damage") && applied.Add(setter.Name)) {
					yield return new CodeInstruction(OpCodes.Ldarg_0);
					yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(GooboJr), setter.Name == "set_maxHealth" ? "Health" : "Damage"));
				}
				yield return ins;
			}
		}
		private static bool Clone(CharacterBody b) {
			return config.Active && b.inventory && b.inventory.GetItemCountEffective(DLC1Content.Items.GummyCloneIdentifier) > 0;
		}
		private static float Health(float value, CharacterBody b) {
			// Example: a clone at 800 health with the setting at 50 ends at 800 * 50 / 100 = 400.
			// Other bodies keep their value.
			return Clone(b) ? value * config.F("Health (%)") / 100f : value;
		}
		private static float Damage(float value, CharacterBody b) {
			return Clone(b) ? value * config.F("Damage (%)") / 100f : value;
		}
		private static void Copy(ref bool copyItems, ref bool copyEquipment) {
			if (spawning <= 0) return;
			copyItems = config.B("Inherits Your Items");
			copyEquipment = false;
		}
		private static void Limit(DeployableSlot slot, ref int __result) {
			// The setting is rounded, so 2.6 allows 3 clones. Other deployable slots keep the
			// native limit.
			if (config.Active && slot == DeployableSlot.GummyClone) __result = Mathf.RoundToInt(config.F("Maximum Clones"));
		}
	}
}
