/*
 * Lets registered projectiles take their speed, lifetime, blast radius, blast proc coefficient
 * and, optionally, proc coefficient from config. RegisterLoaded records a rule, creates config
 * numbers defaulting to the prefab's values, and hooks ProjectileController.Start the first time
 * it is called. At Start, a projectile whose name begins with a rule's prefab name, and whose
 * owner holds that rule's item, is given the configured values.
 */
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Uncommon;

internal static class UncommonProjectiles
{
    static readonly List<Rule> rules = new();
    static bool installed;
    /// <summary>
    /// Loading waits for RoR2Application.onLoad. A prefab that fails to load is then ignored by
    /// RegisterLoaded.
    /// </summary>
    internal static void Register(UncommonConfig config, string path) => RoR2.RoR2Application.onLoad += () => RegisterLoaded(config, LegacyResourcesAPI.Load<GameObject>(path));
    internal static void RegisterLoaded(UncommonConfig config, GameObject prefab, string countItem = null)
    {
        if (!config.Enabled.Value || !prefab) return;
        ProjectileController controller = prefab.GetComponent<ProjectileController>();
        ProjectileSimple simple = prefab.GetComponent<ProjectileSimple>();
        ProjectileImpactExplosion explosion = prefab.GetComponent<ProjectileImpactExplosion>();
        // The counted item defaults to the config's own item name, and the prefab's values are
        // captured before anything changes.
        Rule rule = new() { Config = config, Prefab = prefab, CountItem = countItem ?? config.ItemName, Proc = controller ? controller.procCoefficient : 0, Speed = simple ? simple.desiredForwardSpeed : 0, Lifetime = simple ? simple.lifetime : 0, Radius = explosion ? explosion.blastRadius : 0, Explosive = explosion };
        rules.Add(rule);
        if (simple) { config.N("Projectile Speed", simple.desiredForwardSpeed, "Projectile speed in metres per second. Vanilla: " + simple.desiredForwardSpeed + ".", 0, 100000); config.N("Projectile Lifetime", simple.lifetime, "Projectile lifetime in seconds. Vanilla: " + simple.lifetime + ".", 0, 100000); }
        if (explosion) { config.N("Explosion Radius", explosion.blastRadius, "Explosion radius in metres. Vanilla: " + explosion.blastRadius + ".", 0, 100000); config.N("Explosion Proc Coefficient", explosion.blastProcCoefficient, "Explosion proc multiplier. Vanilla: " + explosion.blastProcCoefficient + ".", 0, 100000); }
        // installed keeps the Start hook single however many prefabs register.
        if (!installed) { installed = true; UncommonItemSupport.Patch(typeof(ProjectileController), "Start", typeof(UncommonProjectiles), null, nameof(Start)); }
    }
    static void Start(ProjectileController __instance)
    {
        ProjectileController projectile = __instance;
        CharacterBody body = projectile.owner ? projectile.owner.GetComponent<CharacterBody>() : null;
        if (!body || !body.inventory) return;
        foreach (Rule rule in rules)
        {
            UncommonConfig c = rule.Config;
            // The prefix comparison lets instantiated copies, whose names gain a suffix such as
            // (Clone), match their prefab.
            if (!c.Active || !projectile.name.StartsWith(rule.Prefab.name, StringComparison.Ordinal)) continue;
            int count = body.inventory.GetItemCountEffective(ItemCatalog.FindItemIndex(rule.CountItem));
            if (count <= 0) continue;
            // Proc coefficient changes only when the config defines it, and it scales with item
            // count through Total. The other values are flat, and if several rules match, the
            // later ones overwrite the earlier.
            if (c.Numbers.ContainsKey("Proc Coefficient")) projectile.procCoefficient = c.Total("Proc Coefficient", count);
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (simple) { simple.desiredForwardSpeed = c.F("Projectile Speed"); simple.lifetime = c.F("Projectile Lifetime"); }
            ProjectileImpactExplosion explosion = projectile.GetComponent<ProjectileImpactExplosion>();
            if (explosion) { explosion.blastRadius = c.F("Explosion Radius"); explosion.blastProcCoefficient = c.F("Explosion Proc Coefficient"); }
        }
    }
    sealed class Rule { internal UncommonConfig Config; internal GameObject Prefab; internal string CountItem; internal float Proc; internal float Speed; internal float Lifetime; internal float Radius; internal bool Explosive; }
}
