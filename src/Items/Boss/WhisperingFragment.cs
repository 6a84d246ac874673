/*
 * Makes Whispering Fragment's kill threshold, wisp damage, charges, spawn interval and orbit
 * radius configurable. Field redirects read the config inside the wisp behaviour and the
 * projectile controller. When the item is enabled, a prefix takes over kill counting. Two
 * postfixes set projectile charges: a base value when the controller is enabled, then a
 * stack-scaled value once its owner is acquired.
 */
using HarmonyLib;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using System;
using System.Reflection;
using Tweaks.Items.Uncommon;
using UnityEngine;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class WhisperingFragment
    {
        private static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Whispering Fragment", "WispOnKill", false);
            c.N("Kills Required", 5, "Kills required to create a wisp. Vanilla: 5.", 1, 100000);
            c.Pair("Wisp Damage (%)", 360, 0, "Damage dealt by each wisp projectile as a percentage of base damage. Vanilla: 360%.");
            c.Pair("Wisp Charges", 2, 1, "Projectile charges for each wisp. Vanilla: 2 +1 per stack.");
            c.N("Wisp Spawn Interval (Seconds)", .1f, "Time between spawning wisps. Vanilla: 0.1 seconds.", .01f, 100000);
            c.N("Orbit Radius (Metres)", 2, "Base orbit radius. Vanilla: 2 metres.", 0, 100000);
            c.N("Orbit Radius Per Stack (Metres)", .25f, "Orbit radius added per stack. Vanilla: 0.25 metres.", 0, 100000);
            c.Field("RoR2.Items.WispOnKillBehavior", "FixedUpdate", "wispSpawnInterval", () => c.F("Wisp Spawn Interval (Seconds)"));
            c.Field("RoR2.Items.WispOnKillBehavior", "InitializeOrbiter", "baseOrbitRadius", () => c.F("Orbit Radius (Metres)"));
            c.Field("RoR2.Items.WispOnKillBehavior", "InitializeOrbiter", "orbitRadiusPerStack", () => c.F("Orbit Radius Per Stack (Metres)"));
            c.N("Wisp Charges Per Stack", 1, "Additional projectile charges per item stack. Vanilla: +1.", 0, 100000);
            // Damage is configured as a percentage, so the default 360 reaches the controller as
            // 3.6.
            c.Field("RoR2.Projectile.WispOnKillProjectileController", "InternalFireWisp", "baseDamageCoefficient", () => c.F("Wisp Damage (%)") / 100);
            // The three method patches are applied only if the item is enabled at Init.
            if (c.Enabled.Value)
            {
                Type behavior = typeof(CharacterBody).Assembly.GetType("RoR2.Items.WispOnKillBehavior", true);
                // Kill is passed as the prefix argument, so it runs before the game's
                // OnCharacterDeath and can skip it.
                UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(behavior, "OnCharacterDeath"), new HarmonyMethod(typeof(WhisperingFragment), nameof(Kill)));
                UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(WispOnKillProjectileController), "OnEnable"), postfix: new HarmonyMethod(typeof(WhisperingFragment), nameof(ChargesBase)));
                UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(WispOnKillProjectileController), "AcquireOwner"), postfix: new HarmonyMethod(typeof(WhisperingFragment), nameof(ChargesStack)));
            }
            c.Text(() => "Killing " + c.F("Kills Required").ToString("0") + " enemies creates a wisp. Wisps deal " + c.V("Wisp Damage (%)", "%", "cIsDamage") + " damage and have " + c.V("Wisp Charges", " charges", "cIsDamage") + ".", () => "Killing enemies creates wisps.");
        }
        /// <summary>
        /// Reimplements the kill counter for kills made by the item holder. It returns true,
        /// letting the original run, when the holder can't be read or someone else made the kill.
        /// Otherwise it updates the counters itself and returns false so the original is skipped.
        /// </summary>
        private static bool Kill(WispOnKillBehavior __instance, DamageReport damageReport)
        {
            // The holder is read by reflection through BaseItemBodyBehavior's body property. If
            // the property isn't found, the result is null and the original handles the kill.
            CharacterBody body = ReflectionTools.Property(typeof(BaseItemBodyBehavior), "body")?.GetValue(__instance, null) as CharacterBody;
            if (!body || damageReport.attackerBody != body) return true;
            Type t = __instance.GetType();
            FieldInfo killField = AccessTools.Field(t, "killCount");
            FieldInfo wispsField = AccessTools.Field(t, "wispsToSpawn");
            int kills = (int)killField.GetValue(__instance) + 1;
            // The threshold is rounded and at least 1. With 5 required, the fifth kill queues one
            // wisp and resets the count to 0, and a setting of 2.6 rounds to 3.
            if (kills >= Mathf.Max(1, Mathf.RoundToInt(c.F("Kills Required"))))
            {
                wispsField.SetValue(__instance, (int)wispsField.GetValue(__instance) + 1);
                kills = 0;
            }
            killField.SetValue(__instance, kills);
            // The counter buff mirrors the stored kill count, so it shows 0 right after a wisp is
            // queued.
            body.SetBuffCount(DLC4Content.Buffs.WispOnKillCounter.buffIndex, kills);
            return false;
        }

        /// <summary>
        /// Sets the base charges when the projectile is enabled, rounded and never below 0.
        /// ChargesStack may replace this value once the owner is acquired.
        /// </summary>
        private static void ChargesBase(WispOnKillProjectileController __instance) => __instance.charges = Mathf.Max(0, Mathf.RoundToInt(c.F("Wisp Charges")));

        private static void ChargesStack(WispOnKillProjectileController __instance, ProjectileController controller)
        {
            // The body is null when the controller or its owner is missing, and c.Count is then
            // called with null.
            CharacterBody body = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            int count = c.Count(body);
            // Without stacks, the base from OnEnable stands. For example, 2 base plus 1 per additional
            // stack at 3 stacks gives 4.
            if (count > 0) __instance.charges = Mathf.Max(0, Mathf.RoundToInt(c.F("Wisp Charges") + c.F("Wisp Charges Per Stack") * (count - 1)));
        }
    }
}
