/*
 * Configures Mycelium Cap under the MushShot item key. It binds landing damage, spore count and
 * the two proc coefficients, leaves the behaviour to BossItemSupport.Mycelium, and builds a
 * description from the bound values.
 */
using RoR2;
using Tweaks.Items.Uncommon;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class MyceliumCap
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Mycelium Cap", "MushShot", true);
            c.Pair("Landing Damage (%)", 1000, 200, "Landing projectile damage. Vanilla: 1000% +200% per stack.");
            c.Pair("Spore Projectiles", 3, 0, "Projectiles launched when landing. Vanilla: 3.");
            c.Pair("Cloud Proc Coefficient", 0, 0, "Outgoing cloud proc coefficient. Vanilla value is read from the loaded projectile.");
            c.Pair("Spore Proc Coefficient", 0, 0, "Outgoing spore projectile proc coefficient. Vanilla value is read from the loaded projectile.");
            BossItemSupport.Mycelium();
            // The description shows the configured spore count and landing damage but none of the
            // proc values.
            c.Text(() => "Become immune to <style=cIsUtility>fall damage</style>. Landing from a damaging fall launches " + c.V("Spore Projectiles", "", "cIsUtility") + " spores for " + c.V("Landing Damage (%)", "%", "cIsDamage") + " damage, leaving damaging clouds.", () => "Negate fall damage and launch spores when landing from a height.");
        }
    }
}
