/*
 * Reworks Light Flux Pauldron. For each holder, a stats hook rescales attack speed to the
 * configured penalty and multiplies every skill's cooldown scale by the per-stack reduction. A
 * regex swaps the item's attack-speed wording for the configured text.
 */
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Lunar {
internal static class LightFluxPauldron {
    private static LunarConfig c;
    internal static void Init() => LunarConfigSupport.Register("HalfAttackSpeedHalfCooldowns", Configure);
    private static void Configure(LunarConfig config) {
        c = config;
        c.Pair("Attack Speed Penalty", 1f, 1f, "Attack speed is divided by one plus this penalty. Vanilla: 1 +1 per stack, halving attack speed with one item.", 1f);
        c.Number("Cooldown Reduction Per Stack (%)", 50f, "Remaining skill cooldown is multiplied by this reduction for each stack.", 1f);
        c.ColouredText(@"(?:Reduce|Decreases?|Halve|Halves)\s+(?:your\s+)?attack speed(?:\s+by\s+[\d.,]+%)?", () => "Decrease skill cooldowns by <style=cIsUtility>" + c.Values.F("Cooldown Reduction Per Stack (%)").ToString("0.##") + "%</style> <style=cStack>(+" + c.Values.F("Cooldown Reduction Per Stack (%)").ToString("0.##") + "% per stack)</style>. Reduce attack speed by " + (100f - 100f / (1f + c.Values.F("Attack Speed Penalty"))).ToString("0.##") + "% <style=cStack>(+" + (100f - 100f / (1f + c.Values.F("Attack Speed Penalty Per Stack"))).ToString("0.##") + "% per stack)</style>.", false);
        if (!c.Values.Enabled.Value) return;
        UncommonItemSupport.Stats += body => {
            int stacks = c.Values.Count(body);
            if (stacks <= 0) return;
            // The factor is (1 + stacks) / (1 + total). One stack with a total of 1 gives 2 / 2 =
            // 1; two stacks with a total of 4 give 3 / 5.
            body.attackSpeed *= (float)(1 + stacks) / (1f + c.Values.Total("Attack Speed Penalty", stacks));
            // Each stack contributes (1 − reduction) / 0.5, so the 50% default leaves cooldowns
            // unchanged. At 75% with 2 stacks it gives (0.25 / 0.5)² = 0.25, and Clamp01 keeps the
            // base within 0–1.
            float multiplier = Mathf.Pow(Mathf.Clamp01(1f - c.Values.F("Cooldown Reduction Per Stack (%)") / 100f) / 0.5f, stacks);
            foreach (GenericSkill skill in body.GetComponents<GenericSkill>()) skill.cooldownScale *= multiplier;
        };
    }
}
}
