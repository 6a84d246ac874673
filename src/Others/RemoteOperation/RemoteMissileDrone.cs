/*
 * Gives a player-controlled drone four skills built on the game's existing missile projectiles: a
 * cursor-guided missile, target painting that fires homing volleys on release, a sticky bomb
 * detonated by a second press, and a designated-area missile barrage. Bind creates the config
 * entries, Register builds the skill definitions and installs three Harmony patches once, Refresh
 * pushes config values into those definitions and their texts, and Install adds the state machines
 * and skills to a drone prefab. Each launch goes through Fire, which sets static pending fields
 * that the projectile-initialization postfix reads to reshape the new projectile. Sticky bomb
 * state is shared per drone through static collections.
 */
namespace Tweaks.Others.RemoteOperation;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Drone.DroneWeapon;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using Tweaks.ModCompatibility;
using Tweaks.Survivors;
using UnityEngine;
using UnityEngine.Networking;
using ConfigManager = Config.ConfigManager;
using Object = UnityEngine.Object;

/// <summary>
/// All config entries, cached prefabs and per-drone bookkeeping live in static fields, so every
/// drone in the process shares them; the per-drone collections are keyed by the body or its
/// GameObject.
/// </summary>
internal static class RemoteMissileDrone
{
    /// <summary>
    /// Prefix of every config section; each skill's section appends its own suffix, such as " -
    /// Guided Missile".
    /// </summary>
    private const string Root = "Remote Operation - Missile Drone";
    /// <summary>
    /// Names of the four entity state machines that Install adds; each skill definition activates
    /// on its own machine, and barrageConfirm reuses PrimaryMachine.
    /// </summary>
    private const string PrimaryMachine = "MELREVEXMissilePrimary";
    private const string SecondaryMachine = "MELREVEXMissileSecondary";
    private const string UtilityMachine = "MELREVEXMissileUtility";
    private const string SpecialMachine = "MELREVEXMissileSpecial";
    /// <summary>
    /// The master flag and the four per-skill flags are bound as startup values and read through
    /// .Value; the numeric entries below are read through ConfigManager.Get at the moment they are
    /// used.
    /// </summary>
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<bool> primaryEnabled;
    private static ConfigEntry<bool> secondaryEnabled;
    private static ConfigEntry<bool> utilityEnabled;
    private static ConfigEntry<bool> specialEnabled;
    private static ConfigEntry<float> primaryDamage;
    private static ConfigEntry<float> primaryRadius;
    private static ConfigEntry<float> primaryHitboxScale;
    private static ConfigEntry<float> primaryProc;
    private static ConfigEntry<float> primaryInterval;
    private static ConfigEntry<float> primaryRange;
    private static ConfigEntry<float> primaryTurnSpeed;
    private static ConfigEntry<float> secondaryDamage;
    private static ConfigEntry<float> secondaryRadius;
    private static ConfigEntry<float> secondaryProc;
    private static ConfigEntry<float> secondaryCooldown;
    private static ConfigEntry<float> secondaryReuseDelay;
    private static ConfigEntry<float> paintRange;
    private static ConfigEntry<float> paintAngle;
    private static ConfigEntry<float> paintInterval;
    private static ConfigEntry<float> launchInterval;
    private static ConfigEntry<int> missilesPerMark;
    private static ConfigEntry<int> maximumMarks;
    private static ConfigEntry<float> bombDamage;
    private static ConfigEntry<float> bombRadius;
    private static ConfigEntry<float> bombProc;
    private static ConfigEntry<float> bombCooldown;
    private static ConfigEntry<float> bombLaunchSpeed;
    private static ConfigEntry<float> bombGravityScale;
    private static ConfigEntry<float> bombVisualScale;
    private static ConfigEntry<float> bombEnemyForce;
    private static ConfigEntry<float> bombSelfImpulse;
    private static ConfigEntry<float> bombLifetime;
    private static ConfigEntry<float> bombDetonationDelay;
    private static ConfigEntry<float> bombVfxScaleMultiplier;
    private static ConfigEntry<float> specialDamage;
    private static ConfigEntry<float> specialRadius;
    private static ConfigEntry<float> specialProc;
    private static ConfigEntry<float> specialCooldown;
    private static ConfigEntry<float> barrageRange;
    private static ConfigEntry<float> barrageAreaRadius;
    private static ConfigEntry<float> barrageInterval;
    private static ConfigEntry<float> barrageFlightHeight;
    private static ConfigEntry<int> barrageCount;
    /// <summary>
    /// Skill definitions created by Register; Refresh, Install and OnProjectileInitialized test
    /// primary to tell whether registration ran.
    /// </summary>
    private static SkillDef primary;
    private static SkillDef secondary, utility, special, barrageConfirm, bombDetonate;
    /// <summary>
    /// Lazily filled by MissilePrefab and PainterProjectile; OnProjectileInitialized compares each
    /// fired prefab against these references to decide whether a projectile belongs to these
    /// skills.
    /// </summary>
    private static GameObject nativeProjectile, nativeMuzzleFlash, painterProjectile;
    /// <summary>
    /// patched keeps the Harmony patches from being applied twice if Register runs again; each
    /// warned flag limits its log warning to once per process, and warnedMissingExplosion is shared
    /// by two different messages.
    /// </summary>
    private static bool patched, warnedMissingProjectile, warnedMissingExplosion;
    /// <summary>
    /// Returns one cached clone of the painter crosshair, building it on first call; null when no
    /// original is supplied and nothing is cached yet.
    /// </summary>
    private static GameObject GetMissilePainterCrosshair(GameObject original)
    {
        if (missilePainterCrosshairPrefab)
            return missilePainterCrosshairPrefab;
        if (!original)
            return null;
        // Works on a clone so the original crosshair prefab keeps its behaviour for whatever else
        // uses it.
        var clone = Object.Instantiate(original);
        clone.name = "melreVex Missile Painting Crosshair";
        // The clone is held in a static field, so it must survive scene loads.
        Object.DontDestroyOnLoad(clone);
        var controller = clone.GetComponent<RoR2.UI.CrosshairController>();
        if (controller != null && controller.skillStockSpriteDisplays != null)
        {
            var displays = controller.skillStockSpriteDisplays;
            for (var i = 0; i < displays.Length; i++)
            {
                var display = displays[i];
                // Every stock display is pointed at the Secondary slot, which holds Missile
                // Painting's stock.
                display.skillSlot = SkillSlot.Secondary;
                if (display.target && display.target.name == "ReadyContainer")
                {
                    // With both bounds at int.MaxValue the display counts as valid only at that
                    // exact stock, so in practice it does not drive ReadyContainer;
                    // MissilePaintingCrosshair does instead.
                    display.minimumStockCountToBeValid = int.MaxValue;
                    display.maximumStockCountToBeValid = int.MaxValue;
                }
                // The edited entry is stored back into the array.
                displays[i] = display;
            }
        }
        // Added last so its Awake can find ReadyContainer among the clone's children.
        clone.AddComponent<MissilePaintingCrosshair>();
        missilePainterCrosshairPrefab = clone;
        return clone;
    }
    /// <summary>
    /// Drives the crosshair's ReadyContainer from painting progress instead of skill stock; the
    /// high execution order runs its LateUpdate after components with lower order, so its SetActive
    /// call lands after theirs each frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class MissilePaintingCrosshair : MonoBehaviour
    {
        private RoR2.UI.HudElement hudElement;
        private GameObject readyContainer;

        /// <summary>
        /// Caches the HUD element and the first descendant named ReadyContainer, including inactive
        /// ones; if none is found, LateUpdate does nothing.
        /// </summary>
        private void Awake()
        {
            hudElement = GetComponent<RoR2.UI.HudElement>();
            foreach (var transform in GetComponentsInChildren<Transform>(true))
            {
                if (transform.name != "ReadyContainer")
                    continue;
                readyContainer = transform.gameObject;
                break;
            }
        }

        private void LateUpdate()
        {
            if (!readyContainer || !hudElement)
                return;
            var body = hudElement.targetCharacterBody;
            // ReadyContainer shows only while the HUD's current body has at least one mark
            // recorded in paintedTargetCounts, which MissilePainting writes while painting and
            // removes on exit.
            readyContainer.SetActive(body && paintedTargetCounts.TryGetValue(body, out var count) && count > 0);
        }
    }
    private static GameObject missilePainterCrosshairPrefab;
    /// <summary>
    /// Attached by OnProjectileInitialized to Guided Missile and Barrage projectiles that lack a
    /// ProjectileExplosion; OnSingleTargetMissileImpact reads it to fire a configured blast, and
    /// detonated keeps a second impact from firing another.
    /// </summary>
    private sealed class ConfiguredMissileBlast : MonoBehaviour
    {
        internal float radius;
        internal GameObject effectPrefab;
        internal DamageSource source;
        internal bool detonated;
    }

    /// <summary>
    /// Lives on the barrage area indicator and destroys it once launching has finished and every
    /// tracked missile has gone. Example: 20 missiles tracked, FinishLaunching called, then the
    /// twentieth MissileFinished brings the count to 0 and the indicator is destroyed.
    /// </summary>
    public sealed class BarrageMarkerLifetime : MonoBehaviour
    {
        private int activeMissiles;
        private bool launchComplete;

        /// <summary>
        /// Called once per barrage missile from OnProjectileInitialized, during the Fire call that
        /// creates it.
        /// </summary>
        internal void TrackMissile() => activeMissiles++;

        internal void MissileFinished()
        {
            // Floored at zero, so an extra finish call cannot drive the count negative.
            activeMissiles = Mathf.Max(0, activeMissiles - 1);
            TryComplete();
        }

        internal void FinishLaunching()
        {
            launchComplete = true;
            TryComplete();
        }

        /// <summary>
        /// Both conditions are needed: with launchComplete alone the indicator would vanish under
        /// missiles still in the air, and with the count alone it would vanish between launches,
        /// when the count briefly returns to 0.
        /// </summary>
        private void TryComplete()
        {
            if (launchComplete && activeMissiles == 0)
                Destroy(gameObject);
        }
    }

    /// <summary>
    /// Reports to its marker whenever the missile object is destroyed, whether by impact, lifetime
    /// expiry or anything else.
    /// </summary>
    public sealed class BarrageMissileLifetime : MonoBehaviour
    {
        internal BarrageMarkerLifetime marker;

        private void OnDestroy()
        {
            if (marker)
                marker.MissileFinished();
        }
    }
    /// <summary>
    /// Set by Fire only around its FireProjectile calls and restored afterwards; the
    /// InitializeProjectile postfix reads them so a projectile initialized during that call learns
    /// its damage source, barrage impact point and marker.
    /// </summary>
    private static DamageSource? pendingLaunchSource;
    private static bool pendingBarrageImpact;
    private static Vector3 pendingBarragePoint;
    private static BarrageMarkerLifetime pendingBarrageMarker;

    /// <summary>
    /// Replaces the native homing movement of Guided Missile and Barrage projectiles. Guided
    /// missiles turn toward the owner's cursor while Primary is held; barrage missiles climb
    /// straight up, cruise above the impact point, then dive onto it. Both keep their speed by
    /// rewriting the Rigidbody velocity along transform.forward each physics step.
    /// </summary>
    public sealed class NonHomingMissileFlight : MonoBehaviour
    {
        internal CharacterBody owner;
        internal bool guideWithPrimary;
        internal bool barrageFlight;
        internal Vector3 barrageImpactPoint;
        private Vector3 descentDirection = Vector3.down;
        internal float barrageCruiseAltitude;
        private int barragePhase;
        private bool barrageCollisionEnabled = true;
        private Collider[] barrageColliders;
        private Behaviour[] barrageImpactBehaviours;
        private float age;

        /// <summary>
        /// Turns the missile's colliders and every impact behaviour on or off together, so a
        /// barrage missile neither collides nor triggers impacts while climbing and cruising. It
        /// only acts on barrage flights and when the requested state differs from the current one.
        /// </summary>
        internal void SetBarrageCollisionEnabled(bool enabled)
        {
            if (!barrageFlight || barrageCollisionEnabled == enabled)
                return;
            // Component lists are gathered once, including inactive children, and reused for each
            // later toggle.
            if (barrageColliders == null)
                barrageColliders = GetComponentsInChildren<Collider>(true);
            if (barrageImpactBehaviours == null)
            {
                var impactBehaviours = new List<Behaviour>();
                foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour && behaviour is IProjectileImpactBehavior)
                        impactBehaviours.Add(behaviour);
                }
                barrageImpactBehaviours = impactBehaviours.ToArray();
            }
            foreach (var behaviour in barrageImpactBehaviours)
            {
                if (behaviour)
                    behaviour.enabled = enabled;
            }
            foreach (var collider in barrageColliders)
            {
                if (collider)
                    collider.enabled = enabled;
            }
            barrageCollisionEnabled = enabled;
        }
        internal float flightSpeed, lifeTime;

        private Rigidbody projectileBody;

        /// <summary>
        /// The body may be missing; the velocity write in FixedUpdate is then skipped.
        /// </summary>
        private void Awake() => projectileBody = GetComponent<Rigidbody>();

        private void FixedUpdate()
        {
            // Steering and lifetime run only on the server.
            if (!NetworkServer.active)
                return;
            age += Time.fixedDeltaTime;
            // A lifeTime of 0 or less disables this expiry.
            if (lifeTime > 0f && age >= lifeTime)
            {
                Destroy(gameObject);
                return;
            }

            if (barrageFlight)
            {
                Vector3 direction;
                switch (barragePhase)
                {
                    // Phase 0 aims at the point straight above the missile at cruise altitude,
                    // giving a vertical climb.
                    case 0:
                        direction = new Vector3(transform.position.x, barrageCruiseAltitude, transform.position.z);
                        // Switches to cruising 2 m below cruise altitude instead of waiting to
                        // reach it exactly. Example: cruise altitude 70, y = 68.5, so 68.5 >= 68
                        // switches the phase.
                        if (transform.position.y >= barrageCruiseAltitude - 2f)
                        {
                            barragePhase = 1;
                            direction = new Vector3(barrageImpactPoint.x, barrageCruiseAltitude, barrageImpactPoint.z);
                        }
                        break;
                    case 1:
                        direction = new Vector3(barrageImpactPoint.x, barrageCruiseAltitude, barrageImpactPoint.z);
                        // Only horizontal distance counts. Once the missile is within 2.5 m of the
                        // impact point in the XZ plane it starts the dive.
                        if (Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(barrageImpactPoint.x, barrageImpactPoint.z)) < 2.5f)
                        {
                            barragePhase = 2;
                            var toImpact = barrageImpactPoint - transform.position;
                            // Dives toward the actual impact point; if it is almost at the
                            // missile's position, or the aim would not point downward, the dive
                            // goes straight down instead.
                            descentDirection = toImpact.sqrMagnitude > 0.001f ? toImpact.normalized : Vector3.down;
                            if (descentDirection.y >= -0.01f)
                                descentDirection = Vector3.down;
                            // Collision and impact behaviours come back on only for the dive,
                            // after being turned off when the missile was set up.
                            SetBarrageCollisionEnabled(true);
                            // A point 1000 m along the dive direction, so the look direction
                            // computed below equals descentDirection.
                            direction = transform.position + descentDirection * 1000f;
                        }
                        break;
                    default:
                        direction = transform.position + descentDirection * 1000f;
                        break;
                }
                // direction holds a target point, not a direction; the heading is the offset from
                // the missile to it, skipped when that offset is nearly zero.
                var desiredDirection = direction - transform.position;
                if (desiredDirection.sqrMagnitude > 0.001f)
                    transform.rotation = Util.QuaternionSafeLookRotation(desiredDirection.normalized);
            }
            else if (guideWithPrimary && owner && owner.inputBank && owner.inputBank.skill1.down)
            {
                // Guided missiles steer only while the owner's Primary is held; otherwise they
                // keep their current heading.
                var input = owner.inputBank;
                var ray = new Ray(input.aimOrigin, input.aimDirection);
                // Range is floored at 10 m; with no valid hit the missile aims at the ray's end
                // point.
                var maximum = Mathf.Max(10f, ConfigManager.Get<float>(RemoteMissileDrone.primaryRange));
                var target = ray.GetPoint(maximum);
                // All layers, triggers included, so trigger hurtboxes can be aimed at; the loop
                // below filters out the rest.
                var hits = Physics.RaycastAll(ray, maximum, ~0, QueryTriggerInteraction.Collide);
                float closest = float.PositiveInfinity;
                foreach (var hit in hits)
                {
                    // Keeps the nearest hit beyond 0.1 m that survives the filters below, whatever
                    // order RaycastAll returns them in.
                    if (!hit.collider || hit.distance <= 0.1f || hit.distance >= closest)
                        continue;
                    // A drone's aim ray can begin inside its own collider set. Never
                    // allow a missile to "target" itself or the owner.
                    if (hit.collider.transform.IsChildOf(owner.transform))
                        continue;
                    // Skips any projectile, including this missile and its siblings.
                    if (hit.collider.GetComponentInParent<ProjectileController>())
                        continue;
                    // A trigger counts only when it is itself a hurtbox.
                    if (hit.collider.isTrigger && !hit.collider.GetComponent<HurtBox>())
                        continue;
                    closest = hit.distance;
                    target = hit.point;
                }
                var toward = target - transform.position;
                if (toward.sqrMagnitude > 0.01f)
                {
                    // Turn rate in degrees per second is converted to a per-step angle. Example:
                    // 240°/s with a 0.02 s step allows 4.8° of turn per step; magnitude change is
                    // 0 because only the direction matters.
                    var next = Vector3.RotateTowards(transform.forward, toward.normalized, Mathf.Max(0f, ConfigManager.Get<float>(RemoteMissileDrone.primaryTurnSpeed)) * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
                    transform.rotation = Util.QuaternionSafeLookRotation(next);
                }
            }
            // Runs for guided and barrage missiles alike; a kinematic body is left to move on its
            // own.
            if (projectileBody && !projectileBody.isKinematic)
                projectileBody.velocity = transform.forward * flightSpeed;
        }
    }

    /// <summary>
    /// The five entity state types declared in this class.
    /// </summary>
    internal static readonly Type[] States = { typeof(GuidedMissile), typeof(MissilePainting), typeof(StickyBombCast), typeof(StickyBombDetonate), typeof(MissileBarrage) };
    /// <summary>
    /// A marker colour put on explosion effects spawned by SpawnMissileExplosion, so the Reset
    /// patch can tell them apart from every other missile explosion.
    /// </summary>
    private static readonly Color missileBlastVisualTag = new(0.137f, 0.271f, 0.619f, 0.913f);

    /// <summary>
    /// True only for an effect whose object name starts with MissileExplosionVFX and whose effect
    /// colour matches the marker on every channel within 0.002.
    /// </summary>
    private static bool IsMissileVisual(EffectComponent component)
    {
        if (!component || component.effectData == null || !component.gameObject.name.StartsWith("MissileExplosionVFX", StringComparison.Ordinal))
            return false;
        Color color = component.effectData.color;
        return Mathf.Abs(color.r - missileBlastVisualTag.r) < 0.002f && Mathf.Abs(color.g - missileBlastVisualTag.g) < 0.002f && Mathf.Abs(color.b - missileBlastVisualTag.b) < 0.002f && Mathf.Abs(color.a - missileBlastVisualTag.a) < 0.002f;
    }

    // The native visual explosion always enlarges itself to match the gameplay sphere.
    // Temporarily spawn it at a natural scale, then reapply our configured multiplier.
    private static void BeforeMissileVisualReset(EffectComponent __instance, out bool __state)
    {
        // __state carries the effect's own applyScale from prefix to postfix; false covers effects
        // that are not tagged.
        __state = false;
        if (!IsMissileVisual(__instance))
            return;
        // For tagged effects only, applyScale is forced on while Reset runs, so the scale set by
        // SpawnMissileExplosion is applied.
        __state = __instance.applyScale;
        __instance.applyScale = true;
    }

    /// <summary>
    /// Puts back the applyScale saved by the prefix; untagged effects are left alone.
    /// </summary>
    private static void AfterMissileVisualReset(EffectComponent __instance, bool __state)
    {
        if (IsMissileVisual(__instance))
            __instance.applyScale = __state;
    }

    // A configured, non-enlarging visible blast. Projectile collision size remains
    // governed by ProjectileExplosion, independent of this effect.
    private static void SpawnMissileExplosion(GameObject effect, Vector3 origin, float radius, float scaleMultiplier)
    {
        // A missing effect prefab is logged once and otherwise ignored.
        if (!effect)
        {
            if (!warnedMissingExplosion)
            {
                warnedMissingExplosion = true;
                RaldaLio.Log.Warning("Remote Missile Drone: missing native MissileExplosionVFX prefab; visual explosion cannot be spawned.");
            }
            return;
        }
        // Visual scale is radius times multiplier, floored at 0.01. Example: a 2.5 m
        // painted-missile blast at 0.5 gives scale 1.25; a 12 m sticky bomb at 0.5 gives 6.
        EffectManager.SpawnEffect(effect, new EffectData { origin = origin, scale = Mathf.Max(0.01f, radius * scaleMultiplier), color = missileBlastVisualTag }, true);
    }

    /// <summary>
    /// Resolves the native missile projectile and muzzle flash once and caches them; it warns once
    /// and returns null when the projectile cannot be found.
    /// </summary>
    private static GameObject MissilePrefab
    {
        get
        {
            if (nativeProjectile)
                return nativeProjectile;
            // First tries the state's static fields as they already are.
            nativeProjectile = FireMissileBarrage.projectilePrefab;
            nativeMuzzleFlash = FireMissileBarrage.effectPrefab;
            if (!nativeProjectile)
            {
                // Some states populate their projectile on an instance rather than
                // their static fields. Build the vanilla state once only if needed.
                var configuration = LegacyResourcesAPI.Load<EntityStateConfiguration>("EntityStateConfigurations/EntityStates.Drone.DroneWeapon.FireMissileBarrage");
                if (configuration)
                {
                    var instance = new FireMissileBarrage();
                    // Running the configuration's initializer on a fresh instance fills the
                    // state's static prefab fields, which are then read again.
                    configuration.BuildInstanceInitializer()?.Invoke(instance);
                    nativeProjectile = FireMissileBarrage.projectilePrefab;
                    nativeMuzzleFlash = FireMissileBarrage.effectPrefab;
                }
            }
            if (!nativeProjectile && !warnedMissingProjectile)
            {
                warnedMissingProjectile = true;
                RaldaLio.Log.Warning("Remote Missile Drone: native FireMissileBarrage.projectilePrefab is unavailable; untargeted missile skills cannot fire.");
            }
            return nativeProjectile;
        }
    }

    /// <summary>
    /// Same lazy lookup as MissilePrefab, for the painter missile that Missile Painting fires; it
    /// returns null without a warning, and Fire then does nothing.
    /// </summary>
    private static GameObject PainterProjectile
    {
        get
        {
            if (painterProjectile)
                return painterProjectile;
            painterProjectile = EntityStates.Engi.EngiMissilePainter.Fire.projectilePrefab;
            if (!painterProjectile)
            {
                var configuration = LegacyResourcesAPI.Load<EntityStateConfiguration>("EntityStateConfigurations/EntityStates.Engi.EngiMissilePainter.Fire");
                if (configuration)
                {
                    var instance = new EntityStates.Engi.EngiMissilePainter.Fire();
                    configuration.BuildInstanceInitializer()?.Invoke(instance);
                    painterProjectile = EntityStates.Engi.EngiMissilePainter.Fire.projectilePrefab;
                }
            }
            return painterProjectile;
        }
    }

    /// <summary>
    /// Must run before Register, which reads enabled, and before any skill code reads these
    /// entries.
    /// </summary>
    internal static void Bind()
    {
        enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable the player-controlled Missile Drone's custom skills. AI-controlled Missile Drones are unchanged. Restart to apply.");
        var primaryRoot = $"{Root} - Guided Missile";
        primaryEnabled = ConfigManager.BindStartupBool(primaryRoot, "Changes Enabled", true, "Enable Guided Missile primary. Restart to apply.");
        primaryDamage = RemoteDroneSkills.Number(primaryRoot, "Damage (%)", 250f, "Damage of each guided missile.");
        primaryRadius = RemoteDroneSkills.Number(primaryRoot, "Explosion Radius (m)", 1f, "Explosion radius of each guided missile.");
        primaryHitboxScale = RemoteDroneSkills.Number(primaryRoot, "Projectile Hitbox Scale", 1.5f, "Multiplier for each guided missile's collision hitbox, without enlarging its visual model. Vanilla: 1.");
        primaryProc = RemoteDroneSkills.Number(primaryRoot, "Proc Coefficient", 1f, "Proc coefficient per guided missile.");
        primaryInterval = RemoteDroneSkills.Number(primaryRoot, "Firing Interval (s)", 1f, "Time between missiles at base attack speed.");
        primaryRange = RemoteDroneSkills.Number(primaryRoot, "Cursor Raycast Range (m)", 200f, "Maximum raycast distance used to steer missiles toward the cursor.");
        primaryTurnSpeed = RemoteDroneSkills.Number(primaryRoot, "Rocket Turn Speed (degrees/s)", 240f, "Maximum in-flight steering speed of Hurricane-style missiles.");

        var secondaryRoot = $"{Root} - Missile Painting";
        // The four per-skill flags are read only by Install, so turning one off leaves its
        // definition registered but keeps it off the prefab.
        secondaryEnabled = ConfigManager.BindStartupBool(secondaryRoot, "Changes Enabled", true, "Enable Thermal-Harpoon-style missile painting. Restart to apply.");
        secondaryDamage = RemoteDroneSkills.Number(secondaryRoot, "Damage Per Missile (%)", 200f, "Damage of each painted missile.");
        secondaryRadius = RemoteDroneSkills.Number(secondaryRoot, "Explosion Radius (m)", 2.5f, "Explosion radius of each painted missile.");
        secondaryProc = RemoteDroneSkills.Number(secondaryRoot, "Proc Coefficient", 0.5f, "Proc coefficient per painted missile.");
        secondaryCooldown = RemoteDroneSkills.Number(secondaryRoot, "Cooldown Per Stock (s)", 3f, "Time to recharge one painting charge.");
        secondaryReuseDelay = RemoteDroneSkills.Number(secondaryRoot, "Delay Between Volleys (s)", 1f, "Minimum delay after firing a painting volley before another can begin. Separate from stock recharge.");
        // Missiles per mark and the mark limit are floored at 1 where used; the mark limit also
        // sets Missile Painting's maximum stock.
        missilesPerMark = RemoteDroneSkills.Number(secondaryRoot, "Missiles Per Mark", 4, "Number of homing missiles fired for each painted target.");
        maximumMarks = RemoteDroneSkills.Number(secondaryRoot, "Maximum Marks Per Volley", 4, "Maximum distinct painted targets during one activation.");
        paintRange = RemoteDroneSkills.Number(secondaryRoot, "Painting Range (m)", 80f, "Maximum range to paint enemies.");
        paintAngle = RemoteDroneSkills.Number(secondaryRoot, "Painting Angle (degrees)", 12f, "Half-angle of the target acquisition cone.");
        paintInterval = RemoteDroneSkills.Number(secondaryRoot, "Marking Interval (s)", 0.25f, "Time between new target marks at base attack speed.");
        launchInterval = RemoteDroneSkills.Number(secondaryRoot, "Missile Launch Interval (s)", 0.08f, "Delay between missiles in a marked volley, divided by attack speed.");

        var utilityRoot = $"{Root} - Sticky Bomb";
        utilityEnabled = ConfigManager.BindStartupBool(utilityRoot, "Changes Enabled", true, "Replace Heavy Dash with a manually detonated sticky bomb. Restart to apply.");
        bombDamage = RemoteDroneSkills.Number(utilityRoot, "Explosion Damage (%)", 600f, "Damage when manually detonated. Impact deals no damage.");
        bombRadius = RemoteDroneSkills.Number(utilityRoot, "Explosion Radius (m)", 12f, "Blast radius; damage uses SweetSpot falloff.");
        bombProc = RemoteDroneSkills.Number(utilityRoot, "Proc Coefficient", 1f, "Proc coefficient of the bomb explosion.");
        bombCooldown = RemoteDroneSkills.Number(utilityRoot, "Cooldown (s)", 6f, "Cooldown begins on detonation.");
        bombLaunchSpeed = RemoteDroneSkills.Number(utilityRoot, "Launch Speed (m/s)", 30f, "Initial bomb velocity before gravity takes over.");
        bombGravityScale = RemoteDroneSkills.Number(utilityRoot, "Gravity Multiplier", 0.2f, "Gravity affecting the flying sticky bomb. 1 = normal gravity; 0 = no gravity.");
        bombVisualScale = RemoteDroneSkills.Number(utilityRoot, "Projectile Visual Scale", 2.5f, "Multiplier for the sticky bomb visual model and effects. Does not enlarge its collision hitbox.");
        bombEnemyForce = RemoteDroneSkills.Number(utilityRoot, "Enemy Knockback Force", 9000f, "Outward explosion force on enemies.");
        bombSelfImpulse = RemoteDroneSkills.Number(utilityRoot, "Self Propulsion (m/s)", 75f, "Outward velocity impulse applied to the drone; physically adds to existing momentum.");
        // Floored at 1 s where used; expiry detonates the bomb and starts the cooldown like a
        // manual detonation.
        bombLifetime = RemoteDroneSkills.Number(utilityRoot, "Maximum Lifetime (s)", 30f, "Automatically detonates and starts cooldown if the bomb is not triggered before this time.");
        bombDetonationDelay = RemoteDroneSkills.Number(utilityRoot, "Minimum Detonation Delay (s)", 0.18f, "Minimum time after launching before Detonate Bomb can activate. The Utility key must also be released before pressing it again.");
        bombVfxScaleMultiplier = RemoteDroneSkills.Number(utilityRoot, "Explosion VFX Scale Multiplier", 0.5f, "Visual calibration for Sticky Bomb explosions (relative to the blast radius). Other missile explosions use their configured radius with a fixed 0.5x VFX calibration.");

        var barrageRoot = $"{Root} - Missile Barrage";
        specialEnabled = ConfigManager.BindStartupBool(barrageRoot, "Changes Enabled", true, "Enable designated-area Missile Barrage. Restart to apply.");
        specialDamage = RemoteDroneSkills.Number(barrageRoot, "Damage Per Missile (%)", 400f, "Damage dealt by each barrage missile.");
        specialRadius = RemoteDroneSkills.Number(barrageRoot, "Explosion Radius (m)", 5.5f, "Explosion radius of each barrage missile.");
        specialProc = RemoteDroneSkills.Number(barrageRoot, "Proc Coefficient", 0.3f, "Proc coefficient per barrage missile.");
        specialCooldown = RemoteDroneSkills.Number(barrageRoot, "Cooldown (s)", 20f, "Missile Barrage cooldown.");
        barrageCount = RemoteDroneSkills.Number(barrageRoot, "Missiles", 20, "Number of missiles launched into the selected area.");
        barrageAreaRadius = RemoteDroneSkills.Number(barrageRoot, "Target Area Radius (m)", 6f, "Radius of the designated impact area.");
        barrageRange = RemoteDroneSkills.Number(barrageRoot, "Designation Range (m)", 120f, "Maximum distance to designate the barrage centre.");
        barrageInterval = RemoteDroneSkills.Number(barrageRoot, "Launch Interval (s)", 0.09f, "Time between barrage missiles, divided by attack speed.");
        // Floored at 10 m where used; the height is added to the higher of the launch position and
        // the impact point.
        barrageFlightHeight = RemoteDroneSkills.Number(barrageRoot, "Flight Height Above Area (m)", 70f, "Height above the higher of the launch position or target area where missiles travel before descending.");
    }

    /// <summary>
    /// Builds all skill definitions when the master flag is on, then installs the Harmony patches
    /// on the first successful call.
    /// </summary>
    internal static void Register()
    {
        if (enabled == null || !enabled.Value)
            return;
        primary = RemoteDroneSkills.MakeSkill("MissileGuided", "Guided Missile", "Fire a missile guided toward your cursor.", typeof(GuidedMissile), PrimaryMachine, 0f, null, false, null, true);
        // Missile Painting spends no stock on activation (stockToConsume 0); the state deducts one
        // stock per painted target as it fires, and needs at least one stock to start.
        secondary = RemoteDroneSkills.MakeSkill("MissilePainting", "Missile Painting", "Hold to paint enemies. Release to fire homing missile volleys.", typeof(MissilePainting), SecondaryMachine, ConfigManager.Get<float>(secondaryCooldown), null, true, ScriptableObject.CreateInstance<SkillDef>(), true);
        secondary.stockToConsume = 0;
        // Maximum stock equals the mark limit, floored at 1, and stocks recharge one at a time.
        secondary.baseMaxStock = Mathf.Max(1, ConfigManager.Get<int>(maximumMarks));
        secondary.rechargeStock = 1;
        secondary.requiredStock = 1;
        // Sticky Bomb consumes no stock on cast; the stock is deducted on detonation or lifetime
        // expiry.
        utility = RemoteDroneSkills.MakeSkill("MissileHeavyDash", "Sticky Bomb", "Launch a gravity-affected sticky bomb. Press again to detonate it and propel yourself away.", typeof(StickyBombCast), UtilityMachine, ConfigManager.Get<float>(bombCooldown), null, false, null, true);
        // Installed as a contextual override on the utility slot while a bomb is armed. It needs
        // and spends no stock and has no recharge, so it stays usable during the bomb's flight;
        // mustKeyPress requires a fresh press.
        bombDetonate = ScriptableObject.CreateInstance<SkillDef>();
        bombDetonate.skillName = "MELREVEXRemoteMissileDetonateBomb";
        bombDetonate.skillNameToken = "MELREVEX_REMOTE_MISSILE_DETONATE_NAME";
        bombDetonate.skillDescriptionToken = "MELREVEX_REMOTE_MISSILE_DETONATE_DESCRIPTION";
        bombDetonate.activationState = new SerializableEntityStateType(typeof(StickyBombDetonate));
        bombDetonate.activationStateMachineName = UtilityMachine;
        bombDetonate.baseMaxStock = 1;
        bombDetonate.requiredStock = 0;
        bombDetonate.stockToConsume = 0;
        bombDetonate.rechargeStock = 0;
        bombDetonate.baseRechargeInterval = 0f;
        bombDetonate.beginSkillCooldownOnSkillEnd = false;
        bombDetonate.mustKeyPress = true;
        bombDetonate.cancelSprintingOnActivation = false;
        bombDetonate.isCombatSkill = true;
        LanguageAPI.Add(bombDetonate.skillNameToken, "Detonate Bomb");
        LanguageAPI.Add(bombDetonate.skillDescriptionToken, "Detonate the launched sticky bomb, damaging and knocking back nearby enemies and propelling yourself away.");
        RemoteDroneSkills.Definitions.Add(bombDetonate);
        special = RemoteDroneSkills.MakeSkill("MissileBarrage", "Missile Barrage", "Designate an area, then confirm with Primary to unleash explosive missiles that stun on hit.", typeof(MissileBarrage), SpecialMachine, ConfigManager.Get<float>(specialCooldown), null, false, ScriptableObject.CreateInstance<SkillDef>(), true);
        barrageConfirm = ScriptableObject.CreateInstance<SkillDef>();
        barrageConfirm.skillName = "MELREVEXRemoteMissileBarrageConfirm";
        barrageConfirm.skillNameToken = "MELREVEX_REMOTE_MISSILE_BARRAGE_CONFIRM_NAME";
        barrageConfirm.skillDescriptionToken = "MELREVEX_REMOTE_MISSILE_BARRAGE_CONFIRM_DESCRIPTION";
        // The override that replaces Guided Missile while Missile Barrage is designating; its
        // activation state is Idle on PrimaryMachine, so pressing Primary starts no attack, and
        // MissileBarrage itself reads the press through skill1.justPressed.
        barrageConfirm.activationState = new SerializableEntityStateType(typeof(EntityStates.Idle));
        barrageConfirm.activationStateMachineName = PrimaryMachine;
        barrageConfirm.baseMaxStock = 1;
        barrageConfirm.requiredStock = 0;
        barrageConfirm.stockToConsume = 0;
        barrageConfirm.rechargeStock = 0;
        barrageConfirm.baseRechargeInterval = 0f;
        barrageConfirm.mustKeyPress = true;
        barrageConfirm.isCombatSkill = false;
        LanguageAPI.Add(barrageConfirm.skillNameToken, "Launch Barrage");
        LanguageAPI.Add(barrageConfirm.skillDescriptionToken, "Confirm the designated area and launch your missile barrage.");
        RemoteDroneSkills.Definitions.Add(barrageConfirm);
        // Primary may activate while held, and GuidedMissile keeps firing while the button stays
        // down; the other three need a fresh press.
        primary.mustKeyPress = false;
        secondary.mustKeyPress = true;
        utility.mustKeyPress = true;
        utility.stockToConsume = 0;
        special.mustKeyPress = true;
        primary.cancelSprintingOnActivation = false;
        secondary.cancelSprintingOnActivation = false;
        utility.cancelSprintingOnActivation = false;
        special.cancelSprintingOnActivation = false;
        // Applies config-driven values and texts before the definitions are first used.
        Refresh();
        if (!patched)
        {
            patched = true;
            // The patched flag makes this block run once per process.
            var harmony = new Harmony("quameTia.sybeVia.RemoteMissileProjectile");
            // Postfix, so the projectile is fully initialized before OnProjectileInitialized
            // adjusts it.
            harmony.Patch(AccessTools.Method(typeof(ProjectileManager), "InitializeProjectile"), postfix: new HarmonyMethod(typeof(RemoteMissileDrone), nameof(OnProjectileInitialized)));
            // Prefix that can skip the native single-target impact by returning false.
            harmony.Patch(AccessTools.Method(typeof(ProjectileSingleTargetImpact), "OnProjectileImpact"), prefix: new HarmonyMethod(typeof(RemoteMissileDrone), nameof(OnSingleTargetMissileImpact)));
            // Prefix and postfix pair share their state through __state.
            harmony.Patch(AccessTools.Method(typeof(EffectComponent), "Reset"), prefix: new HarmonyMethod(typeof(RemoteMissileDrone), nameof(BeforeMissileVisualReset)), postfix: new HarmonyMethod(typeof(RemoteMissileDrone), nameof(AfterMissileVisualReset)));
        }
    }

    // Called after config changes as well as during registration.
    internal static void Refresh()
    {
        // Nothing to update until Register has created the definitions.
        if (!primary)
            return;
        primary.baseRechargeInterval = 0;
        secondary.stockToConsume = 0;
        secondary.baseMaxStock = Mathf.Max(1, ConfigManager.Get<int>(maximumMarks));
        secondary.rechargeStock = 1;
        secondary.requiredStock = 1;
        // Negative config values are clamped to 0 for every cooldown.
        secondary.baseRechargeInterval = Mathf.Max(0f, ConfigManager.Get<float>(secondaryCooldown));
        utility.baseRechargeInterval = Mathf.Max(0f, ConfigManager.Get<float>(bombCooldown));
        // With cooldown not tied to skill end, Sticky Bomb and Missile Barrage start recharging
        // only when their state code deducts stock.
        utility.beginSkillCooldownOnSkillEnd = false;
        utility.stockToConsume = 0;
        special.baseRechargeInterval = Mathf.Max(0f, ConfigManager.Get<float>(specialCooldown));
        special.beginSkillCooldownOnSkillEnd = false;
        special.stockToConsume = 0;
        // The text is produced by lambdas, so each evaluation reads the current config values.
        SurvivorSettings.SetSkillText(primary, () => $"Fire a missile that follows your cursor for <style=cIsDamage>{ConfigManager.Get<float>(primaryDamage):0.##}% damage</style>, exploding in a {ConfigManager.Get<float>(primaryRadius):0.##}m radius.");
        SurvivorSettings.SetSkillText(secondary, () => $"Hold to paint up to <style=cIsUtility>{Mathf.Max(1, ConfigManager.Get<int>(maximumMarks))} enemies</style>. Release to fire <style=cIsDamage>{Mathf.Max(1, ConfigManager.Get<int>(missilesPerMark))} homing missiles</style> per target, dealing <style=cIsDamage>{ConfigManager.Get<float>(secondaryDamage):0.##}% damage</style> each.");
        SurvivorSettings.SetSkillText(utility, () => $"Launch a <style=cIsUtility>sticky bomb</style>. Press again to detonate for <style=cIsDamage>{ConfigManager.Get<float>(bombDamage):0.##}% damage</style> in a {ConfigManager.Get<float>(bombRadius):0.##}m radius, knocking enemies and yourself away.");
        SurvivorSettings.SetSkillText(special, () => $"Designate an area and launch <style=cIsDamage>{Mathf.Max(1, ConfigManager.Get<int>(barrageCount))} missiles</style>, each dealing <style=cIsDamage>{ConfigManager.Get<float>(specialDamage):0.##}% damage</style> across a {ConfigManager.Get<float>(barrageAreaRadius):0.##}m radius and <style=cIsUtility>stunning enemies for 1 second</style>.");
        // The proc lambda clamps negative values to 0, matching what OnProjectileInitialized
        // assigns.
        LookingGlassSkillStats.Register(primary, () => $"\nDamage: {ConfigManager.Get<float>(primaryDamage):0.##}%\nExplosion Radius: {ConfigManager.Get<float>(primaryRadius):0.##}m\nProjectile Hitbox Scale: {ConfigManager.Get<float>(primaryHitboxScale):0.##}x\nFire Interval: {ConfigManager.Get<float>(primaryInterval):0.##}s\nCursor Range: {ConfigManager.Get<float>(primaryRange):0.##}m\nTurn Speed: {ConfigManager.Get<float>(primaryTurnSpeed):0.##}°/s\nPocket I.C.B.M.: Compatible", () => Mathf.Max(0f, ConfigManager.Get<float>(primaryProc)), null);
        LookingGlassSkillStats.Register(secondary, () => $"\nDamage Per Missile: {ConfigManager.Get<float>(secondaryDamage):0.##}%\nMissiles Per Mark: {ConfigManager.Get<int>(missilesPerMark)}\nMaximum Targets: {ConfigManager.Get<int>(maximumMarks)}\nExplosion Radius: {ConfigManager.Get<float>(secondaryRadius):0.##}m\nPainting Range: {ConfigManager.Get<float>(paintRange):0.##}m\nPainting Angle: {ConfigManager.Get<float>(paintAngle):0.##}°\nStock Recharge: {ConfigManager.Get<float>(secondaryCooldown):0.##}s\nDelay Between Volleys: {ConfigManager.Get<float>(secondaryReuseDelay):0.##}s\nPocket I.C.B.M.: Compatible", () => Mathf.Max(0f, ConfigManager.Get<float>(secondaryProc)), null);
        LookingGlassSkillStats.Register(utility, () => $"\nExplosion Damage: {ConfigManager.Get<float>(bombDamage):0.##}%\nRadius: {ConfigManager.Get<float>(bombRadius):0.##}m\nLaunch Speed: {ConfigManager.Get<float>(bombLaunchSpeed):0.##}m/s\nGravity: {ConfigManager.Get<float>(bombGravityScale):0.##}x\nVisual Size: {ConfigManager.Get<float>(bombVisualScale):0.##}x\nEnemy Knockback: {ConfigManager.Get<float>(bombEnemyForce):0.##}\nSelf Propulsion: {ConfigManager.Get<float>(bombSelfImpulse):0.##}m/s\nMinimum Detonation Delay: {ConfigManager.Get<float>(bombDetonationDelay):0.##}s\nExplosion VFX Scale: {ConfigManager.Get<float>(bombVfxScaleMultiplier):0.##}x\nCooldown: {ConfigManager.Get<float>(bombCooldown):0.##}s\nFalloff: SweetSpot", () => Mathf.Max(0f, ConfigManager.Get<float>(bombProc)), null);
        LookingGlassSkillStats.Register(special, () => $"\nMissiles: {ConfigManager.Get<int>(barrageCount)}\nDamage Per Missile: {ConfigManager.Get<float>(specialDamage):0.##}%\nExplosion Radius: {ConfigManager.Get<float>(specialRadius):0.##}m\nTarget Area Radius: {ConfigManager.Get<float>(barrageAreaRadius):0.##}m\nDesignation Range: {ConfigManager.Get<float>(barrageRange):0.##}m\nFlight Height: {ConfigManager.Get<float>(barrageFlightHeight):0.##}m\nStun: 1s on hit\nPocket I.C.B.M.: Compatible", () => Mathf.Max(0f, ConfigManager.Get<float>(specialProc)), null);
    }

    /// <summary>
    /// Returns a copy of the sprite with RGB multiplied by the tint and alpha kept, or null when
    /// there is no source texture or any step throws.
    /// </summary>
    private static Sprite CreateTintedIcon(Sprite source, Color tint)
    {
        if (!source || !source.texture)
            return null;
        RenderTexture copy = null;
        var previousRenderTexture = RenderTexture.active;
        try
        {
            var texture = source.texture;
            // Blitting to a temporary RenderTexture and reading back with ReadPixels lets the
            // pixels be read even when the source texture is not CPU-readable.
            copy = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(texture, copy);
            RenderTexture.active = copy;
            // ReadPixels copies from RenderTexture.active, which was just set to the copy.
            var readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            var pixels = readable.GetPixels32();
            for (var i = 0; i < pixels.Length; i++)
            {
                var color = pixels[i];
                // Each channel is scaled and rounded. Example: with tint (1, 0.47, 0.21), a pixel
                // (200, 200, 200) becomes (200, 94, 42).
                color.r = (byte)Mathf.Clamp(Mathf.RoundToInt(color.r * tint.r), 0, 255);
                color.g = (byte)Mathf.Clamp(Mathf.RoundToInt(color.g * tint.g), 0, 255);
                color.b = (byte)Mathf.Clamp(Mathf.RoundToInt(color.b * tint.b), 0, 255);
                pixels[i] = color;
            }
            readable.SetPixels32(pixels);
            readable.Apply(false, false);
            // Sprite.Create expects a normalized pivot, so the source pivot in pixels is divided
            // by the rect size; the source rect carries over because the copy has the full
            // texture's size.
            return Sprite.Create(readable, source.rect, new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height), source.pixelsPerUnit);
        }
        catch (Exception exception)
        {
            // The original icon is already correct; never let an icon convenience
            // failure omit a registered and connected custom skill.
            RaldaLio.Log.Warning("Missile Sticky Bomb: icon tint failed: " + exception.Message);
            return null;
        }
        finally
        {
            // Restores the previous active RenderTexture and releases the temporary one on success
            // and on failure alike.
            RenderTexture.active = previousRenderTexture;
            if (copy != null)
                RenderTexture.ReleaseTemporary(copy);
        }
    }

    // Add our machines to the drone prefab and connect all four skills.
    internal static void Install(GameObject prefab)
    {
        // Needs Bind and Register to have run; returns without changes when the master flag is off
        // or registration created nothing.
        if (!enabled.Value || !prefab || !primary)
            return;
        // Icons are borrowed from other bodies' skills, with the drone's own primary icon as the
        // fallback.
        var primaryFallback = RemoteDroneSkills.VanillaIcon("MissileDroneBody", "Primary", null, 0);
        primary.icon = primaryFallback;
        secondary.icon = RemoteDroneSkills.VanillaIcon("EngiBody", "Utility", primaryFallback, 1);
        utility.icon = RemoteDroneSkills.VanillaIcon("RailgunnerBody", "Utility", primaryFallback, 0);
        special.icon = RemoteDroneSkills.VanillaIcon("CaptainBody", "Special", primaryFallback, 0);
        if (barrageConfirm)
            barrageConfirm.icon = special.icon;
        if (bombDetonate)
            bombDetonate.icon = CreateTintedIcon(utility.icon, new Color(1f, 0.47f, 0.21f, 1f)) ?? utility.icon;
        // Each slot gets its state machine and skill only when its own flag is on; a disabled slot
        // keeps the prefab's existing skill.
        if (primaryEnabled.Value)
        {
            RemoteDroneSkills.AddMachine(prefab, PrimaryMachine);
            RemoteDroneSkills.SetSkill(prefab, "Primary", primary);
        }
        if (secondaryEnabled.Value)
        {
            RemoteDroneSkills.AddMachine(prefab, SecondaryMachine);
            RemoteDroneSkills.SetSkill(prefab, "Secondary", secondary);
        }

        if (utilityEnabled.Value)
        {
            RemoteDroneSkills.AddMachine(prefab, UtilityMachine);
            RemoteDroneSkills.SetSkill(prefab, "Utility", utility);
        }

        if (specialEnabled.Value)
        {
            RemoteDroneSkills.AddMachine(prefab, SpecialMachine);
            RemoteDroneSkills.SetSkill(prefab, "Special", special);
        }
    }
    /// <summary>
    /// Postfix on projectile initialization that turns a native or painter missile fired by a
    /// missile drone into the configured version: the sticky bomb is handed off, and the others get
    /// configured radius and proc, a larger hitbox for Guided Missile, non-homing flight for Guided
    /// Missile and Barrage, and barrage lifetime tracking.
    /// </summary>
    private static void OnProjectileInitialized(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
    {
        if (!projectileController || !fireProjectileInfo.owner || !primary)
            return;
        // Only the two cached prefabs are handled; projectiles from anything else pass through
        // untouched.
        if (fireProjectileInfo.projectilePrefab != nativeProjectile && fireProjectileInfo.projectilePrefab != painterProjectile)
            return;
        var owner = fireProjectileInfo.owner.GetComponent<CharacterBody>();
        // Projectiles owned by bodies that RemoteDroneSkills.IsMissile rejects are left as they
        // are.
        if (!owner || !RemoteDroneSkills.IsMissile(owner))
            return;
        var damage = projectileController.GetComponent<ProjectileDamage>();
        if (!damage)
            return;
        // The Utility damage source on the native missile is how StickyBombCast marks its launch.
        if (fireProjectileInfo.projectilePrefab == nativeProjectile && fireProjectileInfo.damageTypeOverride.HasValue && fireProjectileInfo.damageTypeOverride.Value.damageSource == DamageSource.Utility)
        {
            SetupStickyBombProjectile(projectileController, owner);
            return;
        }
        // Inside Fire the pending source wins; otherwise the source already on the projectile's
        // damage component is used.
        var source = pendingLaunchSource ?? damage.damageType.damageSource;
        // Guided Missile is DamageSource.Primary; Missile Painting is DamageSource.Secondary.
        var radius = source switch
        {
            DamageSource.Secondary => secondaryRadius,
            DamageSource.Special => specialRadius,
            _ => primaryRadius,
        };
        var proc = source switch
        {
            DamageSource.Secondary => secondaryProc,
            DamageSource.Special => specialProc,
            _ => primaryProc,
        };
        // When the prefab has a ProjectileExplosion, its blast radius is overwritten; otherwise
        // the blast is emulated through ConfiguredMissileBlast.
        var explosion = projectileController.GetComponent<ProjectileExplosion>();
        if (explosion)
        {
            explosion.blastRadius = Mathf.Max(0f, ConfigManager.Get<float>(radius));
            explosion.preserveExplosionScale = false;
        }
        else if ((source == DamageSource.Primary || source == DamageSource.Special) && fireProjectileInfo.projectilePrefab == nativeProjectile)
        {
            // The impact effect is copied so the emulated blast can show the native explosion
            // visual.
            var impact = projectileController.GetComponent<ProjectileSingleTargetImpact>();
            if (impact)
            {
                var configured = projectileController.gameObject.AddComponent<ConfiguredMissileBlast>();
                configured.radius = Mathf.Max(0f, ConfigManager.Get<float>(radius));
                configured.effectPrefab = impact.impactEffect;
                configured.source = source;
            }
            else if (!warnedMissingExplosion)
            {
                warnedMissingExplosion = true;
                RaldaLio.Log.Warning("Remote Missile Drone: projectile has no supported impact component.");
            }
        }

        // Scale only the Guided Missile's colliders, leaving its visual model unchanged.
        if (source == DamageSource.Primary && fireProjectileInfo.projectilePrefab == nativeProjectile)
        {
            // Scale is floored at 0.01 and skipped when it is about 1. Example: at 1.5, a 0.5 m
            // sphere radius becomes 0.75 m.
            var hitboxScale = Mathf.Max(0.01f, ConfigManager.Get<float>(primaryHitboxScale));
            if (!Mathf.Approximately(hitboxScale, 1f))
            {
                foreach (var component in projectileController.GetComponentsInChildren<Collider>(true))
                {
                    if (!component)
                        continue;
                    switch (component)
                    {
                        case SphereCollider sphere:
                            sphere.radius *= hitboxScale;
                            break;
                        case CapsuleCollider capsule:
                            capsule.radius *= hitboxScale;
                            // A capsule's height is kept at least twice its radius, so the capsule
                            // still fully contains its end spheres.
                            capsule.height = Mathf.Max(capsule.height, capsule.radius * 2f);
                            break;
                        case BoxCollider box:
                            box.size *= hitboxScale;
                            break;
                    }
                }
            }
        }

        // Guided and Barrage missiles lose every native homing and forward-motion component and
        // the preset target, so only NonHomingMissileFlight moves them.
        if ((source == DamageSource.Primary || source == DamageSource.Special) && fireProjectileInfo.projectilePrefab == nativeProjectile)
        {
            var missileController = projectileController.GetComponent<MissileController>();
            var simple = projectileController.GetComponent<ProjectileSimple>();
            var targetFinder = projectileController.GetComponent<ProjectileSphereTargetFinder>();
            var steering = projectileController.GetComponent<ProjectileSteerTowardTarget>();
            var target = projectileController.GetComponent<ProjectileTargetComponent>();
            if (missileController) missileController.enabled = false;
            if (targetFinder) targetFinder.enabled = false;
            if (steering) steering.enabled = false;
            if (simple) simple.enabled = false;
            if (target) target.target = null;
            // The flight component is added only once per projectile.
            if (!projectileController.GetComponent<NonHomingMissileFlight>())
            {
                var flight = projectileController.gameObject.AddComponent<NonHomingMissileFlight>();
                flight.owner = owner;
                flight.guideWithPrimary = source == DamageSource.Primary;
                if (source == DamageSource.Special && pendingBarrageImpact)
                {
                    flight.barrageFlight = true;
                    flight.barrageImpactPoint = pendingBarragePoint;
                    // Cruise altitude is the higher of launch and impact height plus the flight
                    // height, floored at 10. Example: launch at y 5, impact at y 2, height 70
                    // gives 75.
                    flight.barrageCruiseAltitude = Mathf.Max(projectileController.transform.position.y, pendingBarragePoint.y) + Mathf.Max(10f, ConfigManager.Get<float>(barrageFlightHeight));
                }
                var body = projectileController.GetComponent<Rigidbody>();
                // Speed comes from the missile controller's max velocity, else the simple
                // projectile's forward speed, else the body's current speed, else 0.
                flight.flightSpeed = missileController && missileController.maxVelocity > 0f ? missileController.maxVelocity
                    : simple && simple.desiredForwardSpeed > 0f ? simple.desiredForwardSpeed
                    : body ? body.velocity.magnitude : 0f;
                if (flight.flightSpeed <= 0f)
                    RaldaLio.Log.Warning("Remote Missile Drone: projectile has no readable forward speed; inspect its prefab movement components.");
                // Lifetime comes from the controller's death timer, else the simple projectile's
                // lifetime, else 10 s.
                flight.lifeTime = missileController && missileController.deathTimer > 0f ? missileController.deathTimer
                    : simple && simple.lifetime > 0f ? simple.lifetime : 10f;
                if (flight.barrageFlight)
                {
                    // The barrage missile starts with collision off so it cannot hit anything
                    // during its climb and cruise.
                    flight.SetBarrageCollisionEnabled(false);
                    var ascent = Mathf.Max(0f, flight.barrageCruiseAltitude - projectileController.transform.position.y);
                    var travel = Vector2.Distance(new Vector2(projectileController.transform.position.x, projectileController.transform.position.z), new Vector2(flight.barrageImpactPoint.x, flight.barrageImpactPoint.z));
                    var descent = Mathf.Max(0f, flight.barrageCruiseAltitude - flight.barrageImpactPoint.y);
                    // The lifetime is stretched to cover the whole path plus 8 s. Example: ascent
                    // 70, horizontal travel 30, descent 73 at speed 50 gives 173/50 + 8 = 11.46 s,
                    // kept if longer than the native lifetime.
                    flight.lifeTime = Mathf.Max(flight.lifeTime, (ascent + travel + descent) / Mathf.Max(1f, flight.flightSpeed) + 8f);
                }
            }
        }

        // Every barrage missile is a direct member of this launch marker's lifetime.
        // The marker disappears only after all launched missiles have despawned.
        if (source == DamageSource.Special && pendingBarrageImpact && pendingBarrageMarker)
        {
            // Only barrage missiles fired with a marker are tracked; BarrageMissileLifetime
            // reports back when the missile is destroyed.
            var missileLifetime = projectileController.gameObject.AddComponent<BarrageMissileLifetime>();
            missileLifetime.marker = pendingBarrageMarker;
            pendingBarrageMarker.TrackMissile();
        }
        // Applies to every handled projectile except the sticky bomb, which returned earlier.
        projectileController.procCoefficient = Mathf.Max(0f, ConfigManager.Get<float>(proc));
    }

    // Replace the vanilla single-target impact of configured missiles with a blast
    // of the drone's configured radius, damage, and blast-color identity.
    private static bool OnSingleTargetMissileImpact(ProjectileSingleTargetImpact __instance, RoR2.Projectile.ProjectileImpactInfo impactInfo)
    {
        // Sticky bombs skip the native impact entirely; StickyBombFlight handles their contact.
        if (__instance.GetComponent<StickyBombFlight>())
            return false;
        var configured = __instance.GetComponent<ConfiguredMissileBlast>();
        // Projectiles without a configured blast run the native impact unchanged.
        if (!configured)
            return true;
        // After the first detonation, later impacts are swallowed while the object is being
        // destroyed.
        if (configured.detonated)
            return false;
        var controller = __instance.GetComponent<ProjectileController>();
        if (!controller || !impactInfo.collider)
            return false;
        // Never allow a missile to detonate on its launcher.
        if (impactInfo.collider.gameObject == controller.owner)
            return false;
        // A hurtbox whose health component belongs to the owner is ignored too, not just the
        // owner's own object.
        var impactedHurtBox = impactInfo.collider.GetComponent<HurtBox>();
        if (impactedHurtBox && impactedHurtBox.healthComponent && impactedHurtBox.healthComponent.gameObject == controller.owner)
            return false;
        // Like vanilla MissileController/ProjectileExplosion, ignore terrain and
        // decorative geometry. Only a target hurtbox or explicit world contact detonates.
        if (!impactedHurtBox && !__instance.destroyOnWorld)
            return false;
        // Marked before the blast so re-entrant impacts in the same frame are ignored.
        configured.detonated = true;
        if (NetworkServer.active)
        {
            // Damage, force, crit and damage type come from the projectile's own components, so
            // the damage set in Fire, item multiplier included, carries over; with no falloff
            // every target in the radius takes full damage.
            var damage = __instance.GetComponent<ProjectileDamage>();
            if (damage)
                new BlastAttack
                {
                    position = impactInfo.estimatedPointOfImpact,
                    radius = configured.radius,
                    baseDamage = damage.damage,
                    baseForce = damage.force,
                    attacker = controller.owner,
                    inflictor = __instance.gameObject,
                    teamIndex = controller.teamFilter.teamIndex,
                    crit = damage.crit,
                    procChainMask = controller.procChainMask,
                    procCoefficient = controller.procCoefficient,
                    damageColorIndex = damage.damageColorIndex,
                    damageType = damage.damageType,
                    falloffModel = BlastAttack.FalloffModel.None,
                }.Fire();
            if (configured.effectPrefab)
            {
                // Non-bomb explosions use a fixed 0.5 visual calibration relative to their radius.
                SpawnMissileExplosion(configured.effectPrefab, impactInfo.estimatedPointOfImpact, configured.radius, 0.5f);
            }
        }
        // Returning false skips the native impact; the projectile is destroyed here instead.
        Object.Destroy(__instance.gameObject);
        return false;
    }

    /// <summary>
    /// Returns the first living hurtbox in the search results, or null when the state has no team
    /// body, no input bank or no valid target.
    /// </summary>
    private static HurtBox FindTarget(BaseState state, float range, float angle)
    {
        var body = state.GetComponent<CharacterBody>();
        if (!body || !body.teamComponent)
            return null;
        var input = state.GetComponent<InputBankTest>();
        if (!input)
            return null;
        // Enemy hurtboxes inside the aim cone, range and angle clamped at 0, with line of sight,
        // one per entity, sorted by distance and angle.
        var search = new BullseyeSearch
        {
            filterByDistinctEntity = true,
            filterByLoS = true,
            minDistanceFilter = 0f,
            maxDistanceFilter = Mathf.Max(0f, range),
            minAngleFilter = 0f,
            maxAngleFilter = Mathf.Max(0f, angle),
            viewer = body,
            searchOrigin = input.aimOrigin,
            searchDirection = input.aimDirection,
            sortMode = BullseyeSearch.SortMode.DistanceAndAngle,
            teamMaskFilter = TeamMask.GetUnprotectedTeams(body.teamComponent.teamIndex),
        };
        search.RefreshCandidates();
        // The drone itself is removed from the candidates.
        search.FilterOutGameObject(state.gameObject);
        foreach (var hurtBox in search.GetResults())
        {
            if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive)
                return hurtBox;
        }
        return null;
    }

    /// <summary>
    /// Uses the model's Muzzle child when it exists, else the aim origin, else the body's position.
    /// </summary>
    private static Vector3 Muzzle(BaseState state)
    {
        var modelLocator = state.GetComponent<ModelLocator>();
        if (modelLocator && modelLocator.modelTransform)
        {
            var childLocator = modelLocator.modelTransform.GetComponent<ChildLocator>();
            if (childLocator)
            {
                var muzzle = childLocator.FindChild("Muzzle");
                if (muzzle)
                    return muzzle.position;
            }
        }
        var input = state.GetComponent<InputBankTest>();
        return input ? input.aimOrigin : state.transform.position;
    }

    /// <summary>
    /// Spawns one missile, or three when the owner has extra-missile items, for any of the skills;
    /// the pending fields are set so OnProjectileInitialized can configure each copy.
    /// </summary>
    private static void Fire(BaseState state, DamageSource source, float percent, GameObject target, Vector3 direction, Vector3? barrageImpact = null, Vector3? barrageAreaCentre = null, BarrageMarkerLifetime barrageMarker = null)
    {
        // Missile Painting uses the painter projectile, so its missiles keep their native homing;
        // the other skills use the native missile.
        var prefab = source == DamageSource.Secondary ? PainterProjectile : MissilePrefab;
        var body = state.GetComponent<CharacterBody>();
        if (!prefab || !body || !ProjectileManager.instance)
            return;
        var position = Muzzle(state);
        var forward = direction.sqrMagnitude > 0.0001f ? direction.normalized : state.transform.forward;
        var rotation = Util.QuaternionSafeLookRotation(forward);
        // Damage is a percentage of body damage. Example: body damage 12 at 250% gives 30.
        var damage = body.damage * Mathf.Max(0f, percent) * 0.01f;
        var crit = body.RollCrit();
        // With extra-missile items, damage is scaled by MissileUtils and two extra copies are
        // fired below.
        var extraMissiles = body.inventory ? body.inventory.GetItemCountEffective(DLC1Content.Items.MoreMissile) : 0;
        if (extraMissiles > 0)
            damage *= MissileUtils.GetMoreMissileDamageMultiplier(extraMissiles);
        // The damage type override carries the skill's damage source, which
        // OnProjectileInitialized reads, and adds a one-second stun for barrage missiles.
        var fireProjectileInfo = new FireProjectileInfo
        {
            projectilePrefab = prefab,
            owner = body.gameObject,
            position = position,
            rotation = rotation,
            target = target,
            damage = damage,
            force = 0f,
            crit = crit,
            speedOverride = -1f,
            fuseOverride = -1f,
            childFuseOverride = -1f,
            damageTypeOverride = new DamageTypeCombo(source == DamageSource.Special ? DamageType.Stun1s : DamageType.Generic, DamageTypeExtended.Generic, source),
        };
        // Pending values are saved first and restored in finally, so a nested or failing Fire
        // leaves the previous values in place.
        var previousBarrageImpact = pendingBarrageImpact;
        var previousLaunchSource = pendingLaunchSource;
        var previousBarragePoint = pendingBarragePoint;
        var previousBarrageMarker = pendingBarrageMarker;
        try
        {
            pendingLaunchSource = source;
            // A barrage impact point is passed on only for Special shots that supply one.
            pendingBarrageImpact = source == DamageSource.Special && barrageImpact.HasValue;
            pendingBarrageMarker = pendingBarrageImpact ? barrageMarker : null;
            if (pendingBarrageImpact)
                pendingBarragePoint = barrageImpact.Value;
            ProjectileManager.instance.FireProjectile(fireProjectileInfo);
            if (extraMissiles > 0)
            {
                // Extra copies fly 25° left and right of the aim for Guided Missile and 45° for
                // the other skills, around world up.
                var spread = source == DamageSource.Primary ? 25f : 45f;
                fireProjectileInfo.rotation = Util.QuaternionSafeLookRotation(Quaternion.AngleAxis(spread, Vector3.up) * forward);
                // Each extra barrage copy gets its own random impact point in the area instead of
                // sharing the main missile's.
                if (pendingBarrageImpact && barrageAreaCentre.HasValue)
                    pendingBarragePoint = GetBarrageCopyImpact(barrageAreaCentre.Value, barrageImpact.Value);
                ProjectileManager.instance.FireProjectile(fireProjectileInfo);
                fireProjectileInfo.rotation = Util.QuaternionSafeLookRotation(Quaternion.AngleAxis(-spread, Vector3.up) * forward);
                if (pendingBarrageImpact && barrageAreaCentre.HasValue)
                    pendingBarragePoint = GetBarrageCopyImpact(barrageAreaCentre.Value, barrageImpact.Value);
                ProjectileManager.instance.FireProjectile(fireProjectileInfo);
            }
        }
        finally
        {
            pendingBarrageImpact = previousBarrageImpact;
            pendingLaunchSource = previousLaunchSource;
            pendingBarragePoint = previousBarragePoint;
            pendingBarrageMarker = previousBarrageMarker;
        }
        // A missing muzzle flash prefab only skips the visual.
        if (nativeMuzzleFlash)
            EffectManager.SimpleMuzzleFlash(nativeMuzzleFlash, body.gameObject, "Muzzle", false);
    }

    /// <summary>
    /// Picks a random point within the area radius around the centre in the horizontal plane,
    /// keeping the original impact's height. Example: radius 6 and sample (2, -3) give centre + (2,
    /// 0, -3) at the original y.
    /// </summary>
    private static Vector3 GetBarrageCopyImpact(Vector3 centre, Vector3 originalImpact)
    {
        var sample = UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, ConfigManager.Get<float>(barrageAreaRadius));
        return new Vector3(centre.x + sample.x, originalImpact.y, centre.z + sample.y);
    }

    /// <summary>
    /// Per-drone sticky bomb state, keyed by the body's GameObject: the live bomb, whether a bomb
    /// is armed, whether Utility was released since arming, when it was armed, and server-side
    /// detonation requests that arrived before the bomb existed.
    /// </summary>
    private static readonly Dictionary<GameObject, StickyBombFlight> activeStickyBombs = new();
    private static readonly HashSet<GameObject> armedStickyBombOwners = new();
    private static readonly HashSet<GameObject> bombInputReleased = new();
    private static readonly Dictionary<GameObject, float> stickyBombArmedTimes = new();
    private static readonly HashSet<GameObject> pendingStickyBombDetonations = new();
    /// <summary>
    /// Current mark count per painting body, read by the crosshair.
    /// </summary>
    private static readonly Dictionary<CharacterBody, int> paintedTargetCounts = new();
    /// <summary>
    /// Earliest Time.time at which each body may start painting again.
    /// </summary>
    private static readonly Dictionary<CharacterBody, float> nextPaintingUseTimes = new();

    private static void SetupStickyBombProjectile(ProjectileController controller, CharacterBody owner)
    {
        // Keep the native projectile's model, colliders, impact effect and magnetism
        // available, but make it a simple full-velocity ballistic projectile.
        foreach (var behaviour in controller.GetComponents<MonoBehaviour>())
            if (behaviour is MissileController or ProjectileSimple or ProjectileSphereTargetFinder
                    or ProjectileSteerTowardTarget or ProjectileSingleTargetImpact)
                behaviour.enabled = false;
        // The bomb is turned into a plain non-kinematic Rigidbody under gravity with no drag,
        // launched along its forward at the configured speed.
        var body = controller.GetComponent<Rigidbody>();
        if (body)
        {
            body.isKinematic = false;
            body.useGravity = true;
            body.drag = 0f;
            body.velocity = controller.transform.forward * Mathf.Max(0f, ConfigManager.Get<float>(bombLaunchSpeed));
        }
        var flight = controller.gameObject.AddComponent<StickyBombFlight>();
        flight.owner = owner;
        flight.controller = controller;
        flight.physicsBody = body;
        // Damage is fixed at launch. Example: owner damage 12 at 600% gives 72.
        flight.baseDamage = owner.damage * Mathf.Max(0f, ConfigManager.Get<float>(bombDamage)) / 100f;
        flight.crit = owner.RollCrit();
        flight.spawnTime = Time.time;
        // A newer bomb replaces any older entry for the same owner.
        activeStickyBombs[owner.gameObject] = flight;
        // A detonation request can arrive before the projectile exists on the server.
        // Preserve it until then and detonate on the next physics step.
        if (NetworkServer.active && pendingStickyBombDetonations.Remove(owner.gameObject))
            flight.detonateOnNextFixedUpdate = true;
        // Collisions between every bomb collider and every owner collider are ignored, so the bomb
        // cannot stick to its own drone.
        foreach (var projectileCollider in controller.GetComponentsInChildren<Collider>(true))
            foreach (var ownerCollider in owner.GetComponentsInChildren<Collider>(true))
                if (projectileCollider && ownerCollider)
                    Physics.IgnoreCollision(projectileCollider, ownerCollider, true);
    }


    /// <summary>
    /// Shows or removes Detonate Bomb as a contextual override on the body's utility slot; it does
    /// nothing without a body, a utility slot or the definition.
    /// </summary>
    private static void SetStickyBombDetonationAvailable(GameObject bodyObject, bool available)
    {
        if (!bodyObject || !bombDetonate)
            return;
        var body = bodyObject.GetComponent<CharacterBody>();
        if (!body || !body.skillLocator || !body.skillLocator.utility)
            return;
        var slot = body.skillLocator.utility;
        if (available)
            slot.SetSkillOverride(body, bombDetonate, GenericSkill.SkillOverridePriority.Contextual);
        else
            slot.UnsetSkillOverride(body, bombDetonate, GenericSkill.SkillOverridePriority.Contextual);
    }
    /// <summary>
    /// Drives one sticky bomb: ghost scaling, reduced gravity, sticking to the first hurtbox or
    /// world surface, following what it stuck to, timeout, and the detonation blast with its push
    /// on the drone.
    /// </summary>
    public sealed class StickyBombFlight : MonoBehaviour
    {
        internal CharacterBody owner;
        internal ProjectileController controller;
        internal Rigidbody physicsBody;
        internal float baseDamage;
        internal bool crit;
        internal float spawnTime;
        internal bool detonateOnNextFixedUpdate;
        private ProjectileGhostController scaledGhost;
        private Vector3 originalGhostScale;
        private bool stuck, detonated;
        private Transform attachedTo;
        private Vector3 attachedLocalPosition;
        private Quaternion attachedLocalRotation;

        private void FixedUpdate()
        {
            if (detonated)
                return;
            // Records that Utility has been released since arming; StickyBombDetonate requires
            // this so the press that launched the bomb cannot also detonate it.
            if (owner && armedStickyBombOwners.Contains(owner.gameObject) && owner.inputBank && !owner.inputBank.skill3.down)
                bombInputReleased.Add(owner.gameObject);
            // RoR2 instantiates ghosts slightly after the projectile object. Re-apply
            // every frame so a late child cannot revert to the native ghost scale.
            if (controller && controller.ghost && controller.ghost != scaledGhost)
            {
                // When the ghost changes, the old ghost gets its original scale back before the
                // new ghost's scale is recorded.
                RestoreGhostScale();
                scaledGhost = controller.ghost;
                originalGhostScale = scaledGhost.transform.localScale;
            }
            if (scaledGhost)
                scaledGhost.transform.localScale = originalGhostScale * Mathf.Max(0.01f, ConfigManager.Get<float>(bombVisualScale));
            if (!stuck && physicsBody && !physicsBody.isKinematic)
            {
                // Physics.gravity is -9.81 by default. Replace exactly that
                // amount with a configurable fraction; scale 1 is normal gravity.
                var gravityMultiplier = Mathf.Max(0f, ConfigManager.Get<float>(bombGravityScale));
                // Example: at 0.2 this adds gravity times -0.8, so the net pull with default
                // gravity is about 1.96 m/s² downward.
                physicsBody.AddForce(Physics.gravity * (gravityMultiplier - 1f), ForceMode.Acceleration);
            }
            // Set by SetupStickyBombProjectile when a detonation request came in before the bomb
            // existed.
            if (detonateOnNextFixedUpdate && NetworkServer.active)
            {
                Detonate();
                return;
            }
            // Re-applies the stored local pose each step, so the bomb follows a moving target or
            // surface.
            if (stuck && attachedTo)
            {
                transform.position = attachedTo.TransformPoint(attachedLocalPosition);
                transform.rotation = attachedTo.rotation * attachedLocalRotation;
            }
            // Timeout uses the configured lifetime, floored at 1 s, measured from launch.
            if (Time.time - spawnTime > Mathf.Max(1f, ConfigManager.Get<float>(bombLifetime)))
            {
                if (owner)
                {
                    armedStickyBombOwners.Remove(owner.gameObject);
                    bombInputReleased.Remove(owner.gameObject);
                    stickyBombArmedTimes.Remove(owner.gameObject);
                    SetStickyBombDetonationAvailable(owner.gameObject, false);
                }
                if (NetworkServer.active)
                {
                    Detonate();
                    // Deducting stock starts the cooldown, as a manual detonation would.
                    if (owner && owner.skillLocator && owner.skillLocator.utility)
                        owner.skillLocator.utility.DeductStock(1);
                }
            }
        }

        /// <summary>
        /// Server only; it sticks on the first contact with a non-owner collider that is a hurtbox
        /// or on the world layer.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (!NetworkServer.active || detonated || stuck || !collision.collider || collision.contactCount == 0)
                return;
            var other = collision.collider;
            if (owner && other.transform.IsChildOf(owner.transform))
                return;
            // Hitboxes/hurtboxes can be child or parent objects. Prefer the
            // collider's own hurtbox before searching its parents.
            var hurt = other.GetComponent<HurtBox>() ?? other.GetComponentInParent<HurtBox>();
            // True when the collider's layer is in the world layer mask.
            var world = (LayerIndex.world.mask & (1 << other.gameObject.layer)) != 0;
            if (!hurt && !world)
                return;
            var contact = collision.GetContact(0);
            Stick(other, hurt, contact.point, contact.normal);
        }
        /// <summary>
        /// Trigger hurtboxes are handled here; unlike collisions, a trigger must belong to a health
        /// component.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (!NetworkServer.active || detonated || stuck || !other)
                return;
            if (owner && other.transform.IsChildOf(owner.transform))
                return;
            var hurt = other.GetComponent<HurtBox>() ?? other.GetComponentInParent<HurtBox>();
            if (!hurt || !hurt.healthComponent)
                return;
            // The closest point on the collider serves as the contact, and the normal points from
            // it back to the bomb; when the bomb is at that point, its backward direction is used.
            var point = other.ClosestPoint(transform.position);
            var normal = transform.position - point;
            if (normal.sqrMagnitude < 0.0001f)
                normal = -transform.forward;
            Stick(other, hurt, point, normal.normalized);
        }
        /// <summary>
        /// Freezes the bomb just off the surface and records its pose relative to what it hit.
        /// </summary>
        private void Stick(Collider collider, HurtBox hurt, Vector3 point, Vector3 normal)
        {
            stuck = true;
            // Offset 0.06 along the normal so the bomb sits on the surface rather than inside it.
            transform.position = point + normal * 0.06f;
            if (physicsBody)
            {
                physicsBody.velocity = Vector3.zero;
                physicsBody.angularVelocity = Vector3.zero;
                physicsBody.isKinematic = true;
            }
            // On a hurtbox the bomb attaches to the health component's object, so it follows the
            // whole target rather than one body part.
            attachedTo = hurt && hurt.healthComponent ? hurt.healthComponent.transform : collider.transform;
            if (attachedTo)
            {
                attachedLocalPosition = attachedTo.InverseTransformPoint(transform.position);
                attachedLocalRotation = Quaternion.Inverse(attachedTo.rotation) * transform.rotation;
            }
        }

        /// <summary>
        /// Runs once per bomb: the server fires the blast and effect, the server or the owner's
        /// authority applies the push to the drone, and the server destroys the bomb.
        /// </summary>
        internal void Detonate()
        {
            if (detonated)
                return;
            detonated = true;
            // The owner's entry is removed only if it still points to this bomb, so a newer bomb's
            // entry is kept.
            if (owner && activeStickyBombs.ContainsKey(owner.gameObject) && activeStickyBombs[owner.gameObject] == this)
                activeStickyBombs.Remove(owner.gameObject);
            if (NetworkServer.active && owner)
            {
                // The blast never hits the owner; SweetSpot falloff lowers damage toward the edge
                // of the radius.
                var center = transform.position;
                var blastRadius = Mathf.Max(0.1f, ConfigManager.Get<float>(bombRadius));
                new BlastAttack
                {
                    attacker = owner.gameObject,
                    inflictor = gameObject,
                    position = center,
                    radius = blastRadius,
                    baseDamage = baseDamage,
                    baseForce = Mathf.Max(0f, ConfigManager.Get<float>(bombEnemyForce)),
                    teamIndex = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.None,
                    crit = crit,
                    procCoefficient = Mathf.Max(0f, ConfigManager.Get<float>(bombProc)),
                    falloffModel = BlastAttack.FalloffModel.SweetSpot,
                    damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility),
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                }.Fire();
                var missilePrefab = MissilePrefab;
                var missileImpact = missilePrefab ? missilePrefab.GetComponent<ProjectileSingleTargetImpact>() : null;
                // The visual uses the native missile's impact effect. Example: radius 12 at 0.5
                // gives a visual scale of 6.
                SpawnMissileExplosion(missileImpact ? missileImpact.impactEffect : null, center, blastRadius, Mathf.Max(0.01f, ConfigManager.Get<float>(bombVfxScaleMultiplier)));
            }
            // The push runs on the server or on whichever side has authority over the drone, since
            // that side moves it.
            if (owner && (NetworkServer.active || Util.HasEffectiveAuthority(owner.gameObject)))
            {
                var source = transform.position;
                var ownerPosition = owner.corePosition;
                var blastRadius = Mathf.Max(0.1f, ConfigManager.Get<float>(bombRadius));
                var selfImpulse = Mathf.Max(0f, ConfigManager.Get<float>(bombSelfImpulse));
                var delta = ownerPosition - source;
                var distance = delta.magnitude;
                // The drone is pushed only when its core lies inside the blast radius.
                if (distance < blastRadius && selfImpulse > 0f)
                {
                    var away = distance > 0.15f ? delta / distance : owner.transform.forward;
                    // A mostly horizontal/upward bias gives a noticeable flight "pop"
                    // rather than pure drag in the opposite explosion direction.
                    away = (away + Vector3.up * 0.55f).normalized;
                    // Strength runs from 100% at the centre down to 75% at the edge. Example:
                    // distance 3, radius 12, impulse 75 gives Lerp(0.75, 1, 0.75) = 0.9375, about
                    // 70.3 m/s.
                    ApplyDroneVelocityImpulse(owner.gameObject, away * selfImpulse * Mathf.Lerp(0.75f, 1f, 1f - distance / blastRadius));
                }
            }
            // NetworkServer.Destroy removes the bomb on every client as well.
            if (NetworkServer.active)
                NetworkServer.Destroy(gameObject);
        }

        // Restore the ghost's original size when the projectile despawns or
        // changes to a different ghost.
        private void RestoreGhostScale()
        {
            if (scaledGhost)
                scaledGhost.transform.localScale = originalGhostScale;
            scaledGhost = null;
        }

        /// <summary>
        /// Restores the ghost scale and clears this bomb's entry when the bomb is destroyed for any
        /// reason.
        /// </summary>
        private void OnDestroy()
        {
            RestoreGhostScale();
            if (owner && activeStickyBombs.ContainsKey(owner.gameObject) && activeStickyBombs[owner.gameObject] == this)
            {
                activeStickyBombs.Remove(owner.gameObject);
            }
        }
    }

    /// <summary>
    /// Adds a velocity change to the drone through the first mover found: the velocityAuthority
    /// member of a PseudoCharacterMotor, else a CharacterMotor, else a non-kinematic Rigidbody.
    /// </summary>
    private static void ApplyDroneVelocityImpulse(GameObject body, Vector3 impulse)
    {
        if (!body)
            return;
        // Prefer the drone motor's authoritative velocity in
        // PseudoCharacterMotor.velocityAuthority, then fall back to the
        // vanilla CharacterMotor/Rigidbody.
        var pseudo = body.GetComponent("PseudoCharacterMotor");
        if (pseudo)
        {
            try
            {
                // Looks for velocityAuthority as a readable and writable Vector3 property first,
                // then as a Vector3 field, and adds the impulse to the current value.
                var property = pseudo.GetType().GetProperty("velocityAuthority", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanRead && property.CanWrite && property.PropertyType == typeof(Vector3))
                {
                    property.SetValue(pseudo, (Vector3)property.GetValue(pseudo, null) + impulse, null);
                    return;
                }
                var field = pseudo.GetType().GetField("velocityAuthority", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(Vector3))
                {
                    field.SetValue(pseudo, (Vector3)field.GetValue(pseudo) + impulse);
                    return;
                }
            }
            catch (Exception exception)
            {
                // After a failure, the CharacterMotor and Rigidbody fallbacks below are still
                // tried.
                RaldaLio.Log.Warning("Missile Sticky Bomb: failed to apply drone flight impulse: " + exception.Message);
            }
        }
        var motor = body.GetComponent<CharacterMotor>();
        if (motor)
        {
            motor.velocity += impulse;
            return;
        }
        var rigidbody = body.GetComponent<Rigidbody>();
        if (rigidbody && !rigidbody.isKinematic)
            rigidbody.AddForce(impulse, ForceMode.VelocityChange);
    }
    /// <summary>
    /// Keeps the special slot disabled after a barrage cancel until Special is released, then
    /// removes itself and the override.
    /// </summary>
    public sealed class BarrageCancelReleaseLock : MonoBehaviour
    {
        private GenericSkill specialSlot;
        private InputBankTest inputBank;
        private SkillDef disabledSkill;
        private bool applied;

        internal void Arm(GenericSkill slot, InputBankTest bank)
        {
            specialSlot = slot;
            inputBank = bank;
            // The shared disabled skill from the game's common assets; without it, or without a
            // slot, the component removes itself at once.
            disabledSkill = CharacterBody.CommonAssets.disabledSkill;
            if (specialSlot && disabledSkill)
            {
                specialSlot.SetSkillOverride(this, disabledSkill, GenericSkill.SkillOverridePriority.Contextual);
                applied = true;
            }
            else
            {
                // Destroying here runs OnDestroy with applied false, so no override is unset.
                Destroy(this);
            }
        }

        private void FixedUpdate()
        {
            // Checked each physics step; a missing input bank also ends the lock.
            if (!inputBank || !inputBank.skill4.down)
                Destroy(this);
        }

        /// <summary>
        /// The override is removed with this component as its source, matching the one set in Arm.
        /// </summary>
        private void OnDestroy()
        {
            if (applied && specialSlot)
                specialSlot.UnsetSkillOverride(this, disabledSkill, GenericSkill.SkillOverridePriority.Contextual);
        }
    }
    /// <summary>
    /// Two-phase special: first the drone aims a ground circle and Primary confirms it, then one
    /// missile is fired per interval at a random point in the circle until the count is reached.
    /// Special cancels before confirmation, and the other slots are overridden throughout.
    /// </summary>
    public sealed class MissileBarrage : BaseSkillState
    {
        private Vector3 centre, right, up;
        private int fired;
        private float nextShot;
        private bool confirmed;
        private GameObject targetRing;
        private LineRenderer ringRenderer;
        private BarrageMarkerLifetime markerLifetime;
        private SkillDef primaryOverride, cancelOverride, disabledOverride;
        private bool specialReleased;

        public override void OnEnter()
        {
            base.OnEnter();
            // Overrides and the indicator exist only on the authority side.
            if (!isAuthority)
                return;
            // Primary becomes the confirm skill, so Guided Missile cannot start while designating.
            primaryOverride = RemoteMissileDrone.barrageConfirm;
            if (primaryOverride && skillLocator && skillLocator.primary)
                skillLocator.primary.SetSkillOverride(this, primaryOverride, GenericSkill.SkillOverridePriority.Contextual);
            disabledOverride = CharacterBody.CommonAssets.disabledSkill;
            // Special is overridden with the skill named EngiCancelTargetingDummy; when no such
            // skill exists, Special keeps its own definition.
            cancelOverride = RoR2.Skills.SkillCatalog.GetSkillDef(RoR2.Skills.SkillCatalog.FindSkillIndexByName("EngiCancelTargetingDummy"));
            if (skillLocator && disabledOverride)
            {
                if (skillLocator.secondary)
                    skillLocator.secondary.SetSkillOverride(this, disabledOverride, GenericSkill.SkillOverridePriority.Contextual);
                if (skillLocator.utility)
                    skillLocator.utility.SetSkillOverride(this, disabledOverride, GenericSkill.SkillOverridePriority.Contextual);
            }
            if (skillLocator && skillLocator.special && cancelOverride)
                skillLocator.special.SetSkillOverride(this, cancelOverride, GenericSkill.SkillOverridePriority.Contextual);
            // Use the huntress ArrowRain indicator prefab to get a true 3D
            // designation circle (read-only reference, not modified).
            var indicatorPrefab = EntityStates.Huntress.ArrowRain.areaIndicatorPrefab;
            if (indicatorPrefab)
            {
                targetRing = Object.Instantiate(indicatorPrefab);
                targetRing.name = "melreVex Missile Barrage Area Indicator";
                var radius = Mathf.Max(0.1f, ConfigManager.Get<float>(barrageAreaRadius));
                // The indicator's scale is set directly to the area radius, floored at 0.1.
                targetRing.transform.localScale = Vector3.one * radius;
            }
            else
            {
                targetRing = new GameObject("melreVex Missile Barrage Targeting Ring (Fallback)");
                ringRenderer = targetRing.AddComponent<LineRenderer>();
                ringRenderer.useWorldSpace = true;
                ringRenderer.loop = true;
                // 49 points for 48 segments; the last point repeats the first.
                ringRenderer.positionCount = 49;
                ringRenderer.startWidth = ringRenderer.endWidth = 0.15f;
                ringRenderer.startColor = ringRenderer.endColor = new Color(1f, 0.55f, 0.18f, 0.85f);
                RaldaLio.Log.Warning("Remote Missile Drone: Huntress ArrowRain.areaIndicatorPrefab is unavailable; using fallback targeting ring.");
            }
            // The marker lifetime sits on the indicator, so the indicator stays until every
            // launched missile is gone.
            markerLifetime = targetRing.AddComponent<BarrageMarkerLifetime>();
        }

        // Keep the 3D circle aligned with the designated world surface.
        private void UpdateTarget()
        {
            // Aims along the body's aim ray against world geometry only, and builds two unit axes
            // lying in the hit surface for placing impact points.
            var ray = GetAimRay();
            var range = Mathf.Max(1f, ConfigManager.Get<float>(barrageRange));
            // With no surface in range, the centre is the ray's end point and the surface is
            // treated as level ground.
            var surface = Physics.Raycast(ray, out var hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            centre = surface ? hit.point : ray.GetPoint(range);
            var normal = surface ? hit.normal : Vector3.up;
            // right is perpendicular to the surface normal and the aim; when the two are parallel,
            // the world forward and then world right are tried.
            right = Vector3.Cross(normal, ray.direction).normalized;
            if (right.sqrMagnitude < 0.001f)
                right = Vector3.Cross(normal, Vector3.forward).normalized;
            if (right.sqrMagnitude < 0.001f)
                right = Vector3.right;
            // up completes the in-plane basis, so centre + right * x + up * y stays on the surface
            // plane.
            up = Vector3.Cross(normal, right).normalized;
            if (targetRing && !ringRenderer)
            {
                targetRing.transform.position = centre;
                targetRing.transform.up = normal;
                targetRing.transform.localScale = Vector3.one * Mathf.Max(0.1f, ConfigManager.Get<float>(barrageAreaRadius));
            }
            if (ringRenderer)
            {
                var radius = Mathf.Max(0.1f, ConfigManager.Get<float>(barrageAreaRadius));
                for (var i = 0; i < 49; i++)
                {
                    // Evenly spaced angles around a full turn; i = 48 gives 2π, closing the loop.
                    // Points sit 0.15 m above the surface along the normal.
                    var angle = i * Mathf.PI * 2f / 48f;
                    ringRenderer.SetPosition(i, centre + normal * 0.15f + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius);
                }
            }
        }

        /// <summary>
        /// Before confirmation it watches for cancel, updates the target and waits for Primary;
        /// after confirmation it fires on a timer and ends once the count is reached.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
                return;
            if (!confirmed)
            {
                // Holding Special through its own state-entry input must not cancel
                // immediately. Require one release, then allow the same key to cancel.
                if (inputBank && !inputBank.skill4.down)
                    specialReleased = true;
                // A second press of Special after releasing it cancels designation and leaves the
                // state.
                if (specialReleased && inputBank && inputBank.skill4.down)
                {
                    // Do not spend Special stock or start cooldown. The same key
                    // also performs EngiCancelTargetingDummy; keep it disabled until
                    // Special has been released so that press cannot pass through.
                    if (skillLocator && skillLocator.special)
                    {
                        var releaseLock = gameObject.GetComponent<BarrageCancelReleaseLock>();
                        if (!releaseLock)
                            releaseLock = gameObject.AddComponent<BarrageCancelReleaseLock>();
                        releaseLock.Arm(skillLocator.special, inputBank);
                    }
                    outer.SetNextStateToMain();
                    return;
                }
                // The target follows the aim only until confirmation, after which the centre and
                // axes stay fixed.
                UpdateTarget();
                if (!inputBank || !inputBank.skill1.justPressed)
                    return;
                // The Special override is removed at confirmation, and one stock is deducted,
                // which starts the cooldown.
                confirmed = true;
                RestoreSpecialOverride();
                if (skillLocator && skillLocator.special)
                    skillLocator.special.DeductStock(1);
                if (ringRenderer)
                    ringRenderer.startColor = ringRenderer.endColor = new Color(1f, 0.4f, 0.18f, 0.65f);
            }
            // Count is read each step and floored at 1.
            var count = Mathf.Max(1, ConfigManager.Get<int>(barrageCount));
            if (fired >= count)
            {
                if (markerLifetime)
                    markerLifetime.FinishLaunching();
                outer.SetNextStateToMain();
                return;
            }
            // nextShot starts at 0, so the first missile fires on the confirming step.
            if (fixedAge < nextShot)
                return;
            var radius = Mathf.Max(0f, ConfigManager.Get<float>(barrageAreaRadius));
            // A random point in the disc, mapped onto the surface plane through right and up.
            var sample = UnityEngine.Random.insideUnitCircle * radius;
            var impact = centre + right * sample.x + up * sample.y;
            // Missiles launch straight up; the impact point, centre and marker let
            // OnProjectileInitialized set up barrage flight and tracking.
            RemoteMissileDrone.Fire(this, DamageSource.Special, ConfigManager.Get<float>(specialDamage), null, Vector3.up, impact, centre, markerLifetime);
            fired++;
            // Interval floored at 0.02 s and divided by attack speed, floored at 0.1. Example: 20
            // missiles at 0.09 s and attack speed 1 take about 1.8 s; at attack speed 2 the gap is
            // 0.045 s.
            nextShot = fixedAge + Mathf.Max(0.02f, ConfigManager.Get<float>(barrageInterval)) / Mathf.Max(0.1f, attackSpeedStat);
        }

        /// <summary>
        /// Removes the cancel override at most once; clearing the field makes a second call do
        /// nothing.
        /// </summary>
        private void RestoreSpecialOverride()
        {
            if (cancelOverride && skillLocator && skillLocator.special)
            {
                skillLocator.special.UnsetSkillOverride(this, cancelOverride, GenericSkill.SkillOverridePriority.Contextual);
                cancelOverride = null;
            }
        }
        /// <summary>
        /// Removes every override this state set; a cancelled designation destroys the indicator,
        /// and a confirmed barrage tells the marker that launching is over so it can go once the
        /// remaining missiles are gone.
        /// </summary>
        public override void OnExit()
        {
            if (primaryOverride && skillLocator && skillLocator.primary)
                skillLocator.primary.UnsetSkillOverride(this, primaryOverride, GenericSkill.SkillOverridePriority.Contextual);
            if (disabledOverride && skillLocator)
            {
                if (skillLocator.secondary)
                    skillLocator.secondary.UnsetSkillOverride(this, disabledOverride, GenericSkill.SkillOverridePriority.Contextual);
                if (skillLocator.utility)
                    skillLocator.utility.UnsetSkillOverride(this, disabledOverride, GenericSkill.SkillOverridePriority.Contextual);
            }
            RestoreSpecialOverride();
            if (targetRing && !confirmed)
                Destroy(targetRing);
            else if (targetRing && markerLifetime)
                markerLifetime.FinishLaunching();
            base.OnExit();
        }
        /// <summary>
        /// Only higher-priority states can interrupt designation or launching.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // Guided Missile: fires missiles while held, each steered toward the aim ray.
    public sealed class GuidedMissile : BaseSkillState
    {
        /// <summary>
        /// Progress toward the next shot, in units of one firing interval; the remainder carries
        /// over.
        /// </summary>
        private float firingProgress;
        /// <summary>
        /// The first missile leaves as soon as the state enters.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); if (isAuthority) FireShot(); }
        private void FireShot()
        {
            var direction = inputBank ? inputBank.aimDirection : transform.forward;
            RemoteMissileDrone.Fire(this, DamageSource.Primary, ConfigManager.Get<float>(primaryDamage), null, direction);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
                return;
            if (!inputBank || !inputBank.skill1.down)
            {
                outer.SetNextStateToMain();
                return;
            }
            // Interval floored at 0.05 s and progress scaled by attack speed. Example: interval 1
            // s, attack speed 2, step 0.02 s adds 0.04 per step, so a missile fires every 25
            // steps, 0.5 s.
            var interval = Mathf.Max(0.05f, ConfigManager.Get<float>(primaryInterval));
            firingProgress += GetDeltaTime() * Mathf.Max(0.1f, attackSpeedStat) / interval;
            if (firingProgress >= 1f)
            {
                firingProgress -= 1f;
                FireShot();
            }
        }
        /// <summary>
        /// Other skill activations can interrupt this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // Marks targets while held; release fires homing missiles at each mark.
    public sealed class MissilePainting : BaseSkillState
    {
        /// <summary>
        /// Targets in the order they were painted, which is also firing order; indicators hold one
        /// tracking mark per painted target.
        /// </summary>
        private readonly List<HurtBox> marks = new List<HurtBox>();
        private readonly Dictionary<HurtBox, Indicator> indicators = new Dictionary<HurtBox, Indicator>();
        private Indicator highlighted;
        /// <summary>
        /// The crosshair override request, disposed on exit.
        /// </summary>
        private RoR2.UI.CrosshairUtils.OverrideRequest crosshair;
        private float nextMark, fireTime;
        /// <summary>
        /// targetIndex and missileIndex step through the volley; firedAny decides whether the reuse
        /// delay starts on exit.
        /// </summary>
        private int targetIndex, missileIndex;
        private bool releasing, firedAny;
        private bool blockedByReuseDelay;
        private GameObject indicatorPrefab;
        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority)
                return;
            // A body still inside its reuse delay gets no marks or crosshair and leaves on its
            // next physics step.
            if (blockedByReuseDelay =
                characterBody && nextPaintingUseTimes.TryGetValue(characterBody, out var nextAllowed)
                && Time.time < nextAllowed)
                return;
            // Resets the body's mark count so the crosshair starts hidden.
            paintedTargetCounts[characterBody] = 0;
            // Use Vanilla MissilePainter state's exact target-mark indicator prefab.
            indicatorPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/EngiMissileTrackingIndicator");
            TryRequestCrosshair();
        }

        // Retry while held so a body that is not yet available on entry
        // still receives the custom crosshair.
        private void TryRequestCrosshair()
        {
            // Requests the crosshair once; after a success, later calls return immediately.
            if (crosshair != null || !characterBody)
                return;
            // When the painter state's static prefabs are not loaded yet, running its
            // configuration initializer fills them.
            if (!EntityStates.Engi.EngiMissilePainter.Paint.crosshairOverridePrefab ||
                !EntityStates.Engi.EngiMissilePainter.Paint.stickyTargetIndicatorPrefab)
            {
                var configuration = LegacyResourcesAPI.Load<EntityStateConfiguration>(
                    "EntityStateConfigurations/EntityStates.Engi.EngiMissilePainter.Paint");
                if (configuration)
                    configuration.BuildInstanceInitializer()?.Invoke(new EntityStates.Engi.EngiMissilePainter.Paint());
            }
            var targetMark = EntityStates.Engi.EngiMissilePainter.Paint.stickyTargetIndicatorPrefab;
            // The highlight for the candidate target under the aim is created only once.
            if (highlighted == null && targetMark)
                highlighted = new Indicator(gameObject, targetMark);
            var original = EntityStates.Engi.EngiMissilePainter.Paint.crosshairOverridePrefab;
            var missileCrosshair = GetMissilePainterCrosshair(original);
            if (missileCrosshair)
                crosshair = RoR2.UI.CrosshairUtils.RequestOverrideForBody(characterBody, missileCrosshair, RoR2.UI.CrosshairUtils.OverridePriority.Skill);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
                return;
            // Set in OnEnter when the reuse delay had not passed.
            if (blockedByReuseDelay)
            {
                outer.SetNextStateToMain();
                return;
            }
            TryRequestCrosshair();
            if (!releasing)
            {
                // A volley can mark no more targets than current stock and the configured limit.
                // Example: stock 2 and limit 4 allow 2 marks.
                var maximumMarks = Mathf.Min(Mathf.Max(0, activatorSkillSlot.stock), Mathf.Max(1, ConfigManager.Get<int>(RemoteMissileDrone.maximumMarks)));
                var hit = RemoteMissileDrone.FindTarget(this, ConfigManager.Get<float>(paintRange), ConfigManager.Get<float>(paintAngle));
                if (highlighted != null)
                {
                    // The highlight follows a candidate only when it is unmarked and another mark
                    // would fit.
                    highlighted.targetTransform = hit && !marks.Contains(hit) && marks.Count < maximumMarks ? hit.transform : null;
                    highlighted.active = highlighted.targetTransform;
                }
                // A new mark needs Secondary held, room under the limit, the marking interval
                // passed, and a new target.
                if (inputBank && inputBank.skill2.down && marks.Count < maximumMarks && fixedAge >= nextMark && hit && !marks.Contains(hit))
                {
                    marks.Add(hit);
                    paintedTargetCounts[characterBody] = marks.Count;
                    if (indicatorPrefab)
                    {
                        var indicator = new Indicator(gameObject, indicatorPrefab) { targetTransform = hit.transform };
                        indicator.active = true;
                        indicators.Add(hit, indicator);
                    }
                    // Interval floored at 0.02 s and divided by attack speed, floored at 0.1.
                    // Example: 0.25 s at attack speed 2 gives 0.125 s between marks.
                    nextMark = fixedAge + Mathf.Max(0.02f, ConfigManager.Get<float>(paintInterval)) / Mathf.Max(0.1f, attackSpeedStat);
                }
                // Painting continues while Secondary is held; the steps below run on release.
                if (inputBank && inputBank.skill2.down)
                    return;
                // Releasing with no marks leaves without firing or spending stock.
                if (marks.Count == 0)
                {
                    outer.SetNextStateToMain();
                    return;
                }
                // From here on, only the firing branch runs.
                releasing = true;
                if (highlighted != null) highlighted.active = false;
            }
            else
            {
                if (fixedAge < fireTime)
                    return;
                // Dead or missing targets are skipped before their first missile, and the missile
                // count resets for the next target.
                while (targetIndex < marks.Count && (!marks[targetIndex] || !marks[targetIndex].healthComponent || !marks[targetIndex].healthComponent.alive))
                {
                    targetIndex++;
                    missileIndex = 0;
                }
                if (targetIndex >= marks.Count)
                {
                    outer.SetNextStateToMain();
                    return;
                }
                // One stock is spent at each target's first missile; with no stock left the volley
                // stops.
                if (missileIndex == 0)
                {
                    if (!activatorSkillSlot || activatorSkillSlot.stock <= 0)
                    {
                        outer.SetNextStateToMain();
                        return;
                    }
                    activatorSkillSlot.DeductStock(1);
                    firedAny = true;
                }
                var target = marks[targetIndex];
                var direction = (target.transform.position - RemoteMissileDrone.Muzzle(this)).normalized;
                RemoteMissileDrone.Fire(this, DamageSource.Secondary, ConfigManager.Get<float>(secondaryDamage), target.gameObject, direction);
                missileIndex++;
                // After missilesPerMark missiles, floored at 1, firing moves to the next target.
                if (missileIndex >= Mathf.Max(1, ConfigManager.Get<int>(missilesPerMark)))
                {
                    missileIndex = 0;
                    targetIndex++;
                }
                // Example: 4 targets with 4 missiles each at 0.08 s and attack speed 1 fire 16
                // missiles over about 1.2 s.
                fireTime = fixedAge + Mathf.Max(0.02f, ConfigManager.Get<float>(launchInterval)) / Mathf.Max(0.1f, attackSpeedStat);
            }
        }
        /// <summary>
        /// Clears indicators, the crosshair and the mark count; the reuse delay starts only when at
        /// least one missile was fired.
        /// </summary>
        public override void OnExit()
        {
            foreach (var indicator in indicators.Values) indicator.active = false;
            if (highlighted != null) highlighted.active = false;
            crosshair?.Dispose();
            if (characterBody)
            {
                paintedTargetCounts.Remove(characterBody);
                if (firedAny)
                    RemoteMissileDrone.nextPaintingUseTimes[characterBody] =
                        Time.time + Mathf.Max(0f, ConfigManager.Get<float>(secondaryReuseDelay));
            }
            indicators.Clear();
            base.OnExit();
        }
        /// <summary>
        /// Only higher-priority states can interrupt painting or a volley.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // Sticky Bomb: keep the native ghost/impact machinery, but use velocity-based
    // ballistic motion instead of homing flight. It sticks to the first world or
    // enemy surface it touches.
    public sealed class StickyBombCast : BaseSkillState
    {
        /// <summary>
        /// Arms a bomb for this drone and swaps Utility to Detonate Bomb; the bookkeeping runs
        /// wherever the state enters, and only the authority launches the projectile.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            // While a bomb is armed, a further cast does nothing.
            if (armedStickyBombOwners.Contains(gameObject))
                return;
            armedStickyBombOwners.Add(gameObject);
            bombInputReleased.Remove(gameObject);
            stickyBombArmedTimes[gameObject] = Time.time;
            // Arming clears any earlier release record, so Utility must be released again before
            // Detonate Bomb works.
            SetStickyBombDetonationAvailable(gameObject, true);
            // Only the authoritative body launches the bomb.
            if (isAuthority)
            {
                // A missing missile prefab or projectile manager launches nothing, though the
                // drone stays armed.
                var missilePrefab = MissilePrefab;
                if (missilePrefab && ProjectileManager.instance)
                {
                    var aim = inputBank ? inputBank.aimDirection : transform.forward;
                    if (aim.sqrMagnitude < 0.001f)
                        aim = transform.forward;
                    aim.Normalize();
                    // Launch slightly ahead of the muzzle so the bomb does not
                    // immediately collide with its owner or a nearby enemy.
                    var launchPosition = RemoteMissileDrone.Muzzle(this) + aim * 1.1f;
                    // The Utility damage source is what makes OnProjectileInitialized treat this
                    // projectile as the bomb; damage is 0 because the bomb's blast uses the damage
                    // stored in StickyBombFlight.
                    var fireProjectileInfo = new FireProjectileInfo
                    {
                        projectilePrefab = missilePrefab,
                        owner = gameObject,
                        position = launchPosition,
                        rotation = Util.QuaternionSafeLookRotation(aim),
                        damage = 0f,
                        force = 0f,
                        crit = false,
                        speedOverride = -1f,
                        fuseOverride = -1f,
                        childFuseOverride = -1f,
                        damageTypeOverride = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility),
                    };
                    ProjectileManager.instance.FireProjectile(fireProjectileInfo);
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends after 0.08 s on the authority side.
            if (isAuthority && fixedAge >= 0.08f)
                outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Detonates this drone's bomb, or queues the request on the server when the bomb does not
    /// exist yet, then deducts Utility stock to start the cooldown.
    /// </summary>
    public sealed class StickyBombDetonate : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Does nothing unless a bomb is armed and its arming time is known.
            if (!armedStickyBombOwners.Contains(gameObject) || !stickyBombArmedTimes.TryGetValue(gameObject, out var armedTime))
                return;
            // On the authority side Utility must have been released since arming and the minimum
            // delay, floored at 0.01 s, must have passed; otherwise the state only idles until it
            // ends.
            if (isAuthority && (!bombInputReleased.Contains(gameObject) || Time.time - armedTime < Mathf.Max(0.01f, ConfigManager.Get<float>(bombDetonationDelay))))
                return;
            // All armed state is cleared and the Detonate Bomb override is removed before the
            // stock is deducted.
            armedStickyBombOwners.Remove(gameObject);
            bombInputReleased.Remove(gameObject);
            stickyBombArmedTimes.Remove(gameObject);
            SetStickyBombDetonationAvailable(gameObject, false);
            // When the bomb is not registered yet, the server keeps the request for
            // SetupStickyBombProjectile to pick up.
            if (activeStickyBombs.TryGetValue(gameObject, out var flight) && flight)
                flight.Detonate();
            else if (NetworkServer.active)
                pendingStickyBombDetonations.Add(gameObject);
            if (skillLocator && skillLocator.utility)
                skillLocator.utility.DeductStock(1);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends after 0.08 s on the authority side.
            if (isAuthority && fixedAge >= 0.08f)
                outer.SetNextStateToMain();
        }
        /// <summary>
        /// Only higher-priority states can interrupt detonation.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

}
