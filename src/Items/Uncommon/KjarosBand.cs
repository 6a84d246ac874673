/*
 * Configures Kjaro's Band's damage, proc, trigger and cooldown settings. It registers them with
 * BandSupport, with UncommonProjectiles for the FireTornado prefab and with a NativeCount entry on
 * GlobalEventManager.ProcessHitEnemy, then builds the description text.
 */
using RoR2;
using UnityEngine;
using Tweaks.ModCompatibility;

namespace Tweaks.Items.Uncommon
{
    internal static class KjarosBand
    {
        static UncommonConfig c;
        internal static void Init()
        {
            c = new UncommonConfig("Kjaro's Band", "FireRing");
            c.Pair("Damage (%)", 250f, 250, "Band total damage. Vanilla: 300% per stack.");
            c.Pair("Proc Coefficient", 0.2f, 0, "Outgoing proc coefficient. Vanilla: 0.2.");
            // Per its description, the threshold is relative to base damage, so 400 means four
            // times base damage.
            c.N("Trigger Damage (%)", 400, "Minimum damage as a percentage of base damage. Vanilla: 400%.");
            c.N("Cooldown", 10f, "Seconds to recharge. Vanilla: 10.");
            c.NativeCount("RoR2.GlobalEventManager", "ProcessHitEnemy", 3, "Damage (%)", 100f, null);
            BandSupport.Register(c);
            UncommonProjectiles.Register(c, "Prefabs/Projectiles/FireTornado");
            c.Text(() => "Hits dealing more than " + c.V("Trigger Damage (%)", "%", "cIsDamage") + " damage trigger a <style=cIsDamage>burning tornado</style> for " + c.V("Damage (%)", "%", "cIsDamage") + " TOTAL damage. Recharges in " + c.V("Cooldown", "s", "cIsUtility") + ".",
                () => "High-damage hits trigger a <style=cIsDamage>burning tornado</style>.");
        }
    }
}
