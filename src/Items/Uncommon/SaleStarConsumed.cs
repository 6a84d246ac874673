/*
 * Configures the consumed form of Sale Star with the same two options as the consumed Regenerating
 * Scrap: regenerate at the next stage and allow scrapping. When enabled, it registers the scrap
 * rule and a Tier2 scrap tier with CommonItemSupport and hooks CharacterMaster.TrySaleStar with
 * Regenerate. The description lambdas reread the regenerate option on each call.
 */
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;

namespace Tweaks.Items.Uncommon
{
    internal static class SaleStarConsumed
    {
        private static UncommonConfig c;
        internal static void Init()
        {
            c = new UncommonConfig("Sale Star (Consumed)", "LowerPricedChestsConsumed", true, "02 Uncommon");
            c.B("Regenerate At Start Of Stage", true, "Restore the usable item at the next stage. Vanilla: true.");
            c.B("Can Scrap", true, "Allow this spent item to be converted into uncommon scrap.");
            if (c.Enabled.Value)
            {
                Tweaks.Items.Common.CommonItemSupport.Ensure();
                // Evaluated on each check, so later changes to Active or Can Scrap apply without
                // registering again.
                Tweaks.Items.Common.CommonItemSupport.ScrapAllowed["LowerPricedChestsConsumed"] = () => c.Active && c.B("Can Scrap");
                Tweaks.Items.Common.CommonItemSupport.ScrapTiers["LowerPricedChestsConsumed"] = ItemTier.Tier2;
                UncommonItemSupport.Patch(typeof(CharacterMaster), "TrySaleStar", typeof(SaleStarConsumed), "Regenerate");
            }
            c.Text(
                () => c.B("Regenerate At Start Of Stage") ? "<style=cIsUtility>Regenerates</style> at the start of the next stage." : "A spent item.",
                () => c.B("Regenerate At Start Of Stage") ? "Regenerates next stage." : "A spent item.");
        }
        /// <summary>
        /// Answers true when the config is inactive or the regenerate option is on.
        /// </summary>
        private static bool Regenerate() => !c.Active || c.B("Regenerate At Start Of Stage");
    }
}
