/*
 * Adds four player-controlled skills to a Healing Drone body: a heal beam, a charged bouncing
 * shot, a dash and a teleport rescue. Bind must run first to create the config entries.
 * RegisterProjectiles then clones the shot prefabs, Register builds the skill and buff
 * definitions, and Install wires them into a drone prefab, loads native effects and applies
 * Harmony patches. The shot's projectile uses HealingImpact to apply ApplyShot to the first body
 * it touches, then hands off to a chain of HealingBounceOrb objects that share one visited set.
 * Full-charge hits give allies the empowered buff, and give enemies the vulnerable buff plus a
 * DamageMark ticker; the patches turn those buffs into stat, damage-reduction and lifesteal
 * effects.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Treebot;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Others.RemoteOperation
{
    /// <summary>
    /// Static holder for the config entries, prefabs, skill definitions and buffs shared by the
    /// nested states and components; each reference field stays null until the setup method that
    /// fills it has run.
    /// </summary>
    internal static class RemoteHealingDrone
    {
        /// <summary>
        /// Each skill is created with one of these machine names and installed under it, so the
        /// four skills run in separate state machines on the prefab.
        /// </summary>
        const string ChargeMachine = "MELREVEXRemoteHealingCharge", DashMachine = "MELREVEXRemoteHealingDash", RescueMachine = "MELREVEXRemoteHealingRescue", BeamMachine = "MELREVEXRemoteHealingBeam";
        /// <summary>
        /// Startup toggles: enabled gates every setup method, and each per-slot toggle decides
        /// whether Install adds that slot's machine and skill.
        /// </summary>
        static ConfigEntry<bool> enabled, primaryOn, secondaryOn, utilityOn, specialOn;
        /// <summary>
        /// Tunables created in Bind; most are read at the moment of use through
        /// Config.ConfigManager.Get, while the cooldowns passed to MakeSkill are later overwritten
        /// by Refresh.
        /// </summary>
        static ConfigEntry<float> healingPerSecond, healDuration, healCooldown, healRange, healInterval, chargeDuration, minDamage, maxDamage, shotProc, shotCooldown, allyHeal, bounceRange, healAngle, rescueAngle,
            dotDuration, dotInterval, dotDamage, lifesteal, buffDuration, buffAttack, buffSpeed, buffReduction, dashDistance, dashDuration, dashCooldown, rescueRange, rescueBarrier, rescueCooldown,
            rescueOffset, fullChargeHold, shotSpeed, hitRadius, rescueCast;
        /// <summary>
        /// Total targets per shot including the direct hit; HealingImpact treats values below 1 as
        /// 1.
        /// </summary>
        static ConfigEntry<int> bounceTargets;
        /// <summary>
        /// Cloned shot prefabs for partial and full charge, plus effects copied from native states;
        /// each may stay null, and the code that spawns them checks before use.
        /// </summary>
        static GameObject projectile, fullProjectile, healingImpactEffect, teleportEffect;
        /// <summary>
        /// Sound event names read from the native teleport state; Rescue falls back to a fixed
        /// event when a name is empty or fails to play.
        /// </summary>
        static string teleportStartSound, teleportEndSound;
        static SkillDef primary, secondary, utility, special;
        /// <summary>
        /// Full-charge hits grant empowered to allies and vulnerable to enemies; the Harmony
        /// patches key off these two buffs.
        /// </summary>
        static BuffDef empowered, vulnerable;

        /// <summary>
        /// Creates every config entry and must run before any other member, because the rest read
        /// these entries without null checks. Section names group entries per skill, so keys like
        /// "Cooldown (s)" repeat across sections without clashing.
        /// </summary>
        internal static void Bind()
        {
            const string title = "Remote Operation - Healing Drone";
            enabled = Config.ConfigManager.BindStartupBool(title, "Changes Enabled", true, "Add Healing Drone remote-operation skills. Vanilla: False.");
            primaryOn = Config.ConfigManager.BindStartupBool(title + " - Heal Beam", "Changes Enabled", true, "Configure Heal Beam for player-controlled Healing Drones.");
            secondaryOn = Config.ConfigManager.BindStartupBool(title + " - Charged Shot", "Changes Enabled", true, "Add Charged Shot.");
            utilityOn = Config.ConfigManager.BindStartupBool(title + " - Dash", "Changes Enabled", true, "Add Dash.");
            specialOn = Config.ConfigManager.BindStartupBool(title + " - Rescue", "Changes Enabled", true, "Add Rescue.");
            healingPerSecond = RemoteDroneSkills.Number(title + " - Heal Beam", "Healing Per Second (%)", 50f, "Healing per second as a percentage of the drone's damage. Vanilla: 40%.");
            healDuration = RemoteDroneSkills.Number(title + " - Heal Beam", "Duration (s)", 5f, "How long the beam heals its target.");
            healCooldown = RemoteDroneSkills.Number(title + " - Heal Beam", "Cooldown (s)", 10f, "Heal Beam cooldown.");
            healRange = RemoteDroneSkills.Number(title + " - Heal Beam", "Target Range (m)", 60f, "Maximum range for the targeted ally.");
            healInterval = RemoteDroneSkills.Number(title + " - Heal Beam", "Heal Interval (s)", .2f, "Time between healing ticks.");
            healAngle = RemoteDroneSkills.Number(title + " - Heal Beam", "Target Angle (degrees)", 30f, "Maximum angle from the crosshair for targeting an ally.");
            chargeDuration = RemoteDroneSkills.Number(title + " - Charged Shot", "Maximum Charge Time (s)", 2f, "Time to fully charge the shot.");
            fullChargeHold = RemoteDroneSkills.Number(title + " - Charged Shot", "Full Charge Hold (s)", 2f, "Time a fully charged shot can be held before firing.");
            shotSpeed = RemoteDroneSkills.Number(title + " - Charged Shot", "Projectile Speed (m/s)", 90f, "Travel speed of the charged shot.");
            hitRadius = RemoteDroneSkills.Number(title + " - Charged Shot", "Hit Radius (m)", .75f, "Collision radius of the shot.");
            minDamage = RemoteDroneSkills.Number(title + " - Charged Shot", "Minimum Damage (%)", 100f, "Damage when released immediately.");
            maxDamage = RemoteDroneSkills.Number(title + " - Charged Shot", "Maximum Damage (%)", 400f, "Damage at full charge.");
            shotProc = RemoteDroneSkills.Number(title + " - Charged Shot", "Proc Coefficient", .7f, "Proc coefficient on enemies.");
            shotCooldown = RemoteDroneSkills.Number(title + " - Charged Shot", "Cooldown (s)", 6f, "Cooldown after firing.");
            // Integer entry; because the count includes the first hit, 5 means one direct hit plus
            // up to four bounces.
            bounceTargets = RemoteDroneSkills.Number(title + " - Charged Shot", "Maximum Targets", 5, "Maximum number of targets hit, including the first target.");
            bounceRange = RemoteDroneSkills.Number(title + " - Charged Shot", "Bounce Range (m)", 12f, "Maximum distance between targets.");
            allyHeal = RemoteDroneSkills.Number(title + " - Charged Shot", "Ally Healing (%)", 100f, "Healing dealt to allies as a percentage of the shot's damage.");
            dotDuration = RemoteDroneSkills.Number(title + " - Charged Shot", "Debuff Duration (s)", 8f, "Duration of the damage and healing debuff at full charge.");
            dotInterval = RemoteDroneSkills.Number(title + " - Charged Shot", "Debuff Tick Interval (s)", .2f, "Time between debuff damage ticks.");
            dotDamage = RemoteDroneSkills.Number(title + " - Charged Shot", "Debuff Damage Per Tick (%)", 10f, "Damage per tick as a percentage of the drone's damage.");
            lifesteal = RemoteDroneSkills.Number(title + " - Charged Shot", "Healing From Damage (%)", 10f, "Percentage of damage to a debuffed target healed to its attacker.");
            buffDuration = RemoteDroneSkills.Number(title + " - Charged Shot", "Ally Buff Duration (s)", 8f, "Duration of the ally buff at full charge.");
            buffAttack = RemoteDroneSkills.Number(title + " - Charged Shot", "Ally Attack Speed (%)", 30f, "Attack speed gained by a buffed ally.");
            buffSpeed = RemoteDroneSkills.Number(title + " - Charged Shot", "Ally Movement Speed (%)", 30f, "Movement speed gained by a buffed ally.");
            buffReduction = RemoteDroneSkills.Number(title + " - Charged Shot", "Ally Damage Reduction (%)", 30f, "Damage reduction gained by a buffed ally.");
            dashDistance = RemoteDroneSkills.Number(title + " - Dash", "Distance (m)", 8f, "Dash distance; movement items do not increase it.");
            dashDuration = RemoteDroneSkills.Number(title + " - Dash", "Duration (s)", .2f, "Time to complete the dash.");
            dashCooldown = RemoteDroneSkills.Number(title + " - Dash", "Cooldown (s)", 3f, "Dash cooldown.");
            rescueRange = RemoteDroneSkills.Number(title + " - Rescue", "Range (m)", 100f, "Maximum range to an ally; terrain does not block targeting.");
            rescueAngle = RemoteDroneSkills.Number(title + " - Rescue", "Target Angle (degrees)", 30f, "Maximum angle from the crosshair for targeting an ally.");
            rescueOffset = RemoteDroneSkills.Number(title + " - Rescue", "Arrival Offset (m)", 2f, "Distance to the target's side after teleporting.");
            rescueCast = RemoteDroneSkills.Number(title + " - Rescue", "Cast Time (s)", .4f, "Delay before teleporting to the target.");
            // Applied per recipient: the drone and the ally each get this fraction of their own
            // health plus shield, e.g. 50% of 400 health and 100 shield is 250 barrier.
            rescueBarrier = RemoteDroneSkills.Number(title + " - Rescue", "Barrier (%)", 50f, "Barrier granted to both allies as a percentage of each recipient's combined maximum health.");
            rescueCooldown = RemoteDroneSkills.Number(title + " - Rescue", "Cooldown (s)", 25f, "Rescue cooldown.");
        }

        /// <summary>
        /// Builds the two shot prefabs from a native projectile. It returns early when disabled or
        /// when the source cannot be loaded, leaving projectile null so ChargedShot fires nothing.
        /// </summary>
        internal static void RegisterProjectiles(RoR2.ContentManagement.ContentPack content)
        {
            if (!enabled.Value) return;
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FMJRamping");
            if (!source) { RaldaLio.Log.Warning("Remote Healing: charged projectile unavailable."); return; }
            // Two clones of one source; the full-charge clone differs only by FullChargeMarker,
            // which HealingImpact checks to decide whether to apply buffs and the debuff.
            projectile = PrefabAPI.InstantiateClone(source, "MELREVEXRemoteHealingShot");
            fullProjectile = PrefabAPI.InstantiateClone(source, "MELREVEXRemoteHealingFullShot");
            // The source's own overlap hit is disabled so that only HealingImpact decides who is
            // hit, which lets the shot heal allies instead of damaging them.
            var overlap = projectile.GetComponent<ProjectileOverlapAttack>(); if (overlap) overlap.enabled = false;
            projectile.AddComponent<HealingImpact>();
            overlap = fullProjectile.GetComponent<ProjectileOverlapAttack>(); if (overlap) overlap.enabled = false;
            fullProjectile.AddComponent<HealingImpact>();
            fullProjectile.AddComponent<FullChargeMarker>();
            // Both clones are added to the content pack so FireProjectile can spawn them.
            content.projectilePrefabs.Add(projectile, fullProjectile);
        }

        /// <summary>
        /// Creates the four skill definitions and two buffs; it must run after Bind and before
        /// Install, because Install returns early while primary is null.
        /// </summary>
        internal static void Register()
        {
            if (!enabled.Value) return;
            // The cooldowns passed here are the entries' startup values; Refresh then replaces
            // them with current values clamped at zero.
            primary = RemoteDroneSkills.MakeSkill("HealingBeam", "Heal Beam", "Heal an ally over 5 seconds.", typeof(HealBeam), BeamMachine, healCooldown.Value, null);
            secondary = RemoteDroneSkills.MakeSkill("HealingChargedShot", "Charged Shot", "Charge a shot that bounces between nearby targets, damaging enemies or healing allies.", typeof(ChargedShot), ChargeMachine, shotCooldown.Value, null);
            utility = RemoteDroneSkills.MakeSkill("HealingDash", "Dash", "Dash in your movement direction.", typeof(Dash), DashMachine, dashCooldown.Value, null);
            special = RemoteDroneSkills.MakeSkill("HealingRescue", "Rescue", "Teleport beside a targeted ally and grant you both barrier.", typeof(Rescue), RescueMachine, rescueCooldown.Value, null);
            empowered = ScriptableObject.CreateInstance<BuffDef>(); empowered.name = "MELREVEXRemoteHealingEmpowered";
            empowered.buffColor = new Color(.35f, .95f, .55f); empowered.canStack = false;
            // Borrows the Warbanner and Weak icons if those buffs are already loaded; Install
            // repeats the assignment when it runs.
            empowered.iconSprite = RoR2Content.Buffs.Warbanner ? RoR2Content.Buffs.Warbanner.iconSprite : null;
            vulnerable = ScriptableObject.CreateInstance<BuffDef>(); vulnerable.name = "MELREVEXRemoteHealingVulnerable";
            vulnerable.buffColor = new Color(.8f, .25f, .65f); vulnerable.isDebuff = true; vulnerable.canStack = false;
            vulnerable.iconSprite = RoR2Content.Buffs.Weak ? RoR2Content.Buffs.Weak.iconSprite : null;
            // Fills in the cooldowns and text that depend on current config.
            Refresh();
        }

        /// <summary>
        /// Pushes current config into the skill definitions: cooldowns clamped to zero or more,
        /// description text and LookingGlass stat lines. It returns early until Register has
        /// created primary, and it assumes the other three skills exist once primary does.
        /// </summary>
        internal static void Refresh()
        {
            if (!primary) return;
            primary.baseRechargeInterval = Mathf.Max(0, Config.ConfigManager.Get<float>(healCooldown));
            secondary.baseRechargeInterval = Mathf.Max(0, Config.ConfigManager.Get<float>(shotCooldown));
            // Each cast spends exactly one stock and needs exactly one.
            secondary.stockToConsume = 1; secondary.requiredStock = 1;
            utility.baseRechargeInterval = Mathf.Max(0, Config.ConfigManager.Get<float>(dashCooldown));
            special.baseRechargeInterval = Mathf.Max(0, Config.ConfigManager.Get<float>(rescueCooldown));
            // Text is passed as a delegate, so it is built from the config value when read rather
            // than when Refresh ran.
            Survivors.SurvivorSettings.SetSkillText(primary, () => $"<style=cIsHealing>Heal</style> a targeted ally for <style=cIsHealing>{Config.ConfigManager.Get<float>(healingPerSecond):0.##}% damage per second</style> for <style=cIsUtility>{Config.ConfigManager.Get<float>(healDuration):0.##} seconds</style>.");
            // Ally healing shown is shot damage scaled by allyHeal: with the defaults, 100–400%
            // damage times 100% shows 100–400% for allies.
            Survivors.SurvivorSettings.SetSkillText(secondary, () => $"Charge a <style=cIsDamage>bouncing shot</style> for <style=cIsDamage>{Config.ConfigManager.Get<float>(minDamage):0.##}–{Config.ConfigManager.Get<float>(maxDamage):0.##}% damage</style>, striking up to <style=cIsUtility>{Config.ConfigManager.Get<int>(bounceTargets)} targets</style>. Allies are instead <style=cIsHealing>healed for {Config.ConfigManager.Get<float>(minDamage) * Config.ConfigManager.Get<float>(allyHeal) / 100f:0.##}–{Config.ConfigManager.Get<float>(maxDamage) * Config.ConfigManager.Get<float>(allyHeal) / 100f:0.##}% damage</style>. At full charge, enemies are afflicted with <style=cIsDamage>Leech</style>, while allies gain <style=cIsUtility>{Config.ConfigManager.Get<float>(buffAttack):0.##}% attack speed</style>, <style=cIsUtility>{Config.ConfigManager.Get<float>(buffSpeed):0.##}% movement speed</style>, and <style=cIsHealing>{Config.ConfigManager.Get<float>(buffReduction):0.##}% damage reduction</style> for <style=cIsUtility>{Config.ConfigManager.Get<float>(buffDuration):0.##} seconds</style>.");
            Survivors.SurvivorSettings.SetSkillText(utility, () => "<style=cIsUtility>Dash</style> in your movement direction.");
            Survivors.SurvivorSettings.SetSkillText(special, () => $"<style=cIsUtility>Teleport</style> beside a targeted ally within <style=cIsUtility>{Config.ConfigManager.Get<float>(rescueRange):0.##}m</style>. Grant both of you <style=cIsHealing>{Config.ConfigManager.Get<float>(rescueBarrier):0.##}% maximum health as barrier</style>.");
            // The second delegate supplies the proc coefficient shown for the skill; only the
            // charged shot reports a nonzero one.
            ModCompatibility.LookingGlassSkillStats.Register(primary, () => $"\nBeam Duration: {Config.ConfigManager.Get<float>(healDuration):0.##}s\nTarget Range: {Config.ConfigManager.Get<float>(healRange):0.##}m", () => 0f);
            ModCompatibility.LookingGlassSkillStats.Register(secondary, () => $"\nCharge Time: {Config.ConfigManager.Get<float>(chargeDuration):0.##}s\nMaximum Targets: {Config.ConfigManager.Get<int>(bounceTargets)}\nBounce Range: {Config.ConfigManager.Get<float>(bounceRange):0.##}m\nFull Charge Hold: {Config.ConfigManager.Get<float>(fullChargeHold):0.##}s", () => Config.ConfigManager.Get<float>(shotProc));
            ModCompatibility.LookingGlassSkillStats.Register(utility, () => $"\nDash Distance: {Config.ConfigManager.Get<float>(dashDistance):0.##}m\nDash Duration: {Config.ConfigManager.Get<float>(dashDuration):0.##}s", () => 0f);
            ModCompatibility.LookingGlassSkillStats.Register(special, () => $"\nCast Time: {Config.ConfigManager.Get<float>(rescueCast):0.##}s\nTarget Range: {Config.ConfigManager.Get<float>(rescueRange):0.##}m\nArrival Offset: {Config.ConfigManager.Get<float>(rescueOffset):0.##}m", () => 0f);
        }

        /// <summary>
        /// Buff definitions for the content pack; empty when disabled, and holding null entries if
        /// read before Register has run.
        /// </summary>
        internal static BuffDef[] Buffs => enabled.Value ? new[] { empowered, vulnerable } : Array.Empty<BuffDef>();

        /// <summary>
        /// Copies effect prefabs and sound names from native entity states by instantiating those
        /// states through the catalog; if a state cannot be created, its lookup is skipped and the
        /// field keeps its previous value.
        /// </summary>
        static void LoadNativeEffects()
        {
            // The command heal shot's orb effect becomes the impact effect for ally hits and
            // bounce orbs.
            if (EntityStateCatalog.InstantiateState(typeof(EntityStates.Drone.Command.CommandHealShot)) is EntityStates.Drone.Command.CommandHealShot healState)
                healingImpactEffect = RemoteDroneSkills.NativeGameObject(healState, nameof(healState.orbEffectPrefab));
            if (EntityStateCatalog.InstantiateState(typeof(ProliferationTeleport)) is ProliferationTeleport teleport)
            {
                // Instance fields are serialized on the catalog's EntityStateConfiguration,
                // not on the default-constructed state object.
                LegacyResourcesAPI.Load<RoR2.EntityStateConfiguration>("EntityStateConfigurations/EntityStates.Treebot.ProliferationTeleport")?.BuildInstanceInitializer()?.Invoke(teleport);
                teleportEffect = RemoteDroneSkills.NativeGameObject(teleport, nameof(teleport.teleportationVFX));
                teleportStartSound = teleport.teleportationStartSound;
                teleportEndSound = teleport.teleportationEndSound;
            }
        }

        /// <summary>
        /// Attaches the skills to a drone prefab, and does nothing unless the feature is enabled
        /// and Register has run. The Harmony patches are applied here, so the buff and readiness
        /// hooks exist only after Install.
        /// </summary>
        internal static void Install(GameObject prefab)
        {
            if (!enabled.Value || !primary) return;
            if (RoR2Content.Buffs.Warbanner) empowered.iconSprite = RoR2Content.Buffs.Warbanner.iconSprite;
            if (RoR2Content.Buffs.Weak) vulnerable.iconSprite = RoR2Content.Buffs.Weak.iconSprite;
            var locator = prefab.GetComponent<SkillLocator>();
            // The heal beam reuses the prefab's first primary variant icon; if there is none,
            // primary.icon keeps its value and still serves as the fallback for the other icons.
            if (locator && locator.primary && locator.primary.skillFamily && locator.primary.skillFamily.variants.Length > 0)
                primary.icon = locator.primary.skillFamily.variants[0].skillDef.icon;
            // Nested VanillaIcon calls form a fallback chain: the first body's icon, then the
            // second body's, then the heal beam icon.
            secondary.icon = RemoteDroneSkills.VanillaIcon("RailgunnerBody", "Special",
                RemoteDroneSkills.VanillaIcon("MageBody", "Secondary", primary.icon));
            utility.icon = RemoteDroneSkills.VanillaIcon("MercBody", "Utility", primary.icon);
            special.icon = RemoteDroneSkills.VanillaIcon("DroneTechBody", "Special", RemoteDroneSkills.VanillaIcon("BeetleGuardBody", "Special", primary.icon));
            LoadNativeEffects();
            // Each enabled slot gets both its named state machine and its skill; a disabled slot
            // is not touched by this method.
            if (primaryOn.Value) RemoteDroneSkills.AddMachine(prefab, BeamMachine);
            if (secondaryOn.Value) RemoteDroneSkills.AddMachine(prefab, ChargeMachine);
            if (utilityOn.Value) RemoteDroneSkills.AddMachine(prefab, DashMachine);
            if (specialOn.Value) RemoteDroneSkills.AddMachine(prefab, RescueMachine);
            if (primaryOn.Value) RemoteDroneSkills.SetSkill(prefab, "Primary", primary);
            if (secondaryOn.Value) RemoteDroneSkills.SetSkill(prefab, "Secondary", secondary);
            if (utilityOn.Value) RemoteDroneSkills.SetSkill(prefab, "Utility", utility);
            if (specialOn.Value) RemoteDroneSkills.SetSkill(prefab, "Special", special);
            // Only the beam and the rescue need an aimed ally, so the indicator is added only when
            // one of them is enabled.
            if (primaryOn.Value || specialOn.Value) prefab.AddComponent<TargetIndicator>();
            var harmony = new Harmony("quameTia.sybeVia.RemoteHealingDrone");
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), postfix: new HarmonyMethod(typeof(RemoteHealingDrone), nameof(AfterStats)));
            // The prefix stores combined health before the hit in __state; the postfix compares it
            // with health after the hit to size the lifesteal.
            harmony.Patch(AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamage)), prefix: new HarmonyMethod(typeof(RemoteHealingDrone), nameof(BeforeDamage)), postfix: new HarmonyMethod(typeof(RemoteHealingDrone), nameof(AfterDamage)));
            // Both readiness checks are patched, so targeted skills report unavailable while no
            // ally is aimed at.
            harmony.Patch(AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.CanExecute)), postfix: new HarmonyMethod(typeof(RemoteHealingDrone), nameof(AfterCanExecute)));
            harmony.Patch(AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.IsReady)), postfix: new HarmonyMethod(typeof(RemoteHealingDrone), nameof(AfterIsReady)));
        }

        /// <summary>
        /// RecalculateStats postfix: runs after the stats are computed and multiplies attack and
        /// move speed on empowered bodies; with 30%, an attack speed of 1.0 becomes 1.3.
        /// </summary>
        static void AfterStats(CharacterBody __instance)
        {
            if (!empowered || !__instance.HasBuff(empowered)) return;
            __instance.attackSpeed *= 1f + Config.ConfigManager.Get<float>(buffAttack) / 100f;
            __instance.moveSpeed *= 1f + Config.ConfigManager.Get<float>(buffSpeed) / 100f;
        }
        /// <summary>
        /// TakeDamage prefix: records combined health before the hit and cuts incoming damage on
        /// empowered bodies. A 30% reduction turns 100 damage into 70, and values of 100% or more
        /// clamp to zero damage.
        /// </summary>
        static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo, out float __state)
        {
            __state = __instance.combinedHealth;
            if (empowered && __instance.body && __instance.body.HasBuff(empowered) && damageInfo != null) damageInfo.damage *= 1f - Mathf.Clamp01(Config.ConfigManager.Get<float>(buffReduction) / 100f);
        }
        /// <summary>
        /// TakeDamage postfix, server only: if a vulnerable body lost combined health, the
        /// attacker's HealthComponent is healed by lifesteal percent of the loss, e.g. 200 lost at
        /// 10% heals 20. Self-damage, dead attackers and attackers without a HealthComponent get
        /// nothing.
        /// </summary>
        static void AfterDamage(HealthComponent __instance, DamageInfo damageInfo, float __state)
        {
            if (NetworkServer.active && vulnerable && __instance.body && __instance.body.HasBuff(vulnerable) && !(damageInfo?.attacker == null || __instance.combinedHealth >= __state))
            {
                var attacker = damageInfo.attacker.GetComponent<HealthComponent>();
                if (attacker && attacker != __instance && attacker.alive) attacker.Heal((__state - __instance.combinedHealth) * Mathf.Max(0, Config.ConfigManager.Get<float>(lifesteal)) / 100f, default);
            }
        }
        /// <summary>
        /// Aims from the state's own aim ray and excludes the state's own object from the results.
        /// </summary>
        static HurtBox Target(BaseState state, bool ally, float range, float angle, bool lineOfSight) =>
            TargetAim(state.GetAimRay(), state.gameObject, state.teamComponent, ally, range, angle, lineOfSight);
        /// <summary>
        /// Returns the living hurt box closest in angle to the aim ray within range and angle, or
        /// null. With ally set it searches only the owner's team; otherwise it searches every team
        /// except neutral and the owner's. Without a TeamComponent, an ally search matches no team.
        /// </summary>
        static HurtBox TargetAim(Ray aim, GameObject owner, TeamComponent team, bool ally, float range, float angle, bool lineOfSight)
        {
            var search = new BullseyeSearch { searchOrigin = aim.origin, searchDirection = aim.direction, maxDistanceFilter = range,
                maxAngleFilter = angle, teamMaskFilter = ally ? TeamMask.none : TeamMask.allButNeutral, sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = lineOfSight };
            if (team) { if (ally) search.teamMaskFilter.AddTeam(team.teamIndex); else search.teamMaskFilter.RemoveTeam(team.teamIndex); }
            // The owner is filtered out after the candidates are gathered so the drone never picks
            // itself.
            search.RefreshCandidates(); search.FilterOutGameObject(owner);
            return search.GetResults().FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive);
        }

        static void AfterCanExecute(GenericSkill __instance, ref bool __result)
            => ApplyTargetAvailability(__instance, ref __result);

        static void AfterIsReady(GenericSkill __instance, ref bool __result)
            => ApplyTargetAvailability(__instance, ref __result);

        // Remove only targeted abilities from readiness when no valid target is currently acquired.
        static void ApplyTargetAvailability(GenericSkill skill, ref bool available)
        {
            // Only ever narrows availability: a skill that is already unavailable, or any skill
            // other than the beam and the rescue, is left as is.
            if (!available || skill.skillDef != primary && skill.skillDef != special) return;
            var input = skill.GetComponent<InputBankTest>();
            var body = skill.GetComponent<CharacterBody>();
            // Without an input bank or a body there is no aim ray, so the targeted skills are held
            // unavailable.
            if (!input || !body) { available = false; return; }
            bool heal = skill.skillDef == primary;
            // Uses the same range, angle and line-of-sight settings as the matching state does on
            // entry; line of sight is not required.
            var target = TargetAim(input.GetAimRay(), body.gameObject, body.teamComponent, true,
                Mathf.Max(0, Config.ConfigManager.Get<float>(heal ? healRange : rescueRange)), Mathf.Clamp(Config.ConfigManager.Get<float>(heal ? healAngle : rescueAngle), 0, 180), false);
            // HurtBox converts to bool through Unity's object check, so a null result makes the
            // skill unavailable.
            available = target;
        }

        /// <summary>
        /// Finds the nearest living hurt box around origin on any non-neutral team, allies and
        /// enemies alike, skipping the source and anything in visited. The 180° angle filter makes
        /// the search direction irrelevant, and filterByDistinctEntity keeps one box per body.
        /// </summary>
        static HurtBox ClosestTarget(Vector3 origin, CharacterBody source, System.Collections.Generic.HashSet<HealthComponent> visited, float range)
        {
            var search = new BullseyeSearch { searchOrigin = origin, searchDirection = Vector3.forward, maxDistanceFilter = range,
                maxAngleFilter = 180f, teamMaskFilter = TeamMask.allButNeutral, sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false, filterByDistinctEntity = true };
            search.RefreshCandidates(); search.FilterOutGameObject(source.gameObject);
            return search.GetResults().FirstOrDefault(box => box && box.healthComponent && box.healthComponent.alive &&
                (visited == null || !visited.Contains(box.healthComponent)));
        }
        /// <summary>
        /// Applies one shot hit. Same-team bodies are healed by allyHeal percent of the damage (300
        /// damage at 100% heals 300), with an effect and, at full charge, the empowered buff. Any
        /// other body takes the damage, has OnHitEnemy run and, at full charge, gets the vulnerable
        /// buff and a reset DamageMark.
        /// </summary>
        static void ApplyShot(CharacterBody source, HealthComponent health, HurtBox box, float damage, bool crit, bool fullCharge, GameObject inflictor)
        {
            var body = health.body;
            // Team equality decides heal versus damage; a body or source without a TeamComponent
            // is treated as an enemy.
            if (body && body.teamComponent && source.teamComponent && body.teamComponent.teamIndex == source.teamComponent.teamIndex)
            {
                health.Heal(damage * Mathf.Max(0, Config.ConfigManager.Get<float>(allyHeal)) / 100f, default);
                Util.PlaySound("Play_item_proc_healingPotion", health.gameObject);
                if (healingImpactEffect)
                {
                    var effectData = new EffectData { origin = box.transform.position, scale = 1f, genericFloat = .15f };
                    effectData.SetHurtBoxReference(box);
                    EffectManager.SpawnEffect(healingImpactEffect, effectData, true);
                }
                if (fullCharge) body.AddTimedBuff(empowered, Mathf.Max(0, Config.ConfigManager.Get<float>(buffDuration)));
                // Returning here keeps allies from being damaged or debuffed.
                return;
            }
            var hit = new DamageInfo { attacker = source.gameObject, inflictor = inflictor, damage = damage, crit = crit,
                procCoefficient = Mathf.Max(0, Config.ConfigManager.Get<float>(shotProc)), position = box.transform.position };
            health.TakeDamage(hit);
            // OnHitEnemy runs after the damage so the hit can trigger on-hit effects with the
            // shot's proc coefficient.
            GlobalEventManager.instance.OnHitEnemy(hit, health.gameObject);
            if (fullCharge && body)
            {
                body.AddTimedBuff(vulnerable, Mathf.Max(0, Config.ConfigManager.Get<float>(dotDuration)));
                (body.GetComponent<DamageMark>() ?? body.gameObject.AddComponent<DamageMark>()).Reset(source);
            }
        }

        /// <summary>
        /// The four activation state types passed to MakeSkill in Register.
        /// </summary>
        internal static readonly System.Type[] States = { typeof(HealBeam), typeof(ChargedShot), typeof(Dash), typeof(Rescue) };
        /// <summary>
        /// Shows the tracking indicator on the ally the search would pick, and only for the client
        /// with authority over the body; it uses the rescue range and angle settings.
        /// </summary>
        sealed class TargetIndicator : MonoBehaviour
        {
            CharacterBody body; InputBankTest input; RoR2.Indicator indicator;
            void Awake()
            {
                body = GetComponent<CharacterBody>(); input = GetComponent<InputBankTest>();
                // The indicator reuses the tracking marker prefab and follows this object.
                indicator = new RoR2.Indicator(gameObject, LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator"));
            }
            void FixedUpdate()
            {
                if (indicator == null) return;
                // Clients without authority keep the marker hidden.
                indicator.active = body && body.hasEffectiveAuthority;
                if (!indicator.active || !input) { indicator.targetTransform = null; return; }
                var target = TargetAim(input.GetAimRay(), gameObject, body.teamComponent, true,
                    Mathf.Max(0, Config.ConfigManager.Get<float>(rescueRange)), Mathf.Clamp(Config.ConfigManager.Get<float>(rescueAngle), 0, 180), false);
                indicator.targetTransform = target ? target.transform : null;
            }
            /// <summary>
            /// Hides the marker when the component or its object is disabled.
            /// </summary>
            void OnDisable() { if (indicator != null) indicator.active = false; }
        }

        /// <summary>
        /// Instant cast. On the server it spawns the native heal beam on the ally under the
        /// crosshair, sets its rate, tick interval and lifetime, and leaves it running on its own
        /// object. The state returns to main on its first authority FixedUpdate.
        /// </summary>
        public sealed class HealBeam : BaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                var target = RemoteHealingDrone.Target(this, true, Mathf.Max(0, Config.ConfigManager.Get<float>(healRange)), Mathf.Clamp(Config.ConfigManager.Get<float>(healAngle), 0, 180), false);
                // Reads the static prefab from the native beam state; if that is unset, a
                // StartHealBeam instance is created only to read its prefab field.
                var prefab = EntityStates.Drone.DroneWeapon.HealBeam.healBeamPrefab;
                if (!prefab && EntityStateCatalog.InstantiateState(typeof(EntityStates.Drone.DroneWeapon.StartHealBeam)) is EntityStates.Drone.DroneWeapon.StartHealBeam startBeam)
                    prefab = startBeam.healBeamPrefab;
                if (NetworkServer.active && target && prefab)
                {
                    // Parents the beam to the muzzle child, or to the drone's own transform when
                    // FindModelChild returns null.
                    var origin = FindModelChild("Muzzle") ?? transform;
                    var beamObject = UnityEngine.Object.Instantiate(prefab, origin);
                    if (beamObject.GetComponent<HealBeamController>() is var controller && controller)
                    {
                        // healRate is per second: at 50% with a damage stat of 12, the beam heals
                        // 6 per second, delivered every tickInterval seconds with a floor of 0.02.
                        controller.healRate = damageStat * Mathf.Max(0, Config.ConfigManager.Get<float>(healingPerSecond)) / 100f;
                        controller.tickInterval = Mathf.Max(.02f, Config.ConfigManager.Get<float>(healInterval));
                        // Keeps the beam attached after the ally is fully healed, so it lasts the
                        // whole duration.
                        controller.breakOnTargetFullyHealed = false;
                        controller.target = target;
                        controller.ownership.ownerObject = gameObject;
                        // BeamMonitor ends the beam early when the drone or target is gone or out
                        // of range.
                        var monitor = beamObject.AddComponent<BeamMonitor>();
                        monitor.owner = transform; monitor.target = target; monitor.range = Mathf.Max(0, Config.ConfigManager.Get<float>(healRange));
                        // The beam object destroys itself after healDuration, with a minimum of
                        // 0.01 s.
                        beamObject.AddComponent<RoR2.DestroyOnTimer>().duration = Mathf.Max(.01f, Config.ConfigManager.Get<float>(healDuration));
                        // Spawned on the network so clients see the beam.
                        NetworkServer.Spawn(beamObject);
                    }
                    else UnityEngine.Object.Destroy(beamObject);
                }
                // A missing prefab is logged; otherwise the authority plays a cast sound only when
                // a target was found.
                if (!prefab) RaldaLio.Log.Warning("Remote Healing: native heal beam prefab unavailable.");
                else if (isAuthority && target) Util.PlaySound("Play_item_proc_healingPotion", gameObject);
            }
            /// <summary>
            /// Returns to main at once; the beam keeps working without this state.
            /// </summary>
            public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority) outer.SetNextStateToMain(); }
            /// <summary>
            /// Only death-priority interrupts can cut the state off.
            /// </summary>
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
        }

        /// <summary>
        /// Server-side watchdog on the beam object. It breaks the beam when the drone or target is
        /// gone, the target dies, or they are farther apart than range; at 60 m it compares the
        /// squared distance with 3600.
        /// </summary>
        sealed class BeamMonitor : MonoBehaviour
        {
            internal Transform owner;
            internal HurtBox target;
            internal float range;
            void FixedUpdate()
            {
                if (!NetworkServer.active) return;
                if (!owner || !target || !target.healthComponent || !target.healthComponent.alive ||
                    (owner.position - target.transform.position).sqrMagnitude > range * range)
                    GetComponent<HealBeamController>()?.BreakServer();
            }
        }

        /// <summary>
        /// Charges while the secondary button is held, up to chargeDuration plus fullChargeHold,
        /// then fires on release or when that window ends. Damage scales linearly from minDamage to
        /// maxDamage with the charge fraction. Only the authority fires, and a full charge selects
        /// the prefab that triggers the buffs.
        /// </summary>
        public sealed class ChargedShot : BaseState
        {
            float nextChargeEffect;
            uint chargeSoundId;
            bool fired;
            public override void OnEnter()
            {
                base.OnEnter();
                RemoteDroneSkills.ChargeDisplay(this, 0, false);
                if (isAuthority) chargeSoundId = Util.PlaySound("Play_mage_m2_charge", gameObject);
                RemoteDroneSkills.PlayPhaseChargePulse(this, ref nextChargeEffect);
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                float duration = Mathf.Max(.01f, Config.ConfigManager.Get<float>(chargeDuration));
                // The fraction passed to ChargeDisplay can exceed 1 while a full charge is being
                // held.
                RemoteDroneSkills.ChargeDisplay(this, fixedAge / duration);
                RemoteDroneSkills.PlayPhaseChargePulse(this, ref nextChargeEffect);
                // Keeps charging while the button is held and the hold window is open: with the
                // defaults (2 s charge plus 2 s hold), the shot fires by itself at 4 s. Instances
                // without authority never fire.
                if (!isAuthority || inputBank.skill2.down && fixedAge < duration + Mathf.Max(0, Config.ConfigManager.Get<float>(fullChargeHold))) return;
                // With a 2 s charge, releasing at 1 s gives 0.5 charge, so the lerp of 100 and 400
                // is 250% of damageStat.
                float charge = Mathf.Clamp01(fixedAge / duration);
                if (projectile)
                {
                    var aim = GetAimRay();
                    // The full prefab needs a charge of exactly 1, which the clamp produces once
                    // fixedAge reaches duration.
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = charge >= 1f ? fullProjectile : projectile,
                        position = aim.origin, rotation = Util.QuaternionSafeLookRotation(aim.direction), owner = gameObject,
                        damage = damageStat * Mathf.Lerp(Config.ConfigManager.Get<float>(minDamage), Config.ConfigManager.Get<float>(maxDamage), charge) / 100f, crit = Util.CheckRoll(critStat, characterBody.master),
                        speedOverride = Mathf.Max(1f, Config.ConfigManager.Get<float>(shotSpeed)), procChainMask = default });
                    RemoteDroneSkills.PlayPhaseMuzzle(this);
                }
                // Marks the state as fired so OnExit plays the fire effect; an interrupt before
                // this point skips it.
                fired = true;
                outer.SetNextStateToMain();
            }
            public override void OnExit()
            {
                // No fire effect is played while the machine is being destroyed.
                if (!outer.destroying && fired) RemoteDroneSkills.PlayPhaseFire(this);
                // Stops the looping charge sound and clears the id so it is not stopped twice.
                if (chargeSoundId != 0) { AkSoundEngine.StopPlayingID(chargeSoundId); chargeSoundId = 0; }
                RemoteDroneSkills.HideCharge(this);
                base.OnExit();
            }
            /// <summary>
            /// Skill priority: only interrupts of Skill priority or higher can end the charge
            /// early.
            /// </summary>
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        }

        /// <summary>
        /// Server-side hit detection for the charged shot. Each physics step it sweeps a sphere
        /// covering the travel since the last step, applies the shot to the nearest valid hurt box,
        /// launches a bounce orb if any targets remain, and destroys the projectile. The hit set is
        /// handed to the orb so the chain never revisits a body.
        /// </summary>
        sealed class HealingImpact : MonoBehaviour
        {
            ProjectileController controller; ProjectileDamage shot; readonly System.Collections.Generic.HashSet<HealthComponent> hit = new System.Collections.Generic.HashSet<HealthComponent>();
            Vector3 last; bool completed;
            void Awake()
            {
                controller = GetComponent<ProjectileController>(); shot = GetComponent<ProjectileDamage>();
                last = transform.position;
            }
            void FixedUpdate()
            {
                // Runs only on the server and only until the first hit; the owner's body supplies
                // the team and the attacker.
                if (!NetworkServer.active || completed || !controller || !controller.owner || !shot) return;
                var source = controller.owner.GetComponent<CharacterBody>();
                if (!source || !source.teamComponent) return;
                float radius = Mathf.Max(.05f, Config.ConfigManager.Get<float>(hitRadius));
                var p = transform.position; var step = p - last;
                // Check the previous path too. Checking only the final frame lets an enemy
                // (or a healer positioned behind the target) pass between displacements.
                var hits = Physics.OverlapSphere(p, radius + step.magnitude, RoR2.LayerIndex.entityPrecise.mask);
                // Colliders nearest the previous position come first, which approximates the first
                // thing struck along the path.
                foreach (var collider in hits.OrderBy(c => (c.transform.position - last).sqrMagnitude))
                {
                    // The hurt box may sit on the collider itself or on one of its parents.
                    var box = collider.GetComponent<HurtBox>() ?? collider.GetComponentInParent<HurtBox>();
                    var health = box ? box.healthComponent : null;
                    // Skips the owner, dead bodies, bodies already hit and boxes whose centre lies
                    // outside the swept radius.
                    if (!health || !health.alive || health == source.healthComponent || hit.Contains(health) ||
                        Vector3.Distance(box.transform.position, p) > radius + step.magnitude) continue;
                    hit.Add(health); bool full = GetComponent<FullChargeMarker>();
                    ApplyShot(source, health, box, shot.damage, shot.crit, full, gameObject);
                    // Destroy takes effect at the end of the frame, so completed stops any further
                    // step from hitting again before then.
                    completed = true;
                    // Bounces left after the direct hit: the default 5 leaves 4, and a setting of
                    // 1 or less leaves none.
                    int remaining = Mathf.Max(1, Config.ConfigManager.Get<int>(bounceTargets)) - 1;
                    if (remaining > 0 && ClosestTarget(box.transform.position, source, hit, Mathf.Max(0, Config.ConfigManager.Get<float>(bounceRange))) is var next && next)
                        OrbManager.instance.AddOrb(new HealingBounceOrb { origin = box.transform.position, target = next, source = source,
                            damage = shot.damage, crit = shot.crit, fullCharge = full, targetsRemaining = remaining,
                            visited = hit });
                    // Only the first valid collider is processed.
                    Destroy(gameObject); return;
                }
                // last advances only on steps with no hit, so the next sweep covers this step's
                // travel.
                last = p;
            }
        }
        /// <summary>
        /// Carries the shot from one target to the next. Begin sets the flight time and the effect;
        /// OnArrival applies the shot and queues the next orb with one fewer target remaining,
        /// sharing the same visited set.
        /// </summary>
        sealed class HealingBounceOrb : Orb
        {
            internal CharacterBody source; internal float damage; internal bool crit, fullCharge; internal int targetsRemaining;
            internal System.Collections.Generic.HashSet<HealthComponent> visited;
            public override void Begin()
            {
                if (!target) return;
                // Flight time is distance over 50 m/s, clamped to 0.08–0.3 s: 10 m gives 0.2 s,
                // and 1 m gives 0.08 s.
                duration = Mathf.Clamp(Vector3.Distance(origin, target.transform.position) / 50f, .08f, .3f);
                // Uses the native heal orb effect when it was loaded, and otherwise the generic
                // health orb effect.
                var effect = healingImpactEffect ? healingImpactEffect : OrbStorageUtility.Get("Prefabs/Effects/OrbEffects/HealthOrbEffect");
                if (effect)
                {
                    var data = new EffectData { origin = origin, genericFloat = duration, scale = 1f };
                    data.SetHurtBoxReference(target);
                    EffectManager.SpawnEffect(effect, data, true);
                }
            }
            public override void OnArrival()
            {
                // A dead or vanished target or source ends the chain here.
                if (!source || !target || !target.healthComponent || !target.healthComponent.alive) return;
                var health = target.healthComponent;
                visited ??= new System.Collections.Generic.HashSet<HealthComponent>();
                // The shared visited set stops any body from being hit twice in one chain.
                if (visited.Contains(health)) return;
                visited.Add(health);
                // The source body acts as inflictor because the projectile is already destroyed.
                ApplyShot(source, health, target, damage, crit, fullCharge, source.gameObject);
                // targetsRemaining counts this hit, so the chain stops at 1. Starting from
                // HealingImpact with 5 targets, the orbs carry 4, 3, 2 and 1, which gives four
                // bounces.
                if (targetsRemaining <= 1) return;
                var next = ClosestTarget(target.transform.position, source, visited, Mathf.Max(0, Config.ConfigManager.Get<float>(bounceRange)));
                if (next) OrbManager.instance.AddOrb(new HealingBounceOrb { origin = target.transform.position, target = next, source = source,
                    damage = damage, crit = crit, fullCharge = fullCharge, targetsRemaining = targetsRemaining - 1, visited = visited });
            }
        }
        /// <summary>
        /// Empty tag; its presence on a projectile marks a full-charge shot.
        /// </summary>
        sealed class FullChargeMarker : MonoBehaviour { }
        /// <summary>
        /// Server-side damage over time tied to the vulnerable buff: it ticks every dotInterval
        /// while the buff lasts, then removes itself.
        /// </summary>
        sealed class DamageMark : MonoBehaviour
        {
            CharacterBody source, target; float nextTick;
            /// <summary>
            /// Restarts the tick timer and sets the owner; the mark lives on the afflicted body.
            /// </summary>
            internal void Reset(CharacterBody owner) { source = owner; target = GetComponent<CharacterBody>(); nextTick = Mathf.Max(.01f, Config.ConfigManager.Get<float>(dotInterval)); }
            void FixedUpdate()
            {
                // Ends as soon as the buff is gone, so buffDuration sets the length: 8 s at 0.2 s
                // ticks gives about 40 ticks.
                if (!NetworkServer.active || !target || !target.healthComponent || !target.healthComponent.alive || !target.HasBuff(vulnerable)) { Destroy(this); return; }
                nextTick -= Time.fixedDeltaTime; if (nextTick > 0) return;
                // Adds the interval instead of resetting the timer, so a step that overshoots does
                // not lower the average tick rate.
                nextTick += Mathf.Max(.01f, Config.ConfigManager.Get<float>(dotInterval));
                // A missing source skips the damage but keeps the timer running until the buff
                // ends.
                if (!source) return;
                var damage = new DamageInfo { attacker = source.gameObject, inflictor = gameObject,
                    damage = source.damage * Mathf.Max(0, Config.ConfigManager.Get<float>(dotDamage)) / 100f, procCoefficient = 0f, position = target.corePosition };
                target.healthComponent.TakeDamage(damage);
            }
        }
        /// <summary>
        /// Moves the body over dashDuration along the movement direction captured on entry;
        /// steering during the dash does not change its path.
        /// </summary>
        public sealed class Dash : BaseState
        {
            Vector3 direction;
            float previousAge;
            public override void OnEnter()
            {
                base.OnEnter();
                direction = RemoteDroneSkills.MoveDirection(this);
                RemoteDroneSkills.PlayNativeDashEffect(this, direction, false);
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                float duration = Mathf.Max(.01f, Config.ConfigManager.Get<float>(dashDuration));
                // MoveDash receives both the current age and the previous step's age each step.
                RemoteGunnerDrone.MoveDash(this, Mathf.Max(0, Config.ConfigManager.Get<float>(dashDistance)), duration, direction, previousAge);
                previousAge = fixedAge;
                // Only the authority ends the dash, once the full duration has passed.
                if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
            }
            public override void OnExit()
            {
                RemoteDroneSkills.PlayNativeDashEffect(this, direction, true);
                base.OnExit();
            }
            /// <summary>
            /// PrioritySkill priority: only interrupts of that priority or higher can end the dash
            /// early.
            /// </summary>
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// After a cast delay, teleports the drone beside the ally chosen on entry and gives both
        /// barrier. The target is locked at entry; with no target, the start sound and effect still
        /// play and the state ends after the delay.
        /// </summary>
        public sealed class Rescue : BaseState
        {
            HurtBox selected;
            bool applied;
            public override void OnEnter()
            {
                base.OnEnter();
                selected = RemoteHealingDrone.Target(this, true, Mathf.Max(0, Config.ConfigManager.Get<float>(rescueRange)), Mathf.Clamp(Config.ConfigManager.Get<float>(rescueAngle), 0, 180), false);
                // Util.PlaySound returns 0 when the event fails to play, which triggers the fixed
                // fallback event.
                if (Util.PlaySound(string.IsNullOrEmpty(teleportStartSound) ? "Play_item_proc_teleportOnLowHealth" : teleportStartSound, gameObject) == 0u) Util.PlaySound("Play_item_proc_teleportOnLowHealth", gameObject);
                if (teleportEffect) EffectManager.SimpleEffect(teleportEffect, transform.position, transform.rotation, false);
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (fixedAge < Mathf.Max(0, Config.ConfigManager.Get<float>(rescueCast))) return;
                // applied keeps the teleport from repeating if the state lasts past the delay;
                // only the server moves the body and adds barrier.
                if (!applied && NetworkServer.active && selected && selected.healthComponent && selected.healthComponent.body)
                {
                    applied = true;
                    var ally = selected.healthComponent.body;
                    // Offsets along the ally's right vector: 2 m puts the drone to the ally's
                    // right, and a negative value puts it to the left.
                    var destination = ally.footPosition + ally.transform.right * Config.ConfigManager.Get<float>(rescueOffset);
                    TeleportHelper.TeleportBody(characterBody, destination, false);
                    if (teleportEffect) EffectManager.SimpleEffect(teleportEffect, destination, transform.rotation, true);
                    float fraction = Mathf.Max(0, Config.ConfigManager.Get<float>(rescueBarrier)) / 100f;
                    // Each recipient gets barrier from its own health plus shield times the
                    // fraction: 50% of 300 health and 0 shield is 150.
                    healthComponent.AddBarrier((healthComponent.fullHealth + healthComponent.fullShield) * fraction);
                    ally.healthComponent.AddBarrier((ally.healthComponent.fullHealth + ally.healthComponent.fullShield) * fraction);
                }
                // The end sound plays only for the authority and only when a target was selected.
                if (isAuthority && selected && Util.PlaySound(string.IsNullOrEmpty(teleportEndSound) ? "Play_item_proc_teleportOnLowHealth" : teleportEndSound, gameObject) == 0u) Util.PlaySound("Play_item_proc_teleportOnLowHealth", gameObject);
                // The authority ends the state on the first step after the delay.
                if (isAuthority) outer.SetNextStateToMain();
            }
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        }
    }
}
