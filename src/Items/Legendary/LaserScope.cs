/*
 * Makes Laser Scope grant critical chance and replaces its per-stack crit damage with configured
 * amounts. The hook runs after the game's own RecalculateStats and adjusts crit and critMultiplier
 * on top of it. The item's description and pickup text are rebuilt at start and whenever effective
 * settings change. A Looking Glass formatter shows the same numbers.
 */
using BepInEx.Configuration;
using RoR2;
using R2API;
using Tweaks.ModCompatibility;
using UnityEngine;
using static Config.ConfigManager;

namespace Tweaks.Items.Legendary
{
    internal static class LaserScope
    {
        private const string Section = "Items - 03 Legendary - Laser Scope";

        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> baseCritChance;
        private static ConfigEntry<float> critChancePerStack;
        private static ConfigEntry<float> baseCritDamage;
        private static ConfigEntry<float> critDamagePerStack;

        internal static void Init()
        {
            enabled = Bind(Section, "Enabled", true,
                "Give Laser Scope additional critical strike chance.", false);
            baseCritChance = Bind(Section, "Base Crit Chance", 10f,
                "Percentage points of critical strike chance granted by the first Laser Scope.", false);
            critChancePerStack = Bind(Section, "Crit Chance Per Stack", 0f,
                "Additional percentage points of critical strike chance for each Laser Scope after the first.", false);
            baseCritDamage = Bind(Section, "Base Crit Damage (%)", 100f,
                "Extra critical strike damage granted by the first Laser Scope. Vanilla: 100 percentage points.", false);
            critDamagePerStack = Bind(Section, "Crit Damage Per Stack (%)", 100f,
                "Extra critical strike damage per additional Laser Scope. Vanilla: 100 percentage points.", false);

            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
            UpdateDescriptions();
            EffectiveSettingsChanged += UpdateDescriptions;

            // When the DLC item is not loaded, the resolver yields index −1 instead of
            // dereferencing a null item.
            LookingGlassStatRegistry.Register(() =>
                (ItemIndex)(DLC1Content.Items.CritDamage != null ? (int)DLC1Content.Items.CritDamage.itemIndex : -1),
                "Bonus Crit Damage:", FormatLookingGlass);
        }

        private static void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig,
            CharacterBody self)
        {
            // The original runs first, so the changes below build on the stats the game has just
            // computed.
            orig(self);
            if (!Get(enabled) || !self || !self.inventory || !DLC1Content.Items.CritDamage) return;

            int count = self.inventory.GetItemCountPermanent(DLC1Content.Items.CritDamage.itemIndex);
            if (count <= 0) return;

            // With a 10 base, 5 per stack and 3 stacks, crit goes up by 10 + 5 × 2 = 20 points.
            self.crit += Get(baseCritChance) + Get(critChancePerStack) * (count - 1);

            // The configured damage is converted from percent to multiplier points. Subtracting
            // count removes one full point per stack, the amount the config text gives as vanilla.
            // With the defaults and 2 stacks that is 2.0 − 2 = 0, no change. With a 50 base, 25
            // per stack and 3 stacks it is 1.0 − 3 = −2.
            float configuredCritDamage = (Get(baseCritDamage) + Get(critDamagePerStack) * (count - 1)) / 100f;
            self.critMultiplier += configuredCritDamage - count;
        }

        private static string FormatLookingGlass(int stacks, string text)
        {
            // When disabled, Looking Glass shows the game's text unchanged.
            if (!Get(enabled)) return text;

            float critDamage = Get(baseCritDamage) + (stacks - 1) * Get(critDamagePerStack);
            float critChance = Get(baseCritChance) + (stacks - 1) * Get(critChancePerStack);

            // The existing crit damage value is overwritten, and crit chance is added as a new "+"
            // line.
            text = LookingGlassStatRegistry.ReplaceValue(text, "Bonus Crit Damage:", critDamage, "#E5C962");
            return LookingGlassStatRegistry.AddValue(text, "Bonus Crit Chance", critChance, "%", "#E5C962", "+");
        }

        private static void UpdateDescriptions()
        {
            // When disabled, the language tokens are not touched, so the game's own strings
            // remain.
            if (!Get(enabled)) return;

            string firstChance = FormatPercent(Get(baseCritChance));
            string firstDamage = FormatPercent(Get(baseCritDamage));
            string damagePerStack = FormatPercent(Get(critDamagePerStack));
            string chancePerStack = FormatPercent(Get(critChancePerStack));

            string description = "Gain <style=cIsDamage>" + firstChance + " critical strike chance</style>";
            // The per-stack clause is left out when the chance per stack is effectively zero,
            // which is the default.
            if (Mathf.Approximately(Get(critChancePerStack), 0f)) description += ".";
            else description += " <style=cStack>(" + chancePerStack + " per stack)</style>.";

            LanguageAPI.Add("ITEM_CRITDAMAGE_DESC", description + " Critical strikes deal an additional <style=cIsDamage>" + firstDamage + " damage</style> <style=cStack>(" + damagePerStack + " per stack)</style>.");
            LanguageAPI.Add("ITEM_CRITDAMAGE_PICKUP", description + " Critical strikes deal more damage.");
        }

        private static string FormatPercent(float value)
        {
            // Positive and zero values get a "+" and up to two decimals, so 12.5 becomes "+12.5%",
            // 10 becomes "+10%" and −3 stays "−3%".
            return (value >= 0 ? "+" : "") + value.ToString("0.##") + "%";
        }
    }
}
