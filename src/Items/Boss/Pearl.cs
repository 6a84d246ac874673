/*
 * Configures Pearl's maximum health bonus under the Pearl item key, passes false as Config's third
 * argument, and hands the effect to BossItemSupport.OptionalPearl.
 */
using RoR2;
using Tweaks.Items.Uncommon;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class Pearl
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Pearl", "Pearl", false);
            c.Pair("Maximum Health (%)", 10, 10, "Maximum health increase. Vanilla: 10% per stack.");
            BossItemSupport.OptionalPearl();
            c.Text(() => "Increase <style=cIsHealing>maximum health</style> by " + c.V("Maximum Health (%)", "%", "cIsHealing") + ".", () => "Increase maximum health.");
        }
    }
}
