/*
 * Lets configuration values stand in for constants in vanilla game methods. VanillaCommonConfig
 * binds an item's startup toggle and passes rule registrations to VanillaCommonSupport only when
 * that toggle is on. Each registration stores a Rule, files its id under the target method and
 * re-patches that method, so one transpiler applies every rule registered so far. Count rules wrap
 * an item count's int-to-float conversion with Scaled, and literal rules wrap a chosen float
 * constant with Literal. Both look up the rule by id at run time and return the vanilla value when
 * inactive. A prefix and finalizer pair exposes the relevant CharacterBody through the
 * thread-static Body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Common {
	internal sealed class VanillaCommonConfig {
		internal readonly string Section;
		internal readonly ConfigEntry<bool> Enabled;

		/// <summary>
		/// Reads the live setting, whereas registration checks Enabled.Value once at startup.
		/// </summary>
		internal bool Active => ConfigManager.Get(Enabled);

		internal VanillaCommonConfig(string name, bool defaultEnabled = false) {
			Section = CommonItemSupport.Section(name);
			Enabled = ConfigManager.BindStartupBool(Section, "Enabled", defaultEnabled,
				defaultEnabled ? "Enable this item's configurable changes. Restart to apply." :
				"Enable this item's configurable changes. Defaults preserve vanilla. Restart to apply.");
			if (Enabled.Value) CommonItemSupport.Ensure();
		}

		internal void Describe(string token, Func<string> description) {
			if (Enabled.Value) CommonItemSupport.Text(token, description);
		}
		internal ConfigEntry<float> Number(string key, float value, string description, float min = 0, float max = 100000) =>
			CommonItemSupport.Num(Section, key, value, description, min, max);
		internal ConfigEntry<int> Integer(string key, int value, string description, int min = 0, int max = 10000) =>
			CommonItemSupport.Int(Section, key, value, description, min, max);
		internal float Value(ConfigEntry<float> entry) => ConfigManager.Get(entry);
		/// <summary>
		/// Native is the vanilla per-unit constant the rewritten count is multiplied by, and unit
		/// scales it.
		/// </summary>
		internal void Count(string type, string method, string item, float native, ConfigEntry<float> first,
			ConfigEntry<float> extra, float unit = 1f) {
			if (Enabled.Value) VanillaCommonSupport.AddCount(this, type, method, item, native, first, extra, unit);
		}
		internal void Literal(string type, string method, float native, Func<float> value, string anchor = null,
			int occurrence = 0, int window = 2147483647) {
			if (Enabled.Value) VanillaCommonSupport.AddLiteral(this, type, method, native, value, anchor, occurrence, window);
		}
	}

	internal static class VanillaCommonSupport {
		private sealed class Rule {
			internal VanillaCommonConfig Config;
			internal string Item;
			internal string Anchor;
			internal float Native, Unit = 1;
			internal Func<float> Value;
			internal ConfigEntry<float> First, Extra;
			internal int Occurrence;
			internal int Window;
			internal bool Count;
		}

		private static readonly List<Rule> rules = new List<Rule>();
		/// <summary>
		/// Lists rule ids per target method in registration order; ids are indexes into rules.
		/// </summary>
		private static readonly Dictionary<MethodBase, List<int>> methods = new Dictionary<MethodBase, List<int>>();
		private static readonly Harmony harmony = CommonItemSupport.Harmony("VanillaDefaults");
		[ThreadStatic] internal static CharacterBody Body;

		/// <summary>
		/// Uses the instance when it is a CharacterBody, then the body of a HealthComponent
		/// instance. Failing both, it takes the first DamageReport's attacker body or the first
		/// DamageInfo attacker's body, keeping the outer Body in __state.
		/// </summary>
		private static void Before(object __instance, object[] __args, out CharacterBody __state) {
			__state = Body;
			Body = __instance as CharacterBody ?? (__instance as HealthComponent)?.body;
			if (Body != null) return;
			foreach (object arg in __args) {
				if (arg is DamageReport report) { Body = report.attackerBody; break; }
				if (arg is DamageInfo damage && damage.attacker) { Body = damage.attacker.GetComponent<CharacterBody>(); break; }
			}
		}

		private static Exception Finish(CharacterBody __state, Exception __exception) {
			Body = __state;
			return __exception;
		}

		private static MethodInfo Target(string type, string method) {
			// The type is looked up in the game assembly that holds CharacterBody and must exist
			// there. A missing method raises MissingMethodException.
			MethodInfo found = Method(typeof(CharacterBody).Assembly.GetType(type, true), method) as MethodInfo;
			return found ?? throw new MissingMethodException(type, method);
		}

		private static void Add(string type, string method, Rule rule) {
			MethodInfo target = Target(type, method);
			if (!methods.TryGetValue(target, out List<int> ids)) methods[target] = ids = new List<int>();
			ids.Add(rules.Count);
			rules.Add(rule);
			// Removes this instance's earlier patches before patching again, so the transpiler
			// reruns once over the original IL with the full id list rather than stacking.
			harmony.Unpatch(target, HarmonyPatchType.All, harmony.Id);
			harmony.Patch(target, new HarmonyMethod(typeof(VanillaCommonSupport), nameof(Before)), null,
				new HarmonyMethod(typeof(VanillaCommonSupport), nameof(Transpile)),
				new HarmonyMethod(typeof(VanillaCommonSupport), nameof(Finish)));
		}

		internal static void AddCount(VanillaCommonConfig c, string type, string method, string item, float native,
			ConfigEntry<float> first, ConfigEntry<float> extra, float unit) =>
			Add(type, method, new Rule { Config = c, Item = item, Native = native, First = first, Extra = extra, Unit = unit, Count = true });
		internal static void AddLiteral(VanillaCommonConfig c, string type, string method, float native, Func<float> value,
			string anchor, int occurrence, int window) =>
			Add(type, method, new Rule { Config = c, Native = native, Value = value, Anchor = anchor, Occurrence = occurrence, Window = window });

		private static float Scaled(int count, int id) {
			Rule rule = rules[id];
			// Returns a count such that Native times Unit times the result equals the configured
			// total; with Native 10, Unit 1 and a Linear result of 30 it returns 3. When inactive
			// it returns count as a float, exactly what the replaced conv.r4 produced.
			return rule.Config.Active ? CommonItemSupport.Linear(count, ConfigManager.Get(rule.First), ConfigManager.Get(rule.Extra)) / (rule.Native * rule.Unit) : count;
		}
		private static float Literal(float native, int id) {
			Rule rule = rules[id];
			return rule.Config.Active ? rule.Value() : native;
		}

		/// <summary>
		/// Gives the local index an ldloc or stloc form refers to, or -1 for any other instruction.
		/// </summary>
		private static int Local(CodeInstruction i, bool store) {
			if (i.opcode == (store ? OpCodes.Stloc_0 : OpCodes.Ldloc_0)) return 0;
			if (i.opcode == (store ? OpCodes.Stloc_1 : OpCodes.Ldloc_1)) return 1;
			if (i.opcode == (store ? OpCodes.Stloc_2 : OpCodes.Ldloc_2)) return 2;
			if (i.opcode == (store ? OpCodes.Stloc_3 : OpCodes.Ldloc_3)) return 3;
			if (i.opcode != (store ? OpCodes.Stloc : OpCodes.Ldloc) && i.opcode != (store ? OpCodes.Stloc_S : OpCodes.Ldloc_S)) return -1;
			if (i.operand is LocalBuilder builder) return builder.LocalIndex;
			if (i.operand is LocalVariableInfo info) return info.LocalIndex;
			return Convert.ToInt32(i.operand);
		}

		private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> input, MethodBase __originalMethod) {
			List<CodeInstruction> cs = new List<CodeInstruction>(input);
			foreach (int id in methods[__originalMethod]) {
				Rule rule = rules[id];
				int hits = 0;
				if (rule.Count) {
					int item = cs.FindIndex(i => i.operand is FieldInfo f && f.Name == rule.Item);
					int configLocal = -1;
					// For an item name that starts with an uppercase letter, the next seven
					// instructions are searched for a store to a local, and loads of that local
					// are matched instead of the field.
					if (item >= 0 && char.IsUpper(rule.Item[0])) for (int j = item + 1; j < Math.Min(item + 8, cs.Count); j++)
						if (Local(cs[j], true) >= 0) { configLocal = Local(cs[j], true); break; }
					if (item >= 0) for (int i = 0; i + 1 < cs.Count; i++) {
						bool matched = configLocal < 0 ?
							cs[i].operand is FieldInfo f && f.Name == rule.Item : Local(cs[i], false) == configLocal;
						// The candidate must feed directly into conv.r4.
						if (!matched || cs[i + 1].opcode != OpCodes.Conv_R4) continue;
						// Only matches with the native constant loaded within four instructions
						// before or three after the conversion are rewritten.
						if (!cs.Skip(Math.Max(0, i - 4)).Take(4).Any(ins => ins.LoadsConstant(rule.Native)) &&
							!cs.Skip(i + 2).Take(3).Any(ins => ins.LoadsConstant(rule.Native))) continue;
						// conv.r4 becomes ldc.i4 id followed by a call to Scaled(int, int), which
						// leaves a float on the stack as before. The labels and exception blocks
						// move onto the new instruction so branches still land.
						CodeInstruction original = cs[i + 1];
						CodeInstruction mark = new CodeInstruction(OpCodes.Ldc_I4, id);
						mark.labels.AddRange(original.labels);
						mark.blocks.AddRange(original.blocks);
						cs[i + 1] = mark;
						cs.Insert(i + 2, new CodeInstruction(OpCodes.Call, Method(typeof(VanillaCommonSupport), nameof(Scaled))));
						hits++;
						// Skips the inserted call; every qualifying match is rewritten, not just
						// the first.
						i += 2;
					}
				} else {
					// With no anchor the search starts at instruction 0; a missing anchor gives
					// -1, no hits and the exception below.
					int start = rule.Anchor == null ? 0 : cs.FindIndex(i => i.operand is FieldInfo f && f.Name == rule.Anchor);
					if (start >= 0) {
						int seen = 0;
						// Computed in long because the default window of int.MaxValue added to
						// start would overflow int.
						for (int i = start; i < Math.Min((long)cs.Count, (long)start + rule.Window); i++) {
							if (!cs[i].LoadsConstant(rule.Native)) continue;
							// Occurrence is zero-based: seen is compared before it is incremented,
							// so 0 selects the first matching constant.
							if (seen++ != rule.Occurrence) continue;
							// The constant stays in place; the id is pushed after it, and
							// Literal(native, id) consumes both.
							cs.Insert(i + 1, new CodeInstruction(OpCodes.Ldc_I4, id));
							cs.Insert(i + 2, new CodeInstruction(OpCodes.Call, Method(typeof(VanillaCommonSupport), nameof(Literal))));
							hits++;
							break;
						}
					}
				}
				// Each rule must match at least once, otherwise patching the method fails with the
				// section, method, item and constant named.
				if (hits == 0) throw new InvalidOperationException("No vanilla item anchor: " + rule.Config.Section + " / " +
					__originalMethod.Name + " / " + rule.Item + " / " + rule.Native);
			}
			return cs;
		}
	}
}
