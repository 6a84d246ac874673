/*
 * Replaces Planula's native flat heal with configurable flat and maximum-health healing on the
 * server. A prefix records the combined health, shield and barrier before TakeDamageProcess. The
 * postfix then heals only if that total actually fell.
 */
using RoR2;
using System;
using Tweaks.Items.Uncommon;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class Planula
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Planula", "ParentEgg", true);
            c.Pair("Healing", 10, 10, "Flat healing when damaged. Vanilla: 15 +15 per stack.");
            c.Pair("Healing (%)", 3, 3, "Maximum-health healing when damaged. Vanilla: 0%.");
            c.Pair("Trigger Chance (%)", 100, 0, "Chance to heal when taking damage. Vanilla: 100%.");
            // The native 15 in TakeDamageProcess becomes 0, so the postfix is the only source of
            // this healing.
            c.Literal("RoR2.HealthComponent", "TakeDamageProcess", 15, () => 0, "parentEgg", 0, 60);
            UncommonItemSupport.Patch(typeof(HealthComponent), "TakeDamageProcess", typeof(Planula), "Before", "After");
            c.Text(() => "Heal for " + c.V("Healing", "", "cIsHealing") + " plus " + c.V("Healing (%)", "%", "cIsHealing") + " of maximum health when taking damage.", () => "Taking damage heals you.");
        }

        private static void Before(HealthComponent __instance, out float __state) => __state = __instance.health + __instance.shield + __instance.barrier;

        private static void After(HealthComponent __instance, DamageInfo damageInfo, float __state)
        {
            int count = c.Count(__instance.body);
            // Every guard must pass: server only, at least one stack, an accepted positive hit, a
            // living target, a real drop in the pool, and a successful chance roll.
            if (!NetworkServer.active || count == 0 || damageInfo.rejected || damageInfo.damage <= 0 || !__instance.alive || __instance.health + __instance.shield + __instance.barrier >= __state || !UncommonItemSupport.Roll(c.Total("Trigger Chance (%)", count), __instance.body)) return;
            // For example, Totals of 10 and 3 with a HealingMaximum of 500 heal 10 + 500 × 3 / 100
            // = 25.
            __instance.Heal(c.Total("Healing", count) + BossItemSupport.HealingMaximum(__instance) * c.Total("Healing (%)", count) / 100f, damageInfo.procChainMask, true);
        }
    }
}
