namespace Tweaks.Items.Hex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using HarmonyLib;
    using Tweaks.Items.Uncommon;
    using UnityEngine;

    internal static class HexFieldOptions
    {
        /// <summary>
        /// A rule's position in this list is its id, and IL bakes that id into patched code as a
        /// constant, so entries must keep their positions once added.
        /// </summary>
        static readonly List<Rule> rules = new();
        /// <summary>
        /// Maps each method to the ids of the rules that apply inside it; Install patches exactly
        /// these keys.
        /// </summary>
        static readonly Dictionary<MethodBase, List<int>> methods = new();

        sealed class Rule
        {
            internal HexConfig Config;
            internal FieldInfo Field;
            internal string Key;
            internal float Unit;
        }

        /// <summary>
        /// Registers every method named name that is declared directly on type, whether static or
        /// instance and of any visibility, so all overloads get the rule. A null type is ignored
        /// without error.
        /// </summary>
        internal static void Add(HexConfig c, Type type, string name, FieldInfo field, string key, float unit)
        {
            if (type is null)
                return;
            foreach (MethodInfo m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == name))
            {
                if (
                    !methods.TryGetValue(m, out List<int> ids)
                )
                    methods[m] = ids = [];
                // Only the first rule added for a given field in a given method is kept; later
                // ones with the same field are skipped.
                if (ids.Any(i => rules[i].Field == field))
                    continue;
                // The new id is the list count before the append.
                ids.Add(rules.Count);
                rules.Add(new() { Config = c, Field = field, Key = key, Unit = unit });
            }
        }

        internal static void Install()
        {
            foreach (MethodBase method in methods.Keys)
                UncommonItemSupport.Harmony.Patch(method, transpiler: new(typeof(HexFieldOptions), nameof(IL)));
        }

        /// <summary>
        /// Runs inside patched methods with the value just loaded from the field. Example: a config
        /// value of 30 with Unit 100 yields 0.3 while active; otherwise the native value passes
        /// through.
        /// </summary>
        static float F(float native, int id)
        {
            Rule rule = rules[id];
            return rule.Config.Values.Active ? rule.Config.Values.F(rule.Key) / rule.Unit : native;
        }
        static int I(int native, int id) => Mathf.RoundToInt(F(native, id));
        /// <summary>
        /// Negative results are clamped to 0 before the cast to uint, so -2.4 becomes 0 instead of
        /// wrapping around.
        /// </summary>
        static uint W(uint native, int id) => (uint)Mathf.Max(0, Mathf.RoundToInt(F(native, id)));

        /// <summary>
        /// The original load stays in place. The pushed id plus the call consume the loaded value
        /// and leave a replacement of the same type. The helper is chosen by field type: float uses
        /// F, uint uses W, and every other type uses I. Only the first matching rule applies to
        /// each load. Only Ldsfld and Ldfld are rewritten, so address loads are not.
        /// </summary>
        static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            foreach (CodeInstruction ins in input)
            {
                yield return ins;
                if (ins.opcode != OpCodes.Ldsfld && ins.opcode != OpCodes.Ldfld)
                    continue;
                foreach (int id in methods[__originalMethod])
                    if (Equals(ins.operand, rules[id].Field))
                    {
                        yield return new(OpCodes.Ldc_I4, id);
                        yield return new(OpCodes.Call, RaldaLio.ReflectionTools.Method(typeof(HexFieldOptions),
                            rules[id].Field.FieldType == typeof(float) ? nameof(F) : rules[id].Field.FieldType == typeof(uint) ? nameof(W) : nameof(I)));
                        break;
                    }
            }
        }
    }
}
