/*
 * Rewrites PrimarySkillShurikenBehavior.FixedUpdate so that each read of its base and per-stack
 * shuriken counts passes through a hook. While the config is active the hook returns the
 * configured value; otherwise it returns the game's own value.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Uncommon;

internal static class ShurikenStockSupport
{
    static UncommonConfig c;
    internal static void Register(UncommonConfig config)
    { c = config; if (c.Enabled.Value) UncommonItemSupport.Harmony.Patch(Method(typeof(PrimarySkillShurikenBehavior), "FixedUpdate"), transpiler: new HarmonyMethod(typeof(ShurikenStockSupport), nameof(IL))); }
    static int Extra(int native) => c.Active ? Mathf.RoundToInt(c.F("Maximum Stocks Per Stack")) : native;
    /// <summary>
    /// Base is Maximum Stocks minus one stack's worth. With Maximum Stocks 5 and 2 per stack it
    /// returns 3, and adding one per-stack amount gives 5.
    /// </summary>
    static int Base(int native) => c.Active ? Mathf.RoundToInt(c.F("Maximum Stocks") - c.F("Maximum Stocks Per Stack")) : native;

    static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input)
    {
        foreach (CodeInstruction i in input)
        {
            yield return i;
            // The inserted call takes the int that the field load left on the stack and leaves its
            // replacement in the same place, so the code that follows is unaffected.
            if (i.operand is FieldInfo f && (f.Name == "numShurikensBase" || f.Name == "numShurikensPerStack")) yield return new CodeInstruction(OpCodes.Call, Method(typeof(ShurikenStockSupport), f.Name == "numShurikensBase" ? nameof(Base) : nameof(Extra)));
        }
    }
}
