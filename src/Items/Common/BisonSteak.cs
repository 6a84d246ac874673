/*
 * Retunes the FlatHealth item's flat maximum-health bonus by handing
 * CharacterBody.RecalculateStats, the item field name, the native value 25 and the two entries to
 * the shared Count helper, and registers a description that reads the current values.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;

namespace Tweaks.Items.Common
{
    internal static class BisonSteak
    {
        private static VanillaCommonConfig settings;
        private static ConfigEntry<float> v0, v1;
        internal static void Init()
        {
            settings = new VanillaCommonConfig("Bison Steak", false);
            v0 = settings.Number("Maximum Health", 25, "First-stack bonus. Vanilla: 25.", 0, 100000);
            v1 = settings.Number("Maximum Health Per Stack", 25, "Bonus per additional stack. Vanilla: 25.", 0, 100000);
            settings.Count("RoR2.CharacterBody", "RecalculateStats", nameof(RoR2Content.Items.FlatHealth), 25, v0, v1, 1);
            settings.Describe("ITEM_FLATHEALTH_DESC", () => "Increase <style=cIsHealing>maximum health</style> by <style=cIsHealing>" + ConfigManager.Get(v0) + "</style> <style=cStack>(+" + ConfigManager.Get(v1) + " per stack)</style>.");
        }
    }
}
