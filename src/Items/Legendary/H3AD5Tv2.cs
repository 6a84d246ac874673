/*
 * Exposes the stomp boots' tuning through the config without rewriting their logic. Each
 * StaticField call names a static field of one Headstompers state and the state methods, written
 * "Type|Method", that read it. Each Literal call targets a constant in one state method, with the
 * label naming the method and the constant. Assets lists the state and body-behavior types
 * involved, and the shockwave effect and controller prefabs are registered.
 */
using EntityStates.Headstompers;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.AddressableAssets;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Legendary {
/// <summary>H3AD5T v2 defaults with configurable charge, fall, stomp and cooldown values.</summary>
internal static class H3AD5Tv2 {
const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager";
internal static void Init() => LegendaryConfigSupport.Register("FallBoots", Configure);
static void Configure(LegendaryConfig c) {
    UncommonConfig value = c.Values;
    const string idle = "EntityStates.Headstompers.HeadstompersIdle", charge = "EntityStates.Headstompers.HeadstompersCharge",
        fall = "EntityStates.Headstompers.HeadstompersFall", cooldown = "EntityStates.Headstompers.HeadstompersCooldown";
    // The idle state's input delay is read in FixedUpdateAuthority.
    c.StaticField(idle, nameof(HeadstompersIdle.inputConfirmationDelay), idle + "|FixedUpdateAuthority");
    c.StaticField(charge, nameof(HeadstompersCharge.maxChargeDuration), charge + "|FixedUpdateAuthority");
    c.StaticField(charge, nameof(HeadstompersCharge.minVelocityY), charge + "|FixedUpdateAuthority");
    c.StaticField(charge, nameof(HeadstompersCharge.accelerationY), charge + "|FixedUpdateAuthority");
    c.StaticField(fall, nameof(HeadstompersFall.maxFallDuration), fall + "|FixedUpdateAuthority");
    c.StaticField(fall, nameof(HeadstompersFall.maxFallSpeed), fall + "|FixedUpdateAuthority");
    c.StaticField(fall, nameof(HeadstompersFall.maxDistance), fall + "|DoStompExplosionAuthority");
    // The initial fall speed is read once on entering the fall.
    c.StaticField(fall, nameof(HeadstompersFall.initialFallSpeed), fall + "|OnEnter");
    c.StaticField(fall, nameof(HeadstompersFall.accelerationY), fall + "|FixedUpdateAuthority");
    c.StaticField(fall, nameof(HeadstompersFall.minimumRadius), fall + "|DoStompExplosionAuthority");
    c.StaticField(fall, nameof(HeadstompersFall.maximumRadius), fall + "|DoStompExplosionAuthority");
    c.StaticField(fall, nameof(HeadstompersFall.minimumDamageCoefficient), fall + "|DoStompExplosionAuthority");
    c.StaticField(fall, nameof(HeadstompersFall.maximumDamageCoefficient), fall + "|DoStompExplosionAuthority");
    // seekCone is read both on entering the fall and during each authority update, so both methods
    // are listed.
    c.StaticField(fall, nameof(HeadstompersFall.seekCone), fall + "|OnEnter", fall + "|FixedUpdateAuthority");
    c.StaticField(cooldown, nameof(HeadstompersCooldown.baseDuration), cooldown + "|OnEnter");
    // The idle state's velocity constant of 2 in FixedUpdateAuthority.
    c.Literal(idle, "FixedUpdateAuthority", 2f, "Fixed Update Authority - velocity");
    c.Literal(fall, nameof(HeadstompersFall.OnEnter), 300f, "On Enter - maxDistanceFilter");
    // The stomp explosion holds two force constants, a base force of 200 and a bonus force of
    // 2000, each targeted separately.
    c.Literal(fall, "DoStompExplosionAuthority", 200f, "Do Stomp Explosion Authority - baseForce");
    c.Literal(fall, "DoStompExplosionAuthority", 2000f, "Do Stomp Explosion Authority - bonusForce");
    c.Assets(typeof(BaseHeadstompersState).FullName, typeof(HeadstompersIdle).FullName, typeof(HeadstompersCharge).FullName, typeof(HeadstompersFall).FullName, typeof(HeadstompersCooldown).FullName, typeof(HeadstomperBodyBehavior).FullName);
    c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/BootShockwave"));
    // The controller prefab is loaded from legacy resources at configuration time.
    c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/HeadstompersController"));
}}}
