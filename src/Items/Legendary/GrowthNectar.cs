/*
 * Configures the all-stats item. The native 0.04 per-buff literal in
 * CharacterBody.RecalculateStats, tagged BoostAllStatsBuff, is replaced by the configured
 * percentage, and RareItemSupport.Nectar applies the buff cap.
 */
using RoR2;
using RoR2.Items;
using Tweaks.Items.Uncommon;

namespace Tweaks.Items.Legendary {
/// <summary>Growth Nectar defaults with configurable stat increase per buff and buff cap.</summary>
internal static class GrowthNectar {
static Tweaks.Items.Uncommon.UncommonConfig c;
internal static void Init() {
    c = RareItemSupport.Config("Growth Nectar", "BoostAllStats");
    c.Pair("Stat Increase Per Buff (%)", 5, 0, "Increase to all native Growth Nectar stats per qualifying buff. Vanilla: 4%.");
    c.Pair("Maximum Buffs", 4, 4, "Maximum qualifying buffs. Vanilla: 4 per stack.");
    // The default 5% becomes 0.05 in place of 0.04; the stack count comes from the body being
    // recalculated.
    c.Literal("RoR2.CharacterBody", "RecalculateStats", .04f, () => c.Total("Stat Increase Per Buff (%)", c.Count(UncommonNative.Body)) / 100f, "BoostAllStatsBuff");
    RareItemSupport.Nectar(c);
    c.Text(() => "Each unique buff increases all stats by " + c.V("Stat Increase Per Buff (%)", "%", "cIsUtility") +
        ", up to " + c.V("Maximum Buffs", "", "cIsUtility") + " buffs.", () => "Unique buffs increase all stats.");
}}}
