/*
 * Adds four remotely operated Gunner Drone skills: a hitscan barrage, a chargeable piercing shot,
 * a dash and a rapid burst. Bind creates the config entries. RegisterProjectiles clones the
 * charged-shot projectiles into the content pack. Register builds the skill definitions, and
 * Install later takes defaults from the drone prefab, adds one named entity state machine per
 * enabled skill and assigns the skills. Refresh re-applies cooldowns, proc coefficients and
 * tooltip text from config. The states read config through Config.ConfigManager.Get on every tick
 * or shot, and they coordinate across machines by looking each other up by custom name.
 */
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.Drone.DroneWeapon;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Tweaks.ModCompatibility;
using Tweaks.Survivors;
using static Tweaks.Others.RemoteOperation.RemoteDroneSkills;
namespace Tweaks.Others.RemoteOperation
{
    static class RemoteGunnerDrone
    {
        /// <summary>
        /// Custom names of the separate entity state machines, one per skill, so the skills can run
        /// side by side. RapidBurst, ChargedShot and AfterCanExecute find one another's machines
        /// through these exact strings.
        /// </summary>
        const string PrimaryMachine = "MELREVEXRemoteGunnerPrimary";
        const string ChargeMachine = "MELREVEXRemoteGunnerCharge";
        const string DashMachine = "MELREVEXRemoteGunnerDash";
        const string BurstMachine = "MELREVEXRemoteGunnerBurst";
        /// <summary>
        /// Startup toggles: enabled gates every entry point, and the four per-slot flags decide
        /// which machines and skills Install adds.
        /// </summary>
        static ConfigEntry<bool> enabled, primaryOn, secondaryOn, utilityOn, specialOn;
        internal static ConfigEntry<int> primaryShots, burstShots;
        /// <summary>
        /// primaryCooldown stays null until Install binds it, so Refresh checks it before use.
        /// </summary>
        internal static ConfigEntry<float> primaryDamage, primaryProc, primaryInterval, primaryCooldown,
            shotRange, shotRadius, shotForce, chargeTime, chargeMinDamage, chargeMaxDamage,
            chargeMinProc, chargeMaxProc, chargeCooldown, dashDistance, dashDuration, dashCooldown,
            burstDamage, burstProc, burstInterval, burstCooldown;
        /// <summary>
        /// Stay null until Register runs; Refresh and Install return early when primary is missing.
        /// </summary>
        static SkillDef primary, secondary, utility, special;
        /// <summary>
        /// Stay null when the source prefab cannot be loaded, in which case ChargedShot falls back
        /// to a hitscan shot.
        /// </summary>
        static GameObject chargedProjectile, fullyChargedProjectile;
        /// <summary>
        /// recovery is bound only in Install, because its default comes from the drone's own firing
        /// state.
        /// </summary>
        static ConfigEntry<float> chargedSpeed, hitRadius, splashRadius, splashDamage, splashProc,
            fullChargeHold, recovery;
        /// <summary>
        /// The four entity-state types defined below, in slot order: primary, secondary, utility,
        /// special.
        /// </summary>
        internal static readonly System.Type[] States =
        [
            typeof(Fusillade), typeof(ChargedShot), typeof(Dash), typeof(RapidBurst)
        ];
        /// <summary>
        /// Binds every config entry whose default is a fixed number. The three entries that take
        /// vanilla defaults (primaryCooldown, recovery, shotForce) are bound later, in Install.
        /// </summary>
        internal static void Bind()
        {
            string section = "Remote Operation - Gunner Drone";
            enabled = Config.ConfigManager.BindStartupBool(section, "Changes Enabled", true, "Add Gunner Drone remote-operation skills.");
            primaryOn = Config.ConfigManager.BindStartupBool(section + " - Fusillade", "Changes Enabled", true, "Configure Fusillade for player-controlled Gunner Drones.");
            secondaryOn = Config.ConfigManager.BindStartupBool(section + " - Charged Shot", "Changes Enabled", true, "Add Charged Shot.");
            utilityOn = Config.ConfigManager.BindStartupBool(section + " - Dash", "Changes Enabled", true, "Add Dash.");
            specialOn = Config.ConfigManager.BindStartupBool(section + " - Rapid Burst", "Changes Enabled", true, "Add Rapid Burst. ");
            primaryShots = Number(section + " - Fusillade", "Shots", 4, "Shots per barrage. Vanilla: 4.");
            primaryDamage = Number(section + " - Fusillade", "Damage Per Shot (%)", 50f, "Damage dealt by each shot. Vanilla: 50%.");
            primaryProc = Number(section + " - Fusillade", "Proc Coefficient", 1f, "Proc coefficient of each shot. Vanilla: 1.");
            primaryInterval = Number(section + " - Fusillade", "Shot Interval (s)", 0.15f, "Time between shots before attack speed. Vanilla: 0.15s.");
            // Range and radius are shared by every call to Fire, which serves both Fusillade and
            // the fallback hitscan Charged Shot.
            shotRange = Number(section, "Shot Range (m)", 200f, "Maximum range for Gunner Drone shots. Vanilla: 200m.");
            shotRadius = Number(section, "Shot Radius (m)", 0.5f, "Width of Gunner Drone shots. Vanilla: 0.5m.");
            chargeTime = Number(section + " - Charged Shot", "Maximum Charge Time (s)", 2f, "Time to fully charge the shot.");
            chargeMinDamage = Number(section + " - Charged Shot", "Minimum Damage (%)", 200f, "Damage when released immediately.");
            chargeMaxDamage = Number(section + " - Charged Shot", "Maximum Damage (%)", 600f, "Damage at full charge.");
            chargeMinProc = Number(section + " - Charged Shot", "Minimum Proc Coefficient", 1f, "Proc coefficient below full charge.");
            chargeMaxProc = Number(section + " - Charged Shot", "Maximum Proc Coefficient", 1.5f, "Proc coefficient at full charge.");
            chargeCooldown = Number(section + " - Charged Shot", "Cooldown (s)", 5f, "Cooldown after the charged shot.");
            chargedSpeed = Number(section + " - Charged Shot", "Projectile Speed (m/s)", 95f, "Travel speed of the charged projectile.");
            fullChargeHold = Number(section + " - Charged Shot", "Full Charge Hold (s)", 2f, "Time a fully charged shot can be held before firing.");
            hitRadius = Number(section + " - Charged Shot", "Hit Radius (m)", .75f, "Projectile collision radius.");
            splashRadius = Number(section + " - Charged Shot", "Splash Radius (m)", 2.5f, "Radius of the blast at each pierced enemy.");
            // Percentage of the projectile's own damage, not of the owner's damage stat;
            // PhaseSplash applies it per splashed enemy.
            splashDamage = Number(section + " - Charged Shot", "Splash Damage (%)", 50f, "Blast damage relative to the shot's direct damage.");
            splashProc = Number(section + " - Charged Shot", "Splash Proc Coefficient", .5f, "Proc coefficient of the impact blast.");
            dashDistance = Number(section + " - Dash", "Distance (m)", 8f, "Dash distance; movement items do not increase it.");
            dashDuration = Number(section + " - Dash", "Duration (s)", .2f, "Time to complete the dash.");
            dashCooldown = Number(section + " - Dash", "Cooldown (s)", 3f, "Dash cooldown.");
            burstShots = Number(section + " - Rapid Burst", "Shots", 6, "Shots fired by the burst.");
            burstDamage = Number(section + " - Rapid Burst", "Damage Per Shot (%)", 100f, "Damage dealt by each shot.");
            burstProc = Number(section + " - Rapid Burst", "Proc Coefficient", 1f, "Proc coefficient of each shot.");
            burstInterval = Number(section + " - Rapid Burst", "Shot Interval (s)", .1f, "Time between shots before attack speed.");
            burstCooldown = Number(section + " - Rapid Burst", "Cooldown (s)", 10f, "Burst cooldown.");
        }
        /// <summary>
        /// Builds two piercing projectiles from the same source prefab, differing only in proc
        /// coefficient, so ChargedShot can pick the full-charge one. It does nothing when the
        /// feature is off or the source lacks an overlap attack, and leaves both fields null.
        /// </summary>
        internal static void RegisterProjectiles(RoR2.ContentManagement.ContentPack content)
        {
            if (!enabled.Value) return;
            var source = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FMJRamping");
            if (!source || !source.GetComponent<ProjectileOverlapAttack>())
            {
                RaldaLio.Log.Warning("Remote Gunner: the Commando Phase Round projectile is unavailable.");
                return;
            }
            // Both clones are registered for networking (last argument true), since the server
            // spawns them for every client.
            chargedProjectile = PrefabAPI.InstantiateClone(source, "MELREVEXRemoteGunnerChargedShot", true);
            fullyChargedProjectile = PrefabAPI.InstantiateClone(source, "MELREVEXRemoteGunnerFullChargedShot", true);
            chargedProjectile.GetComponent<ProjectileController>().procCoefficient = Mathf.Max(0f, Config.ConfigManager.Get(chargeMinProc));
            fullyChargedProjectile.GetComponent<ProjectileController>().procCoefficient = Mathf.Max(0f, Config.ConfigManager.Get(chargeMaxProc));
            // Both variants stun for one second and are tagged as secondary-skill damage.
            chargedProjectile.GetComponent<ProjectileDamage>().damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Secondary);
            fullyChargedProjectile.GetComponent<ProjectileDamage>().damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Secondary);
            chargedProjectile.AddComponent<PhaseSplash>();
            fullyChargedProjectile.AddComponent<PhaseSplash>();
            foreach (var projectile in (GameObject[])[chargedProjectile, fullyChargedProjectile])
            {
                var overlap = projectile.GetComponent<ProjectileOverlapAttack>();
                overlap.damageCoefficient = 1f;
                // Replacing the event drops any listeners carried over from the cloned prefab.
                // PhaseSplash listens on onServerHitHurtBox, which is a separate event.
                overlap.onServerHit = new UnityEvent();
                overlap.isSphereOverlap = true;
                var group = projectile.GetComponent<HitBoxGroup>();
                // Hitbox scale is set to the diameter: a 0.75 m hit radius gives a 1.5 m box. The
                // radius is floored at 0.1 m.
                if (group && group.hitBoxes != null) foreach (var box in group.hitBoxes)
                if (box) box.transform.localScale = Vector3.one * (2 * Mathf.Max(.1f, Config.ConfigManager.Get(hitRadius)));
            }
            // Adds both prefabs to the pack, so this must run before the content pack is
            // finalized.
            content.projectilePrefabs.Add([chargedProjectile, fullyChargedProjectile]);
        }
        /// <summary>
        /// Creates the four skill definitions with fixed starting cooldowns, then calls Refresh,
        /// which replaces cooldowns and text with live config values.
        /// </summary>
        internal static void Register()
        {
            if (!enabled.Value) return;
            // The fixed description here is overwritten by the SetSkillText lambda in Refresh,
            // which reflects configured numbers.
            primary = MakeSkill("GunnerFusillade", "Fusillade", "Fire a barrage of 4 shots for 50% damage each.", typeof(Fusillade), PrimaryMachine, 0f);
            secondary = MakeSkill("GunnerChargedShot", "Charged Shot", "Charge a piercing shot for 200%–600% damage and blast nearby enemies on impact.", typeof(ChargedShot), ChargeMachine, chargeCooldown.Value);
            utility = MakeSkill("GunnerDash", "Dash", "Dash 8m in your movement direction.", typeof(Dash), DashMachine, dashCooldown.Value);
            special = MakeSkill("GunnerRapidBurst", "Rapid Burst", "Rapidly fire 6 shots for 100% damage each.", typeof(RapidBurst), BurstMachine, burstCooldown.Value);
            Refresh();
        }
        /// <summary>
        /// Re-applies config to the skill definitions and projectiles, and can run again after
        /// settings change. It depends on Register having created all four definitions.
        /// </summary>
        internal static void Refresh()
        {
            if (!primary) return;
            // Skipped when called from Register, because the cooldown entry is bound only inside
            // Install.
            if (primaryCooldown != null) primary.baseRechargeInterval = Mathf.Max(0f, Config.ConfigManager.Get(primaryCooldown));
            secondary.baseRechargeInterval = Mathf.Max(0f, Config.ConfigManager.Get(chargeCooldown));
            // Each cast needs and uses exactly one stock, regardless of what MakeSkill set.
            secondary.stockToConsume = 1;
            secondary.requiredStock = 1;
            utility.baseRechargeInterval = Mathf.Max(0f, Config.ConfigManager.Get(dashCooldown));
            special.baseRechargeInterval = Mathf.Max(0f, Config.ConfigManager.Get(burstCooldown));
            if (chargedProjectile) chargedProjectile.GetComponent<ProjectileController>().procCoefficient = Mathf.Max(0f, Config.ConfigManager.Get(chargeMinProc));
            if (fullyChargedProjectile) fullyChargedProjectile.GetComponent<ProjectileController>().procCoefficient = Mathf.Max(0f, Config.ConfigManager.Get(chargeMaxProc));
            // The text lambdas read config each time they are evaluated, so tooltips follow later
            // setting changes without another Refresh.
            SurvivorSettings.SetSkillText(primary, () => $"Fire <style=cIsDamage>{Config.ConfigManager.Get(primaryShots)} shots</style> in a burst for <style=cIsDamage>{Config.ConfigManager.Get(primaryDamage):0.##}% damage</style> each.");
            SurvivorSettings.SetSkillText(secondary, () => $"Charge a <style=cIsDamage>piercing shot</style> for <style=cIsDamage>{Config.ConfigManager.Get(chargeMinDamage):0.##}%–{Config.ConfigManager.Get(chargeMaxDamage):0.##}% damage</style>. <style=cIsUtility>Stun</style> enemies hit for <style=cIsUtility>1 second</style>. Each hit blasts nearby enemies for <style=cIsDamage>{Config.ConfigManager.Get(splashDamage):0.##}% of the shot's damage</style>.");
            SurvivorSettings.SetSkillText(utility, () => "<style=cIsUtility>Dash</style> in your movement direction.");
            SurvivorSettings.SetSkillText(special, () => $"Rapidly fire <style=cIsDamage>{Config.ConfigManager.Get(burstShots)} shots</style> for <style=cIsDamage>{Config.ConfigManager.Get(burstDamage):0.##}% damage</style> each. Attack speed increases the number of shots.");
            // The second lambda supplies the proc coefficient shown for the skill; Dash reports 0
            // because it deals no damage.
            LookingGlassSkillStats.Register(primary, () => $"\nRecovery: {Config.ConfigManager.Get(recovery):0.##}s\nShot Interval: {Config.ConfigManager.Get(primaryInterval):0.##}s", () => Config.ConfigManager.Get(primaryProc));
            LookingGlassSkillStats.Register(secondary, () =>
                $"\nCharge Time: {Config.ConfigManager.Get(chargeTime):0.##}s" +
                $"\nFull Charge Hold: {Config.ConfigManager.Get(fullChargeHold):0.##}s" +
                $"\nBlast Radius: {Config.ConfigManager.Get(splashRadius):0.##}m" +
                $"\nBlast Proc: {Config.ConfigManager.Get(splashProc):0.##}", () => Config.ConfigManager.Get(chargeMinProc));
            LookingGlassSkillStats.Register(utility, () => $"\nDash Distance: {Config.ConfigManager.Get(dashDistance):0.##}m\nDash Duration: {Config.ConfigManager.Get(dashDuration):0.##}s", () => 0f);
            LookingGlassSkillStats.Register(special, () => $"\nShot Interval: {Config.ConfigManager.Get(burstInterval):0.##}s", () => Config.ConfigManager.Get(burstProc));
        }
        /// <summary>
        /// Applies the skills to a drone body prefab. It needs Register to have run first. It binds
        /// the three entries whose defaults come from vanilla data, reruns Refresh so the new
        /// primary cooldown applies, sets icons, then adds machines and assigns skills for each
        /// enabled slot.
        /// </summary>
        internal static void Install(GameObject prefab)
        {
            if (!enabled.Value || !primary) return;
            SkillLocator locator = prefab.GetComponent<SkillLocator>();
            // The first variant of the prefab's primary family is treated as the vanilla primary;
            // its cooldown becomes Fusillade's default cooldown.
            var vanillaPrimary = locator && locator.primary && locator.primary.skillFamily && locator.primary.skillFamily.variants.Length > 0 ? locator.primary.skillFamily.variants[0].skillDef : null;
            primaryCooldown = Number("Remote Operation - Gunner Drone - Fusillade", "Cooldown (s)",
                vanillaPrimary ? vanillaPrimary.baseRechargeInterval : 0f,
                "Time before Fusillade recharges. Vanilla: the original Gunner Drone primary cooldown.");
            // Falls back to a 2 s recovery when the vanilla firing state reports no positive
            // duration.
            recovery = Number("Remote Operation - Gunner Drone - Fusillade", "Recovery (s)",
                FireTurret.baseDuration > 0f ? FireTurret.baseDuration : 2f,
                "Time after the final shot before another primary barrage. Vanilla: original Gunner Drone recovery.");
            shotForce = Number("Remote Operation - Gunner Drone", "Shot Force", FireTurret.force,
                "Force applied by Gunner Drone shots. Vanilla: native Gunner Drone force.");
            Refresh();
            if (locator && locator.primary && locator.primary.skillFamily && locator.primary.skillFamily.variants.Length > 0)
            {
                primary.icon = locator.primary.skillFamily.variants[0].skillDef.icon;
            }
            // Icons are borrowed from other bodies' slots, with a fallback chain that ends at the
            // drone's own primary icon.
            secondary.icon = VanillaIcon("GolemBody", "Primary", VanillaIcon("CommandoBody", "Secondary", primary.icon));
            utility.icon = VanillaIcon("MercBody", "Utility", primary.icon);
            special.icon = VanillaIcon("CommandoBody", "Special", primary.icon);
            // With every slot disabled, no machine, skill or availability patch is installed.
            if (!primaryOn.Value && !secondaryOn.Value && !utilityOn.Value && !specialOn.Value) return;
            // Machines are added before the skills are assigned, so each skill's activation
            // machine already exists on the prefab.
            if (primaryOn.Value) AddMachine(prefab, PrimaryMachine);
            if (secondaryOn.Value) AddMachine(prefab, ChargeMachine);
            if (utilityOn.Value) AddMachine(prefab, DashMachine);
            if (specialOn.Value) AddMachine(prefab, BurstMachine);
            if (primaryOn.Value) SetSkill(prefab, "Primary", primary);
            if (secondaryOn.Value) SetSkill(prefab, "Secondary", secondary);
            if (utilityOn.Value) SetSkill(prefab, "Utility", utility);
            if (specialOn.Value) SetSkill(prefab, "Special", special);
            // Postfixes GenericSkill.CanExecute for all skills; AfterCanExecute filters for the
            // Fusillade definition.
            new Harmony("quameTia.sybeVia.RemoteGunnerAvailability").Patch(AccessTools.Method(typeof(GenericSkill), "CanExecute"),
                postfix: new HarmonyMethod(typeof(RemoteGunnerDrone), nameof(AfterCanExecute)));
        }
        /// <summary>
        /// Refuses the primary while a RapidBurst is running on the burst machine, so the two
        /// barrages never overlap. It only ever turns an allowed result into a refusal.
        /// </summary>
        static void AfterCanExecute(GenericSkill __instance, ref bool __result)
        {
            if (!__result || __instance.skillDef != primary) return;
            var machine = EntityStateMachine.FindByCustomName(__instance.gameObject, BurstMachine);
            if (machine && machine.state is RapidBurst) __result = false;
        }
        /// <summary>
        /// Fires the first shot on entry, then one per interval until the configured count is
        /// reached. It leaves only after a recovery delay measured from the last shot.
        /// </summary>
        public sealed class Fusillade : BaseState
        {
            int fired; float nextShot;
            public override void OnEnter() { base.OnEnter(); Shoot(); }
            void Shoot() { Fire(this, Config.ConfigManager.Get(primaryDamage), Config.ConfigManager.Get(primaryProc)); fired++; }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // Interval scales down with attack speed: 0.15 s at 1.5 attack speed gives 0.1 s.
                // It is floored at 0.01 s, and attack speed counts as at least 0.1.
                float interval = Mathf.Max(.01f, Config.ConfigManager.Get(primaryInterval) / Mathf.Max(.1f, attackSpeedStat));
                // nextShot holds the time of the last follow-up shot and starts at 0, the entry
                // shot's time. Shots land on the first fixed tick at or past each interval, at
                // most one per tick.
                if (fixedAge >= nextShot + interval && fired < Mathf.Max(1, Config.ConfigManager.Get(primaryShots))) { nextShot = fixedAge; Shoot(); }
                // With 4 shots, a 0.15 s interval, 2 s recovery and 1.0 attack speed, the last
                // shot fires near 0.45 s and the state ends near 2.45 s. Only the authority
                // changes state.
                if (fired >= Mathf.Max(1, Config.ConfigManager.Get(primaryShots)) && fixedAge >= nextShot + Mathf.Max(interval, Config.ConfigManager.Get(recovery) / Mathf.Max(.1f, attackSpeedStat)) && isAuthority) outer.SetNextStateToMain();
            }
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        }
        /// <summary>
        /// Charges while the secondary button is held. It fires on release, or once full charge has
        /// been held for the configured extra time. Damage and the projectile variant depend on the
        /// charge fraction.
        /// </summary>
        public sealed class ChargedShot : BaseState
        {
            float nextChargeEffect; uint chargeSoundId; bool queued;
            public override void OnEnter()
            {
                base.OnEnter();
                // Starts the charge display at zero on every client; the charge sound plays only
                // on the authority.
                ChargeDisplay(this, 0f);
                if (isAuthority) chargeSoundId = Util.PlaySound("Play_mage_m2_charge", gameObject);
                PlayPhaseChargePulse(this, ref nextChargeEffect);
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                float required = Mathf.Max(.01f, Config.ConfigManager.Get(chargeTime));
                ChargeDisplay(this, fixedAge / required);
                PlayPhaseChargePulse(this, ref nextChargeEffect);
                if (!isAuthority) return;
                // queued is sticky (|=), so a release is remembered even if firing must wait for
                // RapidBurst to finish. With a 2 s charge and 2 s hold, the shot fires on its own
                // at 4 s.
                queued |= !inputBank.skill2.down || fixedAge >= required + Mathf.Max(0f, Config.ConfigManager.Get(fullChargeHold));
                if (!queued) return;
                var burst = EntityStateMachine.FindByCustomName(gameObject, BurstMachine);
                // Firing is postponed, not cancelled, while the burst machine runs RapidBurst; the
                // state stays until a later tick.
                if (burst && burst.state is RapidBurst) return;
                float percent = Mathf.Clamp01(fixedAge / required);
                // Charge time 2 s and release at 1 s give percent 0.5, so damage is Lerp(200, 600,
                // 0.5) = 400%.
                float damage = Mathf.Lerp(Config.ConfigManager.Get(chargeMinDamage), Config.ConfigManager.Get(chargeMaxDamage), percent);
                // Only a full charge (percent 1) uses the full-charge projectile or the maximum
                // proc; any partial charge uses the minimum proc.
                if (chargedProjectile) FireProjectile(this, percent >= 1f ? fullyChargedProjectile : chargedProjectile, damage, Config.ConfigManager.Get(chargedSpeed));
                else Fire(this, damage, percent >= 1f ? Config.ConfigManager.Get(chargeMaxProc) : Config.ConfigManager.Get(chargeMinProc));
                outer.SetNextStateToMain();
            }
            public override void OnExit()
            {
                // The fire effect plays only for a shot that was actually triggered, and not when
                // the machine is being torn down.
                if (!outer.destroying && queued) PlayPhaseFire(this);
                if (chargeSoundId != 0U) { AkSoundEngine.StopPlayingID(chargeSoundId); chargeSoundId = 0U; }
                HideCharge(this);
                base.OnExit();
            }
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        }
        /// <summary>
        /// Added to both charged-shot projectiles. On every server-side pierce it deals splash
        /// damage to enemies around the struck hurtbox.
        /// </summary>
        sealed class PhaseSplash : MonoBehaviour
        {
            ProjectileController controller; ProjectileDamage damage;
            /// <summary>
            /// Per projectile instance, so each enemy takes splash at most once per shot, even if
            /// it is near several pierced targets.
            /// </summary>
            readonly HashSet<HealthComponent> splashed = new();
            void Awake()
            {
                controller = GetComponent<ProjectileController>();
                damage = GetComponent<ProjectileDamage>();
                GetComponent<ProjectileOverlapAttack>().onServerHitHurtBox.AddListener(Hit);
            }
            void Hit(HurtBox direct)
            {
                // Damage is applied only on the server, and only when the projectile still has its
                // controller and damage components.
                if (!NetworkServer.active || !direct || !damage || !controller) return;
                var owner = controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
                if (!owner || !owner.teamComponent) return;
                // Searches the entity-precise layer around the hurtbox that was hit directly.
                foreach (var hit in Physics.OverlapSphere(direct.transform.position, Mathf.Max(0f, Config.ConfigManager.Get(splashRadius)), LayerIndex.entityPrecise.mask))
                {
                    var box = hit.GetComponent<HurtBox>(); var health = box ? box.healthComponent : null;
                    // The directly hit target is skipped because the overlap attack already
                    // damaged it.
                    if (!health || !health.alive || health == direct.healthComponent || splashed.Contains(health)) continue;
                    // Only bodies on a team other than the projectile owner's team are splashed.
                    var body = health.body; if (!body || !body.teamComponent || body.teamComponent.teamIndex == owner.teamComponent.teamIndex) continue;
                    splashed.Add(health);
                    // With damage stat 10, a 400% shot carries 40 damage, and a 50% splash deals
                    // 20 to each neighbour. The splash copies the projectile's crit.
                    var info = new DamageInfo { attacker = controller.owner, inflictor = gameObject, damage = damage.damage * Mathf.Max(0f, Config.ConfigManager.Get(splashDamage)) / 100f, procCoefficient = Mathf.Max(0f, Config.ConfigManager.Get(splashProc)), crit = damage.crit, position = box.transform.position };
                    // OnHitEnemy is called after TakeDamage so on-hit item effects trigger from
                    // the splash at the splash proc coefficient.
                    health.TakeDamage(info); GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                }
            }
        }
        /// <summary>
        /// Shared authority-side hitscan shot used by Fusillade and by ChargedShot when no
        /// projectile exists. percent is a damage percentage of the state's damage stat.
        /// </summary>
        internal static void Fire(BaseState state, float percent, float proc)
        {
            if (!state.isAuthority) return;
            var aim = state.GetAimRay();
            // Plays the vanilla turret sound, or a default drone sound when the vanilla string is
            // empty.
            Util.PlaySound(string.IsNullOrEmpty(FireTurret.attackSoundString) ? "Play_drone_attack" : FireTurret.attackSoundString, state.gameObject);
            new BulletAttack
            {
                // Damage stat 12 at 50% gives 6 per bullet; crit is rolled per shot from the
                // body's crit chance.
                owner = state.gameObject, weapon = state.gameObject, origin = aim.origin, aimVector = aim.direction,
                damage = state.damageStat * percent / 100f, procCoefficient = Mathf.Max(0f, proc), isCrit = Util.CheckRoll(state.critStat, state.characterBody.master),
                damageType = DamageTypeCombo.GenericPrimary, radius = Mathf.Max(0f, Config.ConfigManager.Get(shotRadius)), force = Config.ConfigManager.Get(shotForce), smartCollision = true,
                minSpread = FireTurret.minSpread, maxSpread = FireTurret.maxSpread, tracerEffectPrefab = FireTurret.tracerEffectPrefab,
                hitEffectPrefab = FireTurret.hitEffectPrefab, maxDistance = Mathf.Max(0f, Config.ConfigManager.Get(shotRange))
            }.Fire();
        }
        /// <summary>
        /// Spawns the charged projectile along the aim ray. damage is a percentage of the state's
        /// damage stat, and speed is floored at 1 m/s. The muzzle effect plays only after a spawn
        /// request on the authority.
        /// </summary>
        static void FireProjectile(BaseState state, GameObject prefab, float damage, float speed)
        {
            if (!state.isAuthority || !prefab) return;
            var aim = state.GetAimRay();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab, position = aim.origin, rotation = Util.QuaternionSafeLookRotation(aim.direction), owner = state.gameObject,
                damage = state.damageStat * damage / 100f, force = Config.ConfigManager.Get(shotForce), crit = Util.CheckRoll(state.critStat, state.characterBody.master),
                speedOverride = Mathf.Max(1f, speed)
            });
            PlayPhaseMuzzle(state);
        }
        /// <summary>
        /// Moves the body by the share of the dash that elapsed since previousAge. It is meant to
        /// be called once per fixed tick with the previous fixedAge, so the steps add up to the
        /// full distance.
        /// </summary>
        internal static void MoveDash(BaseState state, float distance, float duration, Vector3 direction, float previousAge)
        {
            // Runs on the authority or the server, so a server-run dash also moves the body.
            if (!state.isAuthority && !NetworkServer.active) return;
            // With 8 m over 0.2 s and a 0.02 s tick, each step is 0.8 m. Time past duration is
            // clamped, so overshooting ticks add zero.
            float step = Mathf.Max(0f, Mathf.Min(state.fixedAge, duration) - previousAge) * distance / duration;
            Vector3 start = state.transform.position;
            // Looks ahead 0.3 m past the step and stops 0.3 m short of any world geometry it
            // finds, never moving backwards.
            if (Physics.Raycast(start, direction, out RaycastHit wallHit, step + .3f, LayerIndex.world.mask)) step = Mathf.Max(0f, wallHit.distance - .3f);
            var rigidbody = state.GetComponent<Rigidbody>();
            // A rigidbody is moved with MovePosition so physics interpolation stays consistent;
            // otherwise the transform is set directly.
            if (rigidbody) rigidbody.MovePosition(start + direction * step); else state.transform.position = start + direction * step;
        }
        /// <summary>
        /// Fixed-distance dash whose direction is captured once on entry. Movement items don't
        /// change its speed, because distance and duration come only from config.
        /// </summary>
        public sealed class Dash : BaseState
        {
            Vector3 direction; float previousAge;
            public override void OnEnter()
            {
                base.OnEnter();
                direction = MoveDirection(this);
                PlayNativeDashEffect(this, direction, false);
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                float total = Mathf.Max(.01f, Config.ConfigManager.Get(dashDuration));
                MoveDash(this, Mathf.Max(0f, Config.ConfigManager.Get(dashDistance)), total, direction, previousAge);
                // Must update after MoveDash, so the next tick moves only by the newly elapsed
                // time.
                previousAge = fixedAge;
                if (fixedAge >= total && isAuthority) outer.SetNextStateToMain();
            }
            public override void OnExit()
            {
                PlayNativeDashEffect(this, direction, true);
                base.OnExit();
            }
            /// <summary>
            /// Higher interrupt priority than the other three skills, so ordinary skill states
            /// can't cut a dash short.
            /// </summary>
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// Fires a burst whose shot count scales with attack speed while the total duration stays
        /// fixed. Entering it cancels a running Fusillade, and AfterCanExecute blocks new ones
        /// until it ends.
        /// </summary>
        public sealed class RapidBurst : BaseState
        {
            int fired, totalShots; float nextShot, duration, interval;
            public override void OnEnter()
            {
                base.OnEnter();
                var primaryMachine = EntityStateMachine.FindByCustomName(gameObject, PrimaryMachine);
                // Only the authority drives the primary machine back to its main state.
                if (isAuthority && primaryMachine && primaryMachine.state is Fusillade) primaryMachine.SetNextStateToMain();
                int configured = Mathf.Max(1, Config.ConfigManager.Get(burstShots)); totalShots = Mathf.Max(1, Mathf.FloorToInt(configured * Mathf.Max(.1f, attackSpeedStat)));
                // 6 shots at a 0.1 s interval with 1.5 attack speed give 9 shots over 0.6 s, one
                // every 0.0667 s. Attack speed below 1 reduces the count, never below one shot.
                duration = Mathf.Max(.01f, Config.ConfigManager.Get(burstInterval) * configured); interval = duration / totalShots;
                Shoot();
            }
            void Shoot()
            {
                // The muzzle flash and sound play on every client; only the authority fires the
                // bullet.
                if (FireBarrage.effectPrefab) EffectManager.SimpleMuzzleFlash(FireBarrage.effectPrefab, gameObject, "Muzzle", false);
                if (isAuthority)
                {
                    var aim = GetAimRay();
                    new BulletAttack { owner = gameObject, weapon = gameObject, origin = aim.origin, aimVector = aim.direction, damage = damageStat * Config.ConfigManager.Get(burstDamage) / 100f, procCoefficient = Mathf.Max(0f, Config.ConfigManager.Get(burstProc)), isCrit = Util.CheckRoll(critStat, characterBody.master), force = FireBarrage.force, minSpread = FireBarrage.minSpread, maxSpread = FireBarrage.maxSpread, radius = FireBarrage.bulletRadius, smartCollision = true, tracerEffectPrefab = FireBarrage.tracerEffectPrefab, hitEffectPrefab = FireBarrage.hitEffectPrefab, damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special) }.Fire();
                }
                if (!string.IsNullOrEmpty(FireBarrage.fireBarrageSoundString)) Util.PlaySound(FireBarrage.fireBarrageSoundString, gameObject);
                fired++;
            }
            /// <summary>
            /// The while loop fires several shots in one tick when the interval is shorter than the
            /// fixed timestep, advancing nextShot by whole intervals so no shots are lost. The
            /// authority exits once time and count are both done.
            /// </summary>
            public override void FixedUpdate()
            { base.FixedUpdate(); while (fixedAge >= nextShot + interval && fired < totalShots) { nextShot += interval; Shoot(); } if (fixedAge >= duration && fired >= totalShots && isAuthority) outer.SetNextStateToMain(); }
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        }
    }
}
