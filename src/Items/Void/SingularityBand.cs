/*
 * Configures the ElementalRingVoid item: black-hole damage, cooldown, proc coefficient, radius,
 * fuse delay, and the hit damage needed to trigger it. Init registers values against
 * GlobalEventManager.ProcessHitEnemy, scaled by the source's stack count, and, if the item is
 * enabled at startup, patches ProjectileController.Start with Start. Start then adjusts each
 * spawned projectile whose name begins with ElementalRingVoid. It sets the explosion radius and
 * proc coefficient, the black hole's fuse and lifetime, and any RadialForce radius, using
 * reflection on component type names.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Void;

// इ❯✿ Singularity Band (ElementalRingVoid) ✿❮ इ
// Trigger damage, cooldown, damage, proc, fuse and radius ∘₊✧──◦ ୨୧ ◦──✧₊∘
internal static class SingularityBand {
    private static UncommonConfig c;

    internal static void Init() {
        UncommonItemSupport.Ensure();
        c = new UncommonConfig("Singularity Band", "ElementalRingVoid", true, "Void");
        c.Pair("Damage (%)", 300f, 200f,
            "Black-hole explosion TOTAL damage. Vanilla: 100% +100% per stack.", 0f);
        c.Pair("Cooldown", 15f, 0f,
            "Seconds between activations. Vanilla: 20 seconds. Fractional values are rounded down by the native timed-buff counter.", 1f);
        c.Pair("Proc Coefficient", 1f, 0f,
            "Explosion proc coefficient. Vanilla: 1.", 0f);
        c.Pair("Radius", 15f, 0f,
            "Explosion radius in metres. Vanilla: 15.", 0f);
        c.N("Explosion Delay", 5f, "Seconds before the black hole explodes. Vanilla: 5.", .01f, 100000f);
        c.N("Trigger Damage Threshold (%)", 400f, "Minimum triggering hit damage relative to base damage. Vanilla: 400%.", 0f, 100000f);
        c.NativeCount("RoR2.GlobalEventManager", "ProcessHitEnemy", 1f, "Damage (%)", 100f, null);
        // The native cooldown value 20 is paired with the Cooldown total for the source's stack
        // count.
        c.Literal("RoR2.GlobalEventManager", "ProcessHitEnemy", 20f,
            () => c.Total("Cooldown", c.Count(UncommonNative.Source)),
            "ElementalRingVoidReady", 0, 80);
        // The threshold setting is used only while the source holds the item and lacks
        // ElementalRingsReady; otherwise the native 4 is kept. The percentage is divided by 100,
        // so 400 gives 4.
        c.Literal("RoR2.GlobalEventManager", "ProcessHitEnemy", 4f,
            () => c.Count(UncommonNative.Source) > 0 &&
                  !UncommonNative.Source.HasBuff(RoR2Content.Buffs.ElementalRingsReady)
                ? c.F("Trigger Damage Threshold (%)") / 100f : 4f,
            "StickyBomb", 0, 250);
        if (c.Enabled.Value) {
            UncommonItemSupport.Patch(typeof(ProjectileController), "Start",
                typeof(SingularityBand), nameof(Start), null);
        }

        c.Text(
            () => "Hits that deal more than " + c.V("Trigger Damage Threshold (%)", "%", "cIsDamage") +
                  " damage create a <style=cIsUtility>black hole</style> that draws enemies within " +
                  c.V("Radius", "m", "cIsUtility") + " into its center. Lasts <style=cIsUtility>" +
                  c.F("Explosion Delay").ToString("0.##") + " seconds</style> before collapsing, dealing " +
                  c.V("Damage (%)", "%", "cIsDamage") + " TOTAL damage. Recharges every " +
                  c.V("Cooldown", " seconds", "cIsUtility") +
                  ". <style=cIsVoid>Corrupts all Runald's and Kjaro's Bands</style>.",
            () => "High damage hits create an exploding black hole. Recharges over time. " +
                  "<style=cIsVoid>Corrupts all Runald's and Kjaro's Bands</style>.");
    }

    private static void Start(ProjectileController __instance) {
        // Projectiles are told apart by name prefix, so any projectile whose name starts with
        // ElementalRingVoid is handled, and all others return at once.
        if (!__instance.name.StartsWith("ElementalRingVoid")) {
            return;
        }

        // The owner's stack count drives the totals. An owner without a body, or one holding none
        // of the item, leaves the projectile untouched.
        int count = c.Count(__instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null);
        if (count == 0) {
            return;
        }

        // The controller's own proc coefficient is fixed at 1, while the configured value goes on
        // the explosion component instead.
        __instance.procCoefficient = 1f;
        ProjectileExplosion e = __instance.GetComponent<ProjectileExplosion>();
        if (e) {
            e.blastRadius = c.Total("Radius", count);
            e.blastProcCoefficient = c.Total("Proc Coefficient", count);
        }

        // Components are matched by type name, and their fields are set through reflection; the ?.
        // skips a component whose field lookup returns null. Fuse and lifetime both take the
        // unscaled Explosion Delay, and only for black-hole projectiles. The RadialForce radius
        // uses the same stack-scaled Radius as the blast.
        foreach (var component in __instance.GetComponents<Component>()) {
            if (__instance.name.StartsWith("ElementalRingVoidBlackHole") && component.GetType().Name == "ProjectileFuse") {
                ReflectionTools.Field(component.GetType(), "fuse")
                    ?.SetValue(component, c.F("Explosion Delay"));
            }

            if (__instance.name.StartsWith("ElementalRingVoidBlackHole") &&
                component.GetType().Name == "ProjectileImpactExplosion") {
                ReflectionTools.Field(component.GetType(), "lifetime")
                    ?.SetValue(component, c.F("Explosion Delay"));
            }

            if (component.GetType().Name == "RadialForce") {
                ReflectionTools.Field(component.GetType(), "radius")?.SetValue(component, c.Total("Radius", count));
            }
        }
    }
}
