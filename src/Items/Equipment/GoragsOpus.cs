/*
 * Makes the frenzy buff's duration, movement speed and attack speed configurable. The duration
 * comes from rewriting the constant 7 in FireTeamWarCry. The two speed bonuses come from a
 * RecalculateStats transpiler that routes the buff's native constants through Movement and
 * AttackSpeed.
 */
using HarmonyLib;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Equipment {
	internal static class GoragsOpus {
		private static EquipmentConfig config;
		internal static void Init() {
			config = new EquipmentConfig("Gorags Opus", "TeamWarCry");
			config.N("Buff Duration", 10, "Duration of frenzy for you and your allies. Vanilla: 7 seconds.", 0, 100000f);
			// A second registration for the same constant, differing from the one above only in
			// its last argument.
			config.Literal("FireTeamWarCry", 7, "Buff Duration", 1, 0);
			config.Literal("FireTeamWarCry", 7, "Buff Duration", 1, 1);
			config.N("Movement Speed (%)", 50, "Movement speed bonus. Vanilla: 50%.", 0, 100000f);
			config.N("Attack Speed (%)", 100, "Attack speed bonus. Vanilla: 100%.", 0, 100000f);
			if (config.Values.Enabled.Value) UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(CharacterBody), "RecalculateStats"), transpiler: new HarmonyMethod(typeof(GoragsOpus), "StatsIL"));
			config.Text(() => "All allies enter a <style=cIsDamage>frenzy</style> for " + config.V("Buff Duration", " seconds", "cIsUtility") + ". Increases <style=cIsUtility>movement speed</style> by " + config.V("Movement Speed (%)", "%", "cIsUtility") + " and <style=cIsDamage>attack speed</style> by " + config.V("Attack Speed (%)", "%", "cIsDamage") + ".", () => "Empower yourself and your allies with a frenzy.");
		}
		/// <summary>
		/// After each load of a field named TeamWarCry, searches the next seven instructions for an
		/// ldc.r4 of 0.5 or 1 and inserts ldarg.0 and a call after it. As a result 0.5 becomes
		/// Movement(0.5, body) and 1 becomes AttackSpeed(1, body). Setting i past the insertion
		/// keeps the new instructions from being scanned.
		/// </summary>
		private static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> input) {
			List<CodeInstruction> code = new List<CodeInstruction>(input);
			for (int i = 0; i < code.Count; i++) {
				FieldInfo f = code[i].operand as FieldInfo;
				if (f == null || f.Name != "TeamWarCry") continue;
				for (int j = i + 1; j < Math.Min(i + 8, code.Count); j++) if (code[j].opcode == OpCodes.Ldc_R4 && ((float)code[j].operand == 0.5f || (float)code[j].operand == 1)) {
					code.Insert(j + 1, new CodeInstruction(OpCodes.Ldarg_0));
					code.Insert(j + 2, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(GoragsOpus), (float)code[j].operand == 0.5f ? "Movement" : "AttackSpeed")));
					i = j + 2;
					break;
				}
			}
			return code;
		}
		private static float Movement(float native, CharacterBody b) {
			// Returns a fraction. The 50% default gives 0.5, the same as the native constant.
			return config.Active && b.HasBuff(RoR2Content.Buffs.TeamWarCry) ? config.F("Movement Speed (%)") / 100f : native;
		}
		private static float AttackSpeed(float native, CharacterBody b) {
			return config.Active && b.HasBuff(RoR2Content.Buffs.TeamWarCry) ? config.F("Attack Speed (%)") / 100f : native;
		}
	}
}
