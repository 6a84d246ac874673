/*
 * Adds four custom skills to the player-controlled Barrier Drone: a chargeable orb that explodes
 * on its target and bounces to others, a timed barrier beam to one ally, a bubble that travels
 * with the drone, and a thrown beacon that can deploy a recharge field. Bind creates the config
 * entries and must run first. Register builds the skill and buff definitions, Refresh rewrites
 * cooldowns and text, RegisterPrefabs creates the networked Visual prefab and sound events, and
 * Install fits the state machines, the Control component and the Harmony patches onto a body. The
 * skill states run on the authority and the server and share lockout, pending-orb and field flags
 * through Control, which syncs them to clients. Server-side effects run through OrbManager orbs,
 * SupportZone components and spawned Visual objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using HarmonyLib;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates.Drone.DroneWeapon;
using EntityStates.Enforcer;
using EntityStates.Engi.EngiBubbleShield;
using EntityStates.Mage.Weapon;
using EntityStates.Railgunner.Backpack;
using Tweaks.ModCompatibility;
using Tweaks.Survivors;

namespace Tweaks.Others.RemoteOperation
{
    /// <summary>
    /// Everything here is static, so the cached prefabs, one-time warning flags and the set of live
    /// fields are shared by every Barrier Drone in the process.
    /// </summary>
    internal static class RemoteBarrierDrone
    {
        /// <summary>
        /// Root prefixes every config section name. For each skill the same one of P, S, U or X is
        /// passed both to MakeSkill and to AddMachine, so the two calls stay paired.
        /// </summary>
        private const string Root = "Remote Operation - Barrier Drone", P = "MELREVEXBarrierPrimary", S = "MELREVEXBarrierBeam", U = "MELREVEXBarrierShield", X = "MELREVEXBarrierField";
        /// <summary>
        /// These display names double as the config group names and as the skill names given to
        /// MakeSkill.
        /// </summary>
        private const string OrbName = "Barrier Orb", BeamName = "Barrier Buildup", ShieldName = "Shield Projection", FieldName = "Recharge Field";
        /// <summary>
        /// Lists the five entity-state classes declared below: the two orb states, the beam, the
        /// shield and the beacon deployment.
        /// </summary>
        internal static readonly Type[] States =
        {
            typeof(ChargeOrb),
            typeof(FireOrb),
            typeof(Beam),
            typeof(Shield),
            typeof(DeployField)
        };
        /// <summary>
        /// Looked up by reflection so AfterStats can write the armour and attack-speed values
        /// directly; the null-conditional calls there skip the write if a lookup returned null.
        /// </summary>
        private static readonly PropertyInfo ArmourProperty = AccessTools.Property(typeof(CharacterBody), nameof(CharacterBody.armor));
        private static readonly PropertyInfo AttackSpeedProperty = AccessTools.Property(typeof(CharacterBody), nameof(CharacterBody.attackSpeed));
        /// <summary>
        /// Holds only recharge fields, never shields: Create adds a zone when it is not a shield,
        /// and expiry and OnDestroy remove it. AfterDeath walks this set to hand out kill rewards.
        /// </summary>
        private static readonly HashSet<SupportZone> fields = new HashSet<SupportZone>();
        private static readonly Color Aqua = new(.16f, .9f, .83f, .85f), Gold = new(1, .75f, .25f, .9f), OrbExpansion = new(.75f, .3f, 1, .95f), OrbExplosion = new(.25f, .75f, 1, .95f);
        /// <summary>
        /// Full-path hashes of the beacon animator's idle and deactivate states, used both to pick
        /// which animators to drive and to cross-fade or replay those states.
        /// </summary>
        private static readonly int BeaconIdle = Animator.StringToHash("Base Layer.idle"), BeaconDeactivate = Animator.StringToHash("Base Layer.Deactivate");
        /// <summary>
        /// Filled by Bind; until it runs these are null, so every reader depends on Bind having
        /// been called first.
        /// </summary>
        private static ConfigEntry<bool> enabled, orbOn, beamOn, shieldOn, fieldOn, rapidCharge, rapidReload, intercept, initialPulse, finalPulse, refillPrimary;
        private static ConfigEntry<float> minCharge, maxCharge, minDamage, maxDamage, minBarrier, maxBarrier, orbReload, orbRange, orbSpeed, bounceSpeed, bounceMinTime, bounceRange, orbDelay,
            orbLockout, orbProc, fullHold, orbArcHeight, orbBlastRadius, dischargeLockout, dischargeRadius, dischargeShock, beamBarrier, beamTime, beamRange, beamCooldown,
            shieldRadius, shieldTime, shieldCooldown, shieldArmour, shieldAttackSpeed, shieldBarrier, shieldPush, shieldPushTime,
            fieldTime, fieldCooldown, fieldInterval, fieldReduction, fieldBarrier, podSpeed, podLifetime, podHitRadius, podDamage, podBigDamage, podExplosionRadius, podLargeRadius, podProc;
        private static ConfigEntry<int> minBounces, maxBounces;
        /// <summary>
        /// Set only by Register. A null primary means the feature is off or not yet registered, and
        /// Refresh, Install and RegisterPrefabs all test it and return early.
        /// </summary>
        private static SkillDef primary, secondary, utility, special;
        /// <summary>
        /// Resolved lazily in AfterSkillIcon the first time a locked slot is drawn and a matching
        /// icon exists.
        /// </summary>
        private static Sprite lockoutIcon;
        private static LoopSoundDef overchargeLoop;
        private static string overchargeStartSound, overchargeEndSound;
        /// <summary>
        /// Set once ResolveOverchargeAudio has run, even when neither sound source was found, so
        /// the lookup is not repeated.
        /// </summary>
        private static bool overchargeAudioLoaded;
        private static BuffDef shieldBuff;
        /// <summary>
        /// Prefabs found lazily from vanilla states or built in RegisterPrefabs; each resolver
        /// returns the cached object once it is non-null and retries on later calls while it is
        /// still null.
        /// </summary>
        private static GameObject visualPrefab, nativeBeam, nativeShield, nativeOrbExplosion, rallyBeacon, rallySpawnEffect;
        private static NetworkSoundEventDef launchSound, fizzleSound, dischargeSound, attachSound, burstSound, bounceSound, beamSound, beaconSound, pulseSound;
        private const string ChargeSound = "Play_railgunner_R_gun_chargeUp", HoldSound = "Play_railgunner_R_gun_timer_loop", StopHoldSound = "Stop_railgunner_R_gun_timer_loop";
        /// <summary>
        /// Written as the comboNumber of the fired dome projectile so the projectile postfixes can
        /// tell this drone's bubble apart from other projectiles built from the same prefab.
        /// </summary>
        private const byte BarrierShieldCombo = 179;
        /// <summary>
        /// Each flag makes its lookup log a warning at most once per process.
        /// </summary>
        private static bool beamLookupWarning, domeLookupWarning, beaconLookupWarning;
        /// <summary>
        /// Used as the beacon cross-fade time, the extra delay before a retired field is destroyed,
        /// and the pulse flash length; DrawPulse also reuses the same value as a slope threshold
        /// and a height offset.
        /// </summary>
        private const float BeaconTransitionTime = .25f;
        /// <summary>
        /// Sent as a single byte in Visual's initial serialization, so the order of these members
        /// is what server and client agree on.
        /// </summary>
        private enum VisualKind : byte { AttachedOrb, Beam, Shield, Field, Pod, TravelOrb, Burst, RechargePulse, BarrierPulse, Discharge }

        /// <summary>
        /// Binds a numeric entry under the "Root - group" section through the shared drone helper.
        /// </summary>
        private static ConfigEntry<float> N(string group, string key, float value, string description) =>
            RemoteDroneSkills.Number(Root + " - " + group, key, value, description);

        private static ConfigEntry<int> I(string group, string key, int value, string description) =>
            RemoteDroneSkills.Number(Root + " - " + group, key, value, description);

        /// <summary>
        /// Booleans bound here pass synced: false to the config manager.
        /// </summary>
        private static ConfigEntry<bool> B(string group, string key, bool value, string description) =>
            Config.ConfigManager.BindBool(Root + " - " + group, key, value, description, synced: false);

        /// <summary>
        /// Reads the live config value each call and clamps it at zero, so a configured -5 behaves
        /// as 0.
        /// </summary>
        private static float F(ConfigEntry<float> value) => Mathf.Max(0f, Config.ConfigManager.Get(value));
        /// <summary>
        /// Floors durations at 0.02 seconds so divisions such as the beam's barrier rate never
        /// divide by zero; a configured 0 becomes 0.02.
        /// </summary>
        private static float Duration(ConfigEntry<float> value) => Mathf.Max(.02f, F(value));

        /// <summary>
        /// The master switch and the four per-skill switches are startup booleans read through
        /// .Value in Register and Install; every other entry is read through
        /// Config.ConfigManager.Get at the moment it is used rather than cached.
        /// </summary>
        internal static void Bind()
        {
            enabled = Config.ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable custom skills on the player-controlled Barrier Drone.");
            orbOn = Config.ConfigManager.BindStartupBool(Root + " - Barrier Orb", "Changes Enabled", true, "Enable Barrier Orb.");
            beamOn = Config.ConfigManager.BindStartupBool(Root + " - " + BeamName, "Changes Enabled", true, "Enable Barrier Buildup in the secondary slot.");
            shieldOn = Config.ConfigManager.BindStartupBool(Root + " - " + ShieldName, "Changes Enabled", true, "Enable Shield Projection.");
            fieldOn = Config.ConfigManager.BindStartupBool(Root + " - " + FieldName, "Changes Enabled", true, "Enable Recharge Field.");
            minCharge = N(OrbName, "Minimum Charge (s)", .2f, "Time at which damage and barrier start increasing.");
            // At base attack speed the orb goes from no strength at 0.2s to full at 2.5s;
            // ChargeOrb divides this window by attack speed when Attack Speed Scales Charge is on.
            maxCharge = N(OrbName, "Maximum Charge (s)", 2.5f, "Time to reach maximum strength at base attack speed.");
            // Measured in unscaled state age from the moment charge first reaches 1, so attack
            // speed never shortens it.
            fullHold = N(OrbName, "Full Charge Countdown (s)", 2f, "Time to release a fully charged orb before it discharges. Attack speed does not affect this countdown.");
            minDamage = N(OrbName, "Minimum Damage (%)", 200f, "Damage at minimum charge.");
            maxDamage = N(OrbName, "Maximum Damage (%)", 500f, "Damage at full charge.");
            minBarrier = N(OrbName, "Minimum Barrier (%)", 200f, "Barrier as a percentage of your damage stat at minimum charge.");
            maxBarrier = N(OrbName, "Maximum Barrier (%)", 400f, "Barrier as a percentage of your damage stat at full charge.");
            // Bounce counts are interpolated by charge and floored in FireOrb, so the maximum is
            // reached only at full charge.
            minBounces = I(OrbName, "Minimum Bounces", 1, "Additional targets at minimum charge.");
            maxBounces = I(OrbName, "Maximum Bounces", 3, "Additional targets at full charge.");
            orbReload = N(OrbName, "Full Recharge (s)", 4f, "Time without firing needed to replenish all missing stocks.");
            orbRange = N(OrbName, "Target Range (m)", 80f, "Maximum distance to select the initial target.");
            orbSpeed = N(OrbName, "Orb Speed (m/s)", 60f, "Travel speed of the initial orb along its arc.");
            bounceSpeed = N(OrbName, "Bounce Speed (m/s)", 20f, "Travel speed along the arc between subsequent targets.");
            bounceMinTime = N(OrbName, "Minimum Bounce Travel Time (s)", .35f, "Minimum travel time for a bounce between nearby targets.");
            orbArcHeight = N(OrbName, "Arc Height (m)", 10f, "Maximum arc height for the initial orb and subsequent bounces. Shorter trips use a proportionally lower arc.");
            orbBlastRadius = N(OrbName, "Explosion Radius (m)", 1f, "Extra explosion radius beyond the attached character's body size. Each character can be affected once per orb chain.");
            bounceRange = N(OrbName, "Bounce Range (m)", 24f, "Maximum distance to each subsequent target.");
            orbDelay = N(OrbName, "Detonation Delay (s)", 1f, "Delay after attaching to each target.");
            orbLockout = N(OrbName, "Post-Shot Lockout (s)", 1f, "Fixed delay before charging can begin again.");
            // LockAfterDischarge uses this length both for the primary-only lockout and, when
            // overcharged, for the lockout of every slot.
            dischargeLockout = N(OrbName, "Discharge Lockout (s)", 4f, "Time all skills are disabled after overcharging, or the primary is disabled after releasing without a valid target. Cooldown reduction does not shorten this lockout.");
            dischargeRadius = N(OrbName, "Discharge Radius (m)", 10f, "Radius of the harmless electrical discharge around the drone after a failed charge.");
            dischargeShock = N(OrbName, "Discharge Shock Duration (s)", 5f, "Shock duration applied to nearby enemies by a failed charge. Vanilla Shock lasts 5 seconds.");
            orbProc = N(OrbName, "Proc Coefficient", 1f, "Proc coefficient when the orb damages an enemy.");
            rapidCharge = B(OrbName, "Attack Speed Scales Charge", true, "Scale charge time with attack speed.");
            rapidReload = B(OrbName, "Attack Speed Scales Recharge", true, "Scale the full reload with attack speed.");
            beamBarrier = N(BeamName, "Total Barrier (%)", 800f, "Total barrier as a percentage of your damage stat.");
            beamTime = N(BeamName, "Duration (s)", 5f, "Maximum beam duration.");
            beamRange = N(BeamName, "Target Range (m)", 50f, "Maximum beam length. Vanilla targeting range: 50m.");
            beamCooldown = N(BeamName, "Cooldown (s)", 10f, "Cooldown starts on cast.");
            shieldRadius = N(ShieldName, "Radius (m)", 15f, "Radius of the moving bubble.");
            shieldTime = N(ShieldName, "Duration (s)", 10f, "Duration of the moving bubble.");
            shieldCooldown = N(ShieldName, "Cooldown (s)", 18f, "Cooldown starts on cast.");
            shieldArmour = N(ShieldName, "Armour Bonus", 50f, "Armour granted while an ally is inside.");
            shieldAttackSpeed = N(ShieldName, "Attack Speed Bonus (%)", 30f, "Attack speed granted while an ally is inside.");
            shieldBarrier = N(ShieldName, "Barrier Per Second (%)", 100f, "Barrier per second as a percentage of your damage stat.");
            shieldPush = N(ShieldName, "Initial Push Speed (m/s)", 10f, "Minimum outward speed for enemies enclosed on deployment. Speed increases as needed to push them beyond the shield. Set to 0 to disable the push.");
            shieldPushTime = N(ShieldName, "Push Duration (s)", .75f, "Time spent pushing initially enclosed non-boss enemies outside the shield, including flying enemies.");
            intercept = B(ShieldName, "Block Enemy Projectiles", true, "Intercept hostile projectiles entering the bubble.");
            fieldTime = N(FieldName, "Duration (s)", 20f, "Field lifetime after the projectile lands.");
            fieldCooldown = N(FieldName, "Cooldown (s)", 20f, "Cooldown starts when the field expires.");
            fieldInterval = N(FieldName, "Pulse Interval (s)", 5f, "Time between recharge pulses.");
            fieldReduction = N(FieldName, "Cooldown Reduction Per Pulse (s)", 1f, "Advance allies' secondary, utility and special cooldowns.");
            fieldBarrier = N(FieldName, "Barrier Per Kill (%)", 200f, "Barrier granted to each ally inside per enemy killed inside, as a percentage of your damage stat.");
            podSpeed = N(FieldName, "Projectile Speed (m/s)", 90f, "Speed of the field deployment projectile.");
            podLifetime = N(FieldName, "Projectile Lifetime (s)", 5f, "Time the projectile can travel before fizzling.");
            podHitRadius = N(FieldName, "Projectile Hit Radius (m)", .4f, "Radius used to detect enemies along the beacon's flight.");
            podDamage = N(FieldName, "Piercing Damage (%)", 200f, "Damage dealt once to each ordinary enemy pierced by the beacon.");
            podBigDamage = N(FieldName, "Large Enemy Explosion Damage (%)", 600f, "Damage dealt when the beacon hits a boss or large enemy and explodes instead of deploying.");
            podExplosionRadius = N(FieldName, "Large Enemy Explosion Radius (m)", 6f, "Radius of the explosion caused by hitting a boss or large enemy.");
            // HitEnemies compares this against BodyRadius, the largest of the body radius and its
            // visual half-extents, not the hitbox size alone.
            podLargeRadius = N(FieldName, "Large Enemy Size Threshold (m)", 3f, "Minimum body radius that causes the beacon to explode. Bosses always trigger this explosion.");
            podProc = N(FieldName, "Projectile Proc Coefficient", 1f, "Proc coefficient of piercing hits and the large enemy explosion.");
            initialPulse = B(FieldName, "Pulse On Deployment", true, "Pulse immediately when the field deploys.");
            finalPulse = B(FieldName, "Pulse On Expiration", true, "Pulse once when the field expires.");
            refillPrimary = B(FieldName, "Refill Primary Stocks", true, "Restore all missing Primary stocks on each pulse.");
        }
        /// <summary>
        /// Empty until Register has created the shield buff, so callers get no buffs when the
        /// feature is off.
        /// </summary>
        internal static BuffDef[] Buffs => shieldBuff ? new[] { shieldBuff } : Array.Empty<BuffDef>();

        /// <summary>
        /// Does nothing when the master switch is off, leaving primary null so every later stage
        /// becomes a no-op.
        /// </summary>
        internal static void Register()
        {
            if (!enabled.Value) return;
            primary = RemoteDroneSkills.MakeSkill("BarrierOrb", OrbName, OrbName, typeof(ChargeOrb), P,
                F(orbReload), null, false, ScriptableObject.CreateInstance<OrbSkill>(), true);
            secondary = RemoteDroneSkills.MakeSkill("BarrierBeam", BeamName, BeamName, typeof(Beam), S,
                F(beamCooldown), null, false, ScriptableObject.CreateInstance<BeamSkill>(), true);
            utility = RemoteDroneSkills.MakeSkill("BarrierShield", ShieldName, ShieldName, typeof(Shield), U,
                F(shieldCooldown), null, false, ScriptableObject.CreateInstance<SkillDef>(), true);
            special = RemoteDroneSkills.MakeSkill("BarrierField", FieldName, FieldName, typeof(DeployField), X,
                F(fieldCooldown), null, true, ScriptableObject.CreateInstance<FieldSkill>(), true);
            // These three skills need a fresh key press rather than firing repeatedly while held.
            secondary.mustKeyPress = utility.mustKeyPress = special.mustKeyPress = true;
            // FireOrb deducts stock and resets the recharge stopwatch itself, so the skill
            // definition is told not to reset the timer on activation.
            primary.resetCooldownTimerOnUse = false;
            // The shield buff cannot stack; overlapping bubbles are counted in
            // SupportZone.coverage so the buff is added once and removed only when the last bubble
            // releases the body.
            shieldBuff = ScriptableObject.CreateInstance<BuffDef>();
            shieldBuff.name = "MELREVEXBarrierDroneShieldProjection";
            shieldBuff.canStack = false;
            shieldBuff.buffColor = Aqua;
            // Applies cooldowns and descriptions right away; Refresh can be called again later to
            // pick up changed config values.
            Refresh();
        }

        internal static void Refresh()
        {
            if (!primary) return;
            primary.baseRechargeInterval = F(orbReload);
            // Activating the primary spends no stock; FireOrb deducts one stock only once the orb
            // has actually been released.
            primary.stockToConsume = 0;
            secondary.baseRechargeInterval = F(beamCooldown);
            utility.baseRechargeInterval = F(shieldCooldown);
            special.baseRechargeInterval = F(fieldCooldown);
            // Descriptions are lambdas so their text is rebuilt from the current config values;
            // the "Rapid." prefix appears when either attack-speed toggle is on.
            SurvivorSettings.SetSkillText(primary, () =>
                $"<style=cIsUtility>{(Config.ConfigManager.Get(rapidCharge) || Config.ConfigManager.Get(rapidReload) ? "Rapid. " : "")}</style>Charge an arcing orb for <style=cIsDamage>{F(minDamage):0.##}–{F(maxDamage):0.##}% damage</style> or grant allies <style=cIsHealing>{F(minBarrier):0.##}–{F(maxBarrier):0.##}% of your damage as barrier</style>. Explosions extend <style=cIsUtility>{F(orbBlastRadius):0.##}m</style> beyond the attached target's size. After a <style=cIsUtility>{F(orbDelay):0.##}s</style> detonation delay, it can bounce to <style=cIsUtility>{Config.ConfigManager.Get(minBounces)}–{Config.ConfigManager.Get(maxBounces)} more targets</style>. Overcharging or releasing without a target <style=cIsUtility>Shocks</style> nearby enemies without dealing damage. Releasing without a target <style=cDeath>disables this skill for {F(dischargeLockout):0.##}s</style>. Overcharging <style=cDeath>disables all skills for {F(dischargeLockout):0.##}s</style>.");
            SurvivorSettings.SetSkillText(secondary, () =>
                $"Link to an ally and grant <style=cIsHealing>{F(beamBarrier):0.##}% of your damage as barrier</style> over <style=cIsUtility>{F(beamTime):0.##}s</style>. You can use other skills while linked.");
            SurvivorSettings.SetSkillText(utility, () =>
                $"Project a moving shield for <style=cIsUtility>{F(shieldTime):0.##}s</style> that pushes nearby non-boss enemies outside on cast. Allies inside gain <style=cIsUtility>{F(shieldArmour):0.##} armour</style>, <style=cIsDamage>{F(shieldAttackSpeed):0.##}% attack speed</style>, and <style=cIsHealing>{F(shieldBarrier):0.##}% of your damage as barrier per second</style>." +
                (Config.ConfigManager.Get(intercept) ? " Blocks incoming enemy projectiles." : ""));
            SurvivorSettings.SetSkillText(special, () =>
                $"Launch a beacon that pierces enemies for <style=cIsDamage>{F(podDamage):0.##}% damage</style>. Hitting a boss or large enemy causes an explosion for <style=cIsDamage>{F(podBigDamage):0.##}% damage</style>. Landing on terrain deploys a support field for <style=cIsUtility>{F(fieldTime):0.##}s</style>. Every <style=cIsUtility>{F(fieldInterval):0.##}s</style>, {(Config.ConfigManager.Get(refillPrimary) ? "refill allied Primary stocks and " : "")}reduce other cooldowns by <style=cIsUtility>{F(fieldReduction):0.##}s</style>. Enemy kills inside grant allies <style=cIsHealing>{F(fieldBarrier):0.##}% of your damage as barrier</style>.");

            // The first lambda supplies extra stat lines and the second the proc coefficient; the
            // beam and shield report 0 because they deal no damage.
            LookingGlassSkillStats.Register(primary, () =>
                $"\nCharge Time: {F(minCharge):0.##}–{F(maxCharge):0.##}s\nFull Charge Countdown: {F(fullHold):0.##}s\nBounce Range: {F(bounceRange):0.##}m\nBounce Speed: {F(bounceSpeed):0.##}m/s\nExtra Explosion Radius Beyond Target: {F(orbBlastRadius):0.##}m\nCharge Lockout: {F(orbLockout):0.##}s\nDischarge Radius: {F(dischargeRadius):0.##}m\nDischarge Shock Duration: {F(dischargeShock):0.##}s",
                () => F(orbProc));
            LookingGlassSkillStats.Register(secondary, () => $"\nTarget Range: {F(beamRange):0.##}m", () => 0f);
            LookingGlassSkillStats.Register(utility, () => $"\nRadius: {F(shieldRadius):0.##}m", () => 0f);
            LookingGlassSkillStats.Register(special, () =>
                $"\nRadius: {RallyRadius():0.##}m\nExplosion Radius: {F(podExplosionRadius):0.##}m\nLarge Enemy Size Threshold: {F(podLargeRadius):0.##}m\nCooldown After Expiration: {F(fieldCooldown):0.##}s", () => F(podProc));
        }

        /// <summary>
        /// Returns early when registration did not happen. Icons fall back to the drone's own
        /// vanilla primary icon when a borrowed icon is missing.
        /// </summary>
        internal static void Install(GameObject body)
        {
            if (!primary) return;
            Sprite generic = RemoteDroneSkills.VanillaIcon(body.name, "Primary");
            primary.icon = RemoteDroneSkills.VanillaIcon("MageBody", "Secondary", generic);
            secondary.icon = generic;
            utility.icon = RemoteDroneSkills.VanillaIcon("EngiBody", "Utility", generic);
            // The special borrows the icon of whichever skill activates CrowdControlLeap; the same
            // search runs again when the game finishes loading and replaces the icon if one is
            // found then.
            SkillDef backpackSprint = SkillCatalog.allSkillDefs.FirstOrDefault(def => def && def.activationState.stateType == typeof(CrowdControlLeap));
            special.icon = backpackSprint && backpackSprint.icon ? backpackSprint.icon : generic;
            RoR2Application.onLoad += () =>
            {
                SkillDef loaded = SkillCatalog.allSkillDefs.FirstOrDefault(def => def && def.activationState.stateType == typeof(CrowdControlLeap));
                if (loaded && loaded.icon) special.icon = loaded.icon;
            };
            // The buff icon is copied from the utility icon as it stands at this point.
            shieldBuff.iconSprite = utility.icon;
            // Each custom skill is installed with its own state machine only when its toggle is
            // on; a disabled skill's slot is not touched here.
            if (orbOn.Value) { RemoteDroneSkills.AddMachine(body, P); RemoteDroneSkills.SetSkill(body, "Primary", primary); }
            if (beamOn.Value) { RemoteDroneSkills.AddMachine(body, S); RemoteDroneSkills.SetSkill(body, "Secondary", secondary); }
            if (shieldOn.Value) { RemoteDroneSkills.AddMachine(body, U); RemoteDroneSkills.SetSkill(body, "Utility", utility); }
            if (fieldOn.Value) { RemoteDroneSkills.AddMachine(body, X); RemoteDroneSkills.SetSkill(body, "Special", special); }
            // Guarded so a second Install on the same body does not add a second Control.
            if (!body.GetComponent<Control>()) body.AddComponent<Control>();
            // The patches tie vanilla code to this class: shield-buff stat bonuses, field kill
            // rewards, adoption of the dome projectile on server and clients, ghost restoration,
            // the dome lifetime override, skill lockouts and the lockout icon.
            Harmony harmony = new("quameTia.sybeVia.RemoteBarrierDrone");
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)),
                postfix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(AfterStats)));
            harmony.Patch(AccessTools.Method(typeof(GlobalEventManager), "HandleCharacterDeath"),
                postfix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(AfterDeath)));
            harmony.Patch(AccessTools.Method(typeof(ProjectileController), "Start"),
                postfix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(AfterProjectileStart)));
            harmony.Patch(AccessTools.Method(typeof(ProjectileController), "DisconnectFromGhost"),
                prefix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(BeforeGhostDisconnect)));
            harmony.Patch(AccessTools.Method(typeof(ProjectileManager), "InitializeProjectile"),
                postfix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(AfterProjectileInitialized)));
            // The prefix swaps the Engineer bubble's static lifetime and deploy delay for one tick
            // and the finalizer puts them back, which still happens when the tick throws.
            harmony.Patch(AccessTools.Method(typeof(Deployed), "FixedUpdate"),
                prefix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(BeforeDomeTick)),
                finalizer: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(AfterDomeTick)));
            // CanExecute and IsReady share one prefix, so a locked slot is neither usable nor
            // shown as ready.
            harmony.Patch(AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.CanExecute)),
                prefix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(BeforeSkillCheck)));
            harmony.Patch(AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.IsReady)),
                prefix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(BeforeSkillCheck)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(GenericSkill), nameof(GenericSkill.icon)),
                postfix: new HarmonyMethod(typeof(RemoteBarrierDrone), nameof(AfterSkillIcon)));
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method and hands back __result,
        /// here false. Bodies without Control, or slots that are not locked, run the vanilla check
        /// unchanged.
        /// </summary>
        private static bool BeforeSkillCheck(GenericSkill __instance, ref bool __result)
        {
            Control control = __instance.GetComponent<Control>();
            if (!control || !control.IsLocked(__instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// While a slot is locked, its icon is swapped for the first non-null offline icon found on
        /// any RailgunSkillDef, or else the game's disabled-skill icon; the search is repeated
        /// until it succeeds.
        /// </summary>
        private static void AfterSkillIcon(GenericSkill __instance, ref Sprite __result)
        {
            Control control = __instance.GetComponent<Control>();
            if (!control || !control.IsLocked(__instance)) return;
            if (!lockoutIcon)
                lockoutIcon = SkillCatalog.allSkillDefs.OfType<RailgunSkillDef>()
                    .Select(skill => skill.offlineIcon).FirstOrDefault(icon => icon);
            SkillDef noSkill = CharacterBody.CommonAssets.disabledSkill;
            if (lockoutIcon) __result = lockoutIcon;
            else if (noSkill && noSkill.icon) __result = noSkill.icon;
        }

        /// <summary>
        /// Instantiates the Offline and Reboot states only to read their sound fields, once per
        /// process; any field that was missing stays empty and is skipped when played.
        /// </summary>
        private static void ResolveOverchargeAudio()
        {
            if (overchargeAudioLoaded) return;
            Offline offline = EntityStateCatalog.InstantiateState(typeof(Offline)) as Offline;
            Reboot reboot = EntityStateCatalog.InstantiateState(typeof(Reboot)) as Reboot;
            if (offline != null)
            {
                overchargeLoop = offline.loopSoundDef;
                overchargeStartSound = offline.enterSoundString;
            }
            if (reboot != null) overchargeEndSound = reboot.enterSoundString;
            overchargeAudioLoaded = true;
        }

        /// <summary>
        /// Reads projectilePrefab from a freshly instantiated FireBubbleShield viewed as FireMines;
        /// if the cast fails nothing is cached and the next call tries again.
        /// </summary>
        private static GameObject ResolveEngineerShield()
        {
            if (nativeShield) return nativeShield;
            if (EntityStateCatalog.InstantiateState(typeof(EntityStates.Engi.EngiWeapon.FireBubbleShield)) is EntityStates.Engi.EngiWeapon.FireMines state)
                nativeShield = ResolveStateObject(state, "projectilePrefab");
            return nativeShield;
        }

        /// <summary>
        /// Fires the bubble at the drone's core with zero speed and the combo tag. Returning false,
        /// with a one-time warning, makes SupportZone.Create spawn the networked fallback bubble
        /// instead.
        /// </summary>
        private static bool TryLaunchDome(CharacterBody body)
        {
            GameObject dome = ResolveEngineerShield();
            if (!dome || !dome.GetComponent<ProjectileController>() || !ProjectileManager.instance)
            {
                if (!domeLookupWarning)
                    RaldaLio.Log.Warning("Remote Barrier Drone: native Engineer bubble shield is unavailable. Using the fallback bubble.");
                domeLookupWarning = true;
                return false;
            }
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = dome,
                owner = body.gameObject,
                position = body.corePosition,
                rotation = Quaternion.identity,
                speedOverride = 0f,
                comboNumber = BarrierShieldCombo
            });
            return true;
        }

        /// <summary>
        /// Runs for every projectile on every peer. The combo tag plus an owner carrying Control
        /// selects this drone's dome, which lets clients adopt the dome as well.
        /// </summary>
        private static void AfterProjectileStart(ProjectileController __instance)
        {
            if (__instance.combo != BarrierShieldCombo || !__instance.owner
                || !__instance.owner.TryGetComponent(out Control _)) return;
            AttachDome(__instance);
        }

        /// <summary>
        /// Server-side counterpart that also checks the prefab, so the dome is set up as soon as
        /// the projectile is initialized.
        /// </summary>
        private static void AfterProjectileInitialized(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            if (!NetworkServer.active || fireProjectileInfo.comboNumber != BarrierShieldCombo
                || fireProjectileInfo.projectilePrefab != ResolveEngineerShield() || !fireProjectileInfo.owner
                || !fireProjectileInfo.owner.GetComponent<Control>()) return;
            AttachDome(projectileController);
        }

        /// <summary>
        /// Reuses an existing NativeDome, so a projectile reached by both postfixes ends up with a
        /// single component; Initialize reads the CharacterBody from the projectile's owner.
        /// </summary>
        private static void AttachDome(ProjectileController projectile)
        {
            NativeDome dome = projectile.GetComponent<NativeDome>();
            if (!dome) dome = projectile.gameObject.AddComponent<NativeDome>();
            dome.Initialize(projectile.owner.GetComponent<CharacterBody>());
        }

        /// <summary>
        /// Puts the ghost's renderers and lights back before the ghost leaves the projectile, so it
        /// is not left invisible afterwards.
        /// </summary>
        private static void BeforeGhostDisconnect(ProjectileController __instance)
        {
            NativeDome dome = __instance.GetComponent<NativeDome>();
            if (dome) dome.RestoreGhost();
        }

        /// <summary>
        /// Deployed.lifetime and delayToDeploy are static and shared by every Engineer bubble, so
        /// they are changed only for a tick that runs on a drone dome and the old values travel in
        /// __state. With a 10s shield the dome ticks with lifetime 10 and no deploy delay.
        /// </summary>
        private static void BeforeDomeTick(Deployed __instance, out (bool native, float lifetime, float delay) __state)
        {
            __state = default;
            if (!__instance.outer || !__instance.outer.GetComponent<NativeDome>()) return;
            __state = (true, Deployed.lifetime, Deployed.delayToDeploy);
            Deployed.lifetime = Duration(shieldTime);
            Deployed.delayToDeploy = 0f;
        }

        /// <summary>
        /// Returning the exception unchanged lets Harmony rethrow it; the static values are
        /// restored only if the prefix actually swapped them.
        /// </summary>
        private static Exception AfterDomeTick(Exception __exception, (bool native, float lifetime, float delay) __state)
        {
            if (__state.native)
            {
                Deployed.lifetime = __state.lifetime;
                Deployed.delayToDeploy = __state.delay;
            }
            return __exception;
        }

        /// <summary>
        /// Runs after vanilla stat recalculation so the bonus lands on the final values: armour 20
        /// with a 50 bonus becomes 70, and attack speed 1.2 with 30% becomes 1.56.
        /// </summary>
        private static void AfterStats(CharacterBody __instance)
        {
            if (!shieldBuff || !__instance.HasBuff(shieldBuff)) return;
            ArmourProperty?.SetValue(__instance, __instance.armor + F(shieldArmour));
            AttackSpeedProperty?.SetValue(__instance, __instance.attackSpeed * (1f + F(shieldAttackSpeed) / 100f));
        }

        /// <summary>
        /// Server only. Destroyed zones are skipped by the Unity null check, and the set is copied
        /// before it is walked.
        /// </summary>
        private static void AfterDeath(DamageReport __0)
        {
            if (!NetworkServer.active || __0 is not { } report || !report.victimBody) return;
            foreach (SupportZone zone in fields.ToArray()) if (zone) zone.RewardKill(report);
        }

        /// <summary>
        /// Builds an inactive template carrying NetworkIdentity, NetworkTransform and Visual,
        /// clones it into a registered network prefab through PrefabAPI, then destroys the
        /// template. Keeping the template inactive stops its components' Awake and OnEnable from
        /// running on it.
        /// </summary>
        internal static void RegisterPrefabs(ContentPack content)
        {
            if (!primary) return;
            GameObject template = new("MELREVEX Barrier Drone Visual Template");
            template.SetActive(false);
            template.AddComponent<NetworkIdentity>();
            NetworkTransform network = template.AddComponent<NetworkTransform>();
            network.transformSyncMode = NetworkTransform.TransformSyncMode.SyncTransform;
            // Transforms sync every 0.05s, which carries moving visuals such as the flying beacon
            // to clients.
            network.sendInterval = .05f;
            template.AddComponent<Visual>();
            visualPrefab = PrefabAPI.InstantiateClone(template, "MELREVEXBarrierDroneVisual");
            visualPrefab.SetActive(true);
            UnityEngine.Object.Destroy(template);
            content.networkedObjectPrefabs.Add(new[] { visualPrefab });
            launchSound = Sound("Launch", "Play_railgunner_R_preFire");
            fizzleSound = Sound("Fizzle", "Play_drifter_repossess_fail");
            dischargeSound = Sound("Discharge", "Play_Char_Enforcer_StunNetRounds_Hit_Shock");
            attachSound = Sound("Attach", "Play_Char_Enforcer_StunNetRounds_Hit_Damage");
            burstSound = Sound("Burst", "Play_item_proc_meteorAttackOnHighDamage_impact");
            bounceSound = Sound("Bounce", "Play_GG_CHAR_Drifter_AltSec_JumpPad_Bounce");
            beamSound = Sound("Beam", "Play_seeker_skill1_fire_orb");
            beaconSound = Sound("BeaconLaunch", "Play_commando_M2");
            pulseSound = Sound("BeaconPulse", "Play_item_proc_TPhealingNova_hitPlayer");
            // The sound events are added to the content pack so they are given indices, which Emit
            // sends to clients.
            content.networkSoundEventDefs.Add(new[] { launchSound, fizzleSound, dischargeSound, attachSound, burstSound,
                bounceSound, beamSound, beaconSound, pulseSound });
        }

        /// <summary>
        /// Only names the def and sets its event; the def's index is valid only after content
        /// loading has registered it.
        /// </summary>
        private static NetworkSoundEventDef Sound(string name, string eventName)
        {
            NetworkSoundEventDef def = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            def.name = "MELREVEXBarrierDrone" + name;
            def.eventName = eventName;
            return def;
        }

        /// <summary>
        /// Does nothing on clients or for a missing def; only the server broadcasts point sounds.
        /// </summary>
        private static void Emit(NetworkSoundEventDef sound, Vector3 position)
        {
            if (sound && NetworkServer.active) PointSoundManager.EmitSoundServer(sound.index, position);
        }

        private static bool Alive(CharacterBody body) => body && body.healthComponent && body.healthComponent.alive;
        private static TeamIndex Team(CharacterBody body) => TeamComponent.GetObjectTeam(body.gameObject);
        /// <summary>
        /// An ally must be alive and on the owner's team; the owner itself counts, so zones also
        /// affect the drone that made them.
        /// </summary>
        private static bool Allied(CharacterBody owner, CharacterBody target) => Alive(target) && Team(owner) == Team(target);

        /// <summary>
        /// Rejects dead bodies and the owner. Teammates always pass, so with allyOnly false an orb
        /// may land on an ally, who receives barrier; other teams pass only when allyOnly is false
        /// and they are enemies of the owner.
        /// </summary>
        private static bool ValidTarget(CharacterBody owner, CharacterBody target, bool allyOnly)
        {
            if (!Alive(target) || target == owner) return false;
            if (Team(owner) == Team(target)) return true;
            return !allyOnly && TeamMask.GetEnemyTeams(Team(owner)).HasTeam(Team(target));
        }

        /// <summary>
        /// Searches a 20-degree cone along the aim ray with line of sight, sorted by angle. The
        /// owner's team is always in the mask, so the first result that passes ValidTarget is
        /// taken, which also filters out the owner itself.
        /// </summary>
        private static HurtBox FindTarget(CharacterBody owner, Ray aim, float range, bool allyOnly)
        {
            TeamIndex own = Team(owner);
            TeamMask mask = allyOnly ? TeamMask.none : TeamMask.GetEnemyTeams(own);
            mask.AddTeam(own);
            BullseyeSearch search = new()
            {
                teamMaskFilter = mask,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = range,
                maxAngleFilter = 20f,
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            return search.GetResults().FirstOrDefault(h => h && h.healthComponent && ValidTarget(owner, h.healthComponent.body, allyOnly));
        }

        /// <summary>
        /// Constructs CrowdControlSlamGround directly to read its beacon and spawn-effect prefabs.
        /// Exceptions and a missing beacon each produce at most one warning, and a null result is
        /// retried on every call.
        /// </summary>
        private static GameObject ResolveRallyBeacon()
        {
            if (rallyBeacon) return rallyBeacon;
            try
            {
                CrowdControlSlamGround state = new();
                rallyBeacon = ResolveStateObject(state, "supportBeaconPrefab");
                rallySpawnEffect = ResolveStateObject(state, "supportBeaconSpawnVFXPrefab");
            }
            catch (Exception exception)
            {
                if (!beaconLookupWarning) RaldaLio.Log.Warning("Remote Barrier Drone Rally Point: " + exception.Message);
                beaconLookupWarning = true;
            }
            if (!rallyBeacon && !beaconLookupWarning)
            {
                RaldaLio.Log.Warning("Remote Barrier Drone: Enforcer's Rally Point beacon is unavailable.");
                beaconLookupWarning = true;
            }
            return rallyBeacon;
        }

        /// <summary>
        /// Tries the shared helper first, then searches loaded EntityStateConfiguration assets for
        /// one targeting this exact state type. Only the first serialized entry named like the
        /// field is used; a stored value that is not a GameObject is converted through any public
        /// static implicit operator that returns GameObject, and null is returned when there is
        /// none.
        /// </summary>
        private static GameObject ResolveStateObject(EntityState state, string name)
        {
            GameObject direct = RemoteDroneSkills.NativeGameObject(state, name);
            if (direct) return direct;
            FieldInfo field = AccessTools.Field(state.GetType(), name);
            if (field == null) return null;
            EntityStateConfiguration configuration = Resources.FindObjectsOfTypeAll<EntityStateConfiguration>()
                .FirstOrDefault(item => item && (Type)item.targetType == state.GetType());
            if (!configuration) return null;
            foreach (HG.GeneralSerializer.SerializedField serialized in configuration.serializedFieldsCollection.serializedFields)
            {
                if (serialized.fieldName != field.Name) continue;
                object resolved = serialized.fieldValue.GetValue(field);
                MethodInfo conversion = resolved?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(method => method.Name == "op_Implicit" && method.ReturnType == typeof(GameObject));
                return (resolved is GameObject result) ? result : conversion?.Invoke(null, new[] { resolved }) as GameObject;
            }
            return null;
        }

        /// <summary>
        /// Uses the beacon's holdout baseRadius, or 20 when it is unavailable, passes it through
        /// the Enforcer rally radius rule, and clamps the result at zero.
        /// </summary>
        private static float RallyRadius()
        {
            GameObject beacon = ResolveRallyBeacon();
            HoldoutZoneController controller = beacon ? beacon.GetComponent<HoldoutZoneController>() : null;
            return Mathf.Max(0f, Survivors.Enforcer.RallyPointRadius(controller ? controller.baseRadius : 20f));
        }

        /// <summary>
        /// Returns the longest animation clip found on any animator in the beacon plus the
        /// transition time, so a 1.5s clip gives 1.75s and a beacon without clips gives 0.25s. An
        /// expired field waits this long before being destroyed.
        /// </summary>
        private static float BeaconRetireDuration()
        {
            float animationTime = 0f;
            GameObject beacon = ResolveRallyBeacon();
            if (beacon) foreach (Animator animator in beacon.GetComponentsInChildren<Animator>(true))
                if (animator.runtimeAnimatorController)
                    foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                        if (clip) animationTime = Mathf.Max(animationTime, clip.length);
            return animationTime + BeaconTransitionTime;
        }

        /// <summary>
        /// A parabola over the straight line whose peak, at progress 0.5, equals the arc height
        /// capped at 0.65 of the distance. For an 8m hop with a 10m setting the peak is 5.2m, and
        /// at progress 0.25 the lift is 4 × 5.2 × 0.25 × 0.75 = 3.9m.
        /// </summary>
        private static Vector3 ArcPoint(Vector3 from, Vector3 to, float progress)
        {
            float height = Mathf.Min(F(orbArcHeight), Vector3.Distance(from, to) * .65f);
            return Vector3.Lerp(from, to, progress) + Vector3.up * (4f * height * progress * (1f - progress));
        }

        /// <summary>
        /// Starts from a cube around the core of side max(0.5, twice the body radius), replaces it
        /// with the union of enabled, active mesh and skinned renderers, and falls back to the main
        /// hurtbox collider only when no renderer qualified.
        /// </summary>
        private static Bounds BodyBounds(CharacterBody body, Renderer[] renderers = null)
        {
            Bounds bounds = new(body.corePosition, Vector3.one * Mathf.Max(.5f, body.radius * 2f));
            if (renderers == null && body.modelLocator && body.modelLocator.modelTransform)
                renderers = body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>();
            bool found = false;
            if (renderers != null) foreach (Renderer renderer in renderers)
                {
                    if (!renderer || (renderer is not SkinnedMeshRenderer and not MeshRenderer) || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    if (!found) bounds = renderer.bounds; else bounds.Encapsulate(renderer.bounds);
                    found = true;
                }
            if (!found && body.mainHurtBox)
            {
                Collider collider = body.mainHurtBox.GetComponent<Collider>();
                if (collider) bounds = collider.bounds;
            }
            return bounds;
        }

        /// <summary>
        /// Takes the largest of the body radius and the three half-extents, so a tall or wide model
        /// counts as large even with a small radius.
        /// </summary>
        private static float BodyRadius(CharacterBody body, Bounds bounds) =>
            Mathf.Max(body.radius, bounds.extents.x, bounds.extents.y, bounds.extents.z);

        /// <summary>
        /// Server only, called from FireOrb. Sound, ring and impact effect always play; shock is
        /// applied only when both the shock duration and the radius are positive, once per enemy
        /// entity, and deals no damage.
        /// </summary>
        private static void Discharge(CharacterBody owner)
        {
            Vector3 point = owner.corePosition;
            Emit(dischargeSound, point);
            Visual visual = SpawnVisual(VisualKind.Discharge, owner, null, point, F(dischargeRadius), .5f);
            // The ring is animated over 0.5s and destroyed at 0.65s, after it has faded.
            if (visual) UnityEngine.Object.Destroy(visual.gameObject, .65f);
            GameObject effectPrefab = ResolveOrbExplosion();
            if (effectPrefab)
                EffectManager.SpawnEffect(effectPrefab, new EffectData { origin = point, scale = Mathf.Max(1f, owner.radius * 2f) }, true);
            if (F(dischargeShock) <= 0f || F(dischargeRadius) <= 0f) return;
            SphereSearch search = new()
            {
                origin = point,
                radius = F(dischargeRadius),
                mask = LayerIndex.entityPrecise.mask
            };
            search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(Team(owner))).FilterCandidatesByDistinctHurtBoxEntities();
            foreach (HurtBox hurt in search.GetHurtBoxes())
            {
                HealthComponent health = hurt.healthComponent;
                if (!health || !health.alive) continue;
                SetStateOnHurt stateOnHurt = health.GetComponent<SetStateOnHurt>();
                if (stateOnHurt) stateOnHurt.SetShock(F(dischargeShock));
            }
        }

        /// <summary>
        /// Uses the impact effect of the projectile fired by the lightning-bolt state and caches it
        /// once found.
        /// </summary>
        private static GameObject ResolveOrbExplosion()
        {
            if (nativeOrbExplosion) return nativeOrbExplosion;
            GameObject projectilePrefab = ResolveStateObject(new FireLightningBolt(), "projectilePrefab");
            ProjectileImpactExplosion explosion = projectilePrefab ? projectilePrefab.GetComponent<ProjectileImpactExplosion>() : null;
            if (explosion) nativeOrbExplosion = explosion.impactEffect;
            return nativeOrbExplosion;
        }

        /// <summary>
        /// Reads the beam prefab from RechargeBeam; exceptions and a missing prefab share one
        /// warning flag, and Beam falls back to a line Visual when this returns null.
        /// </summary>
        private static GameObject ResolveNativeBeam()
        {
            if (nativeBeam) return nativeBeam;
            try { nativeBeam = ResolveStateObject(new RechargeBeam(), "rechargeBeamPrefab"); }
            catch (Exception exception)
            {
                if (!beamLookupWarning) RaldaLio.Log.Warning("Remote Barrier Drone beam: " + exception.Message);
                beamLookupWarning = true;
            }
            if (!nativeBeam && !beamLookupWarning)
            {
                RaldaLio.Log.Warning("Remote Barrier Drone: native RechargeBeam visual unavailable. Using the networked beam fallback.");
                beamLookupWarning = true;
            }
            return nativeBeam;
        }

        /// <summary>
        /// Refills every missing primary stock and restarts its stopwatch when that option is on,
        /// then advances the other slots. The special is skipped only when the body is the field's
        /// own owner and that special is this field skill, so the drone cannot shorten its own
        /// field cooldown.
        /// </summary>
        private static void Recharge(CharacterBody body, CharacterBody source)
        {
            SkillLocator locator = body.skillLocator;
            if (!locator) return;
            GenericSkill primarySkill = locator.primary;
            if (Config.ConfigManager.Get(refillPrimary) && primarySkill && primarySkill.stock < primarySkill.maxStock)
            {
                primarySkill.stock = primarySkill.maxStock;
                primarySkill.rechargeStopwatch = 0f;
            }
            float seconds = F(fieldReduction);
            AdvanceCooldown(locator.secondary, seconds);
            AdvanceCooldown(locator.utility, seconds);
            if (locator.special && (body != source || locator.special.skillDef != special))
                AdvanceCooldown(locator.special, seconds);
        }

        /// <summary>
        /// Slots whose recharge stock is 0 are left alone; otherwise the time is run through the
        /// slot's own recharge.
        /// </summary>
        private static void AdvanceCooldown(GenericSkill slot, float seconds)
        {
            if (slot && slot.rechargeStock > 0) slot.RunRecharge(seconds, slot.rechargeStock == 1);
        }

        /// <summary>
        /// Server only: returns null on clients or before the prefab exists. Every field is set
        /// before NetworkServer.Spawn so it travels in Visual's initial serialization, and
        /// StartedAt is on the run's fixed clock, which LateUpdate on each client compares against.
        /// A lifetime of 0 means the visual is not animated over time and the caller is responsible
        /// for destroying it.
        /// </summary>
        private static Visual SpawnVisual(VisualKind kind, CharacterBody owner, CharacterBody target, Vector3 position,
            float radius, float lifetime = 0f, Quaternion? rotation = null)
        {
            if (!visualPrefab || !NetworkServer.active) return null;
            GameObject instance = UnityEngine.Object.Instantiate(visualPrefab, position, rotation ?? Quaternion.identity);
            Visual visual = instance.GetComponent<Visual>();
            visual.Kind = kind;
            visual.Owner = owner;
            visual.Target = target;
            visual.Radius = radius;
            visual.Lifetime = lifetime;
            visual.StartedAt = Run.FixedTimeStamp.now.t;
            visual.Origin = position;
            NetworkServer.Spawn(instance);
            return visual;
        }

        /// <summary>
        /// Turns an Engineer bubble projectile into a bubble carried by the drone: movement,
        /// sticking and root colliders are switched off, the rigidbody becomes kinematic, the ghost
        /// is hidden, and on the server the projectile is forced into the Deployed state.
        /// </summary>
        private sealed class NativeDome : MonoBehaviour
        {
            private CharacterBody owner;
            private Rigidbody motor;
            private ChildLocator locator;
            private ProjectileController projectile;
            private ProjectileGhostController hiddenGhost;
            private Renderer[] ghostRenderers;
            private bool[] ghostRenderingOff;
            private Light[] ghostLights;
            private bool[] ghostLightEnabled;
            private bool sized, initialized, emitterHidden;
            private float age;

            /// <summary>
            /// Can run twice on the server, from InitializeProjectile and from Start; the component
            /// setup simply repeats, while the state change happens only on the first call.
            /// </summary>
            internal void Initialize(CharacterBody source)
            {
                owner = source;
                motor = GetComponent<Rigidbody>();
                locator = GetComponent<ChildLocator>();
                projectile = GetComponent<ProjectileController>();
                ProjectileSimple simple = GetComponent<ProjectileSimple>();
                if (simple) simple.enabled = false;
                ProjectileStickOnImpact impact = GetComponent<ProjectileStickOnImpact>();
                if (impact) impact.enabled = false;
                foreach (Collider collider in GetComponents<Collider>()) collider.enabled = false;
                if (motor) motor.isKinematic = true;
                HideGhost();
                if (initialized) return;
                initialized = true;
                if (NetworkServer.active)
                {
                    EntityStateMachine machine = GetComponent<EntityStateMachine>();
                    if (machine) machine.SetState(EntityStateCatalog.InstantiateState(typeof(Deployed)));
                }
            }

            /// <summary>
            /// The server ages the bubble against the shield duration, destroys it when the owner
            /// dies or time is up, and pins it to the owner's core.
            /// </summary>
            private void FixedUpdate()
            {
                if (!Alive(owner))
                {
                    if (NetworkServer.active) Destroy(gameObject);
                    return;
                }
                if (NetworkServer.active)
                {
                    age += Time.fixedDeltaTime;
                    if (age >= Duration(shieldTime)) { Destroy(gameObject); return; }
                    if (motor) motor.position = owner.corePosition;
                    transform.position = owner.corePosition;
                }
                // Sizing runs on every peer until it succeeds once: the field child named by
                // Deployed is found, everything outside it is hidden, and the bubble is scaled to
                // the configured radius.
                if (sized || !locator) return;
                string childName = Deployed.childLocatorString;
                Transform field = string.IsNullOrEmpty(childName) ? null : locator.FindChild(childName);
                if (!field) return;
                if (!emitterHidden)
                {
                    foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                        if (!renderer.transform.IsChildOf(field)) renderer.forceRenderingOff = true;
                    foreach (Light light in GetComponentsInChildren<Light>(true))
                        if (!light.transform.IsChildOf(field)) light.enabled = false;
                    emitterHidden = true;
                }
                if (!field.gameObject.activeSelf) field.gameObject.SetActive(true);
                Collider[] colliders = field.GetComponentsInChildren<Collider>(true);
                // Takes the largest horizontal half-extent of the enabled colliders; while this is
                // still about zero the loop leaves and tries again next tick.
                float native = 0f;
                foreach (Collider collider in colliders)
                    if (collider.enabled) native = Mathf.Max(native, collider.bounds.extents.x, collider.bounds.extents.z);
                if (native <= .01f) return;
                sized = true;
                // Scales by the ratio of wanted to measured radius, so a 10m native extent with a
                // 15m setting multiplies the scale by 1.5.
                transform.localScale *= Mathf.Max(.01f, F(shieldRadius)) / native;
                // With interception off, the sized field's colliders are disabled so the bubble
                // does not stop projectiles.
                if (!Config.ConfigManager.Get(intercept))
                    foreach (Collider collider in colliders) collider.enabled = false;
            }

            /// <summary>
            /// Clients move the bubble here because only the server does it in FixedUpdate; the
            /// ghost is hidden again every frame in case the projectile has gained a new one.
            /// </summary>
            private void LateUpdate()
            {
                if (!NetworkServer.active && owner) transform.position = owner.corePosition;
                HideGhost();
            }

            /// <summary>
            /// When the ghost object changes, the old one is restored and the current
            /// forceRenderingOff and light states of the new one are saved in parallel arrays
            /// before being forced off.
            /// </summary>
            private void HideGhost()
            {
                ProjectileGhostController ghost = projectile ? projectile.ghost : null;
                if (ghost != hiddenGhost)
                {
                    RestoreGhost();
                    hiddenGhost = ghost;
                    if (!ghost) return;
                    ghostRenderers = ghost.GetComponentsInChildren<Renderer>(true);
                    ghostRenderingOff = ghostRenderers.Select(renderer => renderer.forceRenderingOff).ToArray();
                    ghostLights = ghost.GetComponentsInChildren<Light>(true);
                    ghostLightEnabled = ghostLights.Select(light => light.enabled).ToArray();
                }
                if (!hiddenGhost) return;
                foreach (Renderer renderer in ghostRenderers) if (renderer) renderer.forceRenderingOff = true;
                foreach (Light light in ghostLights) if (light) light.enabled = false;
            }

            /// <summary>
            /// Writes back the saved states by index, skipping destroyed entries, and forgets the
            /// ghost so the next HideGhost takes a fresh snapshot.
            /// </summary>
            internal void RestoreGhost()
            {
                if (ghostRenderers != null)
                    for (int i = 0; i < ghostRenderers.Length; i++)
                        if (ghostRenderers[i]) ghostRenderers[i].forceRenderingOff = ghostRenderingOff[i];
                if (ghostLights != null)
                    for (int i = 0; i < ghostLights.Length; i++)
                        if (ghostLights[i]) ghostLights[i].enabled = ghostLightEnabled[i];
                hiddenGhost = null;
                ghostRenderers = null;
                ghostRenderingOff = null;
                ghostLights = null;
                ghostLightEnabled = null;
            }

            private void OnDisable() => RestoreGhost();
        }

        /// <summary>
        /// Charging is blocked by CanCharge as well as by the usual checks. A recharge restores all
        /// stocks at once, and recharge pauses while a charge is held.
        /// </summary>
        private sealed class OrbSkill : SkillDef
        {
            public override bool CanExecute(GenericSkill slot) => CanCharge(slot) && base.CanExecute(slot);
            public override bool IsReady(GenericSkill slot) => CanCharge(slot) && base.IsReady(slot);
            /// <summary>
            /// Returning the stock count, at least 1, makes one completed recharge fill every
            /// stock.
            /// </summary>
            public override int GetRechargeStock(GenericSkill slot) => Mathf.Max(1, slot.maxStock);
            public override void OnFixedUpdate(GenericSkill slot, float deltaTime)
            {
                Control control = slot.GetComponent<Control>();
                if (!control || !control.Charging) base.OnFixedUpdate(slot, deltaTime);
            }

            /// <summary>
            /// With Attack Speed Scales Recharge on, the rate is multiplied by attack speed, so a
            /// 4s full recharge at attack speed 2 takes about 2s.
            /// </summary>
            public override float GetRechargeRate(GenericSkill slot) =>
                base.GetRechargeRate(slot) * (Config.ConfigManager.Get(rapidReload) && slot.characterBody
                    ? Mathf.Max(.01f, slot.characterBody.attackSpeed) : 1f);

            /// <summary>
            /// Needs a Control that is not already charging, the post-shot lockout on the local
            /// fixed clock to have passed, and the discharge lockout on the synced run clock to
            /// have passed.
            /// </summary>
            private static bool CanCharge(GenericSkill slot)
            {
                Control control = slot.GetComponent<Control>();
                return control && !control.Charging && Time.fixedTime >= control.NextCharge &&
                    Run.FixedTimeStamp.now.t >= control.DischargeUntil;
            }
        }

        /// <summary>
        /// Ready only while an ally is under the crosshair within beam range; the ally found at
        /// activation is stored in the state, which serializes it.
        /// </summary>
        private sealed class BeamSkill : SkillDef
        {
            public override bool IsReady(GenericSkill slot) => base.IsReady(slot) && HasTarget(slot);
            public override bool CanExecute(GenericSkill slot) => base.CanExecute(slot) && HasTarget(slot);
            public override EntityState InstantiateNextState(GenericSkill slot)
            {
                InputBankTest input = slot.GetComponent<InputBankTest>();
                HurtBox target = input && slot.characterBody ? FindTarget(slot.characterBody, input.GetAimRay(), F(beamRange), true) : null;
                Beam state = (Beam)base.InstantiateNextState(slot);
                state.Chosen = target ? target.healthComponent.body.gameObject : null;
                return state;
            }

            private static bool HasTarget(GenericSkill slot)
            {
                InputBankTest input = slot.GetComponent<InputBankTest>();
                return input && slot.characterBody && FindTarget(slot.characterBody, input.GetAimRay(), F(beamRange), true);
            }
        }

        /// <summary>
        /// Cannot restart while DeployField is already running; the aim direction is captured at
        /// activation, using the transform's forward when there is no input bank.
        /// </summary>
        private sealed class FieldSkill : SkillDef
        {
            public override bool CanExecute(GenericSkill slot) => base.CanExecute(slot) && !IsAlreadyInState(slot);
            public override bool IsReady(GenericSkill slot) => base.IsReady(slot) && !IsAlreadyInState(slot);
            public override EntityState InstantiateNextState(GenericSkill slot)
            {
                InputBankTest input = slot.GetComponent<InputBankTest>();
                Ray aim = input ? input.GetAimRay() : new Ray(slot.transform.position, slot.transform.forward);
                DeployField state = (DeployField)base.InstantiateNextState(slot);
                state.Direction = aim.direction;
                return state;
            }
        }

        /// <summary>
        /// Per-drone state shared by the skill states and skill definitions. Pending, FieldActive
        /// and the two lock times are synced with dirty bits 1, 2 and 4; Charging and NextCharge
        /// stay local. It also drives the target indicator and the overcharge sound.
        /// </summary>
        private sealed class Control : NetworkBehaviour
        {
            /// <summary>
            /// True only while ChargeOrb is active; it blocks new charges and pauses primary
            /// recharge.
            /// </summary>
            internal bool Charging;
            /// <summary>
            /// True while an initial orb is in flight or attached; ChargeOrb and FireOrb wait on it
            /// before sending a new orb at a valid target.
            /// </summary>
            internal bool Pending;
            /// <summary>
            /// Raised when DeployField starts and cleared when the beacon fails, explodes or is
            /// interrupted, or when its field expires or is destroyed; DeployField stays active
            /// until it clears.
            /// </summary>
            internal bool FieldActive;
            internal float NextCharge;
            internal float DischargeUntil;
            private float overchargeUntil;
            private OrbChain initialChain;
            private CharacterBody initialTarget, body;
            private InputBankTest input;
            private Indicator indicator;
            private float nextScan;
            private bool wasOvercharged;
            private LoopSoundManager.SoundLoopPtr overchargeLoopHandle;

            internal bool AllSkillsLocked => Run.FixedTimeStamp.now.t < overchargeUntil;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
                input = GetComponent<InputBankTest>();
            }

            /// <summary>
            /// Only the server marks the bit dirty; a client changes just its own copy until the
            /// server's value arrives.
            /// </summary>
            internal void SetPending(bool pending)
            {
                Pending = pending;
                if (NetworkServer.active) SetDirtyBit(1);
            }

            internal void BeginInitial(OrbChain chain, CharacterBody target)
            {
                initialChain = chain;
                initialTarget = target;
                SetPending(true);
            }

            /// <summary>
            /// Ignores a chain that is not the current initial one, so a stale chain cannot clear a
            /// newer Pending flag.
            /// </summary>
            internal void EndInitial(OrbChain chain)
            {
                if (initialChain != chain) return;
                initialChain = null;
                initialTarget = null;
                SetPending(false);
            }

            internal void SetFieldActive(bool active)
            {
                FieldActive = active;
                if (NetworkServer.active) SetDirtyBit(2);
            }

            /// <summary>
            /// Read as "all slots during an overcharge lock, or only the primary while the
            /// discharge lockout runs".
            /// </summary>
            internal bool IsLocked(GenericSkill slot) =>
                AllSkillsLocked || body && body.skillLocator && slot == body.skillLocator.primary &&
                Run.FixedTimeStamp.now.t < DischargeUntil;

            /// <summary>
            /// With a 4s lockout at run time 100, both lock times become 104 after an overcharge,
            /// while a targetless release sets only the primary lock. FireOrb calls this on the
            /// authority and on the server, and the server then syncs bit 4.
            /// </summary>
            internal void LockAfterDischarge(bool overcharged)
            {
                DischargeUntil = Run.FixedTimeStamp.now.t + F(dischargeLockout);
                if (overcharged) overchargeUntil = DischargeUntil;
                if (NetworkServer.active) SetDirtyBit(4);
                UpdateLockoutAudio();
            }

            /// <summary>
            /// The initial send writes all three groups without a mask; later sends write the
            /// packed mask first. The field order must match OnDeserialize.
            /// </summary>
            public override bool OnSerialize(NetworkWriter writer, bool initialState)
            {
                uint dirty = initialState ? 7u : syncVarDirtyBits;
                if (!initialState) writer.WritePackedUInt32(dirty);
                if ((dirty & 1) != 0) writer.Write(Pending);
                if ((dirty & 2) != 0) writer.Write(FieldActive);
                if ((dirty & 4) != 0)
                {
                    writer.Write(DischargeUntil);
                    writer.Write(overchargeUntil);
                }
                return dirty != 0;
            }

            /// <summary>
            /// Mirrors OnSerialize and re-evaluates the lockout sound whenever new lock times
            /// arrive.
            /// </summary>
            public override void OnDeserialize(NetworkReader reader, bool initialState)
            {
                uint dirty = initialState ? 7u : reader.ReadPackedUInt32();
                if ((dirty & 1) != 0) Pending = reader.ReadBoolean();
                if ((dirty & 2) != 0) FieldActive = reader.ReadBoolean();
                if ((dirty & 4) != 0)
                {
                    DischargeUntil = reader.ReadSingle();
                    overchargeUntil = reader.ReadSingle();
                    UpdateLockoutAudio();
                }
            }

            /// <summary>
            /// The server ends a pending initial chain whose target died so Pending cannot stay
            /// set. Only the drone's authority shows the indicator, and it is hidden while all
            /// skills are locked.
            /// </summary>
            private void FixedUpdate()
            {
                UpdateLockoutAudio();
                if (NetworkServer.active && initialChain != null && !Alive(initialTarget)) EndInitial(initialChain);
                if (!body || !body.hasEffectiveAuthority || !input || AllSkillsLocked)
                {
                    if (indicator != null) indicator.active = false;
                    return;
                }
                // Targets are rescanned every 0.06s rather than every tick.
                if (Time.fixedTime < nextScan) return;
                nextScan = Time.fixedTime + .06f;
                if (indicator == null)
                {
                    // The Huntress tracking indicator prefab is loaded on first use; without it
                    // the indicator is skipped.
                    GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
                    if (prefab) indicator = new Indicator(gameObject, prefab);
                }
                if (indicator == null) return;
                SkillLocator locator = body.skillLocator;
                bool beamReady = locator && locator.secondary && locator.secondary.skillDef == secondary &&
                    locator.secondary.stock >= secondary.requiredStock;
                bool primaryReady = locator && locator.primary && locator.primary.skillDef == primary &&
                    locator.primary.stock >= primary.requiredStock && Time.fixedTime >= NextCharge &&
                    Run.FixedTimeStamp.now.t >= DischargeUntil;
                Ray aim = input.GetAimRay();
                // The orb target covers any team within orb range while charging or when the
                // primary could charge; when not charging and the beam is ready, an ally in beam
                // range replaces it.
                HurtBox target = Charging || primaryReady ? FindTarget(body, aim, F(orbRange), false) : null;
                if (!Charging && beamReady) target = FindTarget(body, aim, F(beamRange), true) ?? target;
                indicator.targetTransform = target ? target.transform : null;
                indicator.active = target;
            }

            /// <summary>
            /// Runs wherever a client is active, including a host. It acts only when the all-skills
            /// lock flips: on lock it plays the offline start sound and loop, on unlock it stops
            /// the loop and plays the reboot sound if the drone is alive.
            /// </summary>
            private void UpdateLockoutAudio()
            {
                if (!NetworkClient.active) return;
                bool shouldPlay = Alive(body) && AllSkillsLocked;
                if (shouldPlay == wasOvercharged) return;
                wasOvercharged = shouldPlay;
                ResolveOverchargeAudio();
                if (shouldPlay)
                {
                    if (!string.IsNullOrEmpty(overchargeStartSound))
                        Util.PlaySound(overchargeStartSound, gameObject);
                    if (overchargeLoop)
                        overchargeLoopHandle = LoopSoundManager.PlaySoundLoopLocal(gameObject, overchargeLoop);
                }
                else
                {
                    StopOverchargeLoop();
                    if (Alive(body) && !string.IsNullOrEmpty(overchargeEndSound))
                        Util.PlaySound(overchargeEndSound, gameObject);
                }
            }

            private void StopOverchargeLoop()
            {
                if (overchargeLoopHandle.isValid) LoopSoundManager.StopSoundLoopLocal(overchargeLoopHandle);
                overchargeLoopHandle = default;
            }

            /// <summary>
            /// Hides the indicator and stops the loop; clearing the flag lets the sound start again
            /// when the component is re-enabled.
            /// </summary>
            private void OnDisable()
            {
                if (indicator != null) indicator.active = false;
                StopOverchargeLoop();
                wasOvercharged = false;
            }
        }

        /// <summary>
        /// Runs its charge logic only on the authority. When the button is released or the
        /// countdown runs out, it picks a target once and hands off to FireOrb.
        /// </summary>
        public sealed class ChargeOrb : BaseState
        {
            private Control control;
            private bool released, overcharged;
            private float charge, chargedAt = -1, scaledTime;
            private uint chargePlaying, holdPlaying;
            private GameObject chosen;

            /// <summary>
            /// Charging is set on every peer that runs the state, while the charge sound plays only
            /// for the authority.
            /// </summary>
            public override void OnEnter()
            {
                base.OnEnter();
                control = GetComponent<Control>();
                if (control) control.Charging = true;
                if (base.isAuthority) chargePlaying = Util.PlaySound(ChargeSound, gameObject);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (!base.isAuthority || !base.inputBank || !control) return;
                if (!released)
                {
                    // Attack speed stretches charge time when enabled: at attack speed 2 the
                    // scaled time advances 0.04 per 0.02s tick.
                    scaledTime += Time.fixedDeltaTime * (Config.ConfigManager.Get(rapidCharge) ? Mathf.Max(.01f, attackSpeedStat) : 1f);
                    float full = Mathf.Max(F(minCharge), F(maxCharge));
                    // With 0.2s to 2.5s, a scaled time of 1.35 gives charge 0.5. If the maximum is
                    // not above the minimum, charge is 1 at once, and it stays at 1 after first
                    // reaching full.
                    charge = chargedAt >= 0 || full <= F(minCharge) ? 1f : Mathf.InverseLerp(F(minCharge), full, scaledTime);
                    if (charge >= 1f)
                    {
                        if (chargedAt < 0)
                        {
                            // The first full-charge tick records the time, swaps the rising charge
                            // sound for the hold loop, and starts the countdown.
                            chargedAt = fixedAge;
                            if (chargePlaying != 0) AkSoundEngine.StopPlayingID(chargePlaying);
                            chargePlaying = 0;
                            holdPlaying = Util.PlaySound(HoldSound, gameObject);
                        }
                        float duration = F(fullHold);
                        // With a 2s countdown, 0.5s after full charge 0.75 remains. A countdown of
                        // 0 leaves nothing, so a full charge overcharges immediately.
                        float remaining = duration > 0f ? Mathf.Clamp01(1f - (fixedAge - chargedAt) / duration) : 0f;
                        RemoteDroneSkills.ChargeDisplay(this, remaining, false, Color.Lerp(new(1f,.27f,.12f), Gold, remaining));
                        if (base.inputBank.skill1.down && remaining > 0f) return;
                        // Overcharged is true only when the countdown ran out; releasing earlier
                        // fires normally.
                        overcharged = remaining <= 0f;
                    }
                    else
                    {
                        RemoteDroneSkills.ChargeDisplay(this, charge, false, Color.Lerp(new(.35f, .57f, 1f), Gold, charge));
                        if (base.inputBank.skill1.down) return;
                    }
                    released = true;
                    StopChargeAudio();
                    RemoteDroneSkills.HideCharge(this);
                    HurtBox target = FindTarget(base.characterBody, base.GetAimRay(), F(orbRange), false);
                    chosen = target ? target.healthComponent.body.gameObject : null;
                }
                // A new orb at a real target waits while an earlier initial orb is still pending;
                // overcharges and targetless releases go straight on so they can discharge.
                if (control.Pending && !overcharged && chosen) return;
                outer.SetNextState(new FireOrb { Charge = charge, Chosen = chosen, Overcharged = overcharged });
            }

            /// <summary>
            /// Always clears Charging and stops charge audio, including when the state is
            /// interrupted.
            /// </summary>
            public override void OnExit()
            {
                if (control) control.Charging = false;
                StopChargeAudio();
                RemoteDroneSkills.HideCharge(this);
                base.OnExit();
            }

            /// <summary>
            /// Stopping the hold loop also plays its matching stop event.
            /// </summary>
            private void StopChargeAudio()
            {
                if (chargePlaying != 0) AkSoundEngine.StopPlayingID(chargePlaying);
                if (holdPlaying != 0)
                {
                    AkSoundEngine.StopPlayingID(holdPlaying);
                    Util.PlaySound(StopHoldSound, gameObject);
                }
                chargePlaying = holdPlaying = 0;
            }
        }

        /// <summary>
        /// Carries charge, target and overcharge from ChargeOrb; they are written and read in the
        /// same order so the server's copy of the state matches the authority's.
        /// </summary>
        public sealed class FireOrb : BaseState
        {
            internal float Charge;
            internal GameObject Chosen;
            internal bool Overcharged;
            private bool fired;

            public override void OnSerialize(NetworkWriter writer)
            {
                base.OnSerialize(writer);
                writer.Write(Charge);
                writer.Write(Chosen);
                writer.Write(Overcharged);
            }
            public override void OnDeserialize(NetworkReader reader)
            {
                base.OnDeserialize(reader);
                Charge = reader.ReadSingle();
                Chosen = reader.ReadGameObject();
                Overcharged = reader.ReadBoolean();
            }

            public override void OnEnter()
            {
                base.OnEnter();
                TryFire();
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                TryFire();
            }

            /// <summary>
            /// Runs on the authority and on the server, each firing at most once. A target is valid
            /// when the shot is not overcharged, ValidTarget passes, it has a hurtbox and its core
            /// is within orb range, compared as squared distances.
            /// </summary>
            private void TryFire()
            {
                if (fired || !base.isAuthority && !NetworkServer.active) return;
                Control control = GetComponent<Control>();
                if (!control) return;
                CharacterBody target = Chosen ? Chosen.GetComponent<CharacterBody>() : null;
                bool valid = !Overcharged && ValidTarget(base.characterBody, target, false) && target.mainHurtBox &&
                    (target.corePosition - base.characterBody.corePosition).sqrMagnitude <= F(orbRange) * F(orbRange);
                // A valid shot held back by Pending retries every tick from FixedUpdate.
                if (valid && control.Pending) return;
                fired = true;
                // Each peer that fires starts the post-shot lockout and spends one primary stock,
                // restarting that slot's stopwatch.
                control.NextCharge = Time.fixedTime + F(orbLockout);
                GenericSkill primarySlot = base.skillLocator.primary;
                if (primarySlot && primarySlot.skillDef == primary)
                {
                    primarySlot.DeductStock(1);
                    primarySlot.rechargeStopwatch = 0f;
                }
                if (valid && NetworkServer.active && OrbManager.instance)
                {
                    Emit(launchSound, base.characterBody.corePosition);
                    float t = Mathf.Clamp01(Charge);
                    int minimum = Mathf.Max(0, Config.ConfigManager.Get(minBounces));
                    int maximum = Mathf.Max(minimum, Config.ConfigManager.Get(maxBounces));
                    // Bounces are min + floor(charge × (max − min)): with 1–3, charge 0.5 gives 2,
                    // 0.99 also gives 2, and only 1.0 gives 3.
                    int bounces = minimum + Mathf.FloorToInt(t * (maximum - minimum));
                    OrbChain chain = new(base.characterBody, control, t, bounces);
                    // Marks the chain as the initial one so Pending holds until its first
                    // detonation or fizzle.
                    control.BeginInitial(chain, target);
                    OrbManager.instance.AddOrb(new BarrierTravel { origin = base.characterBody.corePosition, target = target.mainHurtBox, chain = chain });
                }
                else
                {
                    if (!valid)
                    {
                        // An invalid shot locks the primary, or all slots after an overcharge, on
                        // each firing peer, while only the server discharges the shock.
                        control.LockAfterDischarge(Overcharged);
                        if (NetworkServer.active) Discharge(base.characterBody);
                    }
                    else control.SetPending(!NetworkServer.active);
                }
                if (base.isAuthority) outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Takes a snapshot of the owner's stats at firing so every bounce uses the same numbers.
        /// Hit is shared by all legs so each health component is affected at most once per chain.
        /// </summary>
        private sealed class OrbChain
        {
            internal readonly CharacterBody Owner;
            internal readonly Control Control;
            internal readonly float Damage, Barrier, Proc, Delay, Speed, BounceSpeed, Range, BlastRadius;
            internal readonly bool Crit;
            internal readonly HashSet<HealthComponent> Hit = new();
            internal int Bounces;
            internal bool Initial = true;

            internal OrbChain(CharacterBody owner, Control control, float charge, int bounces)
            {
                Owner = owner;
                Control = control;
                // Owner damage 12 at charge 0.5 with 200–500% gives 350%, so 42 damage; the
                // barrier at 200–400% gives 300%, so 36.
                Damage = owner.damage * Mathf.Lerp(F(minDamage), F(maxDamage), charge) / 100f;
                Barrier = owner.damage * Mathf.Lerp(F(minBarrier), F(maxBarrier), charge) / 100f;
                Proc = F(orbProc);
                Delay = F(orbDelay);
                Speed = Mathf.Max(1f, F(orbSpeed));
                BounceSpeed = Mathf.Max(1f, F(bounceSpeed));
                Range = F(bounceRange);
                BlastRadius = F(orbBlastRadius);
                // Crit is rolled once for the whole chain.
                Crit = Util.CheckRoll(owner.crit, owner.master);
                Bounces = bounces;
            }

            /// <summary>
            /// Clears the owner's Pending only for the first leg and only once.
            /// </summary>
            internal void ReleaseInitial()
            {
                if (!Initial) return;
                Initial = false;
                if (Control) Control.EndInitial(this);
            }
        }

        /// <summary>
        /// One leg of the orb's arc. Its duration comes from the arc length, and it spawns a travel
        /// visual lasting that long so the client animation lands when the orb arrives.
        /// </summary>
        private sealed class BarrierTravel : Orb
        {
            internal OrbChain chain;
            private Visual travel;

            public override void Begin()
            {
                float distance = 0f;
                if (target)
                {
                    Vector3 previous = origin;
                    // Arc length is summed over 12 chords. A 24m bounce with a 10m arc measures
                    // about 32.5m, which at 20 m/s takes about 1.6s.
                    for (int i = 1; i <= 12; i++)
                    {
                        Vector3 point = ArcPoint(origin, target.transform.position, i / 12f);
                        distance += Vector3.Distance(previous, point);
                        previous = point;
                    }
                }
                float speed = chain.Initial ? chain.Speed : chain.BounceSpeed;
                // The first leg has a 0.02s floor and bounces use the configured minimum, so close
                // bounces still take visible time.
                duration = Mathf.Max(chain.Initial ? .02f : F(bounceMinTime), distance / speed);
                CharacterBody body = target && target.healthComponent ? target.healthComponent.body : null;
                if (body) travel = SpawnVisual(VisualKind.TravelOrb, chain.Owner, body, origin, .58f, duration);
            }

            /// <summary>
            /// If the owner has died or the target is no longer valid, the chain fizzles, with the
            /// sound only on the first leg, and Pending is released. Otherwise a marker lasting the
            /// detonation delay is attached and a DetonateOrb is queued.
            /// </summary>
            public override void OnArrival()
            {
                if (travel) NetworkServer.Destroy(travel.gameObject);
                CharacterBody body = target && target.healthComponent ? target.healthComponent.body : null;
                if (!Alive(chain.Owner) || !ValidTarget(chain.Owner, body, false))
                {
                    if (chain.Initial && Alive(chain.Owner)) Emit(fizzleSound, chain.Owner.corePosition);
                    chain.ReleaseInitial();
                    return;
                }
                Emit(attachSound, body.corePosition);
                Visual marker = SpawnVisual(VisualKind.AttachedOrb, chain.Owner, body, body.corePosition, 1f, chain.Delay);
                OrbManager.instance.AddOrb(new DetonateOrb { chain = chain, target = target, marker = marker });
            }
        }

        /// <summary>
        /// Waits the detonation delay and then, on arrival, releases Pending before any check, so
        /// the first leg clears it whether it explodes or fizzles.
        /// </summary>
        private sealed class DetonateOrb : Orb
        {
            internal OrbChain chain;
            internal Visual marker;

            public override void Begin() => duration = chain.Delay;

            public override void OnArrival()
            {
                if (marker) NetworkServer.Destroy(marker.gameObject);
                bool initial = chain.Initial;
                chain.ReleaseInitial();
                CharacterBody body = target && target.healthComponent ? target.healthComponent.body : null;
                // Hit.Add also rejects a body already affected by this chain, so an ally gets
                // barrier once per chain.
                if (!Alive(chain.Owner) || !ValidTarget(chain.Owner, body, false) || !chain.Hit.Add(body.healthComponent))
                {
                    if (initial && Alive(chain.Owner)) Emit(fizzleSound, chain.Owner.corePosition);
                    return;
                }
                Bounds targetBounds = BodyBounds(body);
                Vector3 point = targetBounds.center;
                // The blast extends beyond the target's size: 1m extra on a body with a 1.2m
                // half-extent gives 2.2m.
                float radius = chain.BlastRadius + BodyRadius(body, targetBounds);
                List<HealthComponent> struck = new();
                bool ally = Allied(chain.Owner, body);
                // An allied target gets barrier but no damage; an enemy target is struck first and
                // is already in Hit, so the sphere search does not add it again.
                if (!ally) struck.Add(body.healthComponent);
                if (radius > 0)
                {
                    SphereSearch search = new()
                    {
                        origin = point,
                        radius = radius,
                        mask = LayerIndex.entityPrecise.mask
                    };
                    // The search keeps enemy teams only and one hurtbox per entity, and Hit skips
                    // anything struck on an earlier leg.
                    search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(Team(chain.Owner))).FilterCandidatesByDistinctHurtBoxEntities();
                    foreach (HurtBox hurt in search.GetHurtBoxes())
                    {
                        HealthComponent health = hurt.healthComponent;
                        if (health && health.alive && chain.Hit.Add(health)) struck.Add(health);
                    }
                }
                Emit(burstSound, point);
                Visual burst = SpawnVisual(VisualKind.Burst, chain.Owner, body, point, radius, .4f);
                if (burst) UnityEngine.Object.Destroy(burst.gameObject, .5f);
                GameObject effectPrefab = ResolveOrbExplosion();
                if (effectPrefab)
                    EffectManager.SpawnEffect(effectPrefab, new EffectData { origin = point, scale = Mathf.Max(1f, radius) }, true);
                if (ally) body.healthComponent.AddBarrier(chain.Barrier);
                foreach (HealthComponent victim in struck)
                {
                    DamageInfo damage = new()
                    {
                        attacker = chain.Owner.gameObject,
                        damage = chain.Damage,
                        crit = chain.Crit,
                        procCoefficient = chain.Proc,
                        position = point
                    };
                    victim.TakeDamage(damage);
                    // OnHitEnemy and OnHitAll are called by hand after TakeDamage so item procs
                    // see these hits.
                    if (GlobalEventManager.instance)
                    {
                        GlobalEventManager.instance.OnHitEnemy(damage, victim.gameObject);
                        GlobalEventManager.instance.OnHitAll(damage, victim.gameObject);
                    }
                }
                if (chain.Bounces <= 0 || chain.Range <= 0f) return;
                float rangeSquared = chain.Range * chain.Range;
                // The next hop is the nearest unhit body of any valid team within bounce range of
                // the blast centre; each hop consumes one bounce.
                CharacterBody next = CharacterBody.readOnlyInstancesList.Where(candidate => ValidTarget(chain.Owner, candidate, false) && candidate.mainHurtBox && !chain.Hit.Contains(candidate.healthComponent) && (candidate.corePosition - point).sqrMagnitude <= rangeSquared)
                    .OrderBy(candidate => (candidate.corePosition - point).sqrMagnitude).FirstOrDefault();
                if (!next) return;
                chain.Bounces--;
                Emit(bounceSound, point);
                OrbManager.instance.AddOrb(new BarrierTravel { origin = point, target = next.mainHurtBox, chain = chain });
            }
        }

        /// <summary>
        /// Links the drone to the chosen ally for a fixed time and adds barrier pro rata on the
        /// server; it ends early when the ally leaves range or dies, or when all skills lock.
        /// </summary>
        public sealed class Beam : BaseState
        {
            internal GameObject Chosen;
            private CharacterBody recipient;
            private HealBeamController native;
            private Visual fallback;
            private float lifetime, rate, applied;
            private bool stopped;

            public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Chosen); }
            public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Chosen = reader.ReadGameObject(); }

            public override void OnEnter()
            {
                base.OnEnter();
                lifetime = Duration(beamTime);
                // Total barrier is spread over the duration: damage 12 at 800% over 5s gives 96
                // barrier, or 19.2 per second.
                rate = base.characterBody.damage * F(beamBarrier) / 100f / lifetime;
                recipient = Chosen ? Chosen.GetComponent<CharacterBody>() : null;
                // With an invalid or out-of-range target no beam is created, and the first
                // FixedUpdate ends the state.
                if (!InRange()) return;
                PlayCrossfade("Gesture", "Heal", .2f);
                if (!NetworkServer.active) return;
                Emit(beamSound, base.characterBody.corePosition);
                GameObject prefab = ResolveNativeBeam();
                // The native beam needs its controller, network identity, ownership and a target
                // hurtbox; otherwise a line Visual stands in.
                if (prefab && prefab.GetComponent<HealBeamController>() && prefab.GetComponent<NetworkIdentity>() &&
                    prefab.GetComponent<GenericOwnership>() && recipient.mainHurtBox)
                {
                    Transform muzzle = FindModelChild("Muzzle") ?? base.transform;
                    GameObject clone = UnityEngine.Object.Instantiate(prefab, muzzle);
                    native = clone.GetComponent<HealBeamController>();
                    native.healBarrier = true;
                    // The native beam's own healing is zeroed so barrier comes only from this
                    // state.
                    native.healRate = 0f;
                    native.tickInterval = 0f;
                    native.breakOnTargetFullyHealed = false;
                    native.isRechargeBeam = true;
                    native.target = recipient.mainHurtBox;
                    native.ownership.ownerObject = base.gameObject;
                    NetworkServer.Spawn(clone);
                }
                else fallback = SpawnVisual(VisualKind.Beam, base.characterBody, recipient, base.characterBody.corePosition, 0f);
            }

            /// <summary>
            /// Also false while all skills are locked, so overcharging cuts an active beam.
            /// </summary>
            private bool InRange()
            {
                Control control = GetComponent<Control>();
                return (!control || !control.AllSkillsLocked) && ValidTarget(base.characterBody, recipient, true) &&
                    (recipient.corePosition - base.characterBody.corePosition).sqrMagnitude <= F(beamRange) * F(beamRange);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                bool inRange = InRange();
                if (!stopped && NetworkServer.active && inRange)
                {
                    // Adds barrier for the time since the last grant, capped at the lifetime, so
                    // the total matches rate × duration whatever the tick lengths.
                    float now = Mathf.Min(fixedAge, lifetime);
                    recipient.healthComponent.AddBarrier(Mathf.Max(0f, now - applied) * rate);
                    applied = now;
                }
                if (inRange && fixedAge < lifetime && !stopped) return;
                StopBeam();
                if (base.isAuthority) outer.SetNextStateToMain();
            }

            /// <summary>
            /// Safe to call twice; clients only mark it stopped, while the server breaks the native
            /// beam or removes the fallback.
            /// </summary>
            private void StopBeam()
            {
                if (stopped) return;
                stopped = true;
                if (!NetworkServer.active) return;
                if (native) native.BreakServer();
                if (fallback) NetworkServer.Destroy(fallback.gameObject);
            }

            public override void OnExit()
            {
                StopBeam();
                base.OnExit();
            }
        }

        /// <summary>
        /// The server creates a shield zone at the drone and the state ends at once; the zone lives
        /// on by itself.
        /// </summary>
        public sealed class Shield : BaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                if (NetworkServer.active) SupportZone.Create(base.characterBody, base.characterBody.corePosition, true);
                if (base.isAuthority) outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Server-side zone for both the shield and the field. Shields follow the owner, push
        /// enemies out, grant buff and barrier every tick and, without a native dome, intercept
        /// projectiles; fields pulse recharges and reward kills inside them.
        /// </summary>
        private sealed class SupportZone : MonoBehaviour
        {
            /// <summary>
            /// Counts how many shields cover each body so the non-stacking buff is added on the
            /// first and removed on the last.
            /// </summary>
            private static readonly Dictionary<CharacterBody, int> coverage = new();
            private readonly HashSet<CharacterBody> covered = new(), inRange = new(), pushTargets = new();
            private readonly List<CharacterBody> clearedPushTargets = new();
            private readonly Dictionary<ProjectileController, Vector3> projectilePositions = new();
            private readonly List<ProjectileController> vanished = new();
            private CharacterBody owner;
            private Visual visual;
            private bool shield, expired, nativeDome;
            private float age, life, radius, interval, nextPulse, nextBarrierPulse;
            private Vector3 previousShieldCentre;

            /// <summary>
            /// A shield tries the native dome first and otherwise uses a Visual; if neither exists,
            /// null is returned and DeployField then clears FieldActive. A native dome gets a
            /// plain, unnetworked object to carry the zone.
            /// </summary>
            internal static SupportZone Create(CharacterBody owner, Vector3 position, bool shield)
            {
                float radius = shield ? F(shieldRadius) : RallyRadius();
                float life = Duration(shield ? shieldTime : fieldTime);
                bool nativeDome = shield && TryLaunchDome(owner);
                Visual visual = nativeDome ? null : SpawnVisual(shield ? VisualKind.Shield : VisualKind.Field, owner,
                    null, position, radius, life);
                if (!visual && !nativeDome) return null;
                GameObject zone = visual ? visual.gameObject : new GameObject("MELREVEX Shield Projection support");
                zone.transform.position = position;
                SupportZone support = zone.AddComponent<SupportZone>();
                support.owner = owner;
                support.visual = visual;
                support.shield = shield;
                support.nativeDome = nativeDome;
                support.radius = radius;
                support.previousShieldCentre = position;
                support.life = life;
                support.interval = Duration(fieldInterval);
                // The first interval pulse comes one interval after creation; an initial pulse at
                // creation is optional.
                support.nextPulse = support.interval;
                if (shield)
                {
                    support.PushEnemies();
                }
                else
                {
                    fields.Add(support);
                    if (Config.ConfigManager.Get(initialPulse)) support.Pulse();
                }
                return support;
            }

            /// <summary>
            /// A full 3D distance test, so height counts.
            /// </summary>
            private bool Contains(Vector3 position) => (position - transform.position).sqrMagnitude <= radius * radius;
            /// <summary>
            /// Includes the owner, since it is alive and on its own team.
            /// </summary>
            private IEnumerable<CharacterBody> Allies() => CharacterBody.readOnlyInstancesList.Where(body => Allied(owner, body) && Contains(body.corePosition));

            private void FixedUpdate()
            {
                if (expired) return;
                // The zone exists only on the server and is destroyed as soon as its owner dies.
                if (!NetworkServer.active || !Alive(owner)) { Destroy(gameObject); return; }
                // The step is clipped so age lands exactly on the lifetime.
                float dt = Mathf.Min(Time.fixedDeltaTime, life - age);
                age += dt;
                if (shield)
                {
                    transform.position = owner.corePosition;
                    // Pushing continues for the push duration, with a shrinking time left that
                    // raises the required speed.
                    if (age < Duration(shieldPushTime)) PushTargets(Duration(shieldPushTime) - age);
                    UpdateShield(dt);
                    previousShieldCentre = transform.position;
                }
                else while (nextPulse < life - .001f && nextPulse <= age) { Pulse(); nextPulse += interval; }
                if (age < life) return;
                // Expired makes later ticks return at once while a field waits out its delayed
                // destroy.
                expired = true;
                if (!shield && Config.ConfigManager.Get(finalPulse)) Pulse();
                if (shield) Destroy(gameObject);
                else
                {
                    fields.Remove(this);
                    Control control = owner.GetComponent<Control>();
                    if (control) control.SetFieldActive(false);
                    // The field object lives on for the beacon's retire animation, which the
                    // Visual starts once its lifetime has passed.
                    Destroy(gameObject, BeaconRetireDuration());
                }
            }

            /// <summary>
            /// Recharges each ally on the server, then sends the same list through the field Visual
            /// so clients recharge bodies they have authority over.
            /// </summary>
            private void Pulse()
            {
                Emit(pulseSound, transform.position);
                ShowPulse(VisualKind.RechargePulse);
                CharacterBody[] allies = Allies().ToArray();
                foreach (CharacterBody ally in allies) Recharge(ally, owner);
                if (visual) visual.SendPulse(allies);
            }

            /// <summary>
            /// The killer must be on the owner's team, the victim on an enemy team, and the
            /// victim's core inside the field. The gold pulse is throttled to one every 0.12s.
            /// </summary>
            internal void RewardKill(DamageReport report)
            {
                if (expired || !Alive(owner) || report.attackerTeamIndex != Team(owner) ||
                    !TeamMask.GetEnemyTeams(Team(owner)).HasTeam(report.victimTeamIndex) || !Contains(report.victimBody.corePosition)) return;
                float barrier = owner.damage * F(fieldBarrier) / 100f;
                if (barrier <= 0f) return;
                foreach (CharacterBody ally in Allies()) ally.healthComponent.AddBarrier(barrier);
                if (Time.fixedTime >= nextBarrierPulse)
                {
                    nextBarrierPulse = Time.fixedTime + .12f;
                    ShowPulse(VisualKind.BarrierPulse);
                }
            }

            private void ShowPulse(VisualKind kind)
            {
                Visual visual = SpawnVisual(kind, owner, null, transform.position, radius, .7f);
                if (visual) Destroy(visual.gameObject, .8f);
            }

            /// <summary>
            /// Collects the non-boss enemies whose bodies overlap the bubble at cast time and
            /// pushes them at once; a push speed of 0 disables all of this.
            /// </summary>
            private void PushEnemies()
            {
                if (F(shieldPush) <= 0f) return;
                TeamMask enemies = TeamMask.GetEnemyTeams(Team(owner));
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                {
                    if (!Alive(body) || body.isBoss || !enemies.HasTeam(Team(body))) continue;
                    float range = radius + body.radius;
                    if ((body.corePosition - transform.position).sqrMagnitude <= range * range) pushTargets.Add(body);
                }
                PushTargets(Duration(shieldPushTime));
            }

            /// <summary>
            /// A target stays queued until it is dead, becomes a boss, or is beyond radius + body
            /// radius + 0.5m. Ground units are pushed horizontally with a slight lift; flyers move
            /// straight away from the centre.
            /// </summary>
            private void PushTargets(float remainingTime)
            {
                clearedPushTargets.Clear();
                foreach (CharacterBody body in pushTargets)
                {
                    Vector3 centreOffset = body ? body.corePosition - transform.position : Vector3.zero;
                    float requiredDistance = radius + (body ? body.radius : 0f) + .5f;
                    if (!Alive(body) || body.isBoss || centreOffset.sqrMagnitude >= requiredDistance * requiredDistance)
                    {
                        clearedPushTargets.Add(body);
                        continue;
                    }
                    Vector3 direction = centreOffset;
                    bool ground = body.characterMotor && !body.characterMotor.isFlying;
                    if (ground) direction.y = 0f;
                    // A body at the exact centre is pushed along the owner's flattened facing, or
                    // along world forward if that too is degenerate.
                    if (direction.sqrMagnitude < .01f) direction = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up);
                    if (direction.sqrMagnitude < .01f) direction = Vector3.forward;
                    Vector3 push = direction.normalized;
                    if (ground) push = (push + Vector3.up * .1f).normalized;
                    float projected = Vector3.Dot(centreOffset, push);
                    // Solves for the distance along the push direction needed to reach the
                    // required range. A body 3m out with a 16.5m requirement needs about 13.5m.
                    float overlap = -projected + Mathf.Sqrt(Mathf.Max(0f,
                        projected * projected + requiredDistance * requiredDistance - centreOffset.sqrMagnitude));
                    // The speed is high enough to cover that gap in two-thirds of the time left,
                    // and never below the configured push: 1.5 × 13.5 / 0.75 gives 27 m/s at the
                    // start.
                    float speed = Mathf.Max(F(shieldPush), 1.5f * overlap / Mathf.Max(.15f, remainingTime));
                    PhysForceInfo force = PhysForceInfo.Create();
                    force.force = push * speed;
                    force.massIsOne = true;
                    force.ignoreGroundStick = true;
                    // Velocity is reset every tick so the push replaces the body's own movement;
                    // bodies without a physics motor get the velocity set on a non-kinematic
                    // rigidbody.
                    force.resetVelocity = true;
                    force.disableAirControlUntilCollision = true;
                    force.respectKnockupImmune = false;
                    IPhysMotor motor = body.GetComponent<IPhysMotor>();
                    if (motor != null) motor.ApplyForceImpulse(ref force);
                    else if (body.TryGetComponent(out Rigidbody rigidbody) && !rigidbody.isKinematic) rigidbody.velocity = force.force;
                }
                foreach (CharacterBody body in clearedPushTargets) pushTargets.Remove(body);
            }

            /// <summary>
            /// Barrier is per tick: damage 12 at 100% over a 0.02s tick gives 0.24, or 12 per
            /// second. Allies entering or leaving are tracked in covered so the coverage counts
            /// stay balanced.
            /// </summary>
            private void UpdateShield(float dt)
            {
                inRange.Clear();
                float barrier = owner.damage * F(shieldBarrier) / 100f * dt;
                foreach (CharacterBody body in Allies())
                {
                    inRange.Add(body);
                    if (covered.Add(body))
                    {
                        coverage.TryGetValue(body, out int count);
                        coverage[body] = count + 1;
                        if (count == 0) body.AddBuff(shieldBuff);
                    }
                    if (barrier > 0f) body.healthComponent.AddBarrier(barrier);
                }
                foreach (CharacterBody body in covered.ToArray())
                    if (!inRange.Contains(body))
                    {
                        covered.Remove(body);
                        RemoveCoverage(body);
                    }
                if (!nativeDome && Config.ConfigManager.Get(intercept) && radius > 0f) InterceptProjectiles();
            }

            /// <summary>
            /// Tracks each enemy projectile's last position, estimating it from velocity the first
            /// time, and works in the bubble's moving frame. A projectile already inside last tick
            /// is ignored; one whose path segment touches the sphere this tick is destroyed.
            /// </summary>
            private void InterceptProjectiles()
            {
                TeamMask enemies = TeamMask.GetEnemyTeams(Team(owner));
                vanished.Clear();
                foreach (KeyValuePair<ProjectileController, Vector3> pair in projectilePositions)
                    if (!pair.Key) vanished.Add(pair.Key);
                foreach (ProjectileController projectile in vanished) projectilePositions.Remove(projectile);
                foreach (ProjectileController projectile in InstanceTracker.GetInstancesList<ProjectileController>())
                {
                    if (!projectile || !projectile.teamFilter || !enemies.HasTeam(projectile.teamFilter.teamIndex)) continue;
                    Vector3 current = projectile.transform.position;
                    if (!projectilePositions.TryGetValue(projectile, out Vector3 previous))
                    {
                        Rigidbody rigidbody = projectile.GetComponent<Rigidbody>();
                        previous = rigidbody ? current - rigidbody.velocity * Time.fixedDeltaTime : current;
                    }
                    projectilePositions[projectile] = current;
                    Vector3 previousCentreOffset = previous - previousShieldCentre;
                    if (previousCentreOffset.sqrMagnitude <= radius * radius) continue;
                    Vector3 movement = current - transform.position - previousCentreOffset;
                    // Finds the point on the segment closest to the centre by projecting and
                    // clamping to the segment.
                    float progress = movement.sqrMagnitude > .0001f ? Mathf.Clamp01(-Vector3.Dot(previousCentreOffset, movement) / movement.sqrMagnitude) : 0f;
                    if ((previousCentreOffset + movement * progress).sqrMagnitude <= radius * radius) Destroy(projectile.gameObject);
                }
            }

            /// <summary>
            /// Only the server removes the buff, and only when the last covering shield lets go.
            /// </summary>
            private static void RemoveCoverage(CharacterBody body)
            {
                if (!coverage.TryGetValue(body, out int count)) return;
                if (count > 1) coverage[body] = count - 1;
                else { coverage.Remove(body); if (NetworkServer.active && body) body.RemoveBuff(shieldBuff); }
            }

            /// <summary>
            /// Releases coverage held by this zone. A field destroyed before expiring, for example
            /// by its owner's death, also clears FieldActive here.
            /// </summary>
            private void OnDestroy()
            {
                fields.Remove(this);
                foreach (CharacterBody body in covered) RemoveCoverage(body);
                if (NetworkServer.active && !shield && !expired && owner)
                {
                    Control control = owner.GetComponent<Control>();
                    if (control) control.SetFieldActive(false);
                }
            }
        }

        /// <summary>
        /// The beacon's flight is simulated on the server, moving it by speed × tick each step; on
        /// the authority the state lasts until FieldActive is cleared.
        /// </summary>
        public sealed class DeployField : BaseState
        {
            internal Vector3 Direction;
            private readonly HashSet<HealthComponent> struck = new();
            private readonly List<(HurtBox hurt, float distance, Vector3 point)> impacts = new();
            private Vector3 position;
            private float flightAge;
            private bool finishedFlight;
            private Control control;
            private Visual pod;
            private float damage;
            private bool crit;

            public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Direction); }
            public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Direction = reader.ReadVector3(); }

            public override void OnEnter()
            {
                base.OnEnter();
                control = GetComponent<Control>();
                // The authority sets FieldActive locally as well so the state does not end before
                // the server's value arrives.
                if (control && (base.isAuthority || NetworkServer.active)) control.SetFieldActive(true);
                position = base.characterBody.corePosition;
                Direction = Direction.sqrMagnitude > .001f ? Direction.normalized : base.GetAimRay().direction;
                if (NetworkServer.active)
                {
                    // Damage and crit are taken once at launch and used for every hit of this
                    // flight.
                    damage = base.characterBody.damage;
                    crit = base.characterBody.RollCrit();
                    Emit(beaconSound, position);
                    pod = SpawnVisual(VisualKind.Pod, base.characterBody, null, position, .7f, 0, Util.QuaternionSafeLookRotation(Direction));
                }
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (NetworkServer.active && !finishedFlight)
                {
                    // At 90 m/s and 0.02s ticks the beacon moves 1.8m a step and flies at most
                    // 450m in 5s.
                    float dt = Mathf.Min(Time.fixedDeltaTime, Duration(podLifetime) - flightAge);
                    flightAge += dt;
                    float step = Mathf.Max(1f, F(podSpeed)) * dt;
                    bool hitWorld = Physics.Raycast(position, Direction, out RaycastHit ray, step, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore);
                    // Enemies are checked only up to any wall hit this step; an explosion takes
                    // priority over deployment, then a wall hit deploys the field, and otherwise
                    // the beacon fizzles at the end of its lifetime or keeps moving.
                    if (HitEnemies(hitWorld ? ray.distance : step))
                    {
                        if (control) control.SetFieldActive(false);
                    }
                    else if (hitWorld)
                    {
                        EndFlight();
                        ResolveRallyBeacon();
                        if (rallySpawnEffect) EffectManager.SimpleEffect(rallySpawnEffect, ray.point, Quaternion.identity, true);
                        if (!SupportZone.Create(base.characterBody, ray.point, false) && control) control.SetFieldActive(false);
                    }
                    else if (flightAge >= Duration(podLifetime))
                    {
                        EndFlight();
                        if (control) control.SetFieldActive(false);
                    }
                    else
                    {
                        position += Direction * step;
                        if (pod) pod.transform.position = position;
                    }
                }
                if (base.isAuthority && (!control || !control.FieldActive)) outer.SetNextStateToMain();
            }

            /// <summary>
            /// Combines what overlaps the beacon now with a sphere sweep along this step, sorted by
            /// distance. Each health is struck once per flight, and the first boss or large body
            /// explodes the beacon and stops the check.
            /// </summary>
            private bool HitEnemies(float distance)
            {
                impacts.Clear();
                float beaconRadiusForHits = Mathf.Max(.01f, F(podHitRadius));
                foreach (Collider collider in Physics.OverlapSphere(position, beaconRadiusForHits, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hurt = collider.GetComponent<HurtBox>();
                    if (hurt) impacts.Add((hurt, 0f, collider.ClosestPoint(position)));
                }
                foreach (RaycastHit ray in Physics.SphereCastAll(position, beaconRadiusForHits, Direction, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hurt = ray.collider.GetComponent<HurtBox>();
                    if (hurt) impacts.Add((hurt, ray.distance, ray.point));
                }
                impacts.Sort((left, right) => left.distance.CompareTo(right.distance));
                TeamMask enemies = TeamMask.GetEnemyTeams(Team(base.characterBody));
                foreach ((HurtBox hurt, float _, Vector3 point) in impacts)
                {
                    HealthComponent health = hurt ? hurt.healthComponent : null;
                    CharacterBody body = health ? health.body : null;
                    if (!Alive(body) || !enemies.HasTeam(Team(body)) || !struck.Add(health)) continue;
                    Bounds bounds = BodyBounds(body);
                    if (body.isBoss || BodyRadius(body, bounds) >= F(podLargeRadius))
                    {
                        Explode(point, health);
                        return true;
                    }
                    DamageTarget(health, F(podDamage), point);
                }
                return false;
            }

            /// <summary>
            /// Coefficients are percentages of the launch damage: 12 damage at 200% deals 24. The
            /// drone is the attacker, and procs are raised by hand.
            /// </summary>
            private void DamageTarget(HealthComponent health, float coefficient, Vector3 point)
            {
                if (!health || !health.alive) return;
                DamageInfo damageInfo = new()
                {
                    attacker = gameObject,
                    damage = damage * coefficient / 100f,
                    crit = crit,
                    procCoefficient = F(podProc),
                    position = point
                };
                health.TakeDamage(damageInfo);
                if (GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(damageInfo, health.gameObject);
                    GlobalEventManager.instance.OnHitAll(damageInfo, health.gameObject);
                }
            }

            /// <summary>
            /// The direct target plus every other enemy entity in the radius takes the
            /// large-explosion damage once; the ring Visual never drops below 0.5m.
            /// </summary>
            private void Explode(Vector3 point, HealthComponent directTarget)
            {
                EndFlight();
                float largeRadius = F(podExplosionRadius);
                List<HealthComponent> targets = new() { directTarget };
                if (largeRadius > 0f)
                {
                    SphereSearch search = new()
                    {
                        origin = point,
                        radius = largeRadius,
                        mask = LayerIndex.entityPrecise.mask
                    };
                    search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(Team(base.characterBody))).FilterCandidatesByDistinctHurtBoxEntities();
                    foreach (HurtBox hurt in search.GetHurtBoxes()) if (hurt.healthComponent && hurt.healthComponent != directTarget) targets.Add(hurt.healthComponent);
                }
                Emit(burstSound, point);
                Visual burst = SpawnVisual(VisualKind.Burst, base.characterBody, null, point, Mathf.Max(.5f, largeRadius), .4f);
                if (burst) UnityEngine.Object.Destroy(burst.gameObject, .5f);
                GameObject effectPrefab = ResolveOrbExplosion();
                if (effectPrefab)
                    EffectManager.SpawnEffect(effectPrefab, new EffectData { origin = point, scale = Mathf.Max(1f, largeRadius) }, true);
                foreach (HealthComponent target in targets) DamageTarget(target, F(podBigDamage), point);
            }

            private void EndFlight()
            {
                finishedFlight = true;
                if (pod) NetworkServer.Destroy(pod.gameObject);
            }

            /// <summary>
            /// Vehicle priority keeps skill activations of lower priority from replacing the state
            /// during flight or while a field stands.
            /// </summary>
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Vehicle;
            public override void OnExit()
            {
                // An interruption mid-flight removes the beacon and clears FieldActive on the
                // server.
                if (NetworkServer.active && !finishedFlight) { EndFlight(); if (control) control.SetFieldActive(false); }
                base.OnExit();
            }
        }

        /// <summary>
        /// A networked display object: the server fills its fields before spawning it, each client
        /// builds line renderers or a beacon model by kind in OnStartClient, and LateUpdate
        /// animates them against run time. Field visuals also carry pulse recharges to clients.
        /// </summary>
        private sealed class Visual : NetworkBehaviour
        {
            internal VisualKind Kind;
            internal CharacterBody Owner, Target;
            internal float Radius, Lifetime, StartedAt;
            internal Vector3 Origin;
            private LineRenderer beam, orbTrail;
            private Renderer[] targetRenderers;
            /// <summary>
            /// Counts pulses per ally since the last sync so several pulses in one interval all
            /// reach clients.
            /// </summary>
            private readonly Dictionary<CharacterBody, int> pendingPulses = new();
            private readonly List<LineRenderer> orbRings = new();
            private readonly List<LineRenderer> pulseRings = new();
            private Vector3 orbExtents = Vector3.one;
            private float pulseFlashUntil, nextPulseDraw;
            private readonly List<Animator> beaconAnimators = new();
            private Renderer beaconRadius;
            private MaterialPropertyBlock radiusTint;
            private Color beaconRadiusColour;
            private bool beaconRetiring;

            /// <summary>
            /// Server side: queues one recharge per ally, starts the flash and marks the object
            /// dirty for the next send.
            /// </summary>
            internal void SendPulse(CharacterBody[] allies)
            {
                foreach (CharacterBody ally in allies)
                {
                    pendingPulses.TryGetValue(ally, out int count);
                    pendingPulses[ally] = count + 1;
                }
                pulseFlashUntil = Time.time + BeaconTransitionTime;
                SetDirtyBit(1);
            }

            /// <summary>
            /// The initial send carries the spawn fields; later sends carry the mask and the queued
            /// pulse list, which is cleared once written.
            /// </summary>
            public override bool OnSerialize(NetworkWriter writer, bool initialState)
            {
                if (initialState)
                {
                    writer.Write((byte)Kind);
                    writer.Write(Owner ? Owner.gameObject : null);
                    writer.Write(Target ? Target.gameObject : null);
                    writer.Write(Radius);
                    writer.Write(Lifetime);
                    writer.Write(StartedAt);
                    writer.Write(Origin);
                    return true;
                }
                writer.WritePackedUInt32(syncVarDirtyBits);
                if (syncVarDirtyBits == 0) return false;
                writer.Write((ushort)pendingPulses.Count);
                foreach (KeyValuePair<CharacterBody, int> pulse in pendingPulses)
                {
                    writer.Write(pulse.Key ? pulse.Key.gameObject : null);
                    writer.WritePackedUInt32((uint)pulse.Value);
                }
                pendingPulses.Clear();
                return true;
            }

            /// <summary>
            /// The server ignores the pulse list; a client applies the counted recharges only to
            /// living bodies it has authority over.
            /// </summary>
            public override void OnDeserialize(NetworkReader reader, bool initialState)
            {
                if (initialState)
                {
                    Kind = (VisualKind)reader.ReadByte();
                    GameObject owner = reader.ReadGameObject();
                    GameObject target = reader.ReadGameObject();
                    Owner = owner ? owner.GetComponent<CharacterBody>() : null;
                    Target = target ? target.GetComponent<CharacterBody>() : null;
                    Radius = reader.ReadSingle();
                    Lifetime = reader.ReadSingle();
                    StartedAt = reader.ReadSingle();
                    Origin = reader.ReadVector3();
                    return;
                }
                if (reader.ReadPackedUInt32() == 0) return;
                pulseFlashUntil = Time.time + BeaconTransitionTime;
                int count = reader.ReadUInt16();
                for (int i = 0; i < count; i++)
                {
                    GameObject ally = reader.ReadGameObject();
                    uint amount = reader.ReadPackedUInt32();
                    if (NetworkServer.active || !ally) continue;
                    CharacterBody body = ally.GetComponent<CharacterBody>();
                    if (!Alive(body) || !body.hasEffectiveAuthority) continue;
                    for (uint charge = 0; charge < amount; charge++) Recharge(body, Owner);
                }
            }

            /// <summary>
            /// Builds per kind: a two-point beam, two pulse rings of 48 points, a beacon model for
            /// Pod and Field, or orb and shield rings.
            /// </summary>
            public override void OnStartClient()
            {
                base.OnStartClient();
                if (Kind == VisualKind.Beam)
                {
                    beam = Line("Barrier Beam", Aqua, .13f, 2);
                    return;
                }
                if (Kind == VisualKind.RechargePulse || Kind == VisualKind.BarrierPulse || Kind == VisualKind.Discharge)
                {
                    Color pulseColour = Kind == VisualKind.BarrierPulse ? Gold : Aqua;
                    for (int i = 0; i < 2; i++) pulseRings.Add(Line("Recharge Field pulse", pulseColour, .35f, 48, true));
                    return;
                }
                if (Kind == VisualKind.Pod || Kind == VisualKind.Field) { AddBeaconModel(); return; }
                bool golden = Kind == VisualKind.TravelOrb || Kind == VisualKind.AttachedOrb || Kind == VisualKind.Burst;
                if (Kind == VisualKind.TravelOrb)
                {
                    orbTrail = Line("Orb arc trail", Gold, .1f, 12, false);
                    orbTrail.startColor = new Color(Gold.r, Gold.g, Gold.b, 0f);
                    orbTrail.endColor = Gold;
                }
                if ((Kind == VisualKind.AttachedOrb || Kind == VisualKind.Burst) && Target)
                {
                    Transform model = Target.modelLocator ? Target.modelLocator.modelTransform : null;
                    if (model) targetRenderers = model.GetComponentsInChildren<Renderer>().Where(renderer => renderer is SkinnedMeshRenderer or MeshRenderer).ToArray();
                    UpdateBodyBounds(true);
                }
                if (Kind == VisualKind.Burst) orbExtents = Vector3.one * Radius;
                Color color = golden ? Gold : Aqua;
                int rings = Kind == VisualKind.Shield ? 5 : 3;
                // Layer 0 is horizontal; the other layers stand upright and are spread over 180
                // degrees of yaw, so a shield's five rings sit at 0, 45, 90 and 135 degrees and
                // three rings at 0 and 90.
                for (int layer = 0; layer < rings; layer++)
                {
                    LineRenderer line = Line("Barrier Ring", color, Kind == VisualKind.Shield ? .13f : .075f, 72, true);
                    if (golden) orbRings.Add(line);
                    for (int i = 0; i < 72; i++)
                    {
                        float angle = i * Mathf.PI * 2f / 72;
                        Vector3 point = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * Radius;
                        if (layer > 0) point = Quaternion.Euler(90, (layer - 1) * 180f / (rings - 1), 0) * point;
                        line.SetPosition(i, point);
                    }
                }
            }

            /// <summary>
            /// Instantiates the rally beacon as an inert display: the holder stays inactive during
            /// setup, and behaviours, colliders and physics are switched off.
            /// </summary>
            private void AddBeaconModel()
            {
                GameObject prefab = ResolveRallyBeacon();
                if (!prefab) return;
                GameObject holder = new("Rally Point beacon model");
                holder.SetActive(false);
                holder.transform.SetParent(transform, false);
                GameObject model = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                Animator[] animators = model.GetComponentsInChildren<Animator>(true);
                HoldoutZoneController[] holdouts = model.GetComponentsInChildren<HoldoutZoneController>(true);
                HoldoutZoneController beacon = model.GetComponent<HoldoutZoneController>();
                if (!beacon || !beacon.radiusIndicator)
                    beacon = holdouts.FirstOrDefault(holdout => holdout.radiusIndicator);
                foreach (HoldoutZoneController holdout in holdouts)
                    if (holdout.radiusIndicator) holdout.radiusIndicator.gameObject.SetActive(false);
                foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
                foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                foreach (Rigidbody rigidbody in model.GetComponentsInChildren<Rigidbody>(true))
                {
                    rigidbody.isKinematic = true;
                    rigidbody.detectCollisions = false;
                }
                // The flying pod is shrunk, tipped forward and frozen, with particles cleared and
                // lights off.
                if (Kind == VisualKind.Pod)
                {
                    holder.transform.localScale = Vector3.one * .6f;
                    holder.transform.localRotation = Quaternion.Euler(90, 0, 0);
                    foreach (Animator animator in animators) animator.speed = 0f;
                    foreach (Animation animation in model.GetComponentsInChildren<Animation>(true)) animation.enabled = false;
                    foreach (ParticleSystem particles in model.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = particles.main;
                        main.playOnAwake = false;
                        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                    foreach (Light light in model.GetComponentsInChildren<Light>(true)) light.enabled = false;
                }
                holder.SetActive(true);
                // Only animators that have both the idle and deactivate states are driven, so
                // other animators are left alone.
                if (Kind == VisualKind.Field)
                    foreach (Animator animator in animators)
                        if (animator.isActiveAndEnabled && animator.HasState(0, BeaconIdle) && animator.HasState(0, BeaconDeactivate))
                            beaconAnimators.Add(animator);
                if (Kind == VisualKind.Field && beacon && beacon.radiusIndicator)
                {
                    beaconRadius = beacon.radiusIndicator;
                    if (beaconRadius.sharedMaterial && beaconRadius.sharedMaterial.HasProperty("_TintColor"))
                    {
                        beaconRadiusColour = beaconRadius.sharedMaterial.GetColor("_TintColor");
                        radiusTint = new MaterialPropertyBlock();
                    }
                    UpdateBeaconRadius();
                }
                if (Kind == VisualKind.Pod) foreach (Animator animator in animators)
                        if (animator.isActiveAndEnabled && animator.runtimeAnimatorController)
                        {
                            animator.Rebind();
                            animator.Update(0);
                        }
            }

            /// <summary>
            /// Visible while the lifetime lasts. Its scale divides by the parent's world scale so
            /// the world diameter is twice Radius: 20m with a parent scale of 2 gives a local scale
            /// of 20.
            /// </summary>
            private void UpdateBeaconRadius()
            {
                if (!beaconRadius) return;
                bool active = Run.FixedTimeStamp.now.t - StartedAt < Lifetime;
                beaconRadius.gameObject.SetActive(active);
                beaconRadius.enabled = active;
                if (!active) return;
                Transform rings = beaconRadius.transform;
                Vector3 parent = rings.parent ? rings.parent.lossyScale : Vector3.one;
                float diameter = 2f * Radius;
                rings.localScale = new Vector3(diameter / Mathf.Max(.001f, Mathf.Abs(parent.x)), diameter / Mathf.Max(.001f, Mathf.Abs(parent.y)), diameter / Mathf.Max(.001f, Mathf.Abs(parent.z)));
                if (radiusTint == null) return;
                // The flash starts at full white on a pulse and fades over 0.25s, reaching half at
                // 0.125s.
                float flash = Mathf.Clamp01((pulseFlashUntil - Time.time) * 4f);
                radiusTint.SetColor("_TintColor", Color.Lerp(beaconRadiusColour, Color.white, flash));
                beaconRadius.SetPropertyBlock(radiusTint);
            }

            /// <summary>
            /// After the lifetime each animator cross-fades once into deactivate; before that, a
            /// deactivate state jumps back to idle and a finished idle is replayed from its
            /// fractional time so it loops.
            /// </summary>
            private void UpdateBeaconAnimation(float age)
            {
                bool retire = age >= Lifetime;
                foreach (Animator animator in beaconAnimators)
                {
                    if (!animator || !animator.isActiveAndEnabled) continue;
                    if (retire)
                    {
                        if (!beaconRetiring) animator.CrossFadeInFixedTime(BeaconDeactivate, BeaconTransitionTime, 0);
                        continue;
                    }
                    AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                    bool restoring = state.fullPathHash == BeaconDeactivate ||
                        (animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).fullPathHash == BeaconDeactivate);
                    if (restoring || state.fullPathHash == BeaconIdle && state.normalizedTime >= 1f)
                    {
                        animator.Play(BeaconIdle, 0, restoring ? 0f : Mathf.Repeat(state.normalizedTime, 1f));
                        animator.Update(0);
                    }
                }
                beaconRetiring = retire;
            }

            /// <summary>
            /// Lines are local-space children, so they move with this object.
            /// </summary>
            private LineRenderer Line(string name, Color color, float width, int count, bool loop = false)
            {
                LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
                line.transform.SetParent(transform, false);
                line.useWorldSpace = false;
                line.loop = loop;
                line.positionCount = count;
                line.widthMultiplier = width;
                line.sharedMaterial = UnityEngine.UI.Graphic.defaultGraphicMaterial;
                line.startColor = line.endColor = color;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                return line;
            }

            private void LateUpdate()
            {
                // A lifetime of 0 gives progress 1.
                float age = Mathf.Max(0f, Run.FixedTimeStamp.now.t - StartedAt);
                float progress = Lifetime > 0f ? Mathf.Clamp01(age / Lifetime) : 1f;
                // Pulse and discharge kinds only draw their rings.
                if (pulseRings.Count > 0)
                {
                    DrawPulse(progress);
                    return;
                }
                if (Kind == VisualKind.TravelOrb && Target)
                {
                    transform.position = ArcPoint(Origin, Target.corePosition, progress);
                    // The trail covers the last 0.12s of travel: with a 1.2s flight it spans 0.1
                    // of progress behind the orb.
                    float trailStart = Mathf.Max(0f, progress - .12f / Mathf.Max(.02f, Lifetime));
                    for (int i = 0; orbTrail && i < orbTrail.positionCount; i++)
                    {
                        float trailProgress = Mathf.Lerp(trailStart, progress, i / (float)(orbTrail.positionCount - 1));
                        orbTrail.SetPosition(i, transform.InverseTransformPoint(ArcPoint(Origin, Target.corePosition, trailProgress)));
                    }
                }
                if (Kind == VisualKind.AttachedOrb && Target) UpdateBodyBounds(true);
                if (orbRings.Count > 0)
                {
                    // The attached orb's rings shift colour and grow during the last 0.35s, then
                    // collapse from 1.35 to 0.08 scale over the final 0.08s.
                    float change = Kind == VisualKind.AttachedOrb ? Mathf.SmoothStep(0, 1, Mathf.Clamp01(1 - (Lifetime - age) / .35f)) : 0f;
                    Color ringColour = Color.Lerp(Gold, OrbExpansion, change);
                    float ringScale = 1f + change * .35f;
                    if (Kind == VisualKind.AttachedOrb && Lifetime - age < .08f) ringScale = Mathf.Lerp(.08f, 1.35f, Mathf.Clamp01((Lifetime - age) / .08f));
                    if (Kind == VisualKind.Burst)
                    {
                        // Bursts expand fast at first along the square root of progress and fade
                        // to transparent.
                        ringScale = Mathf.Lerp(.1f, 1f, Mathf.Sqrt(progress));
                        ringColour = Color.Lerp(OrbExpansion, OrbExplosion, Mathf.SmoothStep(0, 1, progress / .4f));
                        ringColour.a = 1f - progress;
                    }
                    for (int layer = 0; layer < orbRings.Count; layer++)
                    {
                        LineRenderer ring = orbRings[layer];
                        ring.startColor = ring.endColor = ringColour;
                        if (Kind == VisualKind.AttachedOrb || Kind == VisualKind.Burst)
                        {
                            Quaternion rotation = Quaternion.Euler(age * 145, layer * 60 + age * 95, 0);
                            for (int i = 0; i < ring.positionCount; i++)
                            {
                                float angle = i * Mathf.PI * 2 / ring.positionCount;
                                Vector3 point = rotation * new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                                ring.SetPosition(i, Vector3.Scale(point, orbExtents) * ringScale);
                            }
                        }
                        else ring.transform.localRotation = Quaternion.Euler(age * 145, layer * 60 + age * 95, 0);
                    }
                }
                if (Kind == VisualKind.Shield && Owner) transform.position = Owner.corePosition;
                if (Kind == VisualKind.Field)
                {
                    UpdateBeaconAnimation(age);
                    UpdateBeaconRadius();
                }
                if (beam && Owner && Target)
                {
                    beam.SetPosition(0, transform.InverseTransformPoint(Owner.corePosition));
                    beam.SetPosition(1, transform.InverseTransformPoint(Target.corePosition));
                }
            }

            /// <summary>
            /// Alpha follows sin(π × progress), so rings fade in and out. Geometry is refreshed
            /// every 0.04s; the second ring lags by 0.2. Recharge rings expand, barrier rings
            /// contract.
            /// </summary>
            private void DrawPulse(float progress)
            {
                bool barrier = Kind == VisualKind.BarrierPulse;
                Color colour = barrier ? Gold : Aqua;
                colour.a = .95f * Mathf.Sin(progress * Mathf.PI);
                foreach (LineRenderer ring in pulseRings) ring.startColor = ring.endColor = colour;
                if (Time.time < nextPulseDraw) return;
                nextPulseDraw = Time.time + .04f;
                for (int layer = 0; layer < pulseRings.Count; layer++)
                {
                    LineRenderer ring = pulseRings[layer];
                    float ringProgress = Mathf.Clamp01(progress * 1.2f - layer * .2f);
                    float distance = Radius * (barrier ? 1f - ringProgress : ringProgress);
                    for (int i = 0; i < ring.positionCount; i++)
                    {
                        float angle = i * Mathf.PI * 2 / ring.positionCount;
                        Vector3 groundPoint = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance;
                        Vector3 worldPoint = transform.position + groundPoint;
                        // Each point is dropped onto ground hit within 18m below a spot 6m above
                        // it, but only on a surface whose normal.y exceeds 0.25.
                        if (Physics.Raycast(worldPoint + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 18f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y > BeaconTransitionTime)
                            worldPoint = hit.point;
                        ring.SetPosition(i, transform.InverseTransformPoint(worldPoint + Vector3.up * (BeaconTransitionTime + layer * .08f)));
                    }
                }
            }

            /// <summary>
            /// Pads the target's bounds by 0.18m with a 0.45m minimum per axis and, when asked,
            /// centres the visual on them.
            /// </summary>
            private void UpdateBodyBounds(bool follow)
            {
                if (!Target) return;
                Bounds bounds = BodyBounds(Target, targetRenderers);
                orbExtents = Vector3.Max(bounds.extents + Vector3.one * .18f, Vector3.one * .45f);
                if (follow) transform.position = bounds.center;
            }
        }
    }
}
