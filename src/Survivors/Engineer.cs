/*
 * Retunes the Engineer's eight skills and both turrets through Harmony patches and config entries.
 * Init binds the startup switches and defers the rest to Load, which runs when the game finishes
 * loading. Load builds a Profile for each matching SkillDef, binds its settings by skill index,
 * and patches only what those indices need. State patches overwrite the game's state fields for
 * one OnEnter or FixedUpdate call and put the static ones back afterwards, while projectile,
 * blast, bullet and stat patches rescale what Engineer-owned objects produce. Apply runs at load
 * and on every settings change to push config into definitions, stats, AI drivers and
 * descriptions.
 */
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using RaldaLio;
using Config;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace Tweaks.Survivors {
    internal static class Engineer {
        private const string Root = "Survivors - 05 Engineer";
        private const string StatsRoot = "Survivor-Stats - 05 Engineer";
        /// <summary>
        /// The index into Names is the skill index used everywhere else: profiles, Bind,
        /// Description and the hooks all branch on 0 to 7 in this order. Activations and
        /// DamageStates are parallel arrays read at the same index.
        /// </summary>
        private static readonly string[] Names = { "Bouncing Grenades", "Laser Cutter", "Pressure Mines", "Spider Mines", "Bubble Shield", "Thermal Harpoons",
            "TR12 Gauss Auto-Turret", "TR58 Carbonizer Turret" };
        /// <summary>
        /// Type-name suffixes resolved by State(); each is the state a skill enters when used, and
        /// Load matches SkillDefs against it.
        /// </summary>
        private static readonly string[] Activations = { "EngiWeapon.ChargeGrenades", "EngiWeapon.EnterEngiLaserCutter", "EngiWeapon.FireMines",
            "EngiWeapon.FireSpiderMine", "EngiWeapon.FireBubbleShield", "EngiMissilePainter.Startup", "EngiWeapon.PlaceTurret", "EngiWeapon.PlaceWalkerTurret" };
        /// <summary>
        /// States that carry each skill's damage fields. A sample of each is read for defaults, and
        /// a missing type at an index disables that skill.
        /// </summary>
        private static readonly string[] DamageStates = { "EngiWeapon.FireGrenades", "EngiWeapon.EngiLaserCutter", "EngiWeapon.FireMines", "EngiWeapon.FireSpiderMine",
            "EngiWeapon.FireBubbleShield", "EngiMissilePainter.Fire", "Turret.EngiTurretWeapon.FireGauss", "Turret.EngiTurretWeapon.FireBeam" };
        /// <summary>
        /// Every ConfigEntry below is left null unless its skill's Bind branch ran, so code reading
        /// one must first check that the matching profile exists.
        /// </summary>
        private static ConfigEntry<bool> enabled, statsEnabled, gaussStatsEnabled, walkerStatsEnabled, instantPaint, alwaysSprint, lockWalkerAim;
        private static ConfigEntry<bool> distributePaint;
        private static ConfigEntry<int> maxGrenades, maxShields, maxGauss, maxWalker, walkerSlow;
        private static ConfigEntry<float> chargeTime, firingTime, windUp, laserRange, stageTime, armTime, armedDamage, detection, armedDetection;
        private static ConfigEntry<float> blastRadius, armedBlastRadius, spiderSpeed, paintTime, paintRange, gaussTarget, gaussRange, walkerTarget, walkerMaxTarget;
        private static CharacterBody prefabBody;
        private static SurvivorSettings.Stats stats;
        private static Harmony harmony;
        /// <summary>
        /// Original sprint flags of each Carbonizer SkillDef, captured the first time ApplyAI sees
        /// it, so turning Always Sprint off puts the authored flags back.
        /// </summary>
        private static readonly Dictionary<SkillDef, SprintFlags> turretSprintFlags = new Dictionary<SkillDef, SprintFlags>();
        private static BuffDef slowBuff, shieldSupportBuff;
        private static ConfigEntry<bool> shieldPush, shieldBuffs;
        private static ConfigEntry<float> shieldArmour, shieldRegen, shieldAttackSpeed, shieldPushSpeed;
        /// <summary>
        /// First profile found for each skill index. allProfiles holds every matched SkillDef
        /// variant, and definitions maps each SkillDef back to its profile for the SkillDef and
        /// GenericSkill patches.
        /// </summary>
        private static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
        private static readonly List<Profile> allProfiles = new List<Profile>();
        private static readonly Dictionary<SkillDef, Profile> definitions = new Dictionary<SkillDef, Profile>();
        /// <summary>
        /// Per-skill startup switches keyed by entries of Names; ContentLoader reads them too, so
        /// they must be bound before it starts.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> switches = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Keys of patches already installed, so a state hooked by more than one branch of Load is
        /// patched only once per prefix/postfix/finalizer combination.
        /// </summary>
        private static readonly HashSet<string> hooks = new HashSet<string>();
        /// <summary>
        /// Paint timers keyed weakly by the Paint state instance, so each entry goes away with its
        /// state.
        /// </summary>
        private static readonly ConditionalWeakTable<object, PaintClock> paintClocks = new ConditionalWeakTable<object, PaintClock>();
        /// <summary>
        /// Stock amounts deducted for each harpoon mark, oldest first. BeforeAddStock refunds them
        /// in this order and AfterHarpoonFired drops one per launched harpoon.
        /// </summary>
        private static readonly ConditionalWeakTable<GenericSkill, Queue<int>> harpoonCosts = new ConditionalWeakTable<GenericSkill, Queue<int>>();
        /// <summary>
        /// One entry per laser stage, 0 to 2, filled by Bind for index 1 and picked with
        /// StageIndex.
        /// </summary>
        private static readonly LaserStage[] stages = new LaserStage[3];
        /// <summary>
        /// Bubble shields that found their dome collider. shieldRecipients lists the bodies this
        /// code has given the shield buff, so removal touches only those.
        /// </summary>
        private static readonly HashSet<BubbleSupport> bubbles = new HashSet<BubbleSupport>();
        private static readonly HashSet<CharacterBody> shieldRecipients = new HashSet<CharacterBody>();
        /// <summary>
        /// Fixed time before which a non-immediate RefreshShieldRecipients call does nothing; this
        /// caps scans at one per 0.1 seconds.
        /// </summary>
        private static float nextShieldScan;
        private static AsyncOperationHandle<GameObject> shieldEndEffectHandle;
        private static GameObject shieldEndEffect;
        /// <summary>
        /// Set while the application quits or shuts down, so BeforeShieldExit spawns no effects or
        /// sounds during teardown.
        /// </summary>
        private static bool shuttingDown;
        private static readonly ConditionalWeakTable<EntityState, WalkerRuntime> walkerRuntime = new ConditionalWeakTable<EntityState, WalkerRuntime>();
        private static bool warnedWalkerCallback;
        private static System.Reflection.PropertyInfo aimConfirmation;
        /// <summary>
        /// The owned state whose patched OnEnter, FixedUpdate or OnExit is running on this thread,
        /// or null. BeforeState sets it and EndScope restores the previous value, so nested calls
        /// unwind correctly. BeforeBullet and BeforeAddStock use it to tie a bullet or a stock
        /// refund to a skill.
        /// </summary>
        [ThreadStatic] private static EntityState activeState;

        /// <summary>
        /// Turret suffixes join with no dot: "Turret.EngiTurretWeapon.FireGauss" becomes
        /// "EntityStates.EngiTurret.EngiTurretWeapon.FireGauss", while "EngiWeapon.FireMines"
        /// becomes "EntityStates.Engi.EngiWeapon.FireMines". An unknown name yields null.
        /// </summary>
        private static Type State(string suffix) => typeof(EntityState).Assembly.GetType("EntityStates.Engi" + (suffix.StartsWith("Turret.", StringComparison.Ordinal) ? "" : ".") + suffix);
        private static object Sample(string name) => EntityStateCatalog.InstantiateState(State(name));
        private static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        /// <summary>
        /// Compares body indices rather than objects, so it matches every live Engineer spawned
        /// from the prefab. It is false until Load has set prefabBody.
        /// </summary>
        private static bool IsEngineer(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
        /// <summary>
        /// Only indices 6 and 7 set Profile.Turret, so any other index is always false.
        /// </summary>
        private static bool IsTurret(CharacterBody body, int index) => body && profiles.TryGetValue(index, out Profile p) && p.Turret && body.bodyIndex == p.Turret.bodyIndex;
        private static ProjectileController Controller(EntityState state) => state?.outer ? state.outer.GetComponent<ProjectileController>() : null;
        /// <summary>
        /// Counts a state as Engineer-owned when it runs on the Engineer, on either turret, or on a
        /// projectile whose owner is an Engineer. Mines and shields run their states on projectile
        /// objects, which is why the last check exists.
        /// </summary>
        private static bool Owned(EntityState state) {
            CharacterBody self = Body(state);
            if (IsEngineer(self) || IsTurret(self, 6) || IsTurret(self, 7)) return true;
            ProjectileController projectile = Controller(state);
            return projectile && projectile.owner && IsEngineer(projectile.owner.GetComponent<CharacterBody>());
        }
        /// <summary>
        /// Maps the laser state class to its stage slot in stages; any other type name, including
        /// the first laser state, gives 0.
        /// </summary>
        private static int StageIndex(EntityState state) => state.GetType().Name == "EngiLaserCutter3" ? 2 : state.GetType().Name == "EngiLaserCutter2" ? 1 : 0;
        /// <summary>
        /// Resolves the target method and throws MissingMethodException when the type or method is
        /// absent. Load catches it, logs a warning and skips all setup after that point.
        /// </summary>
        private static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null) {
            MethodInfo original = type == null ? null : ReflectionTools.Method(type, method, args);
            if (original == null) throw new MissingMethodException(type?.FullName, method);
            // The key joins the method handle with the patch method names, so one method can take
            // several different patches, such as BeforeStats and AfterShieldStats on
            // RecalculateStats, while a repeat of the same combination is skipped.
            string key = original.MethodHandle.Value + ":" + prefix + ":" + postfix + ":" + finalizer;
            if (!hooks.Add(key)) return;
            harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(Engineer), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Engineer), postfix),
                null,
                finalizer == null ? null : new HarmonyMethod(typeof(Engineer), finalizer));
        }
        /// <summary>
        /// Every hooked state gets BeforeState before OnEnter and EndScope as finalizer, so its
        /// overrides hold only for that call. With tick set, FixedUpdate is hooked the same way but
        /// ends in AfterTick instead of AfterState.
        /// </summary>
        private static void HookState(string name, bool tick = false) {
            Patch(State(name), "OnEnter", nameof(BeforeState), nameof(AfterState), nameof(EndScope));
            if (tick) Patch(State(name), "FixedUpdate", nameof(BeforeState), nameof(AfterTick), nameof(EndScope));
        }

        /// <summary>
        /// Binds every switch even when the master switch is off, so all entries appear in the
        /// config file; only a true master switch goes on to install anything.
        /// </summary>
        internal static void Init() {
            SurvivorSettings.BindGeneral();
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Engineer changes. Restart to apply. Vanilla: False.");
            statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Engineer stat changes. Restart to apply. Vanilla: False.");
            gaussStatsEnabled = ConfigManager.BindStartupBool(StatsRoot + " - TR12 Gauss Auto-Turret", "Changes Enabled", true, "Enable Gauss turret stat changes. Restart to apply. Vanilla: False.");
            walkerStatsEnabled = ConfigManager.BindStartupBool(StatsRoot + " - TR58 Carbonizer Turret", "Changes Enabled", true, "Enable Carbonizer turret stat changes. Restart to apply. Vanilla: False.");
            foreach (string name in Names) switches[name] = ConfigManager.BindStartupBool(Root + " - " + name, "Changes Enabled", true, "Enable " + name + " changes. Restart to apply. Vanilla: False.");
            if (!enabled.Value) return;
            // The shield support buff and the Carbonizer slow buff are created by ContentLoader.
            // Its object survives scene loads until its Start runs and destroys it.
            if (switches[Names[7]].Value || switches[Names[4]].Value) {
                GameObject loader = new GameObject("melreVexEngineerContent");
                UnityEngine.Object.DontDestroyOnLoad(loader);
                loader.AddComponent<ContentLoader>();
            }
            // Both quit paths raise shuttingDown. The game's shutdown hook also releases the
            // preloaded shield end-effect handle once, if it was loaded.
            Application.quitting += () => shuttingDown = true;
            RoR2.RoR2Application.onShutDown += () => {
                shuttingDown = true;
                if (shieldEndEffectHandle.IsValid()) Addressables.Release<GameObject>(shieldEndEffectHandle);
            };
            // Everything else waits for game load, because prefabs, catalogs and state types are
            // needed.
            RoR2.RoR2Application.onLoad += Load;
        }

        /// <summary>
        /// One try block covers all setup. Any exception, including MissingMethodException from
        /// Patch or MissingMemberException from Bind, is logged as a single warning and stops the
        /// remaining steps.
        /// </summary>
        private static void Load() {
            try {
                prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                harmony = new Harmony("quameTia.sybeVia.Survivors.Engineer");
                if (statsEnabled.Value) {
                    // Engineer stat overrides default base armour to 10; Apply applies them again
                    // to the prefab, and AfterBodyAwake to each live body.
                    stats = new SurvivorSettings.Stats(StatsRoot, prefabBody, new Dictionary<string, float> { { "baseArmor", 10f } });
                    stats.Apply(prefabBody);
                }
                // Collects the SkillDefs of every variant in every skill family on the prefab,
                // dropping nulls and duplicates, so a definition listed in two slots gets one
                // profile.
                SkillDef[] skills = prefabBody.GetComponents<GenericSkill>()
                    .Where(slot => slot.skillFamily)
                    .SelectMany(slot => slot.skillFamily.variants.Select(v => v.skillDef))
                    .Where(d => d).Distinct().ToArray();
                for (int i = 0; i < Names.Length; i++) {
                    if (!switches[Names[i]].Value) continue;
                    Type activation = State(Activations[i]);
                    Type damageState = State(DamageStates[i]);
                    // A definition matches when it activates the skill's activation state or
                    // damage state. Thermal Harpoons, index 5, also match by name token or by any
                    // state in the missile painter namespace, because that skill can start in a
                    // state other than Startup or Fire.
                    SkillDef[] candidates = skills.Where(d => d.activationState.stateType == activation || d.activationState.stateType == damageState || i == 5 && (d.skillNameToken == "ENGI_SKILL_HARPOON_NAME" || d.activationState.stateType?.Namespace == "EntityStates.Engi.EngiMissilePainter")).ToArray();
                    // A skill with no matching definition, or whose damage state type does not
                    // resolve, is skipped with a warning while the other skills still load.
                    if (candidates.Length == 0 || damageState == null) { Log.Warning("Engineer skill unavailable: " + Names[i]); continue; }
                    foreach (SkillDef candidate in candidates) {
                        Profile profile = new Profile { Index = i, Skill = new SurvivorSettings.Skill(
                            Root + " - " + Names[i], candidate, damageState, switches[Names[i]]) };
                        // The harpoon skill runs most of its time in Paint, so its sprint policy
                        // is judged against that state.
                        if (i == 5) profile.Skill.SprintPolicyState = State("EngiMissilePainter.Paint");
                        Bind(profile);
                        profile.Skill.Loaded = true;
                        allProfiles.Add(profile);
                        definitions[candidate] = profile;
                        // The first matching variant becomes the profile for that index. Later
                        // variants are still bound, applied and found through definitions, but
                        // index-based hooks read only the first.
                        if (!profiles.ContainsKey(i)) profiles[i] = profile;
                        // Registers extra stat text for the definition; a proc getter is given
                        // only when the skill has a Proc entry.
                        LookingGlassSkillStats.Register(candidate, () => Extra(profile),
                            profile.Skill.Proc == null ? null : (Func<float>)(() => ConfigManager.Get<float>(profile.Skill.Proc)));
                    }
                }
                // Every profiled skill's activation state gets the scoped OnEnter hook, so its
                // sprint check and overrides apply from the first frame.
                foreach (Profile profile in profiles.Values) HookState(Activations[profile.Index]);
                // Grenade charging and firing also need FixedUpdate hooks, because AfterTick takes
                // over grenade release and timing.
                if (profiles.ContainsKey(0)) { HookState("EngiWeapon.ChargeGrenades", true); HookState("EngiWeapon.FireGrenades", true); }
                if (profiles.ContainsKey(1)) {
                    HookState("EngiWeapon.EngiLaserCutter", true); HookState("EngiWeapon.EngiLaserCutter2", true); HookState("EngiWeapon.EngiLaserCutter3", true);
                    // Laser FixedUpdate is rewritten by SprintIL, and the heal method, if present,
                    // by HealIL. The three stage states are also hooked per tick so that config
                    // changes reach a laser already firing.
                    harmony.Patch(ReflectionTools.Method(State("EngiWeapon.EngiLaserCutter"), "FixedUpdate"), null, null, new HarmonyMethod(typeof(Engineer), nameof(SprintIL)));
                    MethodInfo heal = ReflectionTools.Method(State("EngiWeapon.EngiLaserCutter"), "DamageMacroEngiHealMechanical");
                    if (heal != null) harmony.Patch(heal, null, null, new HarmonyMethod(typeof(Engineer), nameof(HealIL)));
                }
                // Mine arming and detonation states are hooked to apply detection radius, arm time
                // and blast scale. Only weak arming needs ticks.
                if (profiles.ContainsKey(2)) { HookState("Mine.MineArmingWeak", true); HookState("Mine.MineArmingFull"); HookState("Mine.Detonate"); }
                if (profiles.ContainsKey(3)) { HookState("SpiderMine.ChaseTarget", true); HookState("SpiderMine.Detonate"); }
                if (profiles.ContainsKey(4)) {
                    // Bubble Shield support needs the tooltip override, per-tick hooks that attach
                    // BubbleSupport, the end-effect preload, an icon copied from the small armour
                    // buff, an OnExit replacement and the stat postfix that grants the bonuses.
                    On.RoR2.UI.BuffIcon.UpdateIcon += UpdateShieldBuffTooltip;
                    HookState("EngiBubbleShield.Deployed", true);
                    LoadShieldEndEffect();
                    if (shieldSupportBuff && RoR2Content.Buffs.SmallArmorBoost) shieldSupportBuff.iconSprite = RoR2Content.Buffs.SmallArmorBoost.iconSprite;
                    Patch(State("EngiBubbleShield.Deployed"), "OnExit", nameof(BeforeShieldExit));
                    Patch(typeof(CharacterBody), "RecalculateStats", null, nameof(AfterShieldStats));
                }
                // Harpoons need the paint timing and target-choice hooks, damage overrides on
                // Fire, and the stock-refund tracking across AddOneStock and FireMissile.
                if (profiles.ContainsKey(5)) {
                    HookState("EngiMissilePainter.Paint", true);
                    HookState("EngiMissilePainter.Fire", true);
                    Patch(State("EngiMissilePainter.Paint"), "GetCurrentTargetInfo", null, nameof(AfterPaintTarget));
                    Patch(State("EngiMissilePainter.Paint"), "AddTargetAuthority", nameof(BeforePaintTarget));
                    Patch(State("EngiMissilePainter.Paint"), "OnExit", nameof(BeforeState), null, nameof(EndScope));
                    Patch(State("EngiMissilePainter.Fire"), "FireMissile", null, nameof(AfterHarpoonFired));
                    Patch(typeof(GenericSkill), "AddOneStock", nameof(BeforeAddStock));
                }
                if (profiles.ContainsKey(6)) HookState("Turret.EngiTurretWeapon.FireGauss");
                // The Carbonizer gets beam guards, locked aim for both AI and laser ray, a stat
                // transpiler for its slow, a server damage event that applies the slow, and a
                // body-start hook that adds forced sprinting.
                if (profiles.ContainsKey(7)) {
                    HookState("Turret.EngiTurretWeapon.FireBeam", true);
                    Patch(State("Turret.EngiTurretWeapon.FireBeam"), "FixedUpdate", nameof(BeforeWalkerTick));
                    Patch(State("Turret.EngiTurretWeapon.FireBeam"), "FireBullet", nameof(BeforeWalkerBullet));
                    aimConfirmation = ReflectionTools.Property(typeof(BaseAI), "hasAimConfirmation");
                    Patch(typeof(BaseAI), "UpdateBodyAim", null, nameof(AfterTurretAim));
                    Patch(State("Turret.EngiTurretWeapon.FireBeam"), "GetLaserRay", null, nameof(AfterLaserRay));
                    harmony.Patch(ReflectionTools.Method(typeof(CharacterBody), "RecalculateStats"), null, null, new HarmonyMethod(typeof(Engineer), nameof(SlowIL)));
                    GlobalEventManager.onServerDamageDealt += OnDamageDealt;
                    CharacterBody.onBodyStartGlobal += OnBodyStart;
                }
                // Hooks shared by every skill are installed once when at least one profile exists;
                // each handler filters to Engineer bodies or marked projectiles itself.
                if (profiles.Count > 0) {
                    Patch(typeof(CharacterBody), "Awake", null, nameof(AfterBodyAwake));
                    harmony.Patch(ReflectionTools.Property(typeof(CharacterBody), "isSprinting").GetSetMethod(), new HarmonyMethod(typeof(Engineer), nameof(BeforeSprint)));
                    Patch(typeof(CharacterBody), "RecalculateStats", nameof(BeforeStats));
                    Patch(typeof(CharacterMaster), "Awake", null, nameof(AfterMasterAwake));
                    Patch(typeof(CharacterMaster), "GetDeployableSameSlotLimit", null, nameof(AfterLimit));
                    // Names the FireProjectile overload that takes FireProjectileInfo, because the
                    // method is overloaded.
                    Patch(typeof(ProjectileManager), "FireProjectile", nameof(BeforeProjectile), null, null, new[] { typeof(FireProjectileInfo) });
                    Patch(typeof(ProjectileController), "Start", nameof(BeforeProjectileStart));
                    Patch(typeof(BlastAttack), "Fire", nameof(BeforeBlast));
                    Patch(typeof(HealthComponent), "TakeDamage", nameof(BeforeProjectileDamage));
                    // Targets the parameterless BulletAttack.Fire overload.
                    Patch(typeof(BulletAttack), "Fire", nameof(BeforeBullet), null, null, Type.EmptyTypes);
                    Patch(typeof(SkillDef), "HasRequiredStockAndDelay", null, nameof(AfterRequired));
                    Patch(typeof(SkillDef), "GetRechargeStock", null, nameof(AfterRecharge));
                    Patch(typeof(SkillDef), "OnExecute", nameof(BeforePayment), null, nameof(AfterPayment));
                    Patch(typeof(GenericSkill), "DeductStock", nameof(BeforeDeduct));
                }
                // Apply is subscribed before its first call, so later settings changes and the
                // initial state go through the same path.
                ConfigManager.EffectiveSettingsChanged += Apply;
                Apply();
            } catch (Exception e) { Log.Warning("Engineer changes could not be loaded: " + e); }
        }

        /// <summary>
        /// Binds all settings for one profile by skill index, reading defaults from a sample of its
        /// damage state and from related states and prefabs. Missing projectiles or turret masters
        /// throw, which ends Load.
        /// </summary>
        private static void Bind(Profile p) {
            int i = p.Index;
            SurvivorSettings.Skill skill = p.Skill; object sample = skill.Sample;
            // Arguments differ by index: Bubble Shield passes 30, harpoons 4 and turrets 2 in the
            // second slot, grenades and shield a true flag, and only harpoons and turrets a final
            // 1.
            skill.Bind(i == 4 ? 30f : new float?(), i < 5 ? (int?)null : i == 5 ? 4 : 2, i == 0 || i == 4 ? true : new bool?(),
                false, false, false, null, false, 1f, i < 5 ? (int?)null : 1);
            // Grenades, both mine types, shield and harpoons launch a projectile read from the
            // damage state's projectilePrefab field; the speed setting and later projectile
            // matching depend on it.
            if (i == 0 || i == 2 || i == 3 || i == 4 || i == 5) {
                p.Projectile = SurvivorSettings.Read(sample, "projectilePrefab") as GameObject;
                if (!p.Projectile) throw new MissingMemberException("Projectile unavailable for " + Names[i]);
                BindProjectileSpeed(p);
            }
            // The laser binds per-stage damage below and the shield deals none, so only the other
            // six skills bind a single damage entry.
            if (i != 1 && i != 4) {
                float damage = SurvivorSettings.Value(sample, "damageCoefficient", 1f);
                // Proc defaults to the projectile's own coefficient when there is one, otherwise
                // 1.
                float proc = p.Projectile ?
                    p.Projectile.GetComponent<ProjectileController>().procCoefficient : 1f;
                // The Carbonizer's defaults are divided by its fire frequency: a coefficient of 2
                // at 5 ticks per second binds as 40. BeforeState multiplies by the configured
                // frequency again, so the stored value follows the configured tick rate.
                if (i == 7) {
                    float frequency = Math.Max(.001f, SurvivorSettings.Value(sample, "fireFrequency", 5f));
                    damage /= frequency;
                    proc = SurvivorSettings.Value(sample, "procCoefficient", 1f) / frequency;
                }
                // Turrets fire bullets, so they get a bullet falloff choice, which BeforeBullet
                // reads.
                if (i >= 6) p.Skill.Falloff = ConfigManager.Bind(p.Skill.Section,
                    "Damage Falloff", SurvivorSettings.BulletFalloff.Default,
                    "Damage falloff over distance. Vanilla: Default.");
                // Damage is bound as a percentage, so a coefficient of 0.7 becomes 70.
                p.Skill.BindDamage(damage * 100f, i == 5 ? 700 : i == 6 ? 70 : i == 7 ? 40 : new float?(), proc, i >= 6);
            }
            // Charge settings read their defaults from a charge-state sample, and the firing
            // duration from the fire-state sample.
            if (i == 0) {
                object charge = Sample(Activations[0]);
                maxGrenades = SurvivorSettings.Int(p.Skill.Section, "Max Grenades", 15,
                    (int)SurvivorSettings.Value(charge, "maxGrenadeCount", 8f), "Maximum number of grenades charged per use.", 1);
                chargeTime = SurvivorSettings.Float(p.Skill.Section, "Charge Time", 2f,
                    SurvivorSettings.Value(charge, "baseMaxChargeTime", 0f), "Seconds to fully charge, before attack speed is applied.", 0.001f);
                firingTime = SurvivorSettings.Float(p.Skill.Section, "Base Firing Duration", .7f,
                    SurvivorSettings.Value(sample, "fireDuration", 0f), "Seconds to launch the charged grenades, before attack speed is applied.", 0.001f);
                BindArea(p);
            }
            if (i == 1) {
                windUp = SurvivorSettings.Float(p.Skill.Section, "Wind Up", .6f, SurvivorSettings.Value(Sample(Activations[1]), "baseDuration", 0f), "Wind-up time in seconds, before attack speed is applied.");
                laserRange = SurvivorSettings.Float(p.Skill.Section, "Range", 50f, SurvivorSettings.Value(sample, "laserDistance", 0f), "Maximum laser range in metres.");
                stageTime = SurvivorSettings.Float(p.Skill.Section, "Stage Time", 1.2f, SurvivorSettings.Value(sample, "baseMaxDuration", 0f), "Seconds to reach the next stage, before attack speed is applied.", 0.001f);
                // Stage names are "EngiLaserCutter", "EngiLaserCutter2" and "EngiLaserCutter3".
                // Each stage's interval defaults to one over its fire frequency, so 9 ticks per
                // second gives about 0.111 seconds, and the frequency is floored at 0.001 to avoid
                // dividing by zero.
                for (int stage = 0; stage < 3; stage++) {
                    object state = Sample("EngiWeapon.EngiLaserCutter" + (stage == 0 ? "" : (stage + 1).ToString()));
                    string prefix = "Stage " + (stage + 1) + " ";
                    float frequency = Math.Max(.001f, SurvivorSettings.Value(state, "fireFrequency", 9f));
                    stages[stage] = new LaserStage {
                        Damage = SurvivorSettings.Float(p.Skill.Section, prefix + "Damage (%)", 30 + stage * 20, SurvivorSettings.Value(state, "damageCoefficient", 0f) * 100f, "Damage per tick as a percentage of base damage."),
                        Interval = SurvivorSettings.Float(p.Skill.Section, prefix + "Damage Interval", 1 / frequency, 1 / frequency, "Seconds between damage ticks before attack speed is applied.", 0.001f),
                        Proc = SurvivorSettings.Float(p.Skill.Section, prefix + "Proc Coefficient", SurvivorSettings.Value(state, "procCoefficient", 1f), SurvivorSettings.Value(state, "procCoefficient", 1f), "Proc coefficient per damage tick."),
                        Speed = SurvivorSettings.Int(p.Skill.Section, prefix + "Speed (%)", new[] { 100, 70, 40 }[stage], (int)Math.Round(SurvivorSettings.Value(state, "walkSpeedCoefficient", 1f) * 100), "Movement speed as a percentage of normal speed."),
                        Jump = SurvivorSettings.Int(p.Skill.Section, prefix + "Jump Power (%)", new[] { 100, 75, 70 }[stage], (int)Math.Round(SurvivorSettings.Value(state, "jumpPowerCoefficient", 1f) * 100), "Jump power as a percentage of normal jump power."),
                        Heal = SurvivorSettings.Int(p.Skill.Section, prefix + "Health Per Tick (%)", 15 + stage * 10, (int)Math.Round(SurvivorSettings.Value(state, "healCoefficient", 0f) * 100), "Health restored to allied mechanical characters per tick, as a percentage of base damage."),
                        Turn = SurvivorSettings.Float(p.Skill.Section, prefix + "Turn Speed", new[] { 100f, 55f, 40f }[stage], SurvivorSettings.Value(state, "maxTurnSpeed", 0f), "Laser turn speed in degrees per second.")
                    };
                }
                // The skill's shared entries point at stage 1, so DamageText, proc reporting and
                // other shared code see the first stage.
                p.Skill.Damage = stages[0].Damage; p.Skill.Proc = stages[0].Proc; p.Skill.Interval = stages[0].Interval; p.Skill.Periodic = true;
                p.Skill.Falloff = ConfigManager.Bind(p.Skill.Section,
                    "Damage Falloff", SurvivorSettings.BulletFalloff.Default,
                    "Damage falloff over distance. Vanilla: Default.");
            }
            // Mine defaults come from samples of the weak arming, full arming and detonate states.
            if (i == 2) {
                object weak = Sample("Mine.MineArmingWeak"); object full = Sample("Mine.MineArmingFull"); object detonate = Sample("Mine.Detonate");
                float explosion = SurvivorSettings.Value(detonate, "blastRadius", 0f);
                armTime = SurvivorSettings.Float(p.Skill.Section, "Arm Time", 3f, SurvivorSettings.Value(weak, "duration", 0f), "Seconds after sticking to a surface to fully arm.");
                // The armed default multiplies the mine's damage coefficient by the full-arming
                // damage scale, then converts it to a percentage.
                armedDamage = SurvivorSettings.Float(p.Skill.Section, "Armed Damage (%)", 1500f,
                    SurvivorSettings.Value(sample, "damageCoefficient", 0f) * SurvivorSettings.Value(full, "damageScale", 0f) * 100,
                    "Damage when fully armed as a percentage of base damage.");
                float weakRange = SurvivorSettings.Value(weak, "triggerRadius", 0f);
                detection = SurvivorSettings.Float(p.Skill.Section, "Detection Radius", weakRange, weakRange, "Enemy detection radius before fully arming, in metres.");
                armedDetection = SurvivorSettings.Float(p.Skill.Section, "Armed Detection Radius", 7.5f,
                    SurvivorSettings.Value(full, "triggerRadius", 0f), "Enemy detection radius when fully armed, in metres.");
                // Explosion radii are bound in metres, but the game stores a scale of the detonate
                // radius; BeforeState turns the setting back into a scale by dividing by that
                // radius.
                blastRadius = SurvivorSettings.Float(p.Skill.Section, "Explosion Radius", weakRange + 1, explosion * SurvivorSettings.Value(weak, "blastRadiusScale", 0f), "Explosion radius before fully arming, in metres.");
                armedBlastRadius = SurvivorSettings.Float(p.Skill.Section, "Armed Explosion Radius", 8.5f,
                    explosion * SurvivorSettings.Value(full, "blastRadiusScale", 0f), "Explosion radius when fully armed, in metres.");
                p.Skill.Area = ConfigManager.Bind(p.Skill.Section,
                    "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None,
                    "Damage falloff from the explosion's centre. Vanilla: None.");
            }
            if (i == 3) {
                // Spider mine speed and blast radius default to the values read from their chase
                // and detonate states.
                float speed = SurvivorSettings.Value(Sample("SpiderMine.ChaseTarget"), "speed", 0f); spiderSpeed = SurvivorSettings.Float(p.Skill.Section, "Move Speed", speed, speed, "Movement speed while chasing an enemy, in metres per second.");
                float radius = SurvivorSettings.Value(Sample("SpiderMine.Detonate"), "blastRadius", 0f); p.Skill.Radius = SurvivorSettings.Float(p.Skill.Section, "AOE Radius", radius, radius, "Explosion radius in metres.");
                p.Skill.Area = ConfigManager.Bind(p.Skill.Section,
                    "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None,
                    "Damage falloff from the explosion's centre. Vanilla: None.");
            }
            // Shield lifetime comes from the Deployed state. The support settings have no source
            // in the game, so their fourth arguments are fixed values.
            if (i == 4) {
                p.Skill.Duration = SurvivorSettings.Float(p.Skill.Section, "Duration", 25f,
                    SurvivorSettings.Value(Sample("EngiBubbleShield.Deployed"), "lifetime", 0f), "Shield duration in seconds.");
                maxShields = SurvivorSettings.Int(p.Skill.Section, "Maximum Shields", 3, 1, "Maximum active shields per player.", 1);
                shieldPush = SurvivorSettings.Bool(p.Skill.Section, "Push Enemies On Deployment", true, false,
                    "Push enemies outward once when the dome opens. Does not damage or continuously repel them.");
                shieldPushSpeed = SurvivorSettings.Float(p.Skill.Section, "Deployment Push Speed", 40, 0, "Outward velocity impulse in metres per second. Respects enemies immune to physics forces.");
                shieldBuffs = SurvivorSettings.Bool(p.Skill.Section, "Ally Buffs Inside Shield", true, false,
                    "Buff living allies inside the dome, including turrets and drones. Overlapping shields do not stack.");
                shieldArmour = SurvivorSettings.Float(p.Skill.Section, "Armour Inside Shield", 100, 0, "Additional armour while inside an allied Bubble Shield.");
                shieldRegen = SurvivorSettings.Float(p.Skill.Section, "Health Regeneration Inside Shield", 10, 0,
                    "Additional flat health regeneration per second while inside an allied Bubble Shield. Does not scale with level.");
                shieldAttackSpeed = SurvivorSettings.Float(p.Skill.Section, "Attack Speed Inside Shield (%)", 15, 0,
                    "Additional attack speed while inside an allied Bubble Shield, additive with other attack-speed bonuses.");
            }
            // Consumed is free text, either a whole number or All, parsed by Consume for each
            // mark.
            if (i == 5) {
                p.Consumed = ConfigManager.Bind(p.Skill.Section,
                    "Stocks Consumed On Use", "1",
                    "Stocks consumed per harpoon marked. Use a whole number or All. Vanilla: 1.");
                object aim = Sample("EngiMissilePainter.Paint");
                distributePaint = SurvivorSettings.Bool(p.Skill.Section, "Distribute Targets Evenly", true, false,
                    "Spread harpoon marks evenly across enemies in the targeting area.");
                instantPaint = SurvivorSettings.Bool(p.Skill.Section, "Hovering An Enemy Instantly Paints A Target", false, true,
                    "Immediately mark newly targeted enemies instead of waiting for the painting duration.");
                // Paint time and range default to the Paint state's stack interval and maximum
                // distance.
                paintTime = SurvivorSettings.Float(p.Skill.Section, "Painting Duration", .2f, SurvivorSettings.Value(aim, "stackInterval", 0f), "Seconds of aiming at an enemy to mark it, before attack speed is applied.");
                paintRange = SurvivorSettings.Float(p.Skill.Section, "Painting Range", 250, SurvivorSettings.Value(aim, "maxDistance", 0f), "Maximum targeting range in metres.");
            }
            // Each turret's master prefab comes from its placement state; the turret body prefab
            // is read from that master, and IsTurret depends on it.
            if (i >= 6) {
                GameObject master = SurvivorSettings.Read(Sample(Activations[i]), "turretMasterPrefab") as GameObject;
                if (!master) throw new MissingMemberException("Turret master unavailable for " + Names[i]);
                p.MasterPrefab = master; p.Turret = master.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>();
                string statsSection = StatsRoot + " - " + Names[i];
                if ((i == 6 ? gaussStatsEnabled : walkerStatsEnabled).Value) {
                    // The Carbonizer gets extra move-speed and regen entries in its stats section,
                    // with regen defaults copied from the Gauss turret body, before the Stats
                    // object for that section is made.
                    if (i == 7) {
                        GameObject gaussTurret = SurvivorSettings.Read(Sample(Activations[6]), "turretMasterPrefab") as GameObject;
                        CharacterBody gauss = gaussTurret.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>();
                        SurvivorSettings.Float(statsSection, "Move Speed", 8, p.Turret.baseMoveSpeed, "Base move speed.", 0f);
                        SurvivorSettings.Float(statsSection, "Health Regen", gauss.baseRegen, p.Turret.baseRegen, "Base health regen.");
                        SurvivorSettings.Float(statsSection, "Health Regen Per Level", gauss.levelRegen, p.Turret.levelRegen, "Health regen gained per level.");
                    }
                    p.Stats = new SurvivorSettings.Stats(statsSection, p.Turret);
                }
                p.Consumed = ConfigManager.Bind(p.Skill.Section,
                    "Stocks Consumed On Use", "1",
                    "Stocks consumed per turret placed. Use a whole number or All. Vanilla: 1.");
                // Both values are in seconds: the Gauss turret's base duration, or one over the
                // Carbonizer's fire frequency.
                float frequency = i == 6 ? SurvivorSettings.Value(sample, "baseDuration", 0f) : 1 / Math.Max(.001f, SurvivorSettings.Value(sample, "fireFrequency", 5f));
                p.Skill.Interval = SurvivorSettings.Float(p.Skill.Section, "Damage Interval", i == 6 ? .35f : .2f, frequency, "Seconds between turret damage ticks before attack speed is applied.", 0.001f);
                // The targeting default is the max distance of the first AI driver using the
                // primary slot, or 0 if there is none.
                float targeting = master.GetComponents<AISkillDriver>().Where(d => d.skillSlot == SkillSlot.Primary).Select(d => d.maxDistance).FirstOrDefault();
                if (i == 6) {
                    maxGauss = SurvivorSettings.Int(p.Skill.Section, "Max Turrets", 3, 2, "Absoulte maximum turret limit. Active turrets are limited to the skill's maximum stocks, up to this cap. Vanilla: 3", 1);
                    gaussTarget = SurvivorSettings.Float(p.Skill.Section, "Targeting Range", 80, targeting, "Maximum distance at which the turret fires at enemies, in metres.");
                    // The bullet range default is the max distance of a freshly made BulletAttack.
                    gaussRange = SurvivorSettings.Float(p.Skill.Section, "Bullet Max Range", 200, new BulletAttack().maxDistance, "Maximum bullet travel distance in metres.");
                } else {
                    maxWalker = SurvivorSettings.Int(p.Skill.Section, "Max Turrets", 3, 2, "Absoulte maximum turret limit. Active turrets are limited to the skill's maximum stocks, up to this cap. Vanilla: 3", 1);
                    alwaysSprint = SurvivorSettings.Bool(p.Skill.Section, "Always Sprint", true, false, "Turrets sprint while moving, including while firing.");
                    lockWalkerAim = SurvivorSettings.Bool(p.Skill.Section, "Lock Aim To Target", true, false, "Keep the turret's aim locked to its current enemy while moving.");
                    walkerSlow = SurvivorSettings.Int(p.Skill.Section, "Slow On Hit (%)", 50, 50, "Movement slow coefficient inflicted on enemies hit by the laser.", 0);
                    walkerTarget = SurvivorSettings.Float(p.Skill.Section, "Targeting Range", 40, targeting, "Distance at which the turret starts firing instead of chasing, in metres.");
                    walkerMaxTarget = SurvivorSettings.Float(p.Skill.Section, "Max Targeting Range", 60, SurvivorSettings.Value(sample, "maxDistance", 0f), "Maximum enemy tracking and laser range in metres.");
                }
            }
        }

        /// <summary>
        /// A projectile with a float desiredForwardSpeed field uses the generic launch-speed
        /// binding. Otherwise, one with a float maxVelocity field is treated as homing: its speed
        /// becomes a separate setting, and BeforeProjectileStart writes it into each new
        /// projectile. Any other projectile falls back to the generic binding.
        /// </summary>
        private static void BindProjectileSpeed(Profile p) {
            foreach (Component component in p.Projectile.GetComponents<Component>()) {
                FieldInfo field = component.GetType().GetField("desiredForwardSpeed",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (field?.FieldType == typeof(float)) {
                    p.Skill.BindProjectileSpeed(p.Projectile, 1);
                    return;
                }
            }
            foreach (Component component in p.Projectile.GetComponents<Component>()) {
                FieldInfo field = component.GetType().GetField("maxVelocity",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (field?.FieldType != typeof(float)) continue;
                float native = (float)field.GetValue(component);
                p.MissileSpeed = true; p.Skill.NativeProjectileSpeed = native;
                p.Skill.ProjectileSpeed = SurvivorSettings.Float(p.Skill.Section, "Projectile Speed (m/s)", native, native,
                    "Maximum homing projectile speed in metres per second.");
                return;
            }
            p.Skill.BindProjectileSpeed(p.Projectile, 1);
        }
        /// <summary>
        /// Only projectiles with a ProjectileExplosion get radius and falloff settings. The falloff
        /// default is the explosion's own model matched by enum name, or None when no name matches.
        /// </summary>
        private static void BindArea(Profile p) {
            ProjectileExplosion explosion = p.Projectile.GetComponent<ProjectileExplosion>();
            if (!explosion) return;
            p.Skill.Radius = SurvivorSettings.Float(p.Skill.Section, "AOE Radius", explosion.blastRadius, explosion.blastRadius, "Explosion radius in metres.");
            SurvivorSettings.AreaFalloff area = Enum.TryParse(explosion.falloffModel.ToString(),
                out SurvivorSettings.AreaFalloff value) ? value : SurvivorSettings.AreaFalloff.None;
            p.Skill.Area = ConfigManager.Bind(p.Skill.Section,
                "AOE Damage Falloff", area,
                "Damage falloff from the explosion's centre. Vanilla: " + area + ".");
        }

        /// <summary>
        /// Runs at load and on every settings change. Bodies holding the shield buff recalculate
        /// first so their bonus follows the new values, then the recipient set is rebuilt on the
        /// server.
        /// </summary>
        private static void Apply() {
            if (shieldSupportBuff) foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                    if (body && body.HasBuff(shieldSupportBuff)) body.RecalculateStats();
            if (NetworkServer.active && shieldBuffs != null) RefreshShieldRecipients(true);
            if (stats != null) stats.Apply(prefabBody);
            foreach (Profile p in allProfiles) {
                // Reapplies each definition. Unless auto-sprint manages the skill, sprinting no
                // longer cancels it; BeforeState and BeforeSprint enforce sprint rules instead.
                p.Skill.ApplyDefinition();
                if (!p.Skill.AutoSprintManaged) p.Skill.Definition.canceledFromSprinting = false;
                // OnExecute takes no stock for harpoons or turrets; the amount taken through
                // DeductStock is set by BeforeDeduct from the Stocks Consumed setting.
                if (p.Index == 5) p.Skill.Definition.stockToConsume = 0;
                if (p.Index >= 6) {
                    p.Skill.Definition.stockToConsume = 0;
                    // Turret stats and AI drivers on the prefabs are refreshed here; masters
                    // already spawned are handled by AfterMasterAwake.
                    p.Stats?.Apply(p.Turret);
                    ApplyAI(p.MasterPrefab, p);
                }
                // Descriptions are produced through a callback, so they read config when the text
                // is built rather than when Apply runs.
                SurvivorSettings.SetDescription(p.Skill,
                    "MELREVEX_ENGINEER_" + p.Index + "_DESCRIPTION", () => Description(p));
            }
        }
        /// <summary>
        /// An unbound interval counts as 0.
        /// </summary>
        private static string DamageText(SurvivorSettings.Skill skill) => SurvivorSettings.DamageText(ConfigManager.Get<float>(skill.Damage), skill.Interval == null ? 0f : ConfigManager.Get<float>(skill.Interval), skill.Periodic);
        /// <summary>
        /// Builds the skill description from live config. The turret case caps the shown count at
        /// the lower of the definition's max stock and the configured cap, so a max stock of 2 and
        /// a cap of 3 shows "up to 2", matching AfterLimit.
        /// </summary>
        private static string Description(Profile p) {
            string text;
            switch (p.Index) {
                case 0: text = "Charge up to " + SurvivorSettings.Damage(ConfigManager.Get<int>(maxGrenades) + " bouncing grenades") + " that explode for " + DamageText(p.Skill) + " each."; break;
                case 1: text = "Fire a laser that powers up through 3 stages, dealing " + SurvivorSettings.DamageText(ConfigManager.Get<float>(stages[0].Damage), ConfigManager.Get<float>(stages[0].Interval), true) + ", scaling up to " + SurvivorSettings.DamageText(ConfigManager.Get<float>(stages[2].Damage), ConfigManager.Get<float>(stages[2].Interval), true) + ". " + SurvivorSettings.Utility("Heals allied mechanical characters."); break;
                case 2: text = "Place a mine that explodes for " + DamageText(p.Skill) + ". Fully arms for " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get<float>(armedDamage)) + "% damage") + "."; break;
                case 3: text = "Place a robot mine that chases enemies and explodes for " + DamageText(p.Skill) + "."; break;
                case 4: text = "Place an " + SurvivorSettings.Utility("impenetrable shield") + " that blocks incoming damage for " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.Duration)) + " seconds") + "."
                        + (ConfigManager.Get<bool>(shieldPush) ? " Push enemies away when the dome opens." : "")
                        + (ConfigManager.Get<bool>(shieldBuffs) ? " Allies inside gain " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<float>(shieldArmour)) + " armour") + ", " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<float>(shieldRegen)) + " health regeneration") + " and " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<float>(shieldAttackSpeed)) + "% attack speed") + ". Overlapping shields do not stack." : ""); break;
                case 5: text = (ConfigManager.Get<bool>(distributePaint) ? "Mark enemies evenly across the targeting area" : "Mark enemies") + ", then launch homing harpoons for " + DamageText(p.Skill) + " each."; break;
                default: text = "Place a " + SurvivorSettings.Utility(p.Index == 6 ? "stationary turret" : "mobile turret") + " that " + SurvivorSettings.Utility("inherits all your items") + ", dealing " + DamageText(p.Skill) + (p.Index == 7 && ConfigManager.Get<int>(walkerSlow) > 0 ? " and " + SurvivorSettings.Utility("slowing enemies") : "") + ". " + SurvivorSettings.Utility("Can place up to " + Math.Min(p.Skill.Definition.baseMaxStock, ConfigManager.Get<int>(p.Index == 6 ? maxGauss : maxWalker)) + ".");
                    break;
            }
            return p.Skill.AgileText + text;
        }
        /// <summary>
        /// Builds the extra lines shown for each skill, each as a newline, a label and a
        /// highlighted value; entries that were never bound are left out.
        /// </summary>
        private static string Extra(Profile p) {
            StringBuilder text = new StringBuilder();
            Action<string, string> add = (key, value) => text.Append("\n").Append(key).Append(": ").Append(SurvivorSettings.Utility(value));
            if (p.Skill.ProjectileSpeed != null) add("Projectile Speed", SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.ProjectileSpeed)) + "m/s");
            if (p.Skill.Radius != null) add("AOE Radius", SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.Radius)) + "m");
            if (p.Index == 0) { add("Charge Time", SurvivorSettings.Number(ConfigManager.Get<float>(chargeTime)) + "s"); add("Firing Duration", SurvivorSettings.Number(ConfigManager.Get<float>(firingTime)) + "s"); }
            if (p.Index == 1) { add("Range", SurvivorSettings.Number(ConfigManager.Get<float>(laserRange)) + "m"); add("Wind Up", SurvivorSettings.Number(ConfigManager.Get<float>(windUp)) + "s"); add("Stage Time", SurvivorSettings.Number(ConfigManager.Get<float>(stageTime)) + "s"); }
            if (p.Index == 2) { add("Arm Time", SurvivorSettings.Number(ConfigManager.Get<float>(armTime)) + "s"); add("Detection Radius", SurvivorSettings.Number(ConfigManager.Get<float>(detection)) + "m / " + SurvivorSettings.Number(ConfigManager.Get<float>(armedDetection)) + "m armed"); add("Explosion Radius", SurvivorSettings.Number(ConfigManager.Get<float>(blastRadius)) + "m / " + SurvivorSettings.Number(ConfigManager.Get<float>(armedBlastRadius)) + "m armed"); }
            if (p.Index == 3) add("Mine Move Speed", SurvivorSettings.Number(ConfigManager.Get<float>(spiderSpeed)) + "m/s");
            if (p.Index == 4) { add("Maximum Shields", ConfigManager.Get<int>(maxShields).ToString());
                if (ConfigManager.Get<bool>(shieldPush)) add("Deployment Push", SurvivorSettings.Number(ConfigManager.Get<float>(shieldPushSpeed)) + "m/s");
                if (ConfigManager.Get<bool>(shieldBuffs)) { add("Shield Armour", SurvivorSettings.Number(ConfigManager.Get<float>(shieldArmour))); add("Shield Regen", SurvivorSettings.Number(ConfigManager.Get<float>(shieldRegen)) + "/s"); add("Shield Attack Speed", SurvivorSettings.Number(ConfigManager.Get<float>(shieldAttackSpeed)) + "%"); } }
            if (p.Index == 5) { add("Painting Duration", SurvivorSettings.Number(ConfigManager.Get<float>(paintTime)) + "s"); add("Painting Range", SurvivorSettings.Number(ConfigManager.Get<float>(paintRange)) + "m"); }
            if (p.Index >= 6) { add("Damage Interval", SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.Interval)) + "s"); add("Targeting Range", SurvivorSettings.Number(ConfigManager.Get<float>(p.Index == 6 ? gaussTarget : walkerTarget)) + "m");
                if (p.Index == 6) add("Bullet Range", SurvivorSettings.Number(ConfigManager.Get<float>(gaussRange)) + "m"); else { add("Max Targeting Range", SurvivorSettings.Number(ConfigManager.Get<float>(walkerMaxTarget)) + "m"); add("Slow On Hit", ConfigManager.Get<int>(walkerSlow) + "%"); } }
            return text.ToString();
        }

        /// <summary>
        /// One bound skill: its index, settings, projectile prefab or turret master and body,
        /// whether its projectile speed is a homing max velocity, optional turret stats, and the
        /// stocks-consumed text for harpoons and turrets.
        /// </summary>
        private sealed class Profile { internal int Index; internal SurvivorSettings.Skill Skill; internal GameObject Projectile, MasterPrefab; internal CharacterBody Turret; internal bool MissileSpeed; internal SurvivorSettings.Stats Stats; internal ConfigEntry<string> Consumed; }
        private sealed class LaserStage { internal ConfigEntry<float> Damage, Interval, Proc, Turn; internal ConfigEntry<int> Speed, Jump, Heal; }
        private sealed class SprintFlags { internal bool Cancel, Cancelled; }
        /// <summary>
        /// A static field and the value it held before the current scope first changed it.
        /// </summary>
        private sealed class StaticValue { internal FieldInfo Field; internal object Value; }
        /// <summary>
        /// Overrides made during one patched call, plus the activeState from before it, so EndScope
        /// can return both.
        /// </summary>
        private sealed class Scope { internal EntityState Previous; internal readonly List<StaticValue> Values = new List<StaticValue>(); }
        /// <summary>
        /// Overrides a static field of the state's class for the current scope. Only the first
        /// write to a field in a scope saves the old value, so restoring always returns to the
        /// value from before the call. Instance and missing fields are ignored here, which is why
        /// instance fields are set with SurvivorSettings.Write.
        /// </summary>
        private static void Static(Scope scope, object state, string fieldName, object value) {
            FieldInfo field = ReflectionTools.Field(state.GetType(), fieldName);
            if (field == null || !field.IsStatic) return;
            if (!scope.Values.Any(v => v.Field == field)) scope.Values.Add(new StaticValue { Field = field, Value = field.GetValue(null) });
            field.SetValue(null, value);
        }
        /// <summary>
        /// Runs before OnEnter and, when hooked, before FixedUpdate or OnExit. States that are not
        /// Engineer-owned get an empty scope and a null activeState, so later bullet and stock
        /// hooks ignore their work.
        /// </summary>
        private static void BeforeState(EntityState __instance, out Scope __state) {
            __state = new Scope { Previous = activeState };
            activeState = Owned(__instance) ? __instance : null;
            if (activeState == null) return;
            Profile animationProfile = AnimationProfile(__instance);
            // Stops an Engineer's sprint as the state begins when the skill should cancel
            // sprinting and neither auto-sprint setting handles it.
            if (IsEngineer(Body(__instance)) && ShouldBlockSprint(__instance, animationProfile)) Body(__instance).isSprinting = false;
            string typeName = __instance.GetType().Name, ns = __instance.GetType().Namespace ?? "";
            if (profiles.ContainsKey(0) && typeName == "ChargeGrenades") {
                Static(__state, __instance, "maxGrenadeCount", ConfigManager.Get<int>(maxGrenades));
                // maxCharges is one below the grenade count with a floor of 1, so 15 grenades
                // gives 14.
                Static(__state, __instance, "maxCharges", Math.Max(1, ConfigManager.Get<int>(maxGrenades) - 1));
                // Keeps the part of the total duration that is not charge time. With a total of 3
                // and a charge time of 2, the remaining 1 is added to the configured charge time.
                float storedFiring = Math.Max(0, SurvivorSettings.Value(__instance, "baseTotalDuration", 0f) - SurvivorSettings.Value(__instance, "baseMaxChargeTime", 0f));
                Static(__state, __instance, "baseMaxChargeTime", ConfigManager.Get<float>(chargeTime));
                Static(__state, __instance, "baseTotalDuration", ConfigManager.Get<float>(chargeTime) + storedFiring);
            }
            if (profiles.TryGetValue(0, out Profile bouncing) && typeName == "FireGrenades") {
                Static(__state, __instance, "damageCoefficient", ConfigManager.Get<float>(bouncing.Skill.Damage) / 100);
                Static(__state, __instance, "fireDuration", ConfigManager.Get<float>(firingTime));
                Static(__state, __instance, "baseDuration", ConfigManager.Get<float>(firingTime));
                // An unlimited duration stops the state's own timing from ending it; AfterTick
                // writes the real duration and ends the state once every grenade is out.
                SurvivorSettings.Write(__instance, "duration", float.PositiveInfinity);
            }
            if (profiles.ContainsKey(1) && typeName == "EnterEngiLaserCutter") Static(__state, __instance, "baseDuration", ConfigManager.Get<float>(windUp));
            // Laser stage fields are instance fields, so they are written on every OnEnter and
            // tick, and config changes reach a laser already firing. Fire frequency is one over
            // the configured interval.
            if (profiles.ContainsKey(1) && typeName.StartsWith("EngiLaserCutter", StringComparison.Ordinal)) {
                int index = StageIndex(__instance); LaserStage stage = stages[index];
                SurvivorSettings.Write(__instance, "damageCoefficient", ConfigManager.Get<float>(stage.Damage) / 100);
                SurvivorSettings.Write(__instance, "procCoefficient", ConfigManager.Get<float>(stage.Proc));
                SurvivorSettings.Write(__instance, "fireFrequency", 1 / ConfigManager.Get<float>(stage.Interval));
                // Vanilla's third stage uses a -1 sentinel to disable the stage timer.
                SurvivorSettings.Write(__instance, "baseMaxDuration", index == 2 ? -1 : ConfigManager.Get<float>(stageTime));
                SurvivorSettings.Write(__instance, "laserDistance", ConfigManager.Get<float>(laserRange));
                SurvivorSettings.Write(__instance, "healCoefficient", ConfigManager.Get<int>(stage.Heal) / 100f);
                SurvivorSettings.Write(__instance, "walkSpeedCoefficient", ConfigManager.Get<int>(stage.Speed) / 100f);
                SurvivorSettings.Write(__instance, "jumpPowerCoefficient", ConfigManager.Get<int>(stage.Jump) / 100f);
                SurvivorSettings.Write(__instance, "maxTurnSpeed", ConfigManager.Get<float>(stage.Turn));
                Static(__state, __instance, "staticHealCoefficient", SurvivorSettings.Value(__instance, "staticHealCoefficient", 0f));
            }
            // Applies to mine states only. The detection radius switches between weak and armed
            // values, and the blast radius becomes a scale of the detonate radius: 8.5 m over a 5
            // m base gives 1.7. The divisor is floored at 0.001.
            if (profiles.TryGetValue(2, out Profile mine) && ns.EndsWith("Engi.Mine", StringComparison.Ordinal)) {
                bool full = typeName == "MineArmingFull";
                if (typeName == "MineArmingWeak" || full) {
                    if (!full) Static(__state, __instance, "duration", ConfigManager.Get<float>(armTime));
                    SurvivorSettings.Write(__instance, "triggerRadius", ConfigManager.Get<float>(full ? armedDetection : detection));
                    float explosion = SurvivorSettings.Value(Sample("Mine.Detonate"), "blastRadius", 0f);
                    SurvivorSettings.Write(__instance, "blastRadiusScale", ConfigManager.Get<float>(full ? armedBlastRadius : blastRadius) / Math.Max(.001f, explosion));
                }
            }
            if (profiles.ContainsKey(3) && typeName == "ChaseTarget" && ns.EndsWith("SpiderMine", StringComparison.Ordinal)) Static(__state, __instance, "speed", ConfigManager.Get<float>(spiderSpeed));
            if (profiles.TryGetValue(3, out Profile spider) && typeName == "Detonate" && ns.EndsWith("SpiderMine", StringComparison.Ordinal)) Static(__state, __instance, "blastRadius", ConfigManager.Get<float>(spider.Skill.Radius));
            // Sets the shield lifetime and makes each blinking child start 5 seconds before the
            // new end. Both ages are 0 at deployment, so a 25 second lifetime gives a 20 second
            // delay, floored at 0.
            if (profiles.TryGetValue(4, out Profile bubble) && typeName == "Deployed" && ns.EndsWith("EngiBubbleShield", StringComparison.Ordinal)) {
                float lifetime = ConfigManager.Get<float>(bubble.Skill.Duration);
                Static(__state, __instance, "lifetime", lifetime);
                foreach (BeginRapidlyActivatingAndDeactivating flasher in __instance.outer.gameObject.GetComponentsInChildren<BeginRapidlyActivatingAndDeactivating>(true))
                    flasher.delayBeforeBeginningBlinking = Math.Max(0, SurvivorSettings.Value(flasher, "fixedAge", 0f) + lifetime - SurvivorSettings.Value(__instance, "fixedAge", 0f) - 5);
            }
            if (profiles.TryGetValue(5, out Profile harpoon) && ns.EndsWith("EngiMissilePainter", StringComparison.Ordinal)) {
                if (typeName == "Paint") { Static(__state, __instance, "stackInterval", ConfigManager.Get<float>(paintTime)); Static(__state, __instance, "maxDistance", ConfigManager.Get<float>(paintRange)); }
                if (typeName == "Fire") Static(__state, __instance, "damageCoefficient", ConfigManager.Get<float>(harpoon.Skill.Damage) / 100);
            }
            // The Gauss override needs the turret's own body, so the same state type running
            // elsewhere keeps its values.
            if (profiles.TryGetValue(6, out Profile gauss) && typeName == "FireGauss" && IsTurret(Body(__instance), 6)) { Static(__state, __instance, "damageCoefficient", ConfigManager.Get<float>(gauss.Skill.Damage) / 100); Static(__state, __instance, "baseDuration", ConfigManager.Get<float>(gauss.Skill.Interval)); }
            // Damage and proc are scaled by the configured frequency, the inverse of the Bind
            // division: a 0.2 second interval gives 5 ticks per second, so 40% damage is written
            // as 2.
            if (profiles.TryGetValue(7, out Profile walker) && typeName == "FireBeam" && IsTurret(Body(__instance), 7)) {
                float frequency = 1 / ConfigManager.Get<float>(walker.Skill.Interval);
                SurvivorSettings.Write(__instance, "fireFrequency", frequency);
                SurvivorSettings.Write(__instance, "damageCoefficient", ConfigManager.Get<float>(walker.Skill.Damage) / 100 * frequency);
                SurvivorSettings.Write(__instance, "procCoefficient", ConfigManager.Get<float>(walker.Skill.Proc) * frequency);
                SurvivorSettings.Write(__instance, "maxDistance", ConfigManager.Get<float>(walkerMaxTarget));
                if (ConfigManager.Get<bool>(alwaysSprint)) Body(__instance).isSprinting = true;
            }
        }
        /// <summary>
        /// Finalizer for every scoped hook. It restores saved statics newest first and restores
        /// activeState even if the call threw, then returns the exception unchanged so it still
        /// propagates. A null scope means no prefix ran.
        /// </summary>
        private static Exception EndScope(Scope __state, Exception __exception) { if (__state == null) return __exception; for (int i = __state.Values.Count - 1; i >= 0; i--) __state.Values[i].Field.SetValue(null, __state.Values[i].Value); activeState = __state.Previous; return __exception; }
        private static void AfterState(EntityState __instance) {
            if (!Owned(__instance)) return;
            // After OnEnter works out how many grenades to fire, that number is capped at the
            // configured maximum.
            if (__instance.GetType().Name == "FireGrenades" && profiles.ContainsKey(0)) SurvivorSettings.Write(__instance, "grenadeCountMax", Math.Min(ConfigManager.Get<int>(maxGrenades), (int)SurvivorSettings.Value(__instance, "grenadeCountMax", 1)));
        }
        private static void AfterTick(EntityState __instance) {
            // Server only: once the deployed shield reports hasDeployed, its object gets one
            // BubbleSupport, which takes over dome tracking and buffs.
            if (NetworkServer.active && profiles.ContainsKey(4) && Owned(__instance) && __instance.GetType().Name == "Deployed" && ((__instance.GetType().Namespace ?? "").EndsWith("EngiBubbleShield", StringComparison.Ordinal))) {
                bool authority = SurvivorSettings.Read(__instance, "hasDeployed") is bool value && value;
                if (authority && !__instance.outer.GetComponent<BubbleSupport>()) {
                    BubbleSupport support = __instance.outer.gameObject.AddComponent<BubbleSupport>();
                    support.Initialize(__instance);
                }
            }
            if (!Owned(__instance) || __instance.GetType().Name != "FireGrenades" || !profiles.ContainsKey(0)) return;
            int count = (int)SurvivorSettings.Value(__instance, "grenadeCount", 0);
            int total = (int)SurvivorSettings.Value(__instance, "grenadeCountMax", 1);
            float timer = SurvivorSettings.Value(__instance, "fireTimer", 0);
            // Grenades are spread evenly over the firing time scaled by attack speed: 0.7 seconds
            // at attack speed 1 with 14 grenades puts 0.05 seconds between them. Attack speed is
            // floored at 0.01 and the grenade count at 1.
            float step = ConfigManager.Get<float>(firingTime) / Math.Max(.01f, Body(__instance).attackSpeed) / Math.Max(1, total);
            // Fires every grenade that is due this tick, adding one step to the timer for each, so
            // a long frame catches up; muzzles alternate left and right with each grenade.
            while (timer <= 0 && count < total) { ReflectionTools.Method(__instance.GetType(), "FireGrenade").Invoke(__instance, new object[] { count % 2 == 0 ? "MuzzleLeft" : "MuzzleRight" }); count++; timer += step; }
            SurvivorSettings.Write(__instance, "grenadeCount", count); SurvivorSettings.Write(__instance, "fireTimer", timer);
            float duration = ConfigManager.Get<float>(firingTime) / Math.Max(.01f, Body(__instance).attackSpeed);
            SurvivorSettings.Write(__instance, "duration", duration);
            // Only the authority ends the state, and only after every grenade is out and the
            // scaled duration has passed.
            if (count >= total && SurvivorSettings.Value(__instance, "fixedAge", 0f) >= duration && SurvivorSettings.Read(__instance, "isAuthority") is bool finish && finish) __instance.outer.SetNextStateToMain();
        }
        /// <summary>
        /// Overrides the tooltip of the shield support buff icon. Icons are reused for other buffs,
        /// so an icon that now shows a different buff first gets its saved tooltip back.
        /// </summary>
        private static void UpdateShieldBuffTooltip(On.RoR2.UI.BuffIcon.orig_UpdateIcon orig, BuffIcon self) {
            ShieldTooltip stored = self.GetComponent<ShieldTooltip>();
            if (stored && self.buffDef != shieldSupportBuff) stored.Restore();
            orig(self);
            if (!shieldSupportBuff || self.buffDef != shieldSupportBuff) return;
            if (!stored) stored = self.gameObject.AddComponent<ShieldTooltip>();
            TooltipProvider provider = self.GetComponent<TooltipProvider>();
            if (!provider) { provider = self.gameObject.AddComponent<TooltipProvider>(); stored.Created = true; }
            // Saves the provider's original tokens, texts, enabled flag and image raycast flag
            // once per application, so repeated icon updates never overwrite the saved values with
            // this code's own text.
            if (!stored.Applied) {
                stored.Provider = provider; stored.TitleToken = provider.titleToken; stored.BodyToken = provider.bodyToken;
                stored.Title = provider.overrideTitleText; stored.BodyText = provider.overrideBodyText;
                stored.WasEnabled = provider.enabled; stored.Image = self.iconImage;
                stored.Raycast = self.iconImage && self.iconImage.raycastTarget; stored.Applied = true;
            }
            provider.titleToken = ""; provider.bodyToken = ""; provider.overrideTitleText = "Bubble Shield";
            provider.overrideBodyText = "While inside an allied Bubble Shield, gain " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<float>(shieldArmour)) + " armour") + ", <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get<float>(shieldRegen)) + " health regeneration per second</style> and " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<float>(shieldAttackSpeed)) + "% attack speed") + ".\nOverlapping shields do not stack.";
            // The provider is enabled and the image made a raycast target so the tooltip appears
            // on hover; Restore reverses both.
            provider.enabled = true; if (self.iconImage) self.iconImage.raycastTarget = true;
        }
        /// <summary>
        /// Depth-first search through instance fields, up to four levels deep, for the first
        /// AssetReference. Primitives, enums, strings and Unity objects are not searched into.
        /// </summary>
        private static AssetReference FindEffectReference(object value, int depth = 0) {
            if (value is AssetReference reference) return reference;
            if (value == null || depth >= 4) return null;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is UnityEngine.Object) return null;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                AssetReference found = FindEffectReference(field.GetValue(value), depth + 1);
                if (found != null) return found;
            }
            return null;
        }
        private static void LoadShieldEndEffect() {
            try {
                object stored = SurvivorSettings.Read(Sample("EngiBubbleShield.Deployed"), "destroyEffectPrefab");
                AssetReference reference = FindEffectReference(stored);
                // Loads from the asset reference found in the shield state when its runtime key is
                // valid, otherwise from a fixed address.
                object key = reference != null && reference.RuntimeKeyIsValid() ? reference.RuntimeKey :
                    "Assets/RoR2/Base/Characters/Engi/Projectiles/EngiBubbleShield/BubbleShieldEndEffect.prefab";
                var lookup = Addressables.LoadResourceLocationsAsync(key, typeof(GameObject));
                bool found;
                // Checks that the address resolves before loading it and releases the lookup
                // handle either way; an unknown address only logs a warning and leaves the shield
                // working without the effect.
                try { found = lookup.WaitForCompletion()?.Count > 0; }
                finally { Addressables.Release(lookup); }
                if (!found) {
                    Log.Warning("Bubble Shield end-effect address unavailable; shield gameplay remains enabled.");
                    return;
                }
                // The handle is kept so the shutdown hook can release it.
                shieldEndEffectHandle = Addressables.LoadAssetAsync<GameObject>(key);
                shieldEndEffect = shieldEndEffectHandle.WaitForCompletion();
            } catch (Exception e) {
                Log.Warning("Bubble Shield end-effect preload unavailable: " + e.Message);
            }
        }
        /// <summary>
        /// Prefix that always returns false, so the state's own OnExit never runs. Instead it
        /// spawns the preloaded end effect locally without sending it over the network, sized by
        /// the state's destroy radius, and plays the destroy sound locally. Nothing happens during
        /// shutdown or when the state has no outer machine.
        /// </summary>
        private static bool BeforeShieldExit(EntityState __instance) {
            if (shuttingDown || !__instance.outer) return false;
            if (shieldEndEffect) EffectManager.SpawnEffect(shieldEndEffect, new EffectData {
                origin = __instance.transform.position, rotation = __instance.transform.rotation,
                scale = SurvivorSettings.Value(__instance, "destroyEffectRadius", 0f)
            }, false);
            if (SurvivorSettings.Read(__instance, "destroySoundString") is string sound && !string.IsNullOrEmpty(sound))
                RoR2.Audio.PointSoundManager.EmitSoundLocal(sound, __instance.transform.position);
            return false;
        }
        /// <summary>
        /// Skips the beam's FixedUpdate while the turret lacks its body, input bank or health
        /// component, or is dead, and logs this once per state instance.
        /// </summary>
        private static bool BeforeWalkerTick(EntityState __instance) {
            CharacterBody body = Body(__instance);
            if (__instance.outer && body && body.inputBank && body.healthComponent && body.healthComponent.alive) return true;
            WalkerRuntime state = walkerRuntime.GetOrCreateValue(__instance);
            if (!state.Warned) { state.Warned = true; Log.Debug("Carbonizer: skipped beam update while body/input references were unavailable."); }
            return false;
        }
        /// <summary>
        /// Skips a beam bullet when the turret has no master or is dead. When the state's hit
        /// callback is null it is rebound to OnBulletHitAuthority; the log happens once per
        /// session.
        /// </summary>
        private static bool BeforeWalkerBullet(EntityState __instance) {
            CharacterBody body = Body(__instance);
            if (!__instance.outer || !body || !body.master || !body.healthComponent || !body.healthComponent.alive) return false;
            FieldInfo callback = ReflectionTools.Field(__instance.GetType(), "hitCallback");
            if (callback != null && callback.GetValue(__instance) == null) {
                MethodInfo hit = ReflectionTools.Method(__instance.GetType(), "OnBulletHitAuthority");
                if (hit == null) return false;
                callback.SetValue(__instance, Delegate.CreateDelegate(callback.FieldType, __instance, hit));
                if (!warnedWalkerCallback) { warnedWalkerCallback = true; Log.Info("Carbonizer: restored missing native beam hit callback."); }
            }
            return true;
        }
        /// <summary>
        /// Server only. Outside an immediate refresh it runs at most every 0.1 seconds. A body
        /// counts when any registered bubble covers it, meaning the same team and inside the dome.
        /// The buff is removed from bodies no longer covered and added once to new ones, so
        /// overlapping shields never give a second buff. With shield buffs off the wanted set is
        /// empty and every recipient loses the buff.
        /// </summary>
        private static void RefreshShieldRecipients(bool immediate) {
            if (!NetworkServer.active || !shieldSupportBuff) return;
            if (!immediate && Time.fixedTime < nextShieldScan) return;
            nextShieldScan = Time.fixedTime + .1f;
            HashSet<CharacterBody> desired = new HashSet<CharacterBody>();
            if (ConfigManager.Get<bool>(shieldBuffs)) foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                    if (body && bubbles.Any(b => b && b.Covers(body))) desired.Add(body);
            foreach (CharacterBody body in shieldRecipients.ToArray())
                if (!body || !desired.Contains(body)) {
                    if (body) body.RemoveBuff(shieldSupportBuff);
                    shieldRecipients.Remove(body);
                }
            foreach (CharacterBody body in desired) if (shieldRecipients.Add(body)) body.AddBuff(shieldSupportBuff);
        }
        /// <summary>
        /// Calls the property's setter, non-public included, so the stat can be changed after
        /// RecalculateStats has computed it.
        /// </summary>
        private static void SetShieldStat(CharacterBody body, string name, float value) => ReflectionTools.Property(typeof(CharacterBody), name).GetSetMethod(true).Invoke(body, new object[] { value });
        /// <summary>
        /// Adds the shield bonuses after the body's stats are computed. Regen is skipped while
        /// healing is disabled.
        /// </summary>
        private static void AfterShieldStats(CharacterBody __instance) {
            if (!shieldSupportBuff || !__instance.HasBuff(shieldSupportBuff)) return;
            SetShieldStat(__instance, "armor", __instance.armor + ConfigManager.Get<float>(shieldArmour));
            if (!__instance.HasBuff(RoR2Content.Buffs.HealingDisabled)) SetShieldStat(__instance, "regen", __instance.regen + ConfigManager.Get<float>(shieldRegen));
            float levels = Math.Max(0, __instance.level - 1);
            // The attack speed bonus is a percentage of base attack speed at the body's level,
            // added on top of other bonuses: base 1 with no growth at 15% adds 0.15.
            SetShieldStat(__instance, "attackSpeed", __instance.attackSpeed + (__instance.baseAttackSpeed + __instance.levelAttackSpeed * levels) * ConfigManager.Get<float>(shieldAttackSpeed) / 100);
        }
        /// <summary>
        /// Matches only Engineer-owned launches, comparing prefab references against each profile's
        /// projectile.
        /// </summary>
        private static Profile ProjectileProfile(GameObject prefab, CharacterBody body) => IsEngineer(body) ? profiles.Values.FirstOrDefault(p => p.Projectile && p.Projectile == prefab) : null;
        private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo) {
            CharacterBody body = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null;
            Profile p = ProjectileProfile(fireProjectileInfo.projectilePrefab, body);
            if (p == null) return;
            // Missile turning is its native maxVelocity, so its full authored launch speed is preserved.
            if (!p.MissileSpeed) fireProjectileInfo.speedOverride = p.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
            // Mines get damage from the owner's current damage times the configured percentage: 12
            // damage at 300% launches with 36.
            if (p.Skill.Damage != null && (p.Index == 2 || p.Index == 3)) fireProjectileInfo.damage = body.damage * ConfigManager.Get<float>(p.Skill.Damage) / 100;
        }
        /// <summary>
        /// Runs before each projectile's Start. Spawned projectiles are clones, so they are matched
        /// to a profile by catalog index rather than by prefab.
        /// </summary>
        private static void BeforeProjectileStart(ProjectileController __instance) {
            CharacterBody body = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
            if (!IsEngineer(body)) return;
            Profile p = profiles.Values.FirstOrDefault(profile => profile.Projectile && profile.Projectile.GetComponent<ProjectileController>().catalogIndex == __instance.catalogIndex);
            if (p == null) return;
            ProjectileMarker marker = __instance.GetComponent<ProjectileMarker>() ?? __instance.gameObject.AddComponent<ProjectileMarker>();
            marker.Profile = p; marker.Origin = __instance.transform.position;
            ProjectileDamage damage = __instance.GetComponent<ProjectileDamage>();
            // Base damage is worked back from the projectile's damage and the configured
            // percentage: 36 at 300% gives 12. The owner's damage is used when there is no
            // ProjectileDamage or the percentage is 0.
            marker.BaseDamage = damage && p.Skill.Damage != null && ConfigManager.Get<float>(p.Skill.Damage) > 0 ? damage.damage / (ConfigManager.Get<float>(p.Skill.Damage) / 100) : body.damage;
            // Homing projectiles get the configured max velocity on every component with a
            // maxVelocity field.
            if (p.MissileSpeed) foreach (Component component in __instance.GetComponents<Component>()) {
                    FieldInfo speed = component.GetType().GetField("maxVelocity", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (speed != null) speed.SetValue(component, ConfigManager.Get<float>(p.Skill.ProjectileSpeed)); }
            if (p.Skill.Proc != null) __instance.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
            ProjectileExplosion explosion = __instance.GetComponent<ProjectileExplosion>();
            if (explosion && p.Skill.Radius != null) explosion.blastRadius = ConfigManager.Get<float>(p.Skill.Radius);
        }
        /// <summary>
        /// Converts the config enum to the game's blast falloff; any value not listed becomes None.
        /// </summary>
        private static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff value) =>
            value == SurvivorSettings.AreaFalloff.SweetSpot ? BlastAttack.FalloffModel.SweetSpot :
            value == SurvivorSettings.AreaFalloff.QuarterLinear ? BlastAttack.FalloffModel.QuarterLinear :
            value == SurvivorSettings.AreaFalloff.HalfLinear ? BlastAttack.FalloffModel.HalfLinear :
            value == SurvivorSettings.AreaFalloff.Linear ? BlastAttack.FalloffModel.Linear : BlastAttack.FalloffModel.None;
        /// <summary>
        /// Only blasts whose inflictor carries a ProjectileMarker are changed. For pressure mines,
        /// a state machine in full arming switches to armed damage and radius: a base of 12 at
        /// 1500% deals 180.
        /// </summary>
        private static void BeforeBlast(BlastAttack __instance) {
            ProjectileMarker marker = __instance.inflictor ? __instance.inflictor.GetComponent<ProjectileMarker>() : null;
            if (!marker) return;
            Profile p = marker.Profile;
            if (p.Index == 2) {
                bool armed = marker.GetComponents<EntityStateMachine>().Any(machine => machine.state?.GetType().Name == "MineArmingFull");
                __instance.baseDamage = marker.BaseDamage * ConfigManager.Get<float>(armed ? armedDamage : p.Skill.Damage) / 100;
                __instance.radius = ConfigManager.Get<float>(armed ? armedBlastRadius : blastRadius);
            }
            if (p.Skill.Proc != null) __instance.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
            if (p.Skill.Area != null) __instance.falloffModel = Area(ConfigManager.Get<SurvivorSettings.AreaFalloff>(p.Skill.Area));
        }
        /// <summary>
        /// Bullet-style falloff for marked projectiles, measured from where the projectile started
        /// rather than from the attacker; damage-over-time ticks are left alone.
        /// </summary>
        private static void BeforeProjectileDamage(DamageInfo damageInfo) {
            ProjectileMarker marker = damageInfo.inflictor ? damageInfo.inflictor.GetComponent<ProjectileMarker>() : null;
            if (!marker || marker.Profile.Skill.Falloff == null || damageInfo.dotIndex != DotController.DotIndex.None) return;
            float distance = Vector3.Distance(marker.Origin, damageInfo.position);
            SurvivorSettings.BulletFalloff value = ConfigManager.Get<SurvivorSettings.BulletFalloff>(marker.Profile.Skill.Falloff);
            // Default falloff keeps 100% up to 25 m and falls to 50% at 60 m, so a hit 42.5 m away
            // deals 75%. Buckshot keeps 100% up to 7 m and falls to 25% at 25 m. None leaves
            // damage unchanged.
            if (value == SurvivorSettings.BulletFalloff.Default)
                damageInfo.damage *= .5f + Mathf.Clamp01(Mathf.InverseLerp(60, 25, distance)) * .5f;
            else if (value == SurvivorSettings.BulletFalloff.Buckshot)
                damageInfo.damage *= .25f + Mathf.Clamp01(Mathf.InverseLerp(25, 7, distance)) * .75f;
        }
        /// <summary>
        /// Changes only primary-source bullets fired inside an owned state's scope by that state's
        /// own body. This keeps other bullets the body fires, and bullets outside a hooked call,
        /// unchanged.
        /// </summary>
        private static void BeforeBullet(BulletAttack __instance) {
            if (activeState == null || !__instance.owner || __instance.damageType.damageSource != DamageSource.Primary) return;
            CharacterBody body = __instance.owner.GetComponent<CharacterBody>(); if (body != Body(activeState)) return;
            Profile p = IsTurret(body, 6) ? profiles[6] : IsTurret(body, 7) ? profiles[7] : IsEngineer(body) && activeState.GetType().Name.StartsWith("EngiLaserCutter", StringComparison.Ordinal) && profiles.ContainsKey(1) ? profiles[1] : null;
            if (p == null) return;
            // Laser bullets take the proc coefficient of the stage currently running; turret
            // bullets take their skill's proc coefficient.
            __instance.procCoefficient = p.Index == 1 ? ConfigManager.Get<float>(stages[StageIndex(activeState)].Proc) : ConfigManager.Get<float>(p.Skill.Proc);
            __instance.falloffModel = ConfigManager.Get<SurvivorSettings.BulletFalloff>(p.Skill.Falloff) == SurvivorSettings.BulletFalloff.None ? BulletAttack.FalloffModel.None : ConfigManager.Get<SurvivorSettings.BulletFalloff>(p.Skill.Falloff) == SurvivorSettings.BulletFalloff.Buckshot ? BulletAttack.FalloffModel.Buckshot : BulletAttack.FalloffModel.DefaultBullet;
            if (p.Index == 6) __instance.maxDistance = ConfigManager.Get<float>(gaussRange);
            // The built-in slow is removed from Carbonizer bullets; OnDamageDealt applies the
            // configurable slow buff instead.
            if (p.Index == 7) __instance.damageType.damageType &= ~DamageType.SlowOnHit;
        }
        /// <summary>
        /// Postfix on the Paint state's target lookup. With even distribution it replaces the
        /// hovered target with a live enemy holding the fewest marks, and it always advances the
        /// paint timer.
        /// </summary>
        private static void AfterPaintTarget(EntityState __instance, ref HurtBox currentTargetHurtBox, ref HealthComponent currentTargetHealthComponent) {
            if (!IsEngineer(Body(__instance)) || !profiles.ContainsKey(5)) return;
            PaintClock clock = paintClocks.GetValue(__instance, _ => new PaintClock());
            if (ConfigManager.Get<bool>(distributePaint) && SurvivorSettings.Read(__instance, "search") is BullseyeSearch search) {
                // Candidates are live search results with one hurt box per enemy, taken in search
                // order.
                HurtBox[] candidates = search.GetResults().Where(hurt => hurt && hurt.healthComponent && hurt.healthComponent.alive)
                    .GroupBy(hurt => hurt.healthComponent).Select(group => group.First()).ToArray();
                var counts = new Dictionary<HealthComponent, int>();
                if (SurvivorSettings.Read(__instance, "targetsList") is List<HurtBox> marked)
                    foreach (HurtBox hurt in marked) if (hurt && hurt.healthComponent) { counts.TryGetValue(hurt.healthComponent, out int value); counts[hurt.healthComponent] = value + 1; }
                // With enemy A marked twice, B once and C never, the minimum is 0 and C is chosen.
                // With no candidates the target becomes null.
                int minimum = candidates.Length == 0 ? 0 : candidates.Min(hurt => { counts.TryGetValue(hurt.healthComponent, out int value); return value; });
                HurtBox target = candidates.FirstOrDefault(hurt => { counts.TryGetValue(hurt.healthComponent, out int value); return value == minimum; });
                // Once targets are tied, nearest bullseye order chooses the target instead of flickering.
                HurtBox hovered = candidates.FirstOrDefault(hurt => hurt.healthComponent == clock.Selected);
                int hoveredCount = 0;
                if (hovered) counts.TryGetValue(hovered.healthComponent, out hoveredCount);
                // The previous selection is kept only while it is still tied for fewest marks and
                // the minimum has not changed since last frame.
                if (hovered && hoveredCount == minimum && hoveredCount == clock.SelectedCount) target = hovered;
                currentTargetHurtBox = target;
                currentTargetHealthComponent = target ? target.healthComponent : null;
                clock.Selected = currentTargetHealthComponent;
                clock.SelectedCount = minimum;
            }
            // The paint timer grows only while the same enemy stays targeted and the primary
            // button is held; anything else resets it.
            if (clock.Target != currentTargetHealthComponent || !currentTargetHealthComponent || !Body(__instance).inputBank.skill1.down) clock.Elapsed = 0;
            else clock.Elapsed += Time.fixedDeltaTime;
            clock.Target = currentTargetHealthComponent;
        }
        /// <summary>
        /// Prefix on adding a mark. It refuses when the slot cannot pay the mark's cost, or when
        /// the skill needs full stock and is not full. Otherwise it allows the mark at once with
        /// instant painting, or after the timer reaches the paint time divided by attack speed: 0.2
        /// seconds at attack speed 2 needs 0.1 seconds.
        /// </summary>
        private static bool BeforePaintTarget(EntityState __instance) {
            CharacterBody body = Body(__instance); if (!IsEngineer(body) || !profiles.ContainsKey(5)) return true;
            if (SurvivorSettings.Read(__instance, "activatorSkillSlot") is GenericSkill slot && (slot.stock < Consume(profiles[5], slot) || profiles[5].Skill.RequireAll && slot.stock < slot.maxStock)) return false;
            if (ConfigManager.Get<bool>(instantPaint)) return true;
            PaintClock clock = paintClocks.GetValue(__instance, _ => new PaintClock());
            // The small epsilon keeps rounding in the summed frame times from delaying a mark by
            // one tick.
            if (clock.Elapsed + .000001f < ConfigManager.Get<float>(paintTime) / Math.Max(.01f, body.attackSpeed)) return false;
            // The timer resets after each mark, so the next mark on the same enemy needs a full
            // paint time again.
            clock.Elapsed = 0; return true;
        }
        /// <summary>
        /// Applies Engineer and turret stat overrides to each new body; prefabs alone do not reach
        /// bodies already made from them.
        /// </summary>
        private static void AfterBodyAwake(CharacterBody __instance) {
            if (IsEngineer(__instance)) stats?.Apply(__instance);
            foreach (Profile p in profiles.Values) if (p.Turret && __instance.bodyIndex == p.Turret.bodyIndex) p.Stats?.Apply(__instance);
        }
        /// <summary>
        /// Sets each turret's vision distance before stats are computed, so it can see out to its
        /// targeting range.
        /// </summary>
        private static void BeforeStats(CharacterBody __instance) {
            if (IsTurret(__instance, 6)) SurvivorSettings.Write(__instance, "baseVisionDistance", ConfigManager.Get<float>(gaussTarget));
            if (IsTurret(__instance, 7)) SurvivorSettings.Write(__instance, "baseVisionDistance", ConfigManager.Get<float>(walkerMaxTarget));
        }
        /// <summary>
        /// Sets primary drivers to fire within the targeting range. For the Carbonizer, drivers
        /// that move toward the current enemy get that range as their minimum distance, and
        /// sprinting follows Always Sprint.
        /// </summary>
        private static void ApplyAI(GameObject master, Profile p) {
            if (!master) return;
            foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>()) {
                if (driver.skillSlot == SkillSlot.Primary) driver.maxDistance = ConfigManager.Get<float>(p.Index == 6 ? gaussTarget : walkerTarget);
                else if (p.Index == 7 && driver.moveTargetType == AISkillDriver.TargetType.CurrentEnemy) driver.minDistance = ConfigManager.Get<float>(walkerTarget);
                if (p.Index == 7) driver.shouldSprint = ConfigManager.Get<bool>(alwaysSprint);
            }
            if (p.Index != 7) return;
            // Each Carbonizer skill variant first has its sprint flags saved; with Always Sprint
            // on both flags are cleared, otherwise the saved values return.
            foreach (GenericSkill skill in p.Turret.GetComponents<GenericSkill>()) if (skill.skillFamily) foreach (SkillFamily.Variant variant in skill.skillFamily.variants) if (variant.skillDef) {
                        if (!turretSprintFlags.TryGetValue(variant.skillDef, out SprintFlags flags)) { flags = new SprintFlags { Cancel = variant.skillDef.cancelSprintingOnActivation, Cancelled = variant.skillDef.canceledFromSprinting }; turretSprintFlags[variant.skillDef] = flags; }
                        variant.skillDef.cancelSprintingOnActivation = !ConfigManager.Get<bool>(alwaysSprint) && flags.Cancel; variant.skillDef.canceledFromSprinting = !ConfigManager.Get<bool>(alwaysSprint) && flags.Cancelled; }
        }
        /// <summary>
        /// Gives a direction from the origin to the AI's current enemy when aim locking is on and
        /// that enemy is also the aim target, alive and has a bullseye point. An offset of zero
        /// length is refused.
        /// </summary>
        private static bool TryWalkerAim(BaseAI ai, CharacterBody body, Vector3 origin, out Vector3 direction) {
            direction = default(Vector3);
            if (!ai || !IsTurret(body, 7) || !ConfigManager.Get<bool>(lockWalkerAim)) return false;
            BaseAI.Target target = ai.skillDriverEvaluation.aimTarget;
            if (target == null || target != ai.currentEnemy || !target.gameObject || !target.healthComponent || !target.healthComponent.alive || !ai.body) return false;
            BaseAI targetOwner = SurvivorSettings.Read(target, "owner") as BaseAI;
            if (!targetOwner || !targetOwner.body || !target.GetBullseyePosition(out Vector3 point)) return false;
            Vector3 offset = point - origin;
            if (offset.sqrMagnitude <= .000001f) return false;
            direction = offset.normalized;
            return true;
        }
        /// <summary>
        /// Postfix on AI aiming: a locked Carbonizer points its input straight at its enemy every
        /// update.
        /// </summary>
        private static void AfterTurretAim(BaseAI __instance) {
            CharacterBody body = __instance.body;
            if (!body || !body.inputBank || !TryWalkerAim(__instance, body, body.inputBank.aimOrigin, out Vector3 direction)) return;
            body.inputBank.aimDirection = direction;
            // Native uses this optional cache to recenter aim; a live direction update must not keep applying old velocity.
            SurvivorSettings.Write(__instance, "aimVelocity", 0f);
            // Sets aim confirmation when the property was found at load.
            aimConfirmation?.SetValue(__instance, true, null);
        }
        /// <summary>
        /// Points the beam ray along the locked direction using the first AI on the master that
        /// drives this body, so the beam and the AI aim agree.
        /// </summary>
        private static void AfterLaserRay(EntityState __instance, ref Ray __result) {
            CharacterBody body = Body(__instance);
            if (!IsTurret(body, 7) || !ConfigManager.Get<bool>(lockWalkerAim) || !body.master) return;
            foreach (BaseAI ai in body.master.GetComponents<BaseAI>()) if (ai.body == body && TryWalkerAim(ai, body, __result.origin, out Vector3 direction)) { __result.direction = direction; break; }
        }
        /// <summary>
        /// Spawned turret masters get the same driver settings that Apply gives the prefab.
        /// </summary>
        private static void AfterMasterAwake(CharacterMaster __instance) { foreach (Profile p in profiles.Values) if (p.Turret && __instance.bodyPrefab &&
                __instance.bodyPrefab.GetComponent<CharacterBody>()?.bodyIndex == p.Turret.bodyIndex) ApplyAI(__instance.gameObject, p); }
        /// <summary>
        /// Sets the Engineer's shield limit to the configured maximum. The turret limit follows
        /// whichever turret skill is equipped: the lower of the slot's max stock and the cap, so 2
        /// stocks with a cap of 3 allows 2 turrets.
        /// </summary>
        private static void AfterLimit(CharacterMaster __instance, DeployableSlot slot, ref int __result) {
            CharacterBody body = __instance.GetBody(); if (!IsEngineer(body)) return;
            if (slot == DeployableSlot.EngiBubbleShield && profiles.ContainsKey(4)) __result = ConfigManager.Get<int>(maxShields);
            if (slot == DeployableSlot.EngiTurret && body.skillLocator && body.skillLocator.special && definitions.TryGetValue(body.skillLocator.special.skillDef, out Profile p) && p.Index >= 6) __result = Math.Min(body.skillLocator.special.maxStock, ConfigManager.Get<int>(p.Index == 6 ? maxGauss : maxWalker));
        }
        private static void OnBodyStart(CharacterBody body) {
            if (IsTurret(body, 7) && !body.GetComponent<WalkerSprint>()) body.gameObject.AddComponent<WalkerSprint>();
        }
        /// <summary>
        /// Forces the Carbonizer to sprint on the server every physics tick while Always Sprint is
        /// on.
        /// </summary>
        private sealed class WalkerSprint : MonoBehaviour { private void FixedUpdate() { CharacterBody body = GetComponent<CharacterBody>(); if (IsTurret(body, 7) && ConfigManager.Get<bool>(alwaysSprint) && NetworkServer.active) body.isSprinting = true; } }
        /// <summary>
        /// Server only: a direct primary hit from a Carbonizer that deals damage, with no
        /// damage-over-time and where the inflictor is the attacker, gives the victim the slow buff
        /// for 2 seconds. The buff does not stack.
        /// </summary>
        private static void OnDamageDealt(DamageReport report) {
            if (!NetworkServer.active || !IsTurret(report.attackerBody, 7) || !report.victimBody || !slowBuff || ConfigManager.Get<int>(walkerSlow) <= 0 || report.damageDealt <= 0) return;
            if (report.damageInfo.damageType.damageSource == DamageSource.Primary && report.damageInfo.dotIndex == DotController.DotIndex.None && report.damageInfo.inflictor == report.damageInfo.attacker) report.victimBody.AddTimedBuff(slowBuff, 2);
        }
        /// <summary>
        /// Adds the configured slow to the value SlowIL passes in for slowed bodies: 1 with a 50%
        /// slow becomes 1.5. Other bodies get the value back unchanged.
        /// </summary>
        private static float SlowDenominator(float original, CharacterBody body) => slowBuff && body.HasBuff(slowBuff) && walkerSlow != null ? original + ConfigManager.Get<int>(walkerSlow) / 100f : original;
        /// <summary>
        /// Finds the load of the Slow50 buff in RecalculateStats and looks back up to 60
        /// instructions for a constant 1 stored into a local. Right after that store it inserts
        /// code that loads the local, passes the body to SlowDenominator and stores the result.
        /// </summary>
        private static IEnumerable<CodeInstruction> SlowIL(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = instructions.ToList();
            int slow = code.FindIndex(instruction => instruction.opcode == OpCodes.Ldsfld && instruction.operand is FieldInfo field && field.Name == "Slow50" && field.DeclaringType == typeof(RoR2Content.Buffs));
            int assignment = -1;
            for (int i = slow - 1; i >= Math.Max(0, slow - 60); i--) if (code[i].opcode == OpCodes.Ldc_R4 && Equals(code[i].operand, 1f) && i + 1 < code.Count && code[i + 1].opcode.Name.StartsWith("stloc", StringComparison.Ordinal)) { assignment = i + 1; break; }
            // If the buff load or the store is missing, including when FindIndex returns -1 and
            // the loop never runs, the method is left unchanged with a warning.
            if (assignment < 0) { Log.Warning("Engineer: Carbonizer slow calculation could not be located."); return code; }
            CodeInstruction store = code[assignment];
            // Picks the load opcode matching the store's form and reuses the store's operand for
            // the short and long forms.
            OpCode load = store.opcode == OpCodes.Stloc_0 ? OpCodes.Ldloc_0 : store.opcode == OpCodes.Stloc_1 ? OpCodes.Ldloc_1 : store.opcode == OpCodes.Stloc_2 ? OpCodes.Ldloc_2 : store.opcode == OpCodes.Stloc_3 ? OpCodes.Ldloc_3 : store.opcode == OpCodes.Stloc_S ? OpCodes.Ldloc_S : OpCodes.Ldloc;
            code.InsertRange(assignment + 1, new[] { new CodeInstruction(load, store.operand), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Engineer), nameof(SlowDenominator))), new CodeInstruction(store.opcode, store.operand) });
            return code;
        }
        /// <summary>
        /// Returns the current laser stage's heal percentage as a fraction while an Engineer has a
        /// laser state running on any of its state machines; otherwise the game's value passes
        /// through.
        /// </summary>
        private static float HealCoefficient(float original, CharacterBody body) {
            if (!IsEngineer(body) || !profiles.ContainsKey(1)) return original;
            EntityState laser = body.GetComponents<EntityStateMachine>().Select(machine => machine.state).FirstOrDefault(value => value?.GetType().Name.StartsWith("EngiLaserCutter", StringComparison.Ordinal) == true);
            return laser == null ? original : ConfigManager.Get<int>(stages[StageIndex(laser)].Heal) / 100f;
        }
        /// <summary>
        /// After each load of staticHealCoefficient it loads the attacker body from the method's
        /// first argument and calls HealCoefficient, which takes the loaded value and the body and
        /// leaves the value to use on the stack. Without the DamageMacroData type or field nothing
        /// is inserted.
        /// </summary>
        private static IEnumerable<CodeInstruction> HealIL(IEnumerable<CodeInstruction> instructions) {
            Type data = typeof(CharacterBody).Assembly.GetType("RoR2.DamageMacroData");
            FieldInfo attacker = data == null ? null : ReflectionTools.Field(data, "attackerBody");
            foreach (CodeInstruction code in instructions) {
                yield return code;
                if (attacker != null && code.opcode == OpCodes.Ldsfld && code.operand is FieldInfo field && field.Name == "staticHealCoefficient") {
                    yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Ldfld, attacker);
                    yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Engineer), nameof(HealCoefficient)));
                }
            }
        }
        /// <summary>
        /// Maps a state's type name to the skill index it belongs to, with every missile painter
        /// state counting as index 5, and returns that profile or null.
        /// </summary>
        private static Profile AnimationProfile(EntityState state) {
            if (state == null) return null;
            string type = state.GetType().Name;
            int index = type == "ChargeGrenades" || type == "FireGrenades" ? 0 : type == "EnterEngiLaserCutter" || type.StartsWith("EngiLaserCutter", StringComparison.Ordinal) ? 1 : type == "FireMines" ? 2 : type == "FireSpiderMine" ? 3 : type == "FireBubbleShield" ? 4 : (state.GetType().Namespace ?? "").EndsWith("EngiMissilePainter", StringComparison.Ordinal) ? 5 : type == "PlaceWalkerTurret" ? 7 : type == "PlaceTurret" ? 6 : -1;
            return profiles.TryGetValue(index, out Profile profile) ? profile : null;
        }
        /// <summary>
        /// Prefix on the sprint setter: turning sprint on for an Engineer is refused while any of
        /// its state machines runs a skill that should block sprinting.
        /// </summary>
        private static void BeforeSprint(CharacterBody __instance, ref bool value) {
            if (!value || !IsEngineer(__instance)) return;
            if (__instance.GetComponents<EntityStateMachine>().Any(machine => ShouldBlockSprint(machine.state, AnimationProfile(machine.state)))) value = false;
        }
        /// <summary>
        /// Blocks sprint only for a profiled skill whose definition cancels sprinting, when neither
        /// the skill's auto-sprint setting nor the state type is handled by auto-sprint.
        /// </summary>
        private static bool ShouldBlockSprint(EntityState state, Profile profile) => profile != null && profile.Skill.Definition.cancelSprintingOnActivation
            && !profile.Skill.AutoSprintManaged && !SurvivorSettings.AutoSprintHandles(state?.GetType());
        /// <summary>
        /// Stands in for the sprint check in laser FixedUpdate. For an Engineer with a laser
        /// profile not managed by auto-sprint, only a state type handled by auto-sprint can report
        /// sprinting; for any other body it returns its real sprint state.
        /// </summary>
        private static bool CancelSprint(CharacterBody body, EntityState state) => body.isSprinting && (!(IsEngineer(body) && profiles.TryGetValue(1, out Profile laser) && !laser.Skill.AutoSprintManaged) || SurvivorSettings.AutoSprintHandles(state.GetType()));
        /// <summary>
        /// Replaces each call to the sprint getter with a load of the state and a call to
        /// CancelSprint, which takes both the body already on the stack and the state. Labels and
        /// exception blocks move to the new first instruction so branches still land there.
        /// </summary>
        private static IEnumerable<CodeInstruction> SprintIL(IEnumerable<CodeInstruction> instructions) {
            MethodInfo getter = ReflectionTools.Property(typeof(CharacterBody), "isSprinting").GetGetMethod();
            foreach (CodeInstruction code in instructions) if (code.Calls(getter)) {
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0); load.labels.AddRange(code.labels); load.blocks.AddRange(code.blocks);
                    yield return load; yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Engineer), nameof(CancelSprint)));
                } else yield return code;
        }
        /// <summary>
        /// A skill that requires full stock is ready only at max stock; one set to recharge all
        /// refills to max stock at once.
        /// </summary>
        private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result) { if (__result && definitions.TryGetValue(__instance, out Profile p) && p.Skill.RequireAll) __result = skillSlot.stock >= skillSlot.maxStock; }
        private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result) { if (definitions.TryGetValue(__instance, out Profile p) && p.Skill.RechargeAll) __result = skillSlot.maxStock; }
        /// <summary>
        /// For skills 0 to 4 set to consume all, OnExecute runs with stockToConsume raised to the
        /// current stock; the finalizer restores the old value even if execution throws.
        /// </summary>
        private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out int? __state) { __state = null;
            if (definitions.TryGetValue(__instance, out Profile p) && p.Index < 5 && p.Skill.ConsumeAll) { __state = __instance.stockToConsume; __instance.stockToConsume = skillSlot.stock; } }
        private static Exception AfterPayment(SkillDef __instance, int? __state, Exception __exception) { if (__state != null) __instance.stockToConsume = __state.Value; return __exception; }
        /// <summary>
        /// The cost is the whole current stock when consuming all, otherwise the Stocks Consumed
        /// text parsed with the slot's max stock and a fallback of 1.
        /// </summary>
        private static int Consume(Profile p, GenericSkill slot) => p.Skill.ConsumeAll ? slot.stock : SurvivorSettings.Stock(ConfigManager.Get<string>(p.Consumed), slot.maxStock, 1);
        /// <summary>
        /// Replaces the stock deducted for harpoons and turrets with the configured cost. Each
        /// harpoon cost is queued so a refund returns exactly what was paid.
        /// </summary>
        private static void BeforeDeduct(GenericSkill __instance, ref int count) {
            if (!IsEngineer(__instance.characterBody) || !definitions.TryGetValue(__instance.skillDef, out Profile p) || p.Index < 5) return;
            count = Consume(p, __instance);
            if (p.Index == 5) harpoonCosts.GetValue(__instance, _ => new Queue<int>()).Enqueue(count);
        }
        /// <summary>
        /// While a missile painter state is running for this Engineer slot, a one-stock refund
        /// gives back the oldest queued cost instead, capped at max stock, and skips the original:
        /// 2 paid at stock 1 of 4 returns to 3.
        /// </summary>
        private static bool BeforeAddStock(GenericSkill __instance) {
            Queue<int> costs;
            if (activeState != null && (activeState.GetType().Namespace ?? "").EndsWith("EngiMissilePainter", StringComparison.Ordinal)
                && Body(activeState) == __instance.characterBody && IsEngineer(__instance.characterBody)
                && definitions.TryGetValue(__instance.skillDef, out Profile p) && p.Index == 5 && harpoonCosts.TryGetValue(__instance, out costs) && costs.Count > 0) {
                __instance.stock = Math.Min(__instance.maxStock, __instance.stock + costs.Dequeue());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Each launched harpoon drops the oldest queued cost, so stock spent on fired harpoons
        /// cannot be refunded.
        /// </summary>
        private static void AfterHarpoonFired(EntityState __instance) {
            GenericSkill slot = SurvivorSettings.Read(__instance, "activatorSkillSlot") as GenericSkill;
            if (slot && IsEngineer(slot.characterBody) && harpoonCosts.TryGetValue(slot, out Queue<int> costs) && costs.Count > 0) costs.Dequeue();
        }
        /// <summary>
        /// Attached to spawned Engineer projectiles so blast, damage and falloff hooks can find
        /// their profile, spawn point and base damage.
        /// </summary>
        private sealed class ProjectileMarker : MonoBehaviour { internal Profile Profile; internal Vector3 Origin; internal float BaseDamage; }
        /// <summary>
        /// Paint timer and even-distribution memory for one Paint state: the target being timed,
        /// the last selection and the minimum mark count it had.
        /// </summary>
        private sealed class PaintClock { internal HealthComponent Target, Selected; internal int SelectedCount; internal float Elapsed; }
        private sealed class WalkerRuntime { internal bool Warned; }
        /// <summary>
        /// Creates the shield support buff and the Carbonizer slow buff when their switches are on,
        /// registers them, and destroys its own object. The shield icon is assigned later in Load,
        /// while the slow buff copies the game's slow icon if it loads.
        /// </summary>
        private sealed class ContentLoader : MonoBehaviour { private void Start() {
                if (switches[Names[4]].Value) { shieldSupportBuff = ScriptableObject.CreateInstance<BuffDef>(); shieldSupportBuff.name = "MELREVEX_ENGINEER_SHIELD_SUPPORT"; shieldSupportBuff.canStack = false; shieldSupportBuff.isDebuff = false; shieldSupportBuff.buffColor = new Color(.35f, .7f, 1f); ContentAddition.AddBuffDef(shieldSupportBuff); }
                if (switches[Names[7]].Value) { slowBuff = ScriptableObject.CreateInstance<BuffDef>(); slowBuff.name = "MELREVEX_CARBONIZER_SLOW"; slowBuff.isDebuff = true; slowBuff.canStack = false; slowBuff.buffColor = new Color(.3f, .75f, 1f);
                    try { slowBuff.iconSprite = Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/Common/bdSlow50.asset").WaitForCompletion().iconSprite; }
                    catch (Exception e) { Log.Warning("Carbonizer slow icon unavailable: " + e.Message); }
                    ContentAddition.AddBuffDef(slowBuff); }
                Destroy(gameObject); } }
        /// <summary>
        /// Saved tooltip and image state of a buff icon, so it can be returned to how it was after
        /// the icon stops showing the shield buff.
        /// </summary>
        private sealed class ShieldTooltip : MonoBehaviour {
            internal TooltipProvider Provider; internal bool Applied, Created; internal string TitleToken, BodyToken, Title, BodyText;
            internal bool WasEnabled, Raycast; internal Image Image;
            internal void Restore() {
                if (!Applied) return;
                // A provider this code added ends up disabled; an existing one gets its own
                // enabled flag back.
                if (Provider) { Provider.titleToken = TitleToken; Provider.bodyToken = BodyToken; Provider.overrideTitleText = Title; Provider.overrideBodyText = BodyText; Provider.enabled = !Created && WasEnabled; }
                if (Image) Image.raycastTarget = Raycast; Applied = false;
            }
            void OnDisable() => Restore();
        }
        /// <summary>
        /// Server-side helper on a deployed shield: it records the shield's team, finds the dome
        /// collider, pushes enemies out once and keeps the ally buff recipients current until the
        /// shield leaves its deployed state.
        /// </summary>
        private sealed class BubbleSupport : MonoBehaviour {
            private Collider dome; private TeamIndex team = TeamIndex.None; private bool ready;
            internal void Initialize(EntityState state) {
                ProjectileController controller = GetComponent<ProjectileController>();
                if (!controller || !controller.teamFilter) { enabled = false; return; }
                team = controller.teamFilter.teamIndex;
                ChildLocator locator = GetComponent<ChildLocator>();
                string childName = SurvivorSettings.Read(state, "childLocatorString") as string;
                Transform fullDome = locator && !string.IsNullOrEmpty(childName) ? locator.FindChild(childName) : null;
                // Takes the enabled collider with the largest bounds under the child named by the
                // state, so it finds the dome rather than smaller colliders. Without one the
                // component is disabled and never registered.
                if (fullDome) dome = fullDome.GetComponentsInChildren<Collider>().Where(c => c.enabled).OrderByDescending(c => c.bounds.extents.sqrMagnitude).FirstOrDefault();
                if (!dome) { Log.Warning("Bubble Shield support could not find the active dome collider."); enabled = false; return; }
                ready = true; bubbles.Add(this);
                if (ConfigManager.Get<bool>(shieldPush)) PushEnemies();
                RefreshShieldRecipients(true);
            }
            /// <summary>
            /// A body counts as inside only while the dome is active and the body is alive. A
            /// non-convex mesh is treated as a sphere around its bounds centre with the larger
            /// horizontal extent as radius. Other colliders count a core position within 0.05 m of
            /// the nearest collider point; for a position inside the collider that point is the
            /// position itself.
            /// </summary>
            internal bool Contains(CharacterBody body) {
                if (!ready || !dome || !dome.enabled || !dome.gameObject.activeInHierarchy || !body || !body.healthComponent || !body.healthComponent.alive) return false;
                Vector3 point = body.corePosition;
                if (dome is MeshCollider mesh && !mesh.convex) {
                    Bounds bounds = dome.bounds;
                    float radius = Math.Max(bounds.extents.x, bounds.extents.z);
                    return (point - bounds.center).sqrMagnitude <= radius * radius;
                }
                return (dome.ClosestPoint(point) - point).sqrMagnitude <= .0025f;
            }
            internal bool Covers(CharacterBody body) => body && body.teamComponent && body.teamComponent.teamIndex == team && Contains(body);
            /// <summary>
            /// Server only: each enemy inside the dome gets one outward push, horizontal plus a 0.2
            /// upward part, normalized and scaled by the push speed. An enemy at the centre is
            /// pushed along the shield's forward direction, and knock-up immunity is respected.
            /// </summary>
            private void PushEnemies() {
                if (!NetworkServer.active || ConfigManager.Get<float>(shieldPushSpeed) <= 0) return;
                TeamMask enemies = TeamMask.GetEnemyTeams(team);
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) {
                    if (!body || !body.teamComponent || !enemies.HasTeam(body.teamComponent.teamIndex) || !Contains(body)) continue;
                    Vector3 outward = body.corePosition - dome.bounds.center; outward.y = 0;
                    if (outward.sqrMagnitude < .001f) outward = transform.forward; outward = outward.normalized;
                    PhysForceInfo force = new PhysForceInfo { force = (outward + Vector3.up * .2f).normalized * ConfigManager.Get<float>(shieldPushSpeed),
                        massIsOne = true, ignoreGroundStick = true, disableAirControlUntilCollision = true, respectKnockupImmune = true };
                    body.healthComponent.TakeDamageForce(force);
                }
            }
            /// <summary>
            /// Removes itself when the shield's state is no longer Deployed; OnDestroy then
            /// unregisters it and rebuilds the recipient set at once so the buff drops without
            /// waiting for a scan.
            /// </summary>
            private void FixedUpdate() {
                if (!NetworkServer.active) return;
                EntityStateMachine machine = GetComponent<EntityStateMachine>();
                if (!machine || machine.state == null || machine.state.GetType() != State("EngiBubbleShield.Deployed")) { Destroy(this); return; }
                RefreshShieldRecipients(false);
            }
            private void OnDestroy() { bubbles.Remove(this); if (NetworkServer.active) RefreshShieldRecipients(true); }
        }
    }
}
