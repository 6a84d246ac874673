using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;

namespace Tweaks.Items.Common
{
    /// <summary>
    /// Retunes the regeneration granted per copy and the delay before it starts.
    /// </summary>
    internal static class CautiousSlug
    {
        private static VanillaCommonConfig settings;
        private static ConfigEntry<float> delay;
        private static ConfigEntry<float> v0, v1;
        internal static void Init()
        {
            settings = new VanillaCommonConfig("Cautious Slug", false);
            delay = settings.Number("Activation Delay", 7, "Seconds without damage before regeneration activates. Vanilla: 7.", 0, 100000);
            v0 = settings.Number("Regeneration", 3, "First-stack bonus. Vanilla: 3.", 0, 100000);
            v1 = settings.Number("Regeneration Per Stack", 3, "Bonus per additional stack. Vanilla: 3.", 0, 100000);
            // The native regeneration per copy is 3, read with the HealWhileSafe count in
            // RecalculateStats. v0 and v1 supply the first-stack and per-extra-stack amounts.
            settings.Count("RoR2.CharacterBody", "RecalculateStats", nameof(RoR2Content.Items.HealWhileSafe), 3, v0, v1, 1);
            if (settings.Enabled.Value) CommonItemSupport.Patch(CommonItemSupport.Harmony("CautiousSlug"), typeof(CharacterBody), "RecalculateStats", typeof(CautiousSlug), null, null, "IL");
            settings.Describe("ITEM_HEALWHILESAFE_DESC", () => "After <style=cIsUtility>" + ConfigManager.Get(delay) + " seconds</style> without taking damage, <style=cIsHealing>regenerate</style> an additional <style=cIsHealing>" + ConfigManager.Get(v0) + "</style> <style=cStack>(+" + ConfigManager.Get(v1) + " per stack)</style> health per second.");
        }

        /// <summary>
        /// While active, regeneration starts once the body's out-of-danger stopwatch reaches the
        /// configured delay. Otherwise the native outOfDanger result is kept.
        /// </summary>
        private static bool Safe(CharacterBody b) => settings.Active ? (float)RaldaLio.ReflectionTools.Field(typeof(CharacterBody), "outOfDangerStopwatch").GetValue(b) >= ConfigManager.Get(delay) : b.outOfDanger;

        /// <summary>
        /// Every outOfDanger getter call in RecalculateStats becomes a static call to Safe, which
        /// takes the body already on the stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> code)
        {
            foreach (var i in code)
            {
                if (i.Calls(RaldaLio.ReflectionTools.Property(typeof(CharacterBody), "outOfDanger").GetGetMethod()))
                {
                    i.opcode = OpCodes.Call;
                    i.operand = RaldaLio.ReflectionTools.Method(typeof(CautiousSlug), nameof(Safe));
                }
                yield return i;
            }
        }
    }
}
