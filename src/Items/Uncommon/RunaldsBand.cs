/*
 * Sets up configurable values for Runald's Band: per-stack damage and proc coefficient, trigger
 * threshold, cooldown and slow duration, plus description text built from them. The two
 * NativeCount calls tie the per-stack figures 2.5 and 3 in GlobalEventManager.ProcessHitEnemy to
 * the Damage (%) and Slow Duration options. Those figures match the vanilla values quoted in the
 * option descriptions, and the following 100 and 1 match each option's unit.
 */
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;

namespace Tweaks.Items.Uncommon
{
    internal static class RunaldsBand
    {
        private static UncommonConfig c;
        internal static void Init()
        {
            c = new UncommonConfig("Runald's Band", "IceRing", true, "02 Uncommon");
            c.Pair("Damage (%)", 200f, 200f, "Band total damage. Vanilla: 250% per stack.", 0f);
            c.Pair("Proc Coefficient", 1f, 0f, "Outgoing proc coefficient. Vanilla: 1.", 0f);
            // The N calls bound trigger damage and cooldown to the range 0 to 100000.
            c.N("Trigger Damage (%)", 400f, "Minimum damage as a percentage of base damage. Vanilla: 400%.", 0f, 100000f);
            c.N("Cooldown", 10f, "Seconds to recharge. Vanilla: 10.", 0f, 100000f);
            c.Pair("Slow Duration", 3f, 3f, "Slow duration in seconds. Vanilla: 3 per stack.", 0f);
            c.NativeCount(
                "RoR2.GlobalEventManager",
                "ProcessHitEnemy",
                2.5f,
                "Damage (%)",
                100f);
            BandSupport.Register(c);
            c.NativeCount(
                "RoR2.GlobalEventManager",
                "ProcessHitEnemy",
                3f,
                "Slow Duration",
                1f);
            c.Text(
                () => "Hits dealing more than " + c.V("Trigger Damage (%)", "%", "cIsDamage") + " damage trigger a <style=cIsDamage>blast of ice</style> for " + c.V("Damage (%)", "%", "cIsDamage") + " TOTAL damage. Recharges in " + c.V("Cooldown", "s", "cIsUtility") + ".",
                () => "High-damage hits trigger a <style=cIsDamage>blast of ice</style>.");
        }
    }
}
