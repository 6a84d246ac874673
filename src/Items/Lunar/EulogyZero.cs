/*
 * Changes how the game picks the chance for random lunar replacement. Configure binds a base and a
 * per-stack percentage. When the tweak is enabled, it attaches the IL transpiler to each
 * CheckForLunarReplacement variant in RoR2.Items.RandomlyLunarUtils. The game's own 0.05 × count
 * product stays in place, and Chance turns it into the configured total.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
namespace Tweaks.Items.Lunar {
internal static class EulogyZero {
    private static LunarConfig c;
    internal static void Init() => LunarConfigSupport.Register("RandomlyLunar", Configure);
    private static void Configure(LunarConfig config) {
        c = config;
        c.Pair("Lunar Replacement Chance (%)", 5f, 5f, "Chance to replace an eligible pickup with a lunar pickup, based on the team's total stacks.", 1f);
        c.Describe(() => "Items have a " + c.Values.V("Lunar Replacement Chance (%)", "%", "cIsUtility") + " chance to become a <style=cIsLunar>lunar item</style> instead.");
        if (!c.Values.Enabled.Value) return;
        Type utils = typeof(CharacterBody).Assembly.GetType("RoR2.Items.RandomlyLunarUtils");
        foreach (MethodInfo method in utils.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)) {
            if (method.Name != "CheckForLunarReplacement" && method.Name != "CheckForLunarReplacementUniqueArray") continue;
            if (method.IsGenericMethodDefinition) {
                // Generic definitions can't be patched directly, so only the UniquePickup[] and
                // List<UniquePickup> instantiations are closed and given the transpiler.
                UncommonItemSupport.Harmony.Patch(method.MakeGenericMethod(typeof(UniquePickup[])), transpiler: new HarmonyMethod(typeof(EulogyZero), nameof(IL)));
                UncommonItemSupport.Harmony.Patch(method.MakeGenericMethod(typeof(List<UniquePickup>)), transpiler: new HarmonyMethod(typeof(EulogyZero), nameof(IL)));
            } else UncommonItemSupport.Harmony.Patch(method, transpiler: new HarmonyMethod(typeof(EulogyZero), nameof(IL)));
        }
    }
    /// <summary>
    /// Chance recovers the stack count from the product: 0.10 / 0.05 rounds to 2. It divides the
    /// configured percent by 100, so the replacement stays a 0–1 fraction like the product it
    /// replaces.
    /// </summary>
    private static float Chance(float native) => c.Values.Active ? c.Values.Total("Lunar Replacement Chance (%)", Mathf.RoundToInt(native / 0.05f)) / 100f : native;
    private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input) {
        bool chance = false;
        foreach (CodeInstruction ins in input) {
            yield return ins;
            // Only the first multiply after a 0.05 load gets the Chance call. That call pops the
            // float product and pushes the new value, so the stack shape is unchanged.
            if (ins.LoadsConstant(0.05f)) chance = true;
            else if (chance && ins.opcode == OpCodes.Mul) { yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EulogyZero), nameof(Chance))); chance = false; }
        }
    }
}
}
