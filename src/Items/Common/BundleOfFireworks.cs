/*
 * Reconfigures Bundle of Fireworks launchers and their projectiles, using its own config section
 * instead of the shared vanilla wrapper. A prefix on FireworkLauncher.FixedUpdate sets count,
 * damage, timing and spread once per launcher from the owner's item stack. A prefix on
 * ProjectileController.Start retunes each firework projectile's proc coefficient, speed, lifetime
 * and explosion. The projectile-derived entries are bound only after the game loads, because their
 * defaults are read from the vanilla prefab; until then they are null and the projectile hook
 * skips them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using Config;
using UnityEngine;

namespace Tweaks.Items.Common
{
    internal static class BundleOfFireworks
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> damage, extra, proc, chance, chanceStack, interval, spread;
        private static ConfigEntry<float> speed, radius, lifetime, procStack;
        private static ConfigEntry<float> cone;
        private static ConfigEntry<RoR2.BlastAttack.FalloffModel> falloff;
        private static ConfigEntry<int> count, countStack;
        private static GameObject projectile;

        internal static void Init()
        {
            string s = CommonItemSupport.Section("Bundle of Fireworks");
            enabled = CommonItemSupport.Enable(s);
            proc = CommonItemSupport.Num(s, "Proc Coefficient", 0, "Proc coefficient per firework. Default 0 prevents proc-chain lag.", 0, 100000);
            procStack = CommonItemSupport.Num(s, "Proc Coefficient Per Stack", 0, "Extra proc coefficient per additional stack.", 0, 100000);
            cone = CommonItemSupport.Num(s, "Launch Cone Angle", 10, "Launch cone angle in degrees, where supported by the native launcher. Vanilla field: 10.", 0, 100000);
            count = CommonItemSupport.Int(s, "Fireworks Launched", 8, "Fireworks from one stack. Vanilla: 8.", 0, 10000);
            countStack = CommonItemSupport.Int(s, "Extra Fireworks Per Stack", 0, "Extra fireworks per additional stack. Vanilla: 4.", 0, 10000);
            damage = CommonItemSupport.Num(s, "Damage (%)", 400, "First-stack damage per firework. Vanilla: 300%.", 0, 100000);
            extra = CommonItemSupport.Num(s, "Extra Damage Per Stack (%)", 200, "Extra damage per additional stack. Vanilla: 0%.", 0, 100000);
            chance = CommonItemSupport.Num(s, "Trigger Chance (%)", 100, "Chance per eligible interaction. Vanilla: 100%.", 0, 100);
            chanceStack = CommonItemSupport.Num(s, "Trigger Chance Per Stack (%)", 0, "Extra chance per additional stack.", 0, 100);
            interval = CommonItemSupport.Num(s, "Launch Interval", .1f, "Seconds between fireworks. Vanilla: 0.1.", .02f, 100000);
            spread = CommonItemSupport.Num(s, "Launch Spread Radius", 0, "Random horizontal launch-position radius. Vanilla prefab value is normally 0.", 0, 100000);
            if (!enabled.Value) return;
            var h = CommonItemSupport.Harmony("Fireworks");
            CommonItemSupport.Patch(h, typeof(FireworkLauncher), "FixedUpdate", typeof(BundleOfFireworks), "BeforeLauncher");
            CommonItemSupport.Patch(h, typeof(RoR2.Projectile.ProjectileController), "Start", typeof(BundleOfFireworks), "BeforeProjectile");
            // Runs at load so the launcher prefab can be read; it also stores the projectile
            // prefab that BeforeProjectile compares against.
            RoR2Application.onLoad += () =>
            {
                GameObject launcher = LegacyResourcesAPI.Load<GameObject>("Prefabs/FireworkLauncher");
                projectile = launcher.GetComponent<FireworkLauncher>().projectilePrefab;
                var simple = projectile.GetComponent<RoR2.Projectile.ProjectileSimple>();
                var explosion = projectile.GetComponent<RoR2.Projectile.ProjectileExplosion>();
                speed = CommonItemSupport.Num(s, "Projectile Speed", simple ? simple.desiredForwardSpeed : 0, "Projectile speed in metres per second; default from vanilla prefab.", 0, 100000);
                radius = CommonItemSupport.Num(s, "Explosion Radius", explosion ? explosion.blastRadius : 0, "Explosion radius in metres; default from vanilla prefab.", 0, 100000);
                // When the prefab has no ProjectileExplosion, the falloff default is the enum's
                // zero value and the radius default is 0.
                falloff = ConfigManager.Bind(s, "Explosion Falloff", explosion ? explosion.falloffModel : 0, "Damage falloff; default from vanilla prefab.");
                lifetime = CommonItemSupport.Num(s, "Projectile Lifetime", simple ? simple.lifetime : 8, "Maximum projectile lifetime in seconds, where supported by the projectile.", .02f, 100000);
            };
            CommonItemSupport.Text("ITEM_FIREWORK_DESC", () => "Activating an interactable launches <style=cIsDamage>" + ConfigManager.Get(count) + "</style> <style=cStack>(+" + ConfigManager.Get(countStack) + " per stack)</style> <style=cIsDamage>fireworks</style> for <style=cIsDamage>" + ConfigManager.Get(damage) + "%</style> <style=cStack>(+" + ConfigManager.Get(extra) + "% per stack)</style> damage each.");
        }

        /// <summary>
        /// Marks launchers already configured, so the prefix edits each one only on its first
        /// FixedUpdate; the weak table does not keep destroyed launchers alive.
        /// </summary>
        private static ConditionalWeakTable<FireworkLauncher, Seen> configured = new ConditionalWeakTable<FireworkLauncher, Seen>();
        private sealed class Seen { }

        private static void BeforeLauncher(FireworkLauncher __instance)
        {
            if (!CommonItemSupport.Active(enabled) || configured.TryGetValue(__instance, out _)) return;
            // The mark is added before the item check, so a launcher whose owner holds no Firework
            // is skipped on every later frame too.
            configured.Add(__instance, new Seen());
            var owner = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
            int item = CommonItemSupport.Count(owner, RoR2Content.Items.Firework);
            if (item <= 0) return;
            // A failed roll sets remaining to 0, so nothing launches. The chance total is a
            // percentage rolled against the owner's master, and the count from Linear is rounded
            // to the nearest integer.
            __instance.remaining = Util.CheckRoll(CommonItemSupport.Total(chance, chanceStack, item), owner.master) ? Mathf.RoundToInt(CommonItemSupport.Linear(item, ConfigManager.Get(count), ConfigManager.Get(countStack))) : 0;
            // Damage is configured as a percentage: a total of 400 gives a coefficient of 4.
            __instance.damageCoefficient = CommonItemSupport.Total(damage, extra, item) / 100f;
            __instance.launchInterval = ConfigManager.Get(interval);
            __instance.coneAngle = ConfigManager.Get(cone);
            __instance.randomCircleRange = ConfigManager.Get(spread);
        }
        private static void BeforeProjectile(RoR2.Projectile.ProjectileController __instance)
        {
            // Only projectiles with the prefab's catalog index are changed, and nothing happens
            // before the prefab is captured at load.
            if (!CommonItemSupport.Active(enabled) || !projectile || __instance.catalogIndex != projectile.GetComponent<RoR2.Projectile.ProjectileController>().catalogIndex) return;
            int itemCount = CommonItemSupport.Count(__instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null, RoR2Content.Items.Firework);
            // A missing owner or zero items is treated as one stack, so the first-stack proc value
            // still applies.
            __instance.procCoefficient = CommonItemSupport.Total(proc, procStack, Math.Max(1, itemCount));
            var simple = __instance.GetComponent<RoR2.Projectile.ProjectileSimple>();
            // Speed and lifetime are applied only once the load-time entries exist and the
            // projectile has a ProjectileSimple.
            if (simple && speed != null)
            {
                simple.desiredForwardSpeed = ConfigManager.Get(speed);
                if (lifetime != null) simple.lifetime = ConfigManager.Get(lifetime);
            }
            // Inactive children are included. Each explosion's blast proc coefficient is set to 1,
            // while radius and falloff follow the config once those entries are bound.
            foreach (RoR2.Projectile.ProjectileExplosion child in __instance.GetComponentsInChildren<RoR2.Projectile.ProjectileExplosion>(true))
            {
                child.blastProcCoefficient = 1;
                if (radius != null) child.blastRadius = ConfigManager.Get(radius);
                if (falloff != null) child.falloffModel = ConfigManager.Get(falloff);
            }
        }
    }
}
