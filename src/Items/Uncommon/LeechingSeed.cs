/*
 * Replaces Leeching Seed's heal with one driven by the Hit event. Heals come either from
 * damage-over-time ticks, when Rework is on, or from ordinary hits, never both. Native
 * ProcessHitEnemy handling is passed to Suppress, and the healing flag stops nested handling while
 * Heal runs.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Uncommon
{
    internal static class LeechingSeed
    {
        static UncommonConfig c; [ThreadStatic] static bool healing;
        internal static void Init()
        {
            c = new UncommonConfig("Leeching Seed", "Seed");
            c.B("Rework", true, "Heal when dealing damage over time instead of on ordinary hits.");
            c.Pair("Flat Healing", 1f, 1, "Flat healing per qualifying damage event. Vanilla: 1 per stack on hit.");
            c.Pair("Damage Healed (%)", 1f, 1, "Heal this percentage of damage dealt. Vanilla: 0%.");
            c.Pair("Trigger Chance (%)", 100f, 0, "Chance per qualifying damage event. Vanilla: 100%.");
            c.B("Scale Healing With Proc Coefficient", false, "Multiply healing by the hit's proc coefficient. Vanilla: true. Damage-over-time hits normally have zero proc coefficient.");
            c.Suppress("RoR2.GlobalEventManager", "ProcessHitEnemy", null);
            UncommonItemSupport.Ensure(); UncommonItemSupport.Hit += Hit;
            c.Text(() => "Dealing " + (c.B("Rework") ? "<style=cIsDamage>damage over time</style>" : "damage on hit") + " heals for " + c.V("Flat Healing", "", "cIsHealing") + " plus " + c.V("Damage Healed (%)", "%", "cIsHealing") + " of damage dealt.",
                () => c.B("Rework") ? "Dealing <style=cIsDamage>damage over time</style> <style=cIsHealing>heals</style> you." : "Dealing damage <style=cIsHealing>heals</style> you.");
        }
        static void Hit(DamageReport r)
        {
            // dot is true when the damage type carries the DoT flag.
            CharacterBody a = r.attackerBody; int n = c.Count(a); bool dot = (ulong)(r.damageInfo.damageType & (DamageTypeCombo)DamageType.DoT) != 0;
            // Rework must equal dot. Ordinary hits also need a positive proc coefficient, while
            // DoT ticks, which usually carry zero, pass. Hits marked NoOnHit are skipped.
            if (!healing && n != 0 && c.B("Rework") == dot && (dot || r.damageInfo.procCoefficient > 0) && !r.damageInfo.procChainMask.HasProc(ProcType.NoOnHit) && UncommonItemSupport.Roll(c.Total("Trigger Chance (%)", n), a))
            {
                // The heal carries the hit's proc chain with NoOnHit added.
                ProcChainMask mask = r.damageInfo.procChainMask; mask.AddProc(ProcType.NoOnHit);
                try
                {
                    healing = true;
                    // Example: a flat 1 plus 1% of 300 damage heals 4. With proc scaling on, a
                    // zero-coefficient DoT tick heals 0. The finally block clears the flag even if
                    // Heal throws.
                    a.healthComponent.Heal((c.Total("Flat Healing", n) + r.damageDealt * c.Total("Damage Healed (%)", n) / 100f) * (c.B("Scale Healing With Proc Coefficient") ? r.damageInfo.procCoefficient : 1f), mask, true);
                } finally { healing = false; }
            }
        }
    }
}
