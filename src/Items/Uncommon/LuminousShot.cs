/*
 * Configures Luminous Shot's damage, proc coefficient, charge count and radius. It binds them to
 * GlobalEventManager.ProcessHitEnemy through Literal and Assign entries, then registers the config
 * with LuminousSupport.
 */
using System;
using RoR2;
using Tweaks.ModCompatibility;

namespace Tweaks.Items.Uncommon
{
    internal static class LuminousShot
    {
        static UncommonConfig c;
        internal static void Init()
        {
            c = new UncommonConfig("Luminous Shot", "IncreasePrimaryDamage");
            c.Pair("Damage (%)", 200f, 100, "Total damage per charged explosion. Vanilla: 175 +50 per stack.");
            c.Pair("Proc Coefficient", 1f, 0, "Explosion proc coefficient. Vanilla: 1.");
            c.N("Charges Required", 3f, "Secondary uses required before a primary hit releases the stored explosions. Vanilla: 3.", 1);
            c.Pair("Radius", 7f, 0, "Explosion radius in metres. Vanilla: 7.");
            // Each Literal entry pairs a native constant with a function giving its configured
            // value. Damage is a percent turned into a factor, so 200 becomes 2.
            c.Literal("RoR2.GlobalEventManager", "ProcessHitEnemy", 1.75f, () => c.F("Damage (%)") / 100f, "IncreasePrimaryDamage", 0, 60);
            c.Literal("RoR2.GlobalEventManager", "ProcessHitEnemy", 0.5f, () => c.F("Damage (%) Per Stack") / 100f, "IncreasePrimaryDamage", 0, 60);
            // The radius is computed on each call from the stack count of UncommonNative.Body.
            c.Literal("RoR2.GlobalEventManager", "ProcessHitEnemy", 7f, () => c.Total("Radius", c.Count(UncommonNative.Body)), "IncreasePrimaryDamage", 0, 200);
            c.Assign("RoR2.GlobalEventManager", "ProcessHitEnemy", "procCoefficient", () => c.Total("Proc Coefficient", c.Count(UncommonNative.Body)), "IncreasePrimaryDamage");
            LuminousSupport.Register(c);
            c.Text(() => "Using your secondary skill charges your next primary attack. At " + c.V("Charges Required", "", "cIsUtility") + " charges, release explosions dealing " + c.V("Damage (%)", "%", "cIsDamage") + " TOTAL damage each.",
                () => "Secondary skills charge <style=cIsDamage>explosions</style> for your next primary attack.");
        }
    }
}
