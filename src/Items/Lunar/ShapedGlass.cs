/*
 * Makes Shaped Glass's damage gain and health loss configurable by rewriting the two Mathf.Pow(2,
 * stacks) multipliers in CharacterBody.RecalculateStats. Configure registers the settings and the
 * replacement description, and applies the patch only when the item is enabled. The transpiler
 * swaps each constant 2 for a call to DamageBase or CurseBase, which compute the per-copy base.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Lunar
{
    internal static class ShapedGlass
    {
        private static LunarConfig c;
        internal static void Init() => LunarConfigSupport.Register("LunarDagger", Configure);
        private static void Configure(LunarConfig config)
        {
            c = config;
            c.Number("Damage Increase Per Stack (%)", 100f, "Damage multiplier added by each stack; each copy multiplies damage separately.");
            c.Number("Maximum Health Reduction Per Stack (%)", 50f, "Maximum health lost to each copy, multiplied separately. Values are capped below 100%.");
            c.ColouredText(@"Reduce maximum health by\s+[\d.,]+%|halve (?:your )?(?:maximum )?health", () => "Increase base damage by <style=cIsDamage>" + c.Values.F("Damage Increase Per Stack (%)").ToString("0.##") + "%</style> <style=cStack>(+" + c.Values.F("Damage Increase Per Stack (%)").ToString("0.##") + "% per stack)</style>. Reduce maximum health by " + c.Values.F("Maximum Health Reduction Per Stack (%)").ToString("0.##") + "% <style=cStack>(+" + c.Values.F("Maximum Health Reduction Per Stack (%)").ToString("0.##") + "% per stack)</style>.");
            if (c.Values.Enabled.Value) UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(RoR2.CharacterBody), nameof(RoR2.CharacterBody.RecalculateStats)), transpiler: new HarmonyMethod(typeof(ShapedGlass), nameof(IL)));
        }
        /// <summary>
        /// A 100% increase gives a base of 2, so each copy doubles damage; an inactive config
        /// returns 2, the vanilla base.
        /// </summary>
        private static float DamageBase() => c.Values.Active ? 1f + c.Values.F("Damage Increase Per Stack (%)") / 100f : 2f;
        /// <summary>
        /// Computes the health divisor per copy: 50% gives 1/0.5 = 2 and 75% gives 4. The 0.0001
        /// floor keeps 100% or more finite, at 10000.
        /// </summary>
        private static float CurseBase() => c.Values.Active ? 1f / Mathf.Max(.0001f, 1f - c.Values.F("Maximum Health Reduction Per Stack (%)") / 100f) : 2f;
        private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(input);
            int item = LunarConfigSupport.ItemLocal(code, "LunarDagger");
            int patched = 0;
            // Matches a constant 2, a load of the item's stack local, a conversion to float and a
            // call to Mathf.Pow. The first match is treated as damage and the second as the health
            // curse.
            for (int i = 0; i + 3 < code.Count; i++) if (item >= 0 && code[i].LoadsConstant(2d) && LunarConfigSupport.LocalIndex(code[i + 1]) == item && code[i + 2].opcode == OpCodes.Conv_R4 && code[i + 3].Calls(AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow))))
            {
                // Rewriting the instruction in place keeps its labels, and the call pushes a float
                // just as the constant did.
                code[i].opcode = OpCodes.Call;
                code[i].operand = AccessTools.Method(typeof(ShapedGlass), patched++ == 0 ? nameof(DamageBase) : nameof(CurseBase));
            }
            if (patched != 2) Log.Warning("[Shaped Glass] Expected two stat multipliers; found " + patched + ".");
            return code;
        }
    }
}
