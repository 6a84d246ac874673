/*
 * Exposes Vile Censer values as settings through HallowedSupport. These cover static fields of the
 * tendril orb and the censer behaviour, each tied to the method that reads it, plus literals for
 * unstunnable activation chance, tendril speed, projectile spread and projectile chance. The
 * related orb and controller types are then passed to Assets.
 */
using Tweaks.Items.Uncommon;

namespace Tweaks.Items.Hallowed;

/// <summary>Exposes Vile Censer tendrils, activation, timing, velocity and projectile chance.</summary>
internal static class VileCenser
{
    private const string Body = "RoR2.CharacterBody";
    private const string Health = "RoR2.HealthComponent";
    private const string Events = "RoR2.GlobalEventManager";
    internal static void Init() => HallowedSupport.Register("VileCenser", Configure);

    private static void Configure(HallowedConfig c)
    {
        UncommonConfig v = c.Values;
        // The third argument names the reading method in the form Type|Method.
        c.StaticField("RoR2.Orbs.VileCenserTendrilOrb", "maxBranches", "RoR2.Orbs.VileCenserTendrilOrb|SearchForAdditionalTargets");
        c.StaticField("RoR2.Items.VileCenserBehavior", "initialRadius", "RoR2.Items.VileCenserBehavior|GetSphereRadius");
        c.StaticField("RoR2.Items.VileCenserBehavior", "radiusGrowthFactor", "RoR2.Items.VileCenserBehavior|GetSphereRadius");
        c.StaticField("RoR2.Items.VileCenserBehavior", "damageCoefficient", "RoR2.Items.VileCenserBehavior|GetTendrilDamage");
        c.StaticField("RoR2.Items.VileCenserBehavior", "damageCoefficientPerStack", "RoR2.Items.VileCenserBehavior|GetTendrilDamage");
        // The base chance and the per-stack chance both match the literal 25 and differ only in
        // their final argument, 0 or 1.
        c.Literal("RoR2.Items.VileCenserBehavior", "ChanceToActivateOnUnstunnableTarget", 25, "Unstunnable Target Chance (%)", 1, 0);
        c.Literal("RoR2.Items.VileCenserBehavior", "ChanceToActivateOnUnstunnableTarget", 25, "Unstunnable Target Chance Per Stack (%)", 1, 1);
        c.Literal("RoR2.Items.VileCenserBehavior", "OnDamageDealtServer", 55, "Tendril Speed", 1, 0);
        // Spread angle and projectile chance are read from two similarly named methods,
        // FireSmokeProjectiles and FireSmokeProjectile.
        c.Literal("RoR2.Items.VileCenserDamageController", "FireSmokeProjectiles", 45, "Projectile Spread Angle", 1, 0);
        c.Literal("RoR2.Items.VileCenserDamageController", "FireSmokeProjectile", 20, "Projectile Chance (%)", 1, 0);
        c.Assets("RoR2.Orbs.VileCenserTendrilOrb", "RoR2.Orbs.VileCenserTendrilOrb+<>c",
            "RoR2.Items.VileCenserBehavior", "RoR2.Items.VileCenserProjectileController", "RoR2.Items.VileCenserDamageController", "RoR2.Items.VileCenserDamageItem");
    }
}
