/*
 * Configures Queen's Gland's guard limit, its damage and health bonuses, and a respawn delay
 * bounded between 0.1 and 100000 seconds. It then leaves the guards to BossItemSupport.Summons and
 * builds the item text.
 */
using RoR2;
using Tweaks.Items.Uncommon;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class QueensGland
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Queen's Gland", "BeetleGland", true);
            c.Pair("Maximum Guards", 1, 0, "Maximum active guards. Vanilla: 1 +1 per stack.");
            c.Pair("Damage Bonus (%)", 300, 300, "Guard bonus damage. Vanilla: 300%, no stacking.");
            c.Pair("Health Bonus (%)", 100, 100, "Guard bonus health. Vanilla: 100%, no stacking.");
            // Unlike the Pair entries, the delay is a single value with its own range.
            c.N("Respawn Delay", 30, "Seconds before a replacement guard. Vanilla: 30.", .1f, 100000f);
            BossItemSupport.Summons();
            c.Text(() => "Recruit a <style=cIsUtility>Beetle Guard</style> with " + c.V("Damage Bonus (%)", "%", "cIsDamage") + " bonus damage and " + c.V("Health Bonus (%)", "%", "cIsHealing") + " bonus health. Maximum " + c.V("Maximum Guards", "", "cIsUtility") + ".", () => "Recruit a Beetle Guard to fight alongside you.");
        }
    }
}
