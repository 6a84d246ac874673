/*
 * Configures Titanic Knurl. It links the native 40 health and 1.6 regeneration constants in
 * RecalculateStats to their entries and adds a percentage maximum-health entry with no native
 * constant here. It then calls UncommonItemSupport.Ensure and BossItemSupport.CapacityBonuses
 * before building the text.
 */
using RoR2;
using Tweaks.Items.Uncommon;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class TitanicKnurl
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Titanic Knurl", "Knurl", true);
            c.Pair("Maximum Health (%)", 10, 10, "Additional maximum health. Vanilla: 0%.");
            c.Pair("Flat Maximum Health", 40, 40, "Flat maximum health. Vanilla: 40 +40 per stack.");
            c.Pair("Health Regeneration", 1.6f, 1.6f, "Base regeneration; scales with level. Vanilla: 1.6 +1.6 per stack.");
            c.NativeCount("RoR2.CharacterBody", "RecalculateStats", 40, "Flat Maximum Health");
            c.NativeCount("RoR2.CharacterBody", "RecalculateStats", 1.6f, "Health Regeneration");
            UncommonItemSupport.Ensure();
            BossItemSupport.CapacityBonuses();
            c.Text(() => "Increase <style=cIsHealing>maximum health</style> by " + c.V("Flat Maximum Health", "", "cIsHealing") + " and " + c.V("Maximum Health (%)", "%", "cIsHealing") + ". Increase <style=cIsHealing>base health regeneration</style> by " + c.V("Health Regeneration", " hp/s", "cIsHealing") + ".", () => "Increase maximum health and regeneration.");
        }
    }
}
