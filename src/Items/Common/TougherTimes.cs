/*
 * Replaces the Tougher Times block chance and block roll inside health damage processing with
 * configured values. Init always binds the settings, but it only patches
 * HealthComponent.TakeDamageProcess and rewrites the item description when the startup toggle is
 * on. The IL transpiler anchors on the load of the bear field. It then appends a call to Chance
 * after the vanilla amplification-to-reduction conversion and swaps the three-argument CheckRoll
 * for Roll. At run time both helpers fall back to the vanilla value whenever the item is inactive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Common {
	internal static class TougherTimes {
		private static ConfigEntry<bool> enabled, luck, linear;
		private static ConfigEntry<float> chance, extra;

		internal static void Init() {
			string section = CommonItemSupport.Section("Tougher Times");
			enabled = CommonItemSupport.Enable(section);
			luck = ConfigManager.BindBool(section, "Affected By Luck", false,
				"Allow luck to affect block rolls. Vanilla: false.");
			linear = ConfigManager.BindBool(section, "Linear Scaling", false,
				"Use linear block chance instead of vanilla hyperbolic stacking.");
			chance = CommonItemSupport.Num(section, "Block Chance (%)", 15,
				"First-stack chance amplification before hyperbolic conversion. Vanilla: 15%.");
			extra = CommonItemSupport.Num(section, "Block Chance Per Stack (%)", 15,
				"Extra chance amplification per additional stack. Vanilla: 15%.");
			// The entries above are bound before this return, so they exist even when the item is
			// disabled.
			if (!enabled.Value) return;
			CommonItemSupport.Patch(CommonItemSupport.Harmony("TougherTimes"), typeof(HealthComponent), "TakeDamageProcess",
				typeof(TougherTimes), null, null, "IL");
			CommonItemSupport.Text("ITEM_BEAR_DESC", () =>
				"<style=cIsUtility>" + ConfigManager.Get(chance) + "%</style> <style=cStack>(+" +
				ConfigManager.Get(extra) + "% per stack)</style> chance to <style=cIsUtility>block</style> damage. " +
				(ConfigManager.Get(luck) ? " Affected by luck." : " Unaffected by luck."));
		}

		/// <summary>
		/// Gets the vanilla converted chance and the damaged HealthComponent from the stack and
		/// ignores the vanilla chance while active. It rebuilds the chance from the configured
		/// first-stack and per-stack values and the victim body's item count, then converts it
		/// hyperbolically unless linear scaling is set.
		/// </summary>
		private static float Chance(float original, HealthComponent hc) {
			if (!CommonItemSupport.Active(enabled)) return original;
			float percent = CommonItemSupport.Total(chance, extra, CommonItemSupport.Count(hc.body, RoR2Content.Items.Bear));
			return ConfigManager.Get(linear) ? percent : Util.ConvertAmplificationPercentageIntoReductionPercentage(percent);
		}

		/// <summary>
		/// Must keep the same parameter types as the CheckRoll overload it replaces, because the
		/// stacked arguments are left as they are. Luck is replaced only when the item is active,
		/// luck is enabled and a master exists.
		/// </summary>
		private static bool Roll(float p, float nativeLuck, CharacterMaster master) {
			return Util.CheckRoll(p, CommonItemSupport.Active(enabled) && ConfigManager.Get(luck) && master ?
				master.luck : nativeLuck, master);
		}

		private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> code) {
			var cs = new List<CodeInstruction>(code);
			int start = cs.FindIndex(i => i.operand is FieldInfo f && f.Name == "bear" && i.opcode == OpCodes.Ldfld);
			if (start < 0) throw new InvalidOperationException("Tougher Times anchor missing");
			int conversions = 0, rolls = 0;
			// Only the 55 instructions from the anchor are searched, clamped to the end of the
			// list.
			for (int n = start; n < Math.Min(start + 55, cs.Count); n++) {
				var convert = cs[n].operand as MethodInfo;
				if (convert != null && convert.Name == "ConvertAmplificationPercentageIntoReductionPercentage") {
					// The converted chance stays on the stack; ldarg.0 adds the HealthComponent
					// instance, and Chance takes both.
					cs.InsertRange(n + 1, new[] {
						new CodeInstruction(OpCodes.Ldarg_0),
						new CodeInstruction(OpCodes.Call, Method(typeof(TougherTimes), nameof(Chance)))
					});
					// Steps past the two inserted instructions so they are not scanned again.
					n += 2;
					conversions++;
					continue;
				}
				var check = cs[n].operand as MethodInfo;
				if (check != null && check.Name == "CheckRoll" && check.GetParameters().Length == 3) {
					// The instruction is changed in place rather than replaced, so any labels on
					// it stay attached.
					cs[n].opcode = OpCodes.Call;
					cs[n].operand = Method(typeof(TougherTimes), nameof(Roll));
					rolls++;
					// The scan stops at the first roll, so a conversion only counts if it comes
					// before it.
					break;
				}
			}
			// Exactly one of each rewrite is required; any other count aborts the patch instead of
			// patching the wrong code.
			if (conversions != 1 || rolls != 1) throw new InvalidOperationException("Tougher Times chance anchors changed");
			return cs;
		}
	}
}
