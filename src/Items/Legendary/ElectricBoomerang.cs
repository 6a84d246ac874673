/*
 * Configures the stun boomerang through helpers aimed at GlobalEventManager.OnHitEnemy. The native
 * 15 chance literal is replaced by the configured stack total, the native 0.4 value is tied to a
 * Damage (%) setting, and the boomerang projectile prefab is registered with the config.
 */
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Legendary {
/// <summary>Electric Boomerang defaults with configurable trigger chance and damage, capped at 70 bounces.</summary>
internal static class ElectricBoomerang {
internal static void Init() => LegendaryConfigSupport.Register("StunAndPierce", Configure);
static void Configure(LegendaryConfig c) {
    c.Pair("Trigger Chance (%)", 15f, 0f, "Chance on hit, multiplied by the triggering hit's proc coefficient.", 1f);
    c.Values.Literal("RoR2.GlobalEventManager", "OnHitEnemy", 15f, () => c.Values.Total("Trigger Chance (%)", c.Values.Count(UncommonNative.Source)), "StunAndPierce", 0, 70);
    c.Count("RoR2.GlobalEventManager", "OnHitEnemy", "StunAndPierce", .4f, "Damage (%)", 300);
    c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/StunAndPierceBoomerang"));
}}}
