/*
 * Retunes Chronic Expansion's per-buff damage, its buff cap and its reset delay. The delay is
 * handed to the shared Literal helper, before the enabled check, as the replacement for the native
 * 7-second literal in AddIncreasedDamageMultiKillTime. The cap and damage postfixes are installed
 * only when the section is enabled, and each overwrites the native result only while the settings
 * are active.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;

namespace Tweaks.Items.Common
{
    internal static class ChronicExpansion
    {
        private static VanillaCommonConfig settings;
        private static ConfigEntry<float> damage, extra, delay;
        private static ConfigEntry<int> cap, capStack;

        internal static void Init()
        {
            settings = new VanillaCommonConfig("Chronic Expansion", true);
            damage = settings.Number("Damage Per Buff (%)", 4, "Base-damage bonus per kill buff at one item stack. Vanilla: 3.5%.", 0, 100000);
            extra = settings.Number("Damage Per Buff Per Stack (%)", 2, "Extra bonus per kill buff per additional item stack. Vanilla: 1%.", 0, 100000);
            cap = settings.Integer("Maximum Buffs", 10, "Maximum kill buffs at one item stack. Vanilla: 10.", 0, 10000);
            capStack = settings.Integer("Maximum Buffs Per Stack", 5, "Extra maximum kill buffs per additional item. Vanilla: 5.", 0, 10000);
            delay = settings.Number("Buff Reset Delay", 7f, "Seconds without another kill before the kill buffs reset. Vanilla: 7.", 0, 100000);
            settings.Literal("RoR2.CharacterBody", "AddIncreasedDamageMultiKillTime", 7f, () => ConfigManager.Get(delay));
            if (!settings.Enabled.Value) return;
            Harmony h = CommonItemSupport.Harmony("ChronicExpansion");
            CommonItemSupport.Patch(h, typeof(CharacterBody), "GetMaxIncreasedDamageMultiKillBuffsForCharacter", typeof(ChronicExpansion), null, "Cap");
            CommonItemSupport.Patch(h, typeof(CharacterBody), "GetIncreasedDamageFromMultiKillBuffsForCharacter", typeof(ChronicExpansion), null, "Damage");
            settings.Describe("ITEM_INCREASEDAMAGEONMULTIKILL_DESC", () => "Each kill increases <style=cIsDamage>damage</style> by <style=cIsDamage>" + ConfigManager.Get(damage) + "%</style> <style=cStack>(+" + ConfigManager.Get(extra) + "% per stack)</style>, up to <style=cIsUtility>" + ConfigManager.Get(cap) + "</style> <style=cStack>(+" + ConfigManager.Get(capStack) + " per stack)</style> times. Resets after <style=cIsUtility>" + ConfigManager.Get(delay) + " seconds</style> without another kill.");
        }
        private static void Cap(CharacterBody __instance, ref int __result)
        {
            // The native result is discarded, and the cap is recomputed through Linear from the
            // body's own IncreaseDamageOnMultiKill count.
            if (settings.Active) __result = (int)CommonItemSupport.Linear(CommonItemSupport.Count(__instance, DLC2Content.Items.IncreaseDamageOnMultiKill), ConfigManager.Get(cap), ConfigManager.Get(capStack));
        }
        private static void Damage(int itemCount, int buffCount, ref float __result)
        {
            // The per-buff percentage is multiplied by the buff count: if Linear yields 4 for the
            // item count, three buffs give 3 × 4 / 100 = 0.12.
            if (settings.Active) __result = buffCount * CommonItemSupport.Linear(itemCount, ConfigManager.Get(damage), ConfigManager.Get(extra)) / 100f;
        }
    }
}
