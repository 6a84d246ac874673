/*
 * Reconfigures the Commando survivor's eight skills and its base stats at runtime through config
 * entries and Harmony patches on game methods. Init binds startup switches and, when enabled,
 * defers Load until the game has loaded. Load finds each skill definition on the Commando body
 * prefab, wraps it in a SurvivorSettings.Skill keyed by state name, binds its settings and patches
 * that state's OnEnter. InstallHooks then patches only what the loaded skills need: stock rules,
 * bullet and projectile firing, projectile damage, grenade cooking and Sabotage explosions.
 * Per-state data lives in weak tables keyed by the state instance, thread-static scopes carry the
 * active skill into the attacks a state fires, and ApplySettings reapplies everything whenever the
 * effective settings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using HG;
using Mono.Cecil;
using MonoMod.Cil;
using Config;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RaldaLio;

#pragma warning disable CS0618
namespace Tweaks.Survivors
{
    internal static class Commando
    {
        /// <summary>
        /// Names and States are parallel arrays: entry i gives the config section suffix and the
        /// entity state type name for one skill. Load and BindSkill also use i as a skill code, so
        /// 1 is Phase Round, 3 Tactical Dive, 4 Tactical Slide, 5 Suppressive Fire, 6 Frag Grenade
        /// and 7 Sabotage, and reordering these arrays changes which branches run.
        /// </summary>
        private static readonly string[] Names = { "Double Tap", "Phase Round", "Phase Blast", "Tactical Dive", "Tactical Slide", "Suppressive Fire", "Frag Grenade", "Sabotage" };
        private static readonly string[] States = { "FirePistol2", "FireFMJ", "FireShotgunBlast", "DodgeState", "SlideState", "FireBarrage", "ThrowGrenade", "Sabotage" };
        private const string Root = "Survivors - 01 Commando";
        /// <summary>
        /// customName of the extra EntityStateMachine that UseGrenadeStateMachine adds to the
        /// prefab; the Frag Grenade definition is pointed at this name.
        /// </summary>
        private const string GrenadeMachine = "melreVexCommandoGrenade";
        /// <summary>
        /// Maps a projectile prefab to the skill that owns it. BindProjectile fills it, and
        /// BeforeProjectileLaunch uses it to pick the launch speed.
        /// </summary>
        private static readonly Dictionary<UnityEngine.GameObject, SurvivorSettings.Skill> projectileSkills = new Dictionary<UnityEngine.GameObject, SurvivorSettings.Skill>();
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> statsEnabled;
        private static ConfigEntry<bool> barrageScaling;
        private static ConfigEntry<bool> sticky;
        private static ConfigEntry<bool> canCook;
        private static ConfigEntry<bool> localCook;
        private static ConfigEntry<bool> selfDamage;
        private static ConfigEntry<float> pierceBonus;
        private static ConfigEntry<float> fuse;
        private static ConfigEntry<float> selfPercent;
        private static ConfigEntry<float> chainDistance;
        private static ConfigEntry<float> sabotageDuration;
        private static ConfigEntry<int> pellets;
        private static ConfigEntry<int> shots;
        private static ConfigEntry<int> explosiveCount;
        private static ConfigEntry<int> maxExplosives;
        private static ConfigEntry<string> primaryReload;
        private static ConfigEntry<string> secondaryReload;
        private static ConfigEntry<string> specialReload;
        /// <summary>
        /// Keyed by the base state name from States, such as "FireFMJ", even when the skill's
        /// StateType is a subclass; Skill() and the hook checks look entries up by these names.
        /// </summary>
        private static readonly Dictionary<string, SurvivorSettings.Skill> skills = new Dictionary<string, SurvivorSettings.Skill>();
        private static readonly Dictionary<string, ConfigEntry<bool>> switches = new Dictionary<string, ConfigEntry<bool>>();
        private static SurvivorSettings.Stats stats;
        /// <summary>
        /// Method handles of every OnEnter already patched, so an OnEnter reached from more than
        /// one skill gets its prefix and postfix only once.
        /// </summary>
        private static readonly HashSet<RuntimeMethodHandle> enterHooks = new HashSet<RuntimeMethodHandle>();
        private static CharacterBody prefabBody;
        private static Harmony harmony;
        /// <summary>
        /// One Cooking record per ThrowGrenade state instance. The weak table lets an entry go once
        /// its state is collected, so nothing has to remove it on exit.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Cooking> cooks = new ConditionalWeakTable<object, Cooking>();
        /// <summary>
        /// Every live server-side ExplosiveLifetime, oldest first. It is used for the per-owner
        /// limit in Setup and for chain detonation in BeforeChain.
        /// </summary>
        private static readonly List<ExplosiveLifetime> explosives = new List<ExplosiveLifetime>();
        /// <summary>
        /// Primary stock count recorded in BeforeEnter of a dive, before OnEnter runs, and read
        /// back in AfterEnter to compute the restocked value.
        /// </summary>
        private static readonly ConditionalWeakTable<object, DiveStock> diveStocks = new ConditionalWeakTable<object, DiveStock>();
        /// <summary>
        /// Carries SkillDef.stockToConsume from BeforeExecuteStocks to AfterExecuteStocks so the
        /// shared definition can be restored after one execution.
        /// </summary>
        private sealed class StockPayment { internal int Original; }
        private sealed class DiveStock { internal int Primary; }
        /// <summary>
        /// Skill whose FireBullet call is running on this thread. BeforeBullet reads it; the bullet
        /// scope saves the previous value and restores it, so nested calls unwind correctly.
        /// </summary>
        [ThreadStatic] private static SurvivorSettings.Skill activeBullet;
        /// <summary>
        /// Set while StickyGrenadeExplodeState.Fire runs, so BeforeBlast and BeforeChain act only
        /// on Sabotage explosions.
        /// </summary>
        [ThreadStatic] private static SurvivorSettings.Skill activeBlast;
        private static UnityEngine.GameObject roundPrefab;
        private static UnityEngine.GameObject grenadePrefab;
        private static UnityEngine.GameObject sabotagePrefab;
        /// <summary>
        /// Added to each configured Commando projectile when it starts. It keeps the spawn position
        /// for distance falloff, the skill, and, for Phase Round, the health components already
        /// damaged.
        /// </summary>
        private sealed class ProjectileOrigin : UnityEngine.MonoBehaviour
        {
            internal UnityEngine.Vector3 Position;
            internal SurvivorSettings.Skill Skill;
            internal readonly HashSet<HealthComponent> Pierced = new HashSet<HealthComponent>();
        }
        /// <summary>
        /// Started is the fixed time at state entry, NativeDuration and NativeDelay are the state's
        /// own values read after OnEnter, Remaining is the fuse left at release, ReleasedAt is when
        /// the button was let go, Released marks the end of holding, and Cooked means it was held
        /// at least 0.5 s.
        /// </summary>
        private sealed class Cooking { internal float Started, NativeDuration, NativeDelay, Remaining, ReleasedAt; internal bool Released, Cooked; }
        /// <summary>
        /// Server-only behaviour on a Frag Grenade that handles overcook self damage and, when
        /// Sticky is on, keeps the grenade pinned to whatever it first hit.
        /// </summary>
        private sealed class Grenade : UnityEngine.MonoBehaviour
        {
            private bool impacted;
            private UnityEngine.Transform target;
            private UnityEngine.Vector3 localPoint;
            internal void Setup(ProjectileController projectile, ProjectileImpactExplosion explosion)
            {
                // A lifetime at or below 0.001 s means the grenade left with no fuse. Its blast is
                // kept off the thrower; any overcook self damage is dealt separately below.
                if (explosion.lifetime <= 0.001f) explosion.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
                // Self damage is the grenade's damage times the blast coefficient, doubled on a
                // crit, times the configured percent. For example, 100 damage with a coefficient
                // of 1, no crit and 20% gives 20. A proc coefficient of 0 keeps this hit from
                // triggering on-hit items.
                if (explosion.lifetime <= 0.001f && ConfigManager.Get(Commando.canCook) && ConfigManager.Get(Commando.selfDamage) && projectile.owner)
                {
                    var owner = projectile.owner.GetComponent<HealthComponent>();
                    var damage = GetComponent<ProjectileDamage>();
                    if (owner && damage) owner.TakeDamage(new DamageInfo
                    {
                        attacker = projectile.owner,
                        inflictor = gameObject,
                        damage = damage.damage * explosion.blastDamageCoefficient * (damage.crit ? 2f : 1f) * ConfigManager.Get(Commando.selfPercent) / 100f,
                        position = transform.position,
                        procCoefficient = 0f,
                        damageType = DamageType.Generic
                    });
                }
            }
            /// <summary>
            /// Runs on the first impact only, and only when Sticky is on. It records the hit
            /// collider's transform and the grenade's position in that transform's local space,
            /// then freezes the rigidbody and disables ProjectileSimple so the grenade no longer
            /// moves by itself.
            /// </summary>
            internal void Impact(ProjectileImpactInfo info)
            {
                if (impacted || !ConfigManager.Get(Commando.sticky) || !info.collider) return;
                impacted = true;
                target = info.collider.transform;
                localPoint = target.InverseTransformPoint(transform.position);
                var rigid = GetComponent<Rigidbody>();
                if (rigid)
                {
                    rigid.velocity = UnityEngine.Vector3.zero;
                    rigid.useGravity = false;
                    rigid.isKinematic = true;
                }
                var simple = GetComponent<ProjectileSimple>();
                if (simple) simple.enabled = false;
            }
            /// <summary>
            /// Each physics step moves the grenade back onto the recorded local point, so it
            /// follows a moving enemy. Once the target is destroyed, the grenade stays where it
            /// last was.
            /// </summary>
            private void FixedUpdate() { if (impacted && target) transform.position = target.TransformPoint(localPoint); }
        }
        /// <summary>
        /// Server-side timer and limit for each Sabotage explosive. It detonates the explosive on
        /// timeout, when the owner exceeds the maximum, or when a nearby explosion chains to it.
        /// </summary>
        private sealed class ExplosiveLifetime : UnityEngine.MonoBehaviour
        {
            internal ProjectileController Projectile;
            private float created;
            private bool detonating, exceeded;
            /// <summary>
            /// An explosive counts as armed 0.25 s of fixed time after Setup. Nothing detonates it
            /// before that, not the timer, the limit or a chain.
            /// </summary>
            internal bool Armed => UnityEngine.Time.fixedTime - created >= 0.25f;
            /// <summary>
            /// Prunes destroyed entries and registers this one. When a limit applies, it flags the
            /// oldest of this owner's live explosives beyond that limit. For example, with a limit
            /// of 2 and three live explosives, own.Count - limit is 1, so only the oldest is
            /// flagged. With a limit of 0, every explosive, including the new one, is flagged and
            /// goes off once armed.
            /// </summary>
            internal void Setup(ProjectileController projectile)
            {
                Projectile = projectile;
                created = UnityEngine.Time.fixedTime;
                explosives.RemoveAll(e => !e);
                explosives.Add(this);
                var limit = ConfigManager.Get(Commando.maxExplosives);
                if (limit >= 0)
                {
                    var own = explosives.Where(e => e && !e.detonating && !e.exceeded && e.Projectile.owner == projectile.owner).ToList();
                    for (int i = 0; i < own.Count - limit; i++) own[i].exceeded = true;
                }
            }
            /// <summary>
            /// Checked every physics step. Once armed, the explosive detonates if it was flagged as
            /// excess or if its age reaches the configured Duration.
            /// </summary>
            private void FixedUpdate() { if (Armed && (exceeded || UnityEngine.Time.fixedTime - created >= ConfigManager.Get(Commando.sabotageDuration))) Detonate(); }
            /// <summary>
            /// Runs at most once per explosive and only on the server. It ends the projectile
            /// through its HealthComponent's Suicide instead of destroying the object directly.
            /// </summary>
            internal void Detonate()
            {
                if (detonating || !NetworkServer.active) return;
                detonating = true;
                var health = GetComponent<HealthComponent>();
                if (health) health.Suicide();
            }
            private void OnDestroy() { explosives.Remove(this); }
        }
        /// <summary>
        /// Binds only startup settings, which need a restart to change. Unless the main switch is
        /// on at startup, nothing is patched, because Load is only subscribed to
        /// RoR2Application.onLoad in that case.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Commando changes. Restart to apply. Vanilla: False.");
            statsEnabled = ConfigManager.BindStartupBool("Survivor-Stats - 01 Commando", "Changes Enabled", true, "Enable Commando stat changes. Restart to apply. Vanilla: False.");
            // One switch per skill. A skill whose switch is off is skipped entirely in Load, so
            // none of its hooks are installed.
            foreach (var name in Names) switches[name] = ConfigManager.BindStartupBool(Root + " - " + name, "Changes Enabled", true, "Enable changes to " + name + ". Restart to apply. Vanilla: False.");
            SurvivorConfigSections.Sorted(Root + " - Suppressive Fire");
            if (enabled.Value) RoR2Application.onLoad += Load;
        }

        /// <summary>
        /// Resolves a state type by name, trying the CommandoWeapon namespace first and then
        /// Commando. It returns null if neither holds the type.
        /// </summary>
        private static System.Type State(string name) => typeof(EntityState).Assembly.GetType("EntityStates.Commando.CommandoWeapon." + name) ?? typeof(EntityState).Assembly.GetType("EntityStates.Commando." + name);
        /// <summary>
        /// False for a null body or before Load has set prefabBody; otherwise it compares body
        /// indices with the Commando prefab.
        /// </summary>
        private static bool IsCommando(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
        /// <summary>
        /// Walks from the state's runtime type up through its base types, so a state derived from a
        /// configured one resolves to the same settings. Only skills marked Loaded count; any other
        /// state returns null.
        /// </summary>
        private static SurvivorSettings.Skill Skill(object state)
        {
            if (state == null) return null;
            for (var type = state.GetType(); type != null; type = type.BaseType)
                if (skills.TryGetValue(type.Name, out var skill) && skill.Loaded) return skill;
            return null;
        }
        /// <summary>
        /// Prefix, postfix and finalizer are given by name and must be static methods on this
        /// class. A missing target throws, which Load catches and logs, so the remaining setup
        /// stops.
        /// </summary>
        private static void Patch(System.Type type, string method, string prefix = null, string postfix = null, string finalizer = null)
        {
            var target = ReflectionTools.Method(type, method);
            if (target == null) throw new MissingMethodException(type?.FullName, method);
            if (method == "OnEnter" && !enterHooks.Add(target.MethodHandle)) return;
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(Commando), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(Commando), postfix),
                finalizer: finalizer == null ? null : new HarmonyMethod(typeof(Commando), finalizer));
        }

        /// <summary>
        /// Everything runs inside one try block: a failure logs a warning, and patches installed
        /// before the failure stay in place.
        /// </summary>
        private static void Load()
        {
            try
            {
            // Loads the Commando body prefab synchronously; its CharacterBody is the template for
            // stats, skills and the body-index check.
            prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
            harmony = new Harmony("quameTia.sybeVia.Survivors.Commando");
            // Stats are applied to the prefab now and to each Commando body as it awakes through
            // the Awake postfix.
            if (statsEnabled.Value)
            {
                stats = new SurvivorSettings.Stats("Survivor-Stats - 01 Commando", prefabBody);
                stats.Apply(prefabBody);
                Patch(typeof(CharacterBody), "Awake", postfix: nameof(AfterBodyAwake));
            }
            // Every distinct, non-null skill definition offered by any skill slot's family on the
            // prefab, so alternate loadout variants are included.
            var definitions = prefabBody.GetComponents<GenericSkill>().Where(slot => slot.skillFamily).SelectMany(slot => slot.skillFamily.variants.Select(variant => variant.skillDef)).Where(d => d).Distinct().ToArray();
            for (int i = 0; i < Names.Length; i++)
            {
                if (!switches[Names[i]].Value) continue;
                var type = State(States[i]);
                if (type == null) { Log.Warning("Commando skill unavailable: " + Names[i]); continue; }
                // A definition matches if it activates exactly this state or a subclass of it. For
                // Suppressive Fire (index 5), a definition that starts in a state named
                // PrepBarrage also matches.
                var definition = definitions.FirstOrDefault(d => d.activationState.stateType == type || type.IsAssignableFrom(d.activationState.stateType) || i == 5 && d.activationState.stateType?.Name == "PrepBarrage");
                if (!definition) { Log.Warning("Commando skill definition unavailable: " + Names[i]); continue; }
                var skill = new SurvivorSettings.Skill("Survivors - 01 Commando - " + Names[i], definition, type, switches[Names[i]]);
                // For Sabotage, if the definition activates a different state type than the one
                // resolved, the skill is rebuilt with the definition's own state type, so later
                // name checks see that type.
                if (i == 7 && definition.activationState.stateType != type) skill = new SurvivorSettings.Skill(skill.Section, definition, definition.activationState.stateType, switches[Names[i]]);
                // The entry is stored under the base name from States even when StateType is a
                // subclass; the hooks look it up by that name.
                skills[States[i]] = skill;
                BindSkill(skill, i);
                // Loaded is set before ApplyDefinition and before any hook runs, because Skill()
                // and Configured() ignore skills that are not loaded.
                skill.Loaded = true;
                skill.ApplyDefinition();
                Tweaks.ModCompatibility.LookingGlassSkillStats.Register(skill.Definition, () => ExtraStats(skill), skill.Proc == null ? (System.Func<float> )null : () => ConfigManager.Get(skill.Proc));
                // The OnEnter patch targets the resolved type from States. Patch skips it if that
                // OnEnter was already hooked.
                Patch(type, "OnEnter", nameof(BeforeEnter), nameof(AfterEnter));
            }
            // Hooks go in after every skill is bound, because InstallHooks decides what to patch
            // from the skills dictionary.
            InstallHooks();
            ConfigManager.EffectiveSettingsChanged += ApplySettings;
            ApplySettings();
            }
            catch (Exception exception) { Log.Warning("Commando changes could not be loaded: " + exception); }
        }
        /// <summary>
        /// Reads vanilla values from the skill's sample state and projectile to derive two factors.
        /// DamageFactor converts the configured percent into the state's coefficient, and overlap
        /// is the vanilla effective proc coefficient. Heat applies to every skill except the dive
        /// and the slide.
        /// </summary>
        private static void BindSkill(SurvivorSettings.Skill s, int index)
        {
            bool heat = index != 3 && index != 4;
            var sampleProjectile = SurvivorSettings.Read(s.Sample, "projectilePrefab") as UnityEngine.GameObject;
            var controller = sampleProjectile ? sampleProjectile.GetComponent<ProjectileController>() : null;
            float overlap = controller ? controller.procCoefficient : 1f, damageFactor = 1f;
            // For Phase Round, the damage factor is the overlap attack's coefficient, and the
            // effective proc multiplies the controller proc by the overlap proc. For example, a
            // controller proc of 1 and an overlap proc of 0.5 give 0.5.
            if (index == 1 && sampleProjectile) { var pierce = sampleProjectile.GetComponent<ProjectileOverlapAttack>(); if (pierce != null) { damageFactor = pierce.damageCoefficient; overlap *= pierce.overlapProcCoefficient; } }
            if (index == 6) { var blast = sampleProjectile.GetComponent<ProjectileImpactExplosion>(); if (blast != null) { damageFactor = blast.blastDamageCoefficient; overlap *= blast.blastProcCoefficient; } }
            // Sabotage damage and proc are read from a StickyGrenadeExplodeState instance's
            // fields, since its explosion uses that state's values rather than the thrown
            // projectile's.
            if (index == 7)
            {
                var blast = typeof(EntityState).Assembly.GetType("EntityStates.Commando.StickyGrenade.StickyGrenadeExplodeState");
                var instance = EntityStateCatalog.InstantiateState(blast);
                damageFactor = SurvivorSettings.Value(instance, "damageCoefficient", 1f);
                overlap *= SurvivorSettings.Value(instance, "procCoefficient", 1f);
            }
            // BeforeEnter writes damage / 100 / DamageFactor into the state. For example, a
            // configured 300% with a factor of 1.5 writes 2, and the projectile's own 1.5
            // multiplier brings the hit back to 3 times damage.
            s.DamageFactor = damageFactor;
            // The field names given for Dive, Slide and Suppressive Fire are the state fields that
            // BeforeEnter later overwrites from the skill's Duration setting.
            s.Bind(index == 4 || index == 7 ? 3f : (float?)null, index == 7 ? 3 : (int?)null, index == 3 || index == 4 ? true : (bool?)null, index == 7, heat, index == 2 || index == 5, index == 3 ? "duration" : index == 4 ? "slideDuration" : index == 5 ? "totalDuration" : null, false, overlap);
            if (index == 1)
            {
                // Stored so BeforeProjectileStart can recognise Phase Round projectiles through
                // Matches.
                roundPrefab = SurvivorSettings.Read(s.Sample, "projectilePrefab") as UnityEngine.GameObject;
                pierceBonus = SurvivorSettings.Float(s.Section, "Damage Added Per Enemy Pierced (%)", 50f, 40f, "Increase the shot's current damage for each enemy pierced.");
                BindProjectile(s, roundPrefab, false);
            }
            // Read by BeforeEnter, which writes it into the Phase Blast state's bulletCount.
            if (index == 2) pellets = SurvivorSettings.Int(s.Section, "Pellets", 4, (int)SurvivorSettings.Value(s.Sample, "bulletCount", 8f), "Pellets fired in each blast.");
            if (index == 3)
            {
                // The three reload settings are free text: "Vanilla", a percentage or a whole
                // number. SurvivorSettings.Reload turns them into a stock count against the slot's
                // maximum.
                primaryReload = ConfigManager.Bind(s.Section, "Reload Primary Stocks On Use", "100%", "Primary stocks restored on use. Use Vanilla, a percentage such as 100%, or a whole number. Vanilla: " + SurvivorSettings.Number(SurvivorSettings.Value(s.Sample, "primaryReloadStockCount", 0f)) + " stocks.");
                secondaryReload = ConfigManager.Bind(s.Section, "Restock Secondary On Roll", "100%", "Secondary stocks restored when you roll. Use Vanilla, a percentage such as 100%, or a whole number. Vanilla: No stock restored.");
                specialReload = ConfigManager.Bind(s.Section, "Restock Special On Roll", "100%", "Special stocks restored when you roll. Use Vanilla, a percentage such as 100%, or a whole number. Vanilla: No stock restored.");
                // If a value was saved under the retired secondary key and is neither blank nor
                // "Vanilla", it is carried over into the new secondary restock setting.
                var retired = ConfigManager.ReadRetiredValue(SurvivorConfigSections.Sorted(s.Section), "Reload Secondary Stocks On Use", "Vanilla");
                if (!string.IsNullOrWhiteSpace(retired) && !string.Equals(retired.Trim(), "Vanilla", StringComparison.OrdinalIgnoreCase)) ConfigManager.UseMigratedValue(secondaryReload, retired);
            }
            if (index == 5)
            {
                // Base Shots sets the barrage's base count; AfterEnter multiplies it by attack
                // speed when scaling is on.
                shots = SurvivorSettings.Int(s.Section, "Base Shots", 8, (int)SurvivorSettings.Value(s.Sample, "baseBulletCount", 6f), "Shots fired before attack speed is applied.");
                barrageScaling = SurvivorSettings.Bool(s.Section, "Shots Multiplied By Attack Speed", true, true, "Multiply the number of shots by attack speed.");
            }
            if (index == 6)
            {
                // Stored for Matches; its ProjectileImpactExplosion also supplies the vanilla fuse
                // shown for Explode Timer.
                grenadePrefab = SurvivorSettings.Read(s.Sample, "projectilePrefab") as UnityEngine.GameObject;
                BindProjectile(s, grenadePrefab, true);
                var explosion = grenadePrefab.GetComponent<ProjectileImpactExplosion>();
                sticky = SurvivorSettings.Bool(s.Section, "Sticky", false, false, "Stick to the first surface or enemy hit instead of bouncing.");
                fuse = SurvivorSettings.Float(s.Section, "Explode Timer", 2f, explosion.lifetimeAfterImpact, "Seconds until detonation after the first impact, or after release when cooked.", 0.001f);
                canCook = SurvivorSettings.Bool(s.Section, "Can Cook", true, false, "Allow grenades to be cooked by holding the skill button.");
                // A client setting that each player chooses. It only takes effect together with
                // Can Cook, and every cooking path checks both.
                localCook = ConfigManager.BindBool(s.Section, "Cook Grenades (Client)", true, "Cook grenades by holding the skill button. Always disabled when Can Cook is false. Vanilla: False.", true);
                selfDamage = SurvivorSettings.Bool(s.Section, "Overcook Self Damage", false, false, "Take damage when a grenade detonates in your hand.");
                // Limited to a range of 0 to 100. Grenade.Setup divides it by 100.
                selfPercent = ConfigManager.Bind(s.Section, "Overcook Self Damage (%)", 20f, new ConfigDescription("Percentage of the grenade's damage dealt to yourself when overcooked. Vanilla: No self damage.", new AcceptableValueRange<float>(0f, 100f)));
            }
            if (index == 7)
            {
                sabotagePrefab = SurvivorSettings.Read(s.Sample, "projectilePrefab") as UnityEngine.GameObject;
                BindProjectile(s, sabotagePrefab, true);
                // Vanilla interval = baseDuration × fireTime / max(1, projectileCount). For
                // example, 1 × 0.6 / 3 gives 0.2 s between explosives. The max keeps a zero count
                // from dividing by zero.
                float vanillaInterval = SurvivorSettings.Value(s.Sample, "baseDuration", 1f) * SurvivorSettings.Value(s.Sample, "fireTime", 1f) / Math.Max(1f, SurvivorSettings.Value(s.Sample, "projectileCount", 3f));
                s.Interval = SurvivorSettings.Float(s.Section, "Damage Interval", vanillaInterval, vanillaInterval, "Seconds between explosives before attack speed is applied.", 0.001f);
                explosiveCount = SurvivorSettings.Int(s.Section, "Explosives Thrown", 1, (int)SurvivorSettings.Value(s.Sample, "projectileCount", 3f), "Explosives thrown per use.");
                var blast = typeof(EntityState).Assembly.GetType("EntityStates.Commando.StickyGrenade.StickyGrenadeExplodeState");
                var instance = EntityStateCatalog.InstantiateState(blast);
                // Radius and falloff are bound here, not through BindProjectile, because the
                // Sabotage blast comes from the explode state, not from a
                // ProjectileImpactExplosion.
                float radius = SurvivorSettings.Value(instance, "blastRadius", 8.25f);
                s.Radius = SurvivorSettings.Float(s.Section, "AOE Radius", radius, radius, "Explosion radius in metres.", 0f);
                s.Area = ConfigManager.Bind(s.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None, "Damage falloff from the centre of the explosion. Vanilla: None.");
                // Its shown vanilla value is the explode state's blast radius plus 2 m.
                chainDistance = SurvivorSettings.Float(s.Section, "Chain Distance", 10.25f, radius + 2f, "Distance within which an explosion triggers other players' Sabotage explosives.");
                // -1 means no limit; 0 makes each explosive detonate as soon as it is armed.
                // ExplosiveLifetime.Setup reads it each time an explosive is created.
                maxExplosives = SurvivorSettings.Int(s.Section, "Maximum Explosives", -1, -1, "Maximum active explosives per player. The oldest explodes when exceeded. -1 is unlimited; 0 detonates after arming.", -1);
                var stuckType = typeof(EntityState).Assembly.GetType("EntityStates.Commando.StickyGrenade.StickyGrenadeStuckState");
                // The vanilla duration is read from the stuck state's timeBeforeDespawn.
                // BeforeStuckUpdate then keeps that state's own FixedUpdate from running on these
                // explosives.
                float vanillaTimer = SurvivorSettings.Value(EntityStateCatalog.InstantiateState(stuckType), "timeBeforeDespawn", 8f);
                sabotageDuration = SurvivorSettings.Float(s.Section, "Duration", 10f, vanillaTimer, "Seconds before an undetonated explosive explodes.");
            }
        }
        /// <summary>
        /// Throws when the prefab is missing. Otherwise it binds the launch speed (with a 1.5
        /// factor for Phase Round), registers the prefab for BeforeProjectileLaunch and, for area
        /// projectiles, binds the radius and falloff using the prefab's own values as vanilla.
        /// </summary>
        private static void BindProjectile(SurvivorSettings.Skill s, UnityEngine.GameObject prefab, bool area)
        {
            if (!prefab) throw new InvalidOperationException("Missing projectile for " + s.Section);
            s.BindProjectileSpeed(prefab, s.StateType.Name == "FireFMJ" ? 1.5f : 1f);
            projectileSkills[prefab] = s;
            if (area && prefab.GetComponent<ProjectileImpactExplosion>() is ProjectileImpactExplosion explosion)
            {
                s.Radius = SurvivorSettings.Float(s.Section, "AOE Radius", explosion.blastRadius, explosion.blastRadius, "Explosion radius in metres.", 0f);
                // Maps the prefab's BlastAttack falloff to SurvivorSettings.AreaFalloff by member
                // name, so each name used must exist in both enums or Enum.Parse throws.
                var vanilla = (SurvivorSettings.AreaFalloff)Enum.Parse(typeof(SurvivorSettings.AreaFalloff), explosion.falloffModel.ToString());
                s.Area = ConfigManager.Bind(s.Section, "AOE Damage Falloff", vanilla, "Damage falloff from the centre of the explosion. Vanilla: " + vanilla + ".");
            }
        }
        /// <summary>
        /// Installs only the patches that the loaded skills need; a skill turned off at startup
        /// leaves its hooks out.
        /// </summary>
        private static void InstallHooks()
        {
            if (skills.Count > 0)
            {
                // These patch the shared SkillDef methods, so they run for every skill in the
                // game; Configured() limits their effect to Commando's loaded definitions.
                Patch(typeof(SkillDef), "HasRequiredStockAndDelay", postfix: nameof(AfterRequiredStock));
                Patch(typeof(SkillDef), "GetRechargeStock", postfix: nameof(AfterRechargeStock));
                Patch(typeof(SkillDef), "OnExecute", nameof(BeforeExecuteStocks), null, nameof(AfterExecuteStocks));
            }
            // Bullets get their settings through a scope: each FireBullet patch sets activeBullet
            // for the duration of the call, and the BulletAttack.Fire prefix reads it.
            if (skills.ContainsKey("FirePistol2") || skills.ContainsKey("FireShotgunBlast") || skills.ContainsKey("FireBarrage"))
            {
                Patch(typeof(BulletAttack), "Fire", nameof(BeforeBullet));
                if (skills.ContainsKey("FirePistol2")) Patch(State("FirePistol2"), "FireBullet", nameof(BeforeBulletScope), null, nameof(EndBulletScope));
                if (skills.ContainsKey("FireBarrage")) Patch(State("FireBarrage"), "FireBullet", nameof(BeforeBulletScope), null, nameof(EndBulletScope));
                // Phase Blast is hooked on GenericBulletBaseState.FireBullet, which other states
                // share as well; BeforeBulletScope sets activeBullet to null for those, so their
                // bullets are left unchanged.
                if (skills.ContainsKey("FireShotgunBlast")) Patch(typeof(GenericBulletBaseState), "FireBullet", nameof(BeforeBulletScope), null, nameof(EndBulletScope));
            }
            if (skills.ContainsKey("FireFMJ") || skills.ContainsKey("ThrowGrenade") || skills.ContainsKey("Sabotage"))
            {
                // The overload that takes a FireProjectileInfo is picked explicitly, because
                // FireProjectile has several overloads.
                var fire = ReflectionTools.Method(typeof(ProjectileManager), "FireProjectile", new[] { typeof(FireProjectileInfo) });
                if (fire == null) throw new MissingMethodException("ProjectileManager.FireProjectile(FireProjectileInfo)");
                harmony.Patch(fire, prefix: new HarmonyMethod(typeof(Commando), nameof(BeforeProjectileLaunch)));
                Patch(typeof(ProjectileController), "Start", nameof(BeforeProjectileStart));
                // A prefix on every TakeDamage call; it acts only on damage whose inflictor
                // carries a ProjectileOrigin.
                Patch(typeof(HealthComponent), "TakeDamage", nameof(BeforeProjectileDamage));
            }
            // The Phase Round's own damage growth on pierce is skipped; BeforeProjectileDamage
            // applies the configured bonus instead.
            if (skills.ContainsKey("FireFMJ")) Patch(typeof(ProjectileOverlapAttack), "AddToDamageCoefficient", nameof(BeforePierceIncrease));
            if (skills.TryGetValue("ThrowGrenade", out var grenade))
            {
                Patch(typeof(GenericProjectileBaseState), "FixedUpdate", nameof(BeforeProjectileUpdate));
                var animation = ReflectionTools.Method(State("ThrowGrenade"), "PlayAnimation", new[] { typeof(float) });
                if (animation == null) throw new MissingMethodException("ThrowGrenade.PlayAnimation(float)");
                // This prefix holds back the throw animation while the grenade is being cooked.
                harmony.Patch(animation, prefix: new HarmonyMethod(typeof(Commando), nameof(BeforeGrenadeAnimation)));
                Patch(State("ThrowGrenade"), "ModifyProjectileInfo", postfix: nameof(AfterGrenadeInfo));
                Patch(typeof(ProjectileImpactExplosion), "OnProjectileImpact", postfix: nameof(AfterGrenadeImpact));
                // Frag Grenade is moved to its own state machine; see UseGrenadeStateMachine.
                UseGrenadeStateMachine(grenade.Definition);
            }
            if (skills.ContainsKey("Sabotage"))
            {
                var blast = typeof(EntityState).Assembly.GetType("EntityStates.Commando.StickyGrenade.StickyGrenadeExplodeState");
                Patch(blast, "Fire", nameof(BeforeBlastScope), null, nameof(EndBlastScope));
                var controller = typeof(ProjectileController).Assembly.GetType("HG.SabotageProjectileController");
                // The chain that vanilla Sabotage uses to set off nearby explosives is replaced by
                // BeforeChain while a Sabotage blast is in scope.
                Patch(controller, "KillAllProjectilesOfComboAndAttacker", nameof(BeforeChain));
                Patch(typeof(BlastAttack), "Fire", nameof(BeforeBlast));
                var stuckType = typeof(EntityState).Assembly.GetType("EntityStates.Commando.StickyGrenade.StickyGrenadeStuckState");
                // Stops the stuck state's FixedUpdate on explosives that carry ExplosiveLifetime,
                // so only the configured Duration and limit end them.
                Patch(stuckType, "FixedUpdate", nameof(BeforeStuckUpdate));
            }
        }

        /// <summary>
        /// Linear search over the loaded skills; returns null for any definition not configured
        /// here.
        /// </summary>
        private static SurvivorSettings.Skill Configured(SkillDef definition) => skills.Values.FirstOrDefault(s => s.Loaded && s.Definition == definition);
        /// <summary>
        /// With RequireAll, the skill can only be used when its slot is full; otherwise the
        /// original result stands.
        /// </summary>
        private static void AfterRequiredStock(SkillDef __instance, GenericSkill skillSlot, ref bool __result) { var skill = Configured(__instance); if (skill != null && skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false; }
        /// <summary>
        /// With RechargeAll, one recharge refills the slot to maxStock instead of the original
        /// amount.
        /// </summary>
        private static void AfterRechargeStock(SkillDef __instance, GenericSkill skillSlot, ref int __result) { var skill = Configured(__instance); if (skill != null && skill.RechargeAll) __result = skillSlot.maxStock; }
        /// <summary>
        /// With ConsumeAll, stockToConsume is set to the slot's current stock for this execution
        /// only. For example, with 3 stocks and a cost of 1, the cost becomes 3, every stock is
        /// spent, and AfterExecuteStocks puts the cost back to 1. The value lives on the shared
        /// SkillDef, so restoring it matters.
        /// </summary>
        private static void BeforeExecuteStocks(SkillDef __instance, GenericSkill skillSlot, out StockPayment __state)
        {
            __state = null;
            var skill = Configured(__instance);
            if (skill == null || !skill.ConsumeAll) return;
            __state = new StockPayment { Original = __instance.stockToConsume };
            __instance.stockToConsume = skillSlot.stock;
        }
        /// <summary>
        /// A finalizer restores the cost even if OnExecute throws, and passes the original
        /// exception through unchanged.
        /// </summary>
        private static Exception AfterExecuteStocks(SkillDef __instance, StockPayment __state, Exception __exception) { if (__state != null) __instance.stockToConsume = __state.Original; return __exception; }

        /// <summary>
        /// Adds an idle EntityStateMachine to the prefab and appends it to the
        /// NetworkStateMachine's private stateMachines array so it is networked. It is also added
        /// to the death, hurt and vehicle idle lists wherever the original machine appears, so it
        /// resets along with it, and the grenade definition is switched to it last. If the array or
        /// the original machine cannot be found, it logs a warning and leaves the definition on its
        /// original machine.
        /// </summary>
        private static void UseGrenadeStateMachine(SkillDef definition)
        {
            var owner = prefabBody.gameObject;
            var network = owner.GetComponent<NetworkStateMachine>();
            var arrayField = ReflectionTools.Field(typeof(NetworkStateMachine), "stateMachines");
            var machines = network && arrayField != null ? arrayField.GetValue(network) as EntityStateMachine[] : null;
            var original = owner.GetComponents<EntityStateMachine>().FirstOrDefault(machine => machine.customName == definition.activationStateMachineName);
            if (machines == null || original == null) { Log.Warning("Commando: could not install an independent Frag Grenade state machine."); return; }
            var grenade = owner.AddComponent<EntityStateMachine>();
            grenade.customName = GrenadeMachine;
            grenade.initialStateType = grenade.mainStateType = new SerializableEntityStateType(typeof(Idle));
            arrayField.SetValue(network, machines.Append(grenade).ToArray());
            var death = owner.GetComponent<CharacterDeathBehavior>();
            if (death) death.idleStateMachine = AppendGrenadeReset(death.idleStateMachine, original, grenade);
            var hurt = owner.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.idleStateMachine = AppendGrenadeReset(hurt.idleStateMachine, original, grenade);
            prefabBody.vehicleIdleStateMachine = AppendGrenadeReset(prefabBody.vehicleIdleStateMachine, original, grenade);
            definition.activationStateMachineName = GrenadeMachine;
        }
        /// <summary>
        /// Returns the array unchanged when it is null or does not contain the original machine;
        /// otherwise returns a new array with the grenade machine added at the end.
        /// </summary>
        private static EntityStateMachine[] AppendGrenadeReset(EntityStateMachine[] machines, EntityStateMachine original, EntityStateMachine grenade)
        {
            return machines == null || Array.IndexOf(machines, original) < 0 ? machines : machines.Append(grenade).ToArray();
        }
        /// <summary>
        /// Does nothing for a missing or full slot. The restored amount is clamped so stock never
        /// exceeds maxStock. For example, with a maximum of 4, a stock of 1 and a parsed amount of
        /// 4, it adds min(4, 3) = 3.
        /// </summary>
        private static void RestockOnRoll(GenericSkill slot, ConfigEntry<string> setting)
        {
            if (!slot || slot.stock >= slot.maxStock) return;
            int amount = SurvivorSettings.Reload(ConfigManager.Get(setting), slot.maxStock, 0);
            if (amount > 0) slot.stock += Math.Min(amount, slot.maxStock - slot.stock);
        }
        /// <summary>
        /// Runs once at the end of Load and again on every EffectiveSettingsChanged event.
        /// </summary>
        private static void ApplySettings()
        {
            if (stats != null && prefabBody)
            {
                stats.Apply(prefabBody);
                // Bodies already in the scene are found by a full scan and recalculated, so stat
                // changes reach living Commandos, not only new spawns.
                foreach (var body in UnityEngine.Object.FindObjectsOfType<CharacterBody>()) if (IsCommando(body)) { stats.Apply(body); body.RecalculateStats(); }
            }
            foreach (var s in skills.Values)
            {
                s.ApplyDefinition();
                // Each skill gets its own token built from its state name, for example one ending
                // in FIREFMJ_DESCRIPTION. The text is produced by Description.
                var token = "MELREVEX_COMMANDO_" + s.StateType.Name.ToUpperInvariant() + "_DESCRIPTION";
                SurvivorSettings.SetDescription(s, token, () => Description(s));
                s.Definition.skillDescriptionToken = token;
            }
        }
        private static string Description(SurvivorSettings.Skill s)
        {
            // The damage text is empty when the skill has no Damage setting. The interval is
            // passed as 0 when the skill has none.
            var damage = s.Damage == null ? "" : SurvivorSettings.DamageText(ConfigManager.Get(s.Damage), s.Interval == null ? 0f : ConfigManager.Get(s.Interval));
            string body;
            switch (s.StateType.Name)
            {
                case "FirePistol2": body = "Shoot for " + damage + "."; break;
                case "FireFMJ": body = "Fire a " + SurvivorSettings.Damage("piercing") + " bullet for " + damage + ". Each enemy pierced increases its current damage by " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(pierceBonus)) + "%") + "."; break;
                case "FireShotgunBlast": body = "Fire two close-range blasts of " + SurvivorSettings.Damage(ConfigManager.Get(pellets).ToString()) + " pellets for " + damage + " per pellet."; break;
                case "DodgeState": body = SurvivorSettings.Utility("Roll") + " a short distance." + ReloadDescription("primary", ConfigManager.Get(primaryReload)) + ReloadDescription("secondary", ConfigManager.Get(secondaryReload)) + ReloadDescription("special", ConfigManager.Get(specialReload)); break;
                case "SlideState": body = SurvivorSettings.Utility("Slide") + " a short distance. You can " + SurvivorSettings.Utility("fire while sliding") + "."; break;
                case "FireBarrage": body = "Fire " + SurvivorSettings.Damage(ConfigManager.Get(shots).ToString()) + " shots for " + damage + " each, " + SurvivorSettings.Damage("stunning") + " enemies." + (ConfigManager.Get(barrageScaling) ? " Fire more shots with increased " + SurvivorSettings.Utility("attack speed") + "." : ""); break;
                case "ThrowGrenade": body = "Throw a " + SurvivorSettings.Utility(ConfigManager.Get(sticky) ? "sticky" : "bouncing") + " grenade for " + damage + ". Detonates after impact." + (ConfigManager.Get(canCook) && localCook.Value ? " Hold to " + SurvivorSettings.Utility("cook") + ". Cooking reduces the fuse; holding too long detonates it in your hand." : ""); break;
                // The default branch covers Sabotage and any subclass state stored for it.
                default: body = "Throw " + SurvivorSettings.Damage(ConfigManager.Get(explosiveCount).ToString()) + " explosives for " + damage + ". Shoot them to detonate, triggering nearby Sabotage explosives. Undetonated explosives detonate automatically."; break;
            }
            return s.AgileText + body;
        }
        /// <summary>
        /// Each extra stat is a new line of the form "label: value", with the value in the Utility
        /// style.
        /// </summary>
        private static string ExtraStats(SurvivorSettings.Skill s)
        {
            var stats = new System.Text.StringBuilder();
            System.Action<string, string> add = (label, value) => stats.Append("\n").Append(label).Append(": ").Append(SurvivorSettings.Utility(value));
            if (s.ProjectileSpeed != null) add("Projectile Speed", SurvivorSettings.Number(ConfigManager.Get(s.ProjectileSpeed)) + "m/s");
            if (s.Radius != null) add("Explosion Radius", SurvivorSettings.Number(ConfigManager.Get(s.Radius)) + "m");
            if (s.Duration != null) add("Duration", SurvivorSettings.Number(ConfigManager.Get(s.Duration)) + "s");
            if (s.Periodic && s.Interval != null) add("Damage Interval", SurvivorSettings.Number(ConfigManager.Get(s.Interval)) + "s / Attack Speed");
            if (s.StateType.Name == "ThrowGrenade")
            {
                add("Grenade Fuse", SurvivorSettings.Number(ConfigManager.Get(fuse)) + "s");
                // The 0.5 s shown here is the same hold threshold that BeforeProjectileUpdate uses
                // to decide whether a throw counts as cooked.
                if (ConfigManager.Get(canCook) && localCook.Value) add("Cooking Delay", "0.5s");
                if (ConfigManager.Get(canCook) && ConfigManager.Get(selfDamage)) add("Overcook Self Damage", SurvivorSettings.Number(ConfigManager.Get(selfPercent)) + "%");
            }
            if (s.StateType.Name == "Sabotage" || s.StateType.Name == "SabotageSpread")
            {
                add("Chain Distance", SurvivorSettings.Number(ConfigManager.Get(chainDistance)) + "m");
                add("Explosive Duration", SurvivorSettings.Number(ConfigManager.Get(sabotageDuration)) + "s");
                add("Maximum Explosives", ConfigManager.Get(maxExplosives) < 0 ? "Unlimited" : ConfigManager.Get(maxExplosives).ToString());
            }
            return stats.ToString();
        }
        /// <summary>
        /// Returns nothing for "Vanilla" in any case and with surrounding spaces; otherwise it
        /// writes the raw setting text, such as "100%", into the sentence.
        /// </summary>
        private static string ReloadDescription(string slot, string value) => string.Equals(value?.Trim(), "Vanilla", StringComparison.OrdinalIgnoreCase) ? "" : " Restore " + SurvivorSettings.Utility(value + " " + slot + " stocks") + ".";
        private static void AfterBodyAwake(CharacterBody __instance) { if (stats != null && IsCommando(__instance)) stats.Apply(__instance); }

        /// <summary>
        /// Runs before the state's own OnEnter, so the fields written here are already in place
        /// when OnEnter reads them.
        /// </summary>
        private static void BeforeEnter(object __instance)
        {
            var skill = Skill(__instance);
            if (skill == null) return;
            if (skill.StateType.Name == "DodgeState" && __instance is EntityState evasive && evasive.outer)
            {
                var body = evasive.outer.GetComponent<CharacterBody>();
                // Stores the primary stock as it is before the dive's OnEnter runs; AfterEnter
                // restocks from this value.
                if (IsCommando(body) && body.skillLocator && body.skillLocator.primary) diveStocks.GetValue(__instance, _ => new DiveStock()).Primary = body.skillLocator.primary.stock;
            }
            // Drops any cooking record left from an earlier entry of the same instance before the
            // state starts again.
            if (skill.StateType.Name == "ThrowGrenade") cooks.Remove(__instance);
            // Math.Max keeps a zero DamageFactor from causing a division by zero.
            if (skill.Damage != null) SurvivorSettings.Write(__instance, "damageCoefficient", ConfigManager.Get(skill.Damage) / 100f / Math.Max(0.00001f, skill.DamageFactor));
            if (skill.Proc != null) SurvivorSettings.Write(__instance, "procCoefficient", ConfigManager.Get(skill.Proc));
            switch (skill.StateType.Name)
            {
                // baseDuration is raised to at least the configured delay between blasts plus 0.05
                // s, so the second blast happens before the state ends. For example, a 0.3 s delay
                // gives at least 0.35 s.
                case "FireShotgunBlast": SurvivorSettings.Write(__instance, "bulletCount", ConfigManager.Get(pellets)); SurvivorSettings.Write(__instance, "delayBetweenShotgunBlasts", ConfigManager.Get(skill.Interval)); SurvivorSettings.Write(__instance, "baseDuration", Math.Max(SurvivorSettings.Value(skill.Sample, "baseDuration"), ConfigManager.Get(skill.Interval) + 0.05f)); break;
                case "DodgeState": SurvivorSettings.Write(__instance, "duration", ConfigManager.Get(skill.Duration)); break;
                // The air jump duration keeps the skill's AirDurationRatio relative to the
                // configured slide duration.
                case "SlideState": SurvivorSettings.Write(__instance, "slideDuration", ConfigManager.Get(skill.Duration)); SurvivorSettings.Write(__instance, "jumpDuration", ConfigManager.Get(skill.Duration) * skill.AirDurationRatio); break;
                case "FireBarrage": SurvivorSettings.Write(__instance, "baseBulletCount", ConfigManager.Get(shots)); SurvivorSettings.Write(__instance, "baseDurationBetweenShots", ConfigManager.Get(skill.Interval)); SurvivorSettings.Write(__instance, "totalDuration", ConfigManager.Get(skill.Duration)); break;
                case "Sabotage": case "SabotageSpread": SurvivorSettings.Write(__instance, "projectileCount", ConfigManager.Get(explosiveCount)); break;
            }
        }
        /// <summary>
        /// Runs after OnEnter, for values that OnEnter itself computes or that must build on the
        /// state after it starts.
        /// </summary>
        private static void AfterEnter(EntityState __instance)
        {
            var skill = Skill(__instance);
            if (skill == null || !__instance.outer) return;
            var body = __instance.outer.GetComponent<CharacterBody>();
            // Shot count = max(1, floor(shots × attack speed)) when scaling is on and a body
            // exists. For example, 8 × 1.3 gives 10, and 8 × 0.1 still gives 1.
            if (skill.StateType.Name == "FireBarrage") SurvivorSettings.Write(__instance, "bulletCount", ConfigManager.Get(barrageScaling) && body ? Math.Max(1, (int)(ConfigManager.Get(shots) * body.attackSpeed)) : ConfigManager.Get(shots));
            // Interval between explosives = configured interval / max(0.01, attack speed). For
            // example, 0.2 s at attack speed 2 gives 0.1 s.
            if (skill.StateType.Name == "Sabotage" || skill.StateType.Name == "SabotageSpread") SurvivorSettings.Write(__instance, "fireInterval", ConfigManager.Get(skill.Interval) / (body ? Math.Max(0.01f, body.attackSpeed) : 1f));
            // Restocking runs only where the body has authority, so a roll restocks once rather
            // than on every client.
            if (skill.StateType.Name == "DodgeState" && IsCommando(body) && body.skillLocator && Util.HasEffectiveAuthority(body.gameObject))
            {
                var primary = body.skillLocator.primary;
                if (primary && !string.Equals(ConfigManager.Get(primaryReload)?.Trim(), "Vanilla", StringComparison.OrdinalIgnoreCase))
                {
                    var dive = diveStocks.GetValue(__instance, _ => new DiveStock());
                    // Primary stock = min(max, stock before the roll + reload amount). For
                    // example, stock 1 before the roll, max 4 and a reload of 4 give 4.
                    primary.stock = Math.Min(primary.maxStock, dive.Primary + SurvivorSettings.Reload(ConfigManager.Get(primaryReload), primary.maxStock, 0));
                }
                RestockOnRoll(body.skillLocator.secondary, secondaryReload);
                RestockOnRoll(body.skillLocator.special, specialReload);
            }
            if (skill.StateType.Name == "ThrowGrenade")
            {
                cooks.Remove(__instance);
                // NativeDuration and NativeDelay are read after OnEnter has set them. They are
                // restored on release after cooking has pushed both to float.MaxValue.
                cooks.Add(__instance, new Cooking { Started = UnityEngine.Time.fixedTime, NativeDuration = SurvivorSettings.Value(__instance, "duration"), NativeDelay = SurvivorSettings.Value(__instance, "delayBeforeFiringProjectile") });
            }
        }
        /// <summary>
        /// Stores the previous activeBullet in __state and sets the active skill for this call,
        /// which is null for states not configured here.
        /// </summary>
        private static void BeforeBulletScope(object __instance, out SurvivorSettings.Skill __state) { __state = activeBullet; activeBullet = Skill(__instance); }
        private static Exception EndBulletScope(SurvivorSettings.Skill __state, Exception __exception) { activeBullet = __state; return __exception; }
        /// <summary>
        /// Runs for every BulletAttack.Fire in the game but acts only inside a configured
        /// FireBullet scope.
        /// </summary>
        private static void BeforeBullet(BulletAttack __instance)
        {
            var skill = activeBullet;
            if (skill == null) return;
            __instance.procCoefficient = ConfigManager.Get(skill.Proc);
            // Maps the skill's falloff setting onto the game's bullet falloff: None and Buckshot
            // map directly, and anything else uses DefaultBullet.
            __instance.falloffModel = ConfigManager.Get(skill.Falloff) == SurvivorSettings.BulletFalloff.None ? RoR2.BulletAttack.FalloffModel.None : ConfigManager.Get(skill.Falloff) == SurvivorSettings.BulletFalloff.Buckshot ? RoR2.BulletAttack.FalloffModel.Buckshot : RoR2.BulletAttack.FalloffModel.DefaultBullet;
        }
        /// <summary>
        /// Acts only on projectiles fired by a Commando body from a registered prefab, replacing
        /// the speed override with the skill's configured launch speed.
        /// </summary>
        private static void BeforeProjectileLaunch(ref FireProjectileInfo fireProjectileInfo)
        {
            SurvivorSettings.Skill skill;
            if (!fireProjectileInfo.owner || !fireProjectileInfo.projectilePrefab || !IsCommando(fireProjectileInfo.owner.GetComponent<CharacterBody>()) || !projectileSkills.TryGetValue(fireProjectileInfo.projectilePrefab, out skill)) return;
            // A grenade whose fuse override is between 0 and 0.001 s and whose speed is 0 is an
            // in-hand detonation from AfterGrenadeInfo, so it keeps zero speed.
            if (skill.StateType.Name == "ThrowGrenade" && fireProjectileInfo.fuseOverride >= 0f && fireProjectileInfo.fuseOverride <= 0.001f && fireProjectileInfo.speedOverride == 0f) return;
            fireProjectileInfo.speedOverride = skill.LaunchSpeed(fireProjectileInfo.speedOverride);
        }
        /// <summary>
        /// A projectile matches when a Commando owns it and either its catalog index equals the
        /// prefab's or its object name is the prefab name followed by "(Clone)".
        /// </summary>
        private static bool Matches(ProjectileController p, UnityEngine.GameObject prefab) => p && prefab && p.owner && IsCommando(p.owner.GetComponent<CharacterBody>()) && (p.catalogIndex >= 0 && prefab.GetComponent<ProjectileController>() && p.catalogIndex == prefab.GetComponent<ProjectileController>().catalogIndex || p.gameObject.name == prefab.name + "(Clone)");
        /// <summary>
        /// Runs before ProjectileController.Start on each projectile. It applies configured proc
        /// and grenade settings and attaches the tracking components.
        /// </summary>
        private static void BeforeProjectileStart(ProjectileController __instance)
        {
            SurvivorSettings.Skill skill = null;
            if (Matches(__instance, roundPrefab)) skill = skills["FireFMJ"];
            if (Matches(__instance, grenadePrefab)) skill = skills["ThrowGrenade"];
            if (Matches(__instance, sabotagePrefab)) skill = skills["Sabotage"];
            if (skill == null) return;
            // The controller proc is divided by the overlap or blast proc that multiplies it
            // later, so the final proc equals the configured value. For example, a configured 1.0
            // with a blast proc of 0.5 gives 2.0, and 2.0 × 0.5 = 1.0.
            __instance.procCoefficient = ConfigManager.Get(skill.Proc);
            if (Matches(__instance, roundPrefab)) { var pierce = __instance.GetComponent<ProjectileOverlapAttack>(); if (pierce) __instance.procCoefficient /= Math.Max(0.00001f, pierce.overlapProcCoefficient); }
            if (Matches(__instance, grenadePrefab)) { var impact = __instance.GetComponent<ProjectileImpactExplosion>(); if (impact) __instance.procCoefficient /= Math.Max(0.00001f, impact.blastProcCoefficient); }
            if (Matches(__instance, roundPrefab) || Matches(__instance, grenadePrefab) || Matches(__instance, sabotagePrefab))
            {
                var origin = __instance.gameObject.AddComponent<ProjectileOrigin>();
                origin.Position = __instance.transform.position;
                origin.Skill = skill;
            }
            if (Matches(__instance, grenadePrefab))
            {
                var explosion = __instance.GetComponent<ProjectileImpactExplosion>();
                if (explosion)
                {
                    // Each grenade's fuse starts on its first impact and lasts exactly the
                    // configured time; it hits the world and enemies without being destroyed or
                    // detonating early.
                    explosion.lifetimeAfterImpact = ConfigManager.Get(fuse); explosion.lifetimeRandomOffset = 0f; explosion.timerAfterImpact = true;
                    explosion.impactOnWorld = true; explosion.destroyOnEnemy = false; explosion.destroyOnWorld = false; explosion.detonateOnEnemy = false;
                    explosion.blastRadius = ConfigManager.Get(skill.Radius);
                    explosion.falloffModel = (BlastAttack.FalloffModel)Enum.Parse(typeof(BlastAttack.FalloffModel), ConfigManager.Get(skill.Area).ToString());
                    // Grenade is added only on the server, so self damage is dealt once and the
                    // sticking behaviour runs where the physics is authoritative.
                    if (NetworkServer.active) __instance.gameObject.AddComponent<Grenade>().Setup(__instance, explosion);
                }
            }
            // ExplosiveLifetime is likewise server-only; the explosives list therefore only holds
            // entries on the server.
            if (Matches(__instance, sabotagePrefab) && NetworkServer.active) __instance.gameObject.AddComponent<ExplosiveLifetime>().Setup(__instance);
        }
        /// <summary>
        /// Adjusts damage from configured projectiles before TakeDamage uses it. A skill with no
        /// falloff setting also gets no pierce bonus here.
        /// </summary>
        private static void BeforeProjectileDamage(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (!damageInfo.inflictor) return;
            var origin = damageInfo.inflictor.GetComponent<ProjectileOrigin>();
            if (!origin || origin.Skill.Falloff == null) return;
            if (origin.Skill.StateType.Name == "FireFMJ")
            {
                // The bonus counts the targets pierced before this one, so the first target gets 0
                // hits and its own bonus. A target hit again does not increase the count, because
                // Pierced is a set.
                int hits = origin.Pierced.Count;
                damageInfo.damage *= SurvivorSettings.PierceMultiplier(ConfigManager.Get(pierceBonus), hits);
                origin.Pierced.Add(__instance);
            }
            var falloff = ConfigManager.Get(origin.Skill.Falloff);
            float distance = (damageInfo.position - origin.Position).magnitude;
            // Default falloff deals full damage within 25 m and half beyond 60 m, linear in
            // between. For example, at 42.5 m the lerp gives 0.5, so damage is scaled by 0.75.
            if (falloff == SurvivorSettings.BulletFalloff.Default) damageInfo.damage *= 0.5f + UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.InverseLerp(60f, 25f, distance)) * 0.5f;
            // Buckshot falloff deals full damage within 12 m and 30% beyond 40 m. For example, at
            // 26 m the lerp gives 0.5, so damage is scaled by 0.3 + 0.35 = 0.65.
            if (falloff == SurvivorSettings.BulletFalloff.Buckshot) damageInfo.damage *= 0.3f + UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.InverseLerp(40f, 12f, distance)) * 0.7f;
        }
        /// <summary>
        /// Returning false skips the original growth for Phase Round projectiles only.
        /// </summary>
        private static bool BeforePierceIncrease(ProjectileOverlapAttack __instance) => !Matches(__instance.GetComponent<ProjectileController>(), roundPrefab);

        /// <summary>
        /// Returning false skips the animation. While cooking is active, it plays only after
        /// release with fuse left, which is the explicit Invoke in BeforeProjectileUpdate.
        /// </summary>
        private static bool BeforeGrenadeAnimation(GenericProjectileBaseState __instance)
        {
            if (!ConfigManager.Get(canCook) || !localCook.Value || Skill(__instance) == null) return true;
            return cooks.TryGetValue(__instance, out var cooking) && cooking.Released && cooking.Remaining > 0f;
        }
        /// <summary>
        /// Holds the throw state open while the button the code reads (skill4 on the input bank)
        /// stays down and fuse remains, by pushing duration and delay to float.MaxValue. On
        /// release, or when the fuse runs out, it restores the native timings.
        /// </summary>
        private static void BeforeProjectileUpdate(GenericProjectileBaseState __instance)
        {
            if (__instance.GetType().Name != "ThrowGrenade" || !cooks.TryGetValue(__instance, out var cooking) || cooking.Released || !ConfigManager.Get(canCook) || !localCook.Value || !__instance.outer) return;
            var input = __instance.outer.GetComponent<InputBankTest>();
            bool holding = input && input.skill4.down;
            float held = UnityEngine.Time.fixedTime - cooking.Started;
            if (holding && SurvivorSettings.CookRemaining(held, ConfigManager.Get(fuse)) > 0f)
            {
                SurvivorSettings.Write(__instance, "duration", float.MaxValue);
                SurvivorSettings.Write(__instance, "delayBeforeFiringProjectile", float.MaxValue);
            }
            else
            {
                // Cooked needs at least 0.5 s of holding. A shorter hold throws normally, and
                // AfterGrenadeInfo leaves its fuse alone.
                cooking.Released = true;
                cooking.Cooked = held >= 0.5f;
                cooking.Remaining = SurvivorSettings.CookRemaining(held, ConfigManager.Get(fuse));
                cooking.ReleasedAt = UnityEngine.Time.fixedTime;
                // When a cooked grenade has no fuse left, the state fires almost at once (0 delay,
                // 0.05 s duration) and skips the throw animation.
                bool explode = cooking.Cooked && cooking.Remaining <= 0f;
                // Resetting the stopwatch makes the native firing delay count from the release
                // instead of from state entry.
                SurvivorSettings.Write(__instance, "stopwatch", 0f);
                SurvivorSettings.Write(__instance, "delayBeforeFiringProjectile", explode ? 0f : cooking.NativeDelay);
                SurvivorSettings.Write(__instance, "duration", explode ? 0.05f : cooking.NativeDuration);
                if (!explode) ReflectionTools.Method(State("ThrowGrenade"), "PlayAnimation", new[] { typeof(float) })
                    .Invoke(__instance, new object[] { cooking.NativeDuration });
            }
        }
        /// <summary>
        /// For a cooked throw, the fuse override is the remaining fuse minus the time since
        /// release, never below 0. For example, 1.2 s remaining, released 0.3 s ago, gives 0.9 s.
        /// </summary>
        private static void AfterGrenadeInfo(GenericProjectileBaseState __instance, ref FireProjectileInfo fireProjectileInfo)
        {
            if (!cooks.TryGetValue(__instance, out var cooking) || !cooking.Cooked) return;
            float remaining = Math.Max(0f, cooking.Remaining - Math.Max(0f, UnityEngine.Time.fixedTime - cooking.ReleasedAt));
            fireProjectileInfo.fuseOverride = remaining;
            // With no fuse left, the grenade spawns at the body's core with zero speed. That
            // combination passes BeforeProjectileLaunch unchanged and leads Grenade.Setup to apply
            // self damage.
            if (remaining <= 0f && __instance.outer)
            {
                var body = __instance.outer.GetComponent<CharacterBody>();
                if (body) fireProjectileInfo.position = body.corePosition;
                fireProjectileInfo.speedOverride = 0f;
            }
        }
        /// <summary>
        /// Passes the impact to the grenade's Grenade component, which exists only on server
        /// grenades.
        /// </summary>
        private static void AfterGrenadeImpact(ProjectileImpactExplosion __instance, ProjectileImpactInfo impactInfo) { var grenade = __instance.GetComponent<Grenade>(); if (grenade) grenade.Impact(impactInfo); }
        /// <summary>
        /// Always scopes the Sabotage skill, whichever explode state is running, and saves the
        /// previous value for EndBlastScope.
        /// </summary>
        private static void BeforeBlastScope(out SurvivorSettings.Skill __state) { __state = activeBlast; activeBlast = skills["Sabotage"]; }
        private static Exception EndBlastScope(SurvivorSettings.Skill __state, Exception __exception) { activeBlast = __state; return __exception; }
        /// <summary>
        /// Changes only blasts fired inside the Sabotage scope whose inflictor carries
        /// ExplosiveLifetime, giving them the configured radius, proc and falloff.
        /// </summary>
        private static void BeforeBlast(BlastAttack __instance)
        {
            if (activeBlast == null || !__instance.inflictor || !__instance.inflictor.GetComponent<ExplosiveLifetime>()) return;
            __instance.radius = ConfigManager.Get(activeBlast.Radius);
            __instance.procCoefficient = ConfigManager.Get(activeBlast.Proc);
            __instance.falloffModel = (BlastAttack.FalloffModel)Enum.Parse(typeof(BlastAttack.FalloffModel), ConfigManager.Get(activeBlast.Area).ToString());
        }
        /// <summary>
        /// On the server, inside a Sabotage blast, it replaces the vanilla chain: every armed
        /// explosive, from any owner, within chainDistance of the origin detonates. Distances are
        /// compared squared, so 10.25 m becomes 105.0625. It iterates over a copy so the list can
        /// change while it runs, and returns false to skip the original.
        /// </summary>
        private static bool BeforeChain(UnityEngine.Vector3 origin)
        {
            if (activeBlast == null || !NetworkServer.active) return true;
            float maximumDistance = ConfigManager.Get(chainDistance) * ConfigManager.Get(chainDistance);
            foreach (var explosive in explosives.ToArray()) if (explosive && explosive.Armed && (explosive.transform.position - origin).sqrMagnitude <= maximumDistance) explosive.Detonate();
            return false;
        }
        /// <summary>
        /// Returns false, skipping the stuck state's own update, for any projectile managed by
        /// ExplosiveLifetime.
        /// </summary>
        private static bool BeforeStuckUpdate(EntityState __instance) => !__instance.outer || !__instance.outer.GetComponent<ExplosiveLifetime>();
    }
}
