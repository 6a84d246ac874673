/*
 * Reworks MUL-T's eight skills and base stats through Harmony patches driven by config entries.
 * Init binds on/off switches and defers Load until the game has loaded. Load finds each enabled
 * skill's SkillDefs on the body prefab, binds per-skill settings into a Profile, and patches only
 * the game methods those profiles need. Skill-state entry prefixes open a thread-static scope
 * holding the active profile, body and skill index, which later hooks on bullets, projectiles,
 * overlap attacks and damage read to rescale values; a finalizer then restores the previous scope.
 * Transpilers splice calls into game IL for nailgun spin-up, saw tick rate, buff stats and sprint
 * cancelling.
 */
using BepInEx.Configuration;
using Config;
using EntityStates;
using EntityStates.Toolbot;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using Tweaks.ModCompatibility;
using Tweaks.Survivors;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static Config.ConfigManager;

namespace Tweaks.Survivors;

internal static class MULT {
    private const string Root = "Survivors - 04 MUL-T";
    private const string StatsSection = "Survivor-Stats - 04 MUL-T";
    /// <summary>
    /// Names, States and Activations are parallel arrays, and their position is the skill index
    /// used everywhere below: 0 nailgun, 1 rebar, 2 scrap launcher, 3 saw, 4 canister, 5 transport,
    /// 6 retool, 7 power mode.
    /// </summary>
    private static readonly string[] Names = new[] { "Auto-Nailgun", "Rebar Puncher", "Scrap Launcher", "Power-Saw", "Blast Canister", "Transport Mode", "Retool", "Power Mode" };
    /// <summary>
    /// State types whose OnEnter is patched. They differ from Activations only for the rebar, whose
    /// SkillDef starts ChargeSpear while the damage is set on FireSpear.
    /// </summary>
    private static readonly string[] States = new[] { nameof(FireNailgun), nameof(FireSpear), nameof(FireGrenadeLauncher), nameof(FireBuzzsaw), nameof(AimStunDrone), nameof(ToolbotDash), nameof(StartToolbotStanceSwap), nameof(ToolbotDualWieldStart) };
    /// <summary>
    /// State names a SkillDef's activation state is matched against to find the definitions
    /// belonging to each index.
    /// </summary>
    private static readonly string[] Activations = new[] { nameof(FireNailgun), nameof(ChargeSpear), nameof(FireGrenadeLauncher), nameof(FireBuzzsaw), nameof(AimStunDrone), nameof(ToolbotDash), nameof(StartToolbotStanceSwap), nameof(ToolbotDualWieldStart) };
    /// <summary>
    /// Holds the first profile found for each index, so ContainsKey(i) is the test for whether
    /// skill i was loaded and patched.
    /// </summary>
    private static readonly Dictionary<int, Profile> profiles = [];
    /// <summary>
    /// Every profile, including extra SkillDefs that share an index; Apply walks this list so each
    /// definition gets its settings.
    /// </summary>
    private static readonly List<Profile> allProfiles = [];
    private static readonly string[] PrimaryTokens = ["TOOLBOT_PRIMARY_NAME", "TOOLBOT_PRIMARY_ALT1_NAME", "TOOLBOT_PRIMARY_ALT2_NAME", "TOOLBOT_PRIMARY_ALT3_NAME"];
    /// <summary>
    /// Lets the SkillDef stock patches find the profile of whichever definition the game is
    /// currently asking about.
    /// </summary>
    private static readonly Dictionary<SkillDef, Profile> definitions = [];
    private static readonly Dictionary<string, ConfigEntry<bool>> switches = [];
    /// <summary>
    /// Method handles of OnEnter methods already patched. Patch consults it so that an OnEnter
    /// reached again, for example through the power-mode loop or an inherited method, is not
    /// patched twice.
    /// </summary>
    private static readonly HashSet<RuntimeMethodHandle> patchedEntries = [];
    /// <summary>
    /// Keyed weakly on the attack object, so a marker is dropped together with the OverlapAttack
    /// that a saw or dash state owns.
    /// </summary>
    private static readonly ConditionalWeakTable<OverlapAttack, MeleeMarker> melee = [];
    /// <summary>
    /// Spin is stored per state machine rather than per state, so it survives between successive
    /// FireNailgun states on the same body.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityStateMachine, NailgunSpin> nailgunSpins = [];
    private static ConfigEntry<bool> enabled, statsEnabled, rapid, icbm, jump, reload, nailgunSpinEnabled;
    private static ConfigEntry<int> scrapSpeed, barrierConversion, bombletDamage, bombletCount, transportArmour, transportSpeed, ramBonus, powerArmour, powerSlow, powerDamage;
    private static ConfigEntry<float> swapTime, nailgunSpinUpTime, nailgunSpinDownDelay, nailgunSpinDownTime, nailgunInitialRate, nailgunFullRate, nailgunInitialSpread, nailgunFullSpread;
    private static CharacterBody prefabBody;
    private static SurvivorSettings.Stats stats;
    private static Harmony harmony;
    private static BuffDef powerPenalty, powerBonus;
    private static float nativeSlow;
    private static MethodInfo jumpVelocity;
    /// <summary>
    /// These four fields form the scope opened by BeforeEnter or BeforeImpact and restored by
    /// EndScope. They are per thread, so nested or concurrent state entries on other threads do not
    /// see each other's values.
    /// </summary>
    [ThreadStatic] private static Profile active;
    [ThreadStatic] private static CharacterBody activeBody;
    /// <summary>
    /// Set while AfterProjectile fires the extra ICBM rockets, so BeforeProjectile neither
    /// multiplies their already-scaled damage again nor spawns further volleys.
    /// </summary>
    [ThreadStatic] private static bool extraRocket;
    [ThreadStatic] private static int activeIndex;

    /// <summary>
    /// Resolves a toolbot state type by name from the game assembly. It returns null when no such
    /// type exists, which Load checks before patching.
    /// </summary>
    private static Type State(string name) => typeof(EntityState).Assembly.GetType("EntityStates.Toolbot." + name);
    /// <summary>
    /// Unity's bool conversion makes this false when either body is missing or destroyed, including
    /// before Load has set prefabBody.
    /// </summary>
    private static bool IsMULT(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
    private static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
    /// <summary>
    /// Reads the state's authority flag reflectively. Any result other than a bool counts as not
    /// having authority.
    /// </summary>
    private static bool Authority(EntityState state) => (SurvivorSettings.Read(state, "isAuthority") as bool?).GetValueOrDefault();

    private static bool HasState(CharacterBody body, string name) =>
        body && body.GetComponents<EntityStateMachine>().Any(machine => machine.state?.GetType().Name == name);

    /// <summary>
    /// True only when Power Mode was loaded, the body is MUL-T, and any of its state machines is in
    /// a state derived from ToolbotDualWieldBase.
    /// </summary>
    private static bool InPowerMode(CharacterBody body) =>
        profiles.ContainsKey(7)
        && IsMULT(body)
        && body.GetComponents<EntityStateMachine>().Any(machine => State(nameof(ToolbotDualWieldBase)).IsInstanceOfType(machine.state));

    /// <summary>
    /// With a Damage Bonus of 50 this returns 1.5 in power mode; outside power mode it returns 1.
    /// </summary>
    private static float PrimaryMultiplier(CharacterBody body) => InPowerMode(body) ? 1f + Get(powerDamage) / 100f : 1f;

    /// <summary>
    /// The nailgun's final burst and spin-down states are not in States, so they map to the nailgun
    /// profile explicitly, and the actual stance-swap state maps to Retool. Any other name absent
    /// from States gives index -1, which no profile has, so the result is null.
    /// </summary>
    private static Profile ForState(EntityState state) {
        string name = state?.GetType().Name;
        if (name is nameof(NailgunFinalBurst) or nameof(NailgunSpinDown))
            return profiles.TryGetValue(0, out var nailgun) ? nailgun : null;
        if (name == nameof(ToolbotStanceSwap))
            return profiles.TryGetValue(6, out var stance) ? stance : null;
        int index = Array.IndexOf(States, name);
        return profiles.TryGetValue(index, out var profile) ? profile : null;
    }

    /// <summary>
    /// Resolves the target by name and optional argument types, throwing MissingMethodException
    /// when the type or method is absent, which Load's catch turns into a warning. Prefix, postfix
    /// and finalizer are looked up by name among MULT's own methods.
    /// </summary>
    private static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null) {
        var target = (type == null ? null : AccessTools.Method(type, method, args)) ?? throw new MissingMethodException(type?.FullName, method);
        if (method == nameof(EntityState.OnEnter) && !patchedEntries.Add(target.MethodHandle)) return;
        harmony.Patch(target,
            prefix == null ? null : new HarmonyMethod(typeof(MULT), prefix),
            postfix == null ? null : new HarmonyMethod(typeof(MULT), postfix),
            null,
            finalizer == null ? null : new HarmonyMethod(typeof(MULT), finalizer));
    }

    /// <summary>
    /// Only startup switches are bound here. All other settings and every patch wait for
    /// RoR2Application.onLoad, and nothing is hooked when the master switch is off.
    /// </summary>
    internal static void Init() {
        SurvivorSettings.BindGeneral();
        enabled = BindStartupBool(Root, "Changes Enabled", true, "Enable MUL-T changes. Restart to apply. Vanilla: False.");
        statsEnabled = BindStartupBool(StatsSection, "Changes Enabled", true, "Enable MUL-T stat changes. Restart to apply. Vanilla: False.");
        foreach (var name in Names) switches[name] = BindStartupBool("Survivors - 04 MUL-T - " + name, "Changes Enabled", true, "Enable " + name + " changes. Restart to apply. Vanilla: False.");
        if (enabled.Value) RoR2Application.onLoad += Load;
    }

    /// <summary>
    /// Runs once after the game has loaded. An exception at any point stops the remaining setup and
    /// is logged as a single warning.
    /// </summary>
    private static void Load() {
        try {
            prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Toolbot/ToolbotBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
            harmony = new Harmony("quameTia.sybeVia.Survivors.MULT");

            // The stats are applied to the prefab now, and the CharacterBody.Awake postfix applies
            // them again to every MUL-T body that spawns.
            if (statsEnabled.Value) {
                SurvivorSettings.Float(StatsSection, "Armour", 20f, prefabBody.baseArmor, "Base armour.", -10000f);
                stats = new SurvivorSettings.Stats(StatsSection, prefabBody, new Dictionary<string, float> { { "baseAcceleration", 50f } });
                stats.Apply(prefabBody);
                Patch(typeof(CharacterBody), "Awake", postfix: nameof(AfterBodyAwake));
            }

            // Collects every SkillDef variant from all of the prefab's skill slots, dropping empty
            // entries and duplicates that appear in more than one slot.
            var variants = prefabBody.GetComponents<GenericSkill>()
                .Where(slot => slot.skillFamily)
                .SelectMany(slot => slot.skillFamily.variants.Select(v => v.skillDef))
                .Where(d => d)
                .Distinct()
                .ToArray();

            // For each enabled skill, each matching definition gets its own profile and
            // LookingGlass entry, and the handler state's OnEnter is patched once for the whole
            // index.
            for (int i = 0; i < Names.Length; i++) {
                if (!switches[Names[i]].Value) continue;
                Type handler = State(States[i]);
                // A definition matches either by its activation state or by the handler state
                // name, which for the rebar catches both ChargeSpear and FireSpear definitions.
                var defs = variants.Where(d => d.activationState.stateType?.Name == Activations[i] || d.activationState.stateType?.Name == States[i]).ToArray();
                if (defs.Length == 0 || handler == null) {
                    RaldaLio.Log.Warning("MUL-T skill unavailable: " + Names[i]);
                    continue;
                }
                foreach (var definition in defs) {
                    var profile = new Profile { Index = i, Skill = new SurvivorSettings.Skill("Survivors - 04 MUL-T - " + Names[i], definition, handler, switches[Names[i]]) };
                    Bind(profile);
                    profile.Skill.Loaded = true;
                    // Only the first definition becomes the index's main profile. Later ones are
                    // still reachable through allProfiles and definitions.
                    if (!profiles.ContainsKey(i)) profiles[i] = profile;
                    allProfiles.Add(profile);
                    definitions[definition] = profile;
                    ModCompatibility.LookingGlassSkillStats.Register(definition, () => Extra(profile),
                        () => profile.Skill.Proc == null ? 0f : Get(profile.Skill.Proc),
                        i < 4 ? PrimaryTokens[i] : null);
                }
                Patch(handler, "OnEnter", nameof(BeforeEnter), nameof(AfterEnter), nameof(EndScope));
            }

            // The stock rules (require all, recharge all, consume all) are patched on the shared
            // SkillDef methods only when at least one profile exists.
            if (profiles.Count > 0) {
                Patch(typeof(SkillDef), "HasRequiredStockAndDelay", postfix: nameof(AfterRequired));
                Patch(typeof(SkillDef), nameof(SkillDef.GetRechargeStock), postfix: nameof(AfterRecharge));
                Patch(typeof(SkillDef), nameof(SkillDef.OnExecute), nameof(BeforePayment), null, nameof(AfterPayment));
            }
            if (profiles.ContainsKey(0) || profiles.ContainsKey(7)) {
                // Opening a scope around FireBullet and the final burst lets BeforeBullet, running
                // inside them, know which body fired and that it was the nailgun.
                Patch(State(nameof(BaseNailgunState)), "FireBullet", nameof(BeforeEnter), null, nameof(EndScope));
                Patch(State(nameof(NailgunFinalBurst)), nameof(EntityState.OnEnter), nameof(BeforeEnter), null, nameof(EndScope));
                if (profiles.ContainsKey(0)) {
                    PatchSprint(typeof(FireNailgun));
                    Patch(typeof(FireNailgun), nameof(EntityState.OnExit), null, nameof(EndNailgunSpin));
                    // The spin-up transpiler rewrites the refire timing and spread inside
                    // FireNailgun.FixedUpdate, and the crosshair transpiler stops bloom from
                    // showing on the crosshair.
                    harmony.Patch(AccessTools.Method(typeof(FireNailgun), nameof(EntityState.FixedUpdate)),
                        transpiler: new HarmonyMethod(typeof(MULT), nameof(NailgunSpinIL)));
                    harmony.Patch(AccessTools.Method(typeof(CrosshairController), "SetCrosshairSpread"),
                        transpiler: new HarmonyMethod(typeof(MULT), nameof(NailgunCrosshairIL)));
                }
            }
            // Power Mode fires the primaries itself, so any primary state lacking its own profile
            // still gets a scope; that scope carries the body and index, and its profile is null.
            if (profiles.ContainsKey(7)) {
                for (int i = 0; i < 4; i++) if (!profiles.ContainsKey(i)) Patch(State(States[i]), nameof(EntityState.OnEnter), nameof(BeforeEnter), nameof(AfterEnter), nameof(EndScope));
            }
            // The hooks below are patched only for the indices whose damage path goes through each
            // attack kind: overlap attacks for saw and dash, bullets for nailgun and rebar,
            // projectiles for scrap and canister, with power mode needing all three.
            if (profiles.ContainsKey(3) || profiles.ContainsKey(5) || profiles.ContainsKey(7)) Patch(typeof(OverlapAttack), nameof(OverlapAttack.Fire), nameof(BeforeOverlap), null, nameof(AfterOverlap));
            if (profiles.ContainsKey(0) || profiles.ContainsKey(1) || profiles.ContainsKey(7)) Patch(typeof(BulletAttack), nameof(BulletAttack.Fire), nameof(BeforeBullet), args: Type.EmptyTypes);
            if (profiles.ContainsKey(2) || profiles.ContainsKey(4) || profiles.ContainsKey(7)) {
                Patch(typeof(ProjectileManager), nameof(ProjectileManager.FireProjectile), nameof(BeforeProjectile), nameof(AfterProjectile), args: [typeof(FireProjectileInfo)]);
                Patch(typeof(ProjectileController), "Start", nameof(BeforeProjectileStart));
                Patch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage), nameof(BeforeProjectileDamage));
            }
            // Bomblet damage is applied to child projectiles as the canister explosion creates
            // them.
            if (profiles.ContainsKey(4)) Patch(typeof(ProjectileExplosion), "InitializeChild", postfix: nameof(AfterChild));
            if (profiles.ContainsKey(3)) {
                // Rewrites the saw's tick frequency, and the server damage event grants barrier
                // from saw hits.
                harmony.Patch(AccessTools.Method(State(nameof(FireBuzzsaw)), nameof(EntityState.FixedUpdate)), transpiler: new HarmonyMethod(typeof(MULT), nameof(SawFrequencyIL)));
                GlobalEventManager.onServerDamageDealt += OnDamageDealt;
            }
            if (profiles.ContainsKey(5)) {
                Patch(State(nameof(ToolbotDashImpact)), nameof(EntityState.OnEnter), nameof(BeforeImpact), null, nameof(EndScope));
                Patch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage), nameof(BeforeImpactDamage));
                Patch(State(nameof(ToolbotDash)), nameof(EntityState.FixedUpdate), null, nameof(AfterTransportTick));
                // The jump method is fetched once here and invoked reflectively from
                // AfterTransportTick.
                jumpVelocity = AccessTools.Method(typeof(GenericCharacterMain), "ApplyJumpVelocity");
            }
            if (profiles.ContainsKey(6)) Patch(State(nameof(ToolbotStanceSwap)), nameof(EntityState.OnEnter), nameof(BeforeEnter), nameof(AfterEnter), nameof(EndScope));
            // RecalculateStats is transpiled so buff armour and slow constants can be replaced
            // while transport or power mode is active.
            if (profiles.ContainsKey(5) || profiles.ContainsKey(7)) harmony.Patch(AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), transpiler: new HarmonyMethod(typeof(MULT), nameof(StatsIL)));
            if (profiles.ContainsKey(7)) PatchSprint(State(nameof(ToolbotDualWieldBase)));
            // Apply reruns whenever effective settings change, so definitions, keywords and text
            // follow live config edits.
            EffectiveSettingsChanged += Apply;
            Apply();
        } catch (Exception error) { RaldaLio.Log.Warning("MUL-T changes could not be loaded: " + error); }
    }

    /// <summary>
    /// Binds the config entries for one profile and records its native coefficients, which later
    /// damage ratios divide by.
    /// </summary>
    private static void Bind(Profile p) {
        var skill = p.Skill;
        int index = p.Index;
        // Passes extra values only for certain indices: 2 for the scrap launcher, true for saw,
        // transport and retool, and baseDuration as the duration field for transport.
        skill.Bind(index switch { 2 => 2f, _ => null }, null, index is 3 or 5 or 6 ? true : null,
            durationField: index == 5 ? "baseDuration" : null);
        if (index <= 5) {
            // The saw's coefficients are per second, so dividing by its fire frequency gives the
            // per-hit value. For example, a per-second coefficient of 10 at 5 hits per second
            // gives 2 per hit. The frequency is clamped to at least 0.001 to avoid dividing by
            // zero.
            float frequency = index == 3 ? Math.Max(0.001f, SurvivorSettings.Value(skill.Sample, "baseFireFrequency", 5f)) : 1f;
            p.NativeDamage = SurvivorSettings.Value(p.Skill.Sample,
                index == 3 ? "damageCoefficientPerSecond" : index == 5 ? "chargeDamageCoefficient" : "damageCoefficient", 1f) / frequency;
            p.NativeProc = SurvivorSettings.Value(p.Skill.Sample, index == 3 ? "procCoefficientPerSecond" : "procCoefficient", 1f) / frequency;
            if (index == 2 || index == 4) {
                // Both projectile skills need their prefab; without it the skill cannot be tuned,
                // so the missing member error aborts Load.
                p.Projectile = SurvivorSettings.Read(p.Skill.Sample, "projectilePrefab") as GameObject;
                if (!p.Projectile) throw new MissingMemberException("Projectile unavailable for " + Names[index]);
                // For projectile skills the proc coefficient lives on the projectile, so it
                // replaces the value read from the state.
                p.NativeProc = p.Projectile.GetComponent<ProjectileController>().procCoefficient;
            }
            if (index == 0) {
                skill.Falloff = ConfigManager.Bind(skill.Section, "Damage Falloff", SurvivorSettings.BulletFalloff.Default,
                    "Damage falloff over distance. Vanilla: Default.");
                nailgunSpinEnabled = SurvivorSettings.Bool(skill.Section, "Spin-Up Enabled", true,
                    description: "Ramp up sustained fire rate and accuracy while holding the trigger.");
                nailgunSpinUpTime = SurvivorSettings.Float(skill.Section, "Spin-Up Time", 5f, 0f,
                    "Seconds of sustained fire to reach full spin.", 0.01f);
                nailgunSpinDownDelay = SurvivorSettings.Float(skill.Section, "Spin-Down Delay", 0.5f, 0f,
                    "Seconds after sustained fire ends before spin begins to decay.");
                nailgunSpinDownTime = SurvivorSettings.Float(skill.Section, "Spin-Down Time", 1f, 0f,
                    "Seconds to lose full spin once it begins to decay.", 0.01f);
                nailgunInitialRate = SurvivorSettings.Float(skill.Section, "Initial Fire Rate (%)", 75f, 100f,
                    "Starting fire rate as a percentage of normal sustained fire rate.", 1f);
                nailgunFullRate = SurvivorSettings.Float(skill.Section, "Full Spin Fire Rate (%)", 150f, 100f,
                    "Fire rate at full spin as a percentage of normal sustained fire rate.", 1f);
                nailgunInitialSpread = SurvivorSettings.Float(skill.Section, "Initial Spread (%)", 125f, 100f,
                    "Starting spread as a percentage of normal sustained-fire spread.");
                nailgunFullSpread = SurvivorSettings.Float(skill.Section, "Full Spin Spread (%)", 50f, 100f,
                    "Spread at full spin as a percentage of normal sustained-fire spread.");
            }
            // Damage settings are stored as percentages, so every consumer below divides by 100.
            // The scrap launcher and rebar get their own defaults of 400 and 700, and the saw's
            // damage is marked as periodic.
            skill.BindDamage(p.NativeDamage * 100f, index == 2 ? 400f : index == 1 ? 700f : null,
                p.NativeProc, index == 3);
            // The default interval is the reciprocal of the saw frequency; for example, 5 hits per
            // second gives 0.2 seconds.
            if (index == 3) skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", 1f / frequency, 1f / frequency,
                "Seconds between damage ticks before attack speed is applied.", 0.001f);
        }
        if (index == 2) {
            float speed = ProjectileSpeed(p.Projectile);
            // The native speed is read from the projectile prefab. BeforeProjectile writes this
            // setting into each rocket's speed override.
            scrapSpeed = SurvivorSettings.Int(skill.Section, "Projectile Speed (m/s)", 120, (int)speed, "Initial projectile speed in metres per second.", 0);
            rapid = SurvivorSettings.Bool(skill.Section, "Cooldown Scales With Attack Speed", false,
                (SurvivorSettings.Read(skill.Definition, nameof(SkillDef.attackSpeedBuffsRestockSpeed)) as bool?).GetValueOrDefault(),
                description: "Recharge stocks faster as attack speed increases.");
            icbm = SurvivorSettings.Bool(skill.Section, "ICBM Synergy", true,
                description: "Pocket I.C.B.M. adds two rockets to each shot and increases their damage with additional stacks.");
            BindArea(p);
        }
        if (index == 3) barrierConversion = SurvivorSettings.Int(skill.Section, "Damage To Barrier Conversion (%)", 20, 0,
            "Damage dealt by Power-Saw gained as barrier.", 0);
        if (index == 4) {
            skill.BindProjectileSpeed(p.Projectile, 1f);
            var explosion = p.Projectile.GetComponent<ProjectileExplosion>()
                ?? throw new MissingMemberException("Blast Canister explosion unavailable.");
            // The native bomblet damage combines the canister coefficient with the explosion's
            // child multiplier. For example, 2.0 × 0.22 × 100 gives 44.
            bombletDamage = SurvivorSettings.Int(skill.Section, "Bomblet Damage (%)", 44,
                (int)Math.Round(p.NativeDamage * explosion.childrenDamageCoefficient * 100f), "Damage per bomblet as a percentage of base damage.", 0);
            bombletCount = SurvivorSettings.Int(skill.Section, "Bomblet Count", 6, explosion.childrenCount,
                "Number of bomblets released by the canister.", 0);
            BindArea(p);
        }
        if (index == 5) {
            transportArmour = SurvivorSettings.Int(skill.Section, "Armour", 200, 200, "Armour gained during Transport Mode.", 0);
            // A speed multiplier of 3.2 converts to a native speed bonus of (3.2 − 1) × 100 =
            // 220%.
            var native = (int)Math.Round((SurvivorSettings.Value(skill.Sample, "speedMultiplier", 3.2f) - 1f) * 100f);
            transportSpeed = SurvivorSettings.Int(skill.Section, "Speed Bonus (%)", 220, native, "Movement speed gained during Transport Mode.");
            // The native ram bonus is the knockback coefficient divided by the ordinary charge
            // coefficient, with the divisor floored at 0.001. When the field is absent the
            // fallback of four times the damage gives 4.
            ramBonus = SurvivorSettings.Int(skill.Section, "Large Enemy Ram Damage Bonus", 4,
                (int)Math.Round(SurvivorSettings.Value(skill.Sample, "knockbackDamageCoefficient", p.NativeDamage * 4f) / Math.Max(0.001f, p.NativeDamage)),
                "Damage multiplier when ramming a large enemy and ending Transport Mode.");
            jump = SurvivorSettings.Bool(skill.Section, "Allow Jumping", false, description: "Allow jumping during Transport Mode.");
        }
        if (index == 6) {
            // A fresh stance-swap state instance is created only to read its baseDuration default.
            object native = EntityStateCatalog.InstantiateState(State(nameof(ToolbotStanceSwap)));
            swapTime = SurvivorSettings.Float(skill.Section, "Swap Time", 0.4f, SurvivorSettings.Value(native, "baseDuration", 0.5f),
                "Time to swap primaries in seconds, before attack speed is applied.", 0f);
            reload = SurvivorSettings.Bool(skill.Section, "Reload Primaries", true, description: "Fully reload both primary weapons when swapping.");
        }
        if (index == 7) {
            powerPenalty = SurvivorSettings.Read(p.Skill.Sample, "penaltyBuff") as BuffDef;
            powerBonus = SurvivorSettings.Read(p.Skill.Sample, "bonusBuff") as BuffDef;
            // nativeSlow feeds the Slow Coefficient default, so an unrecognised penalty buff gives
            // a native value of 0.
            nativeSlow = BuffSlow(powerPenalty);
            powerArmour = SurvivorSettings.Int(skill.Section, "Armour", 100, 100, "Armour gained during Power Mode.", 0);
            // The speed multiplier is 1 / (1 + slow), so 50 gives 1 / 1.5, or 66.7% speed, which
            // matches the description.
            powerSlow = SurvivorSettings.Int(skill.Section, "Slow Coefficient (%)", 50, (int)Math.Round(nativeSlow * 100f),
                "Movement slow coefficient during Power Mode. 50 gives 66.7% movement speed.", 0);
            powerDamage = SurvivorSettings.Int(skill.Section, "Damage Bonus (%)", 50, 0, "Extra primary weapon damage during Power Mode.", 0);
        }
    }

    /// <summary>
    /// Only the three stock slow buffs are recognised; any other buff, or none, counts as no slow.
    /// </summary>
    private static float BuffSlow(BuffDef buff) {
        if (!buff) return 0f;
        if (buff == RoR2Content.Buffs.Slow50) return 0.5f;
        if (buff == RoR2Content.Buffs.Slow60) return 0.6f;
        return buff == RoR2Content.Buffs.Slow80 ? 0.8f : 0f;
    }

    /// <summary>
    /// Takes the first component on the prefab that has a float desiredForwardSpeed, and throws if
    /// none has one so Load aborts.
    /// </summary>
    private static float ProjectileSpeed(GameObject prefab) {
        foreach (var component in prefab.GetComponents<Component>())
            if (SurvivorSettings.Read(component, "desiredForwardSpeed") is float speed) return speed;
        throw new MissingMemberException("Projectile speed unavailable for " + prefab.name);
    }

    /// <summary>
    /// Prefabs without a ProjectileExplosion leave Radius and Area unbound, and
    /// BeforeProjectileStart then skips those overrides.
    /// </summary>
    private static void BindArea(Profile p) {
        var explosion = p.Projectile.GetComponent<ProjectileExplosion>();
        if (!explosion) return;
        p.Skill.Radius = SurvivorSettings.Float(p.Skill.Section, "AOE Radius", explosion.blastRadius, explosion.blastRadius, "Explosion radius in metres.", 0f);
        // The game's falloff enum is mapped by name; a name with no match in AreaFalloff defaults
        // to None.
        var native = System.Enum.TryParse(explosion.falloffModel.ToString(), out SurvivorSettings.AreaFalloff value) ? value : SurvivorSettings.AreaFalloff.None;
        p.Skill.Area = ConfigManager.Bind(p.Skill.Section, "AOE Damage Falloff", native, "Damage falloff from the centre of the explosion. Vanilla: " + native + ".");
    }

    /// <summary>
    /// Re-applies the settings that are baked into the prefab and SkillDefs rather than read at use
    /// time.
    /// </summary>
    private static void Apply() {
        if (stats != null && prefabBody) stats.Apply(prefabBody);
        foreach (var p in allProfiles) {
            p.Skill.ApplyDefinition();
            if (p.Index == 2) {
                SurvivorSettings.Write(p.Skill.Definition, nameof(RoR2.Skills.SkillDef.attackSpeedBuffsRestockSpeed), Get(rapid));
                p.Skill.SetKeyword("KEYWORD_RAPID", Get(rapid));
            }
            if (p.Index == 4) p.Skill.SetKeyword("KEYWORD_STUNNING", true);
            // The description is built lazily from the current settings, so Description runs again
            // whenever the text is requested.
            SurvivorSettings.SetDescription(p.Skill, "MELREVEX_MULT_" + p.Index + "_DESCRIPTION", () => Description(p));
        }
        // The Rapid keyword text is registered only when the scrap launcher was loaded.
        if (profiles.ContainsKey(2)) SurvivorSettings.SetText("KEYWORD_RAPID", () => "<style=cKeywordName>Rapid</style><style=cSub>Cooldown is reduced by attack speed.</style>");
    }

    private static void AfterBodyAwake(CharacterBody __instance) {
        if (IsMULT(__instance) && stats != null) stats.Apply(__instance);
    }

    /// <summary>
    /// Builds the skill text from live config values. The damage text is empty when the profile has
    /// no damage entry, and the interval counts as 0 when unset.
    /// </summary>
    private static string Description(Profile p) {
        var skill = p.Skill;
        var damage = skill.Damage == null ? "" : SurvivorSettings.DamageText(Get(skill.Damage), skill.Interval == null ? 0f : Get(skill.Interval), skill.Periodic);
        var effect = p.Index switch {
            0 => "Rapidly fire nails for " + damage + ". "
                + (Get(nailgunSpinEnabled) ? "Hold to increase fire rate and tighten spread over "
                   + SurvivorSettings.Utility(SurvivorSettings.Number(Get(nailgunSpinUpTime)) + "s") + ". " : "")
                + "Releasing the button fires a final burst.",
            1 => "Fire a piercing rebar for " + damage + ".",
            2 => (Get(rapid) ? SurvivorSettings.Utility("Rapid. ") : "") + "Fire an explosive rocket for " + damage + ".",
            3 => "Saw through nearby enemies for " + damage + ", gaining " + SurvivorSettings.Utility(SurvivorSettings.Number(Get(barrierConversion)) + "% of damage dealt as barrier") + ".",
            4 => SurvivorSettings.Utility("Stunning. ") + "Launch a canister for " + damage + ". Releases " + SurvivorSettings.Damage(Get(bombletCount) + " bomblets") + " for " + SurvivorSettings.Damage(Get(bombletDamage) + "% damage each") + ".",
            5 => "Zoom forward, gaining " + SurvivorSettings.Utility(Get(transportArmour) + " armour") + " and " + SurvivorSettings.Utility(Get(transportSpeed) + "% movement speed") + ". Ram enemies for " + damage + ". Large enemies take " + SurvivorSettings.Damage(Get(ramBonus) + "× ram damage") + " and end the charge.",
            6 => "Swap your primary weapon and active equipment." + (Get(reload) ? " " + SurvivorSettings.Utility("Fully reload both primary weapons.") : ""),
            _ => "Enter a heavy stance, firing both primary weapons at once. Gain " + SurvivorSettings.Utility(Get(powerArmour) + " armour") + " and " + SurvivorSettings.Damage(Get(powerDamage) + "% primary damage") + ", with " + SurvivorSettings.Utility(SurvivorSettings.Number(100f / (1f + Get(powerSlow) / 100f)) + "% movement speed") + ".",
        };
        return skill.AgileText + effect;
    }

    /// <summary>
    /// Supplies the extra lines shown by LookingGlass. Each line is added only when the matching
    /// setting exists for this profile.
    /// </summary>
    private static string Extra(Profile p) {
        var text = new StringBuilder();
        Action<string, string> line = (key, value) => text.Append("\n" + key + ": " + SurvivorSettings.Utility(value));
        if (p.Index == 0 && Get(nailgunSpinEnabled)) {
            line("Fire Rate", SurvivorSettings.Number(Get(nailgunInitialRate)) + "% → " + SurvivorSettings.Number(Get(nailgunFullRate)) + "% of normal");
            line("Spread", SurvivorSettings.Number(Get(nailgunInitialSpread)) + "% → " + SurvivorSettings.Number(Get(nailgunFullSpread)) + "% of normal");
            line("Spin-Down Delay", SurvivorSettings.Number(Get(nailgunSpinDownDelay)) + "s");
            line("Spin-Down Time", SurvivorSettings.Number(Get(nailgunSpinDownTime)) + "s");
        }
        if (p.Skill.ProjectileSpeed != null) line("Projectile Speed", SurvivorSettings.Number(Get(p.Skill.ProjectileSpeed)) + "m/s");
        if (p.Index == 2) line("Projectile Speed", Get(scrapSpeed) + "m/s");
        if (p.Skill.Interval != null) line("Damage Interval", SurvivorSettings.Number(Get(p.Skill.Interval)) + "s");
        if (p.Skill.Radius != null) line("AOE Radius", SurvivorSettings.Number(Get(p.Skill.Radius)) + "m");
        if (p.Skill.Duration != null) line("Duration", SurvivorSettings.Number(Get(p.Skill.Duration)) + "s");
        if (p.Index == 6) line("Swap Time", SurvivorSettings.Number(Get(swapTime)) + "s");
        return text.ToString();
    }

    private sealed class Profile { internal int Index; internal SurvivorSettings.Skill Skill; internal GameObject Projectile; internal float NativeDamage, NativeProc; }

    /// <summary>
    /// Holds the scope that was active before a patched method ran, so EndScope can restore it even
    /// when an entry happens inside another.
    /// </summary>
    private sealed class Scope { internal Profile Previous; internal CharacterBody Body; internal int Index; }
    /// <summary>
    /// Opens the scope and writes configured values into the state before the original OnEnter
    /// runs, so the game's own code reads the new numbers. It is also used as the prefix of nailgun
    /// FireBullet and final-burst entry.
    /// </summary>
    private static void BeforeEnter(EntityState __instance, out Scope __state) {
        __state = new Scope { Previous = active, Body = activeBody, Index = activeIndex };
        var profile = ForState(__instance);
        var body = Body(__instance);
        // A profile or body is only recorded for MUL-T; for any other body active is null and the
        // writes below are skipped.
        active = IsMULT(body) ? profile : null;
        activeBody = IsMULT(body) ? body : null;
        // The index is set even when no profile was loaded for it, so power-mode primaries still
        // get the damage bonus in BeforeBullet and BeforeProjectile.
        activeIndex = Array.IndexOf(States, __instance.GetType().Name);
        if (__instance.GetType().Name == nameof(NailgunFinalBurst)) activeIndex = 0;
        if (active == null) return;
        var skill = active.Skill;
        // Rebar, scrap and canister read damageCoefficient inside OnEnter, so the percentage is
        // converted to a coefficient here; for example, 400 becomes 4.
        if (active.Index is 1 or 2 or 4) SurvivorSettings.Write(__instance, "damageCoefficient", Get(skill.Damage) / 100f);
        if (active.Index == 5) {
            SurvivorSettings.Write(__instance, "baseDuration", Get(skill.Duration));
            // Speed Bonus 220 becomes a speedMultiplier of 3.2.
            SurvivorSettings.Write(__instance, "speedMultiplier", 1f + Get(transportSpeed) / 100f);
        }
        // StartToolbotStanceSwap also maps to index 6, but only the actual swap state has the
        // baseDuration that is replaced here.
        if (active.Index == 6 && __instance.GetType().Name == nameof(ToolbotStanceSwap)) {
            SurvivorSettings.Write(__instance, "baseDuration", Get(swapTime));
        }
    }

    /// <summary>
    /// Runs as a finalizer, so the previous scope is restored even when the patched method throws.
    /// The exception is returned unchanged and so is still rethrown.
    /// </summary>
    private static Exception EndScope(Scope __state, Exception __exception) {
        active = __state.Previous; activeBody = __state.Body; activeIndex = __state.Index; return __exception;
    }

    /// <summary>
    /// Records what a saw or dash OverlapAttack should deal. Damage is the absolute per-hit value
    /// the saw uses.
    /// </summary>
    private sealed class MeleeMarker { internal Profile Profile; internal CharacterBody Body; internal float Damage; internal int Index; }

    /// <summary>
    /// Fraction runs from 0 to 1. ReleasedAt starts at negative infinity, so the first entry
    /// computes an infinite pause and resets spin to 0.
    /// </summary>
    private sealed class NailgunSpin { internal float Fraction; internal float ReleasedAt = float.NegativeInfinity; }

    /// <summary>
    /// Runs after the original OnEnter, once the state has created its attack and other fields.
    /// </summary>
    private static void AfterEnter(EntityState __instance) {
        var profile = ForState(__instance);
        var body = Body(__instance);
        if (!IsMULT(body)) return;
        int index = Array.IndexOf(States, __instance.GetType().Name);
        // Saw and dash states own an OverlapAttack. Any old marker is removed first because
        // ConditionalWeakTable.Add throws on an existing key.
        if (index is 3 or 5 && SurvivorSettings.Read(__instance, "attack") is OverlapAttack attack) {
            melee.Remove(attack);
            melee.Add(attack, new MeleeMarker { Profile = profile, Body = body, Index = index,
                Damage = profile == null ? attack.damage
                    : SurvivorSettings.Value(__instance, "damageStat", body.damage) * Get(profile.Skill.Damage) / 100f });
        }
        if (profile == null) return;
        if (profile.Index == 0 && __instance is FireNailgun) {
            // Spin decays only after the spin-down delay. For example, released at 10 s with a 0.5
            // s delay and 1 s spin-down time, re-entering at 11 s gives a 0.5 s pause and takes
            // 0.5 off the fraction.
            var spin = nailgunSpins.GetOrCreateValue(__instance.outer);
            float pause = Math.Max(0f, Time.fixedTime - spin.ReleasedAt - Get(nailgunSpinDownDelay));
            spin.Fraction = Mathf.Max(0f, spin.Fraction - pause / Get(nailgunSpinDownTime));
        }
        if (profile.Index == 4) SurvivorSettings.Write(__instance, "projectileBaseSpeed", Get(profile.Skill.ProjectileSpeed));
        // The refill happens only on the authority's copy of the swap, and only the two primary
        // families are refilled and have their recharge timers reset.
        if (profile.Index == 6 && __instance.GetType().Name == nameof(ToolbotStanceSwap) && Get(reload) && Authority(__instance)) {
            foreach (var skill in body.GetComponents<GenericSkill>())
                if (skill.skillFamily && (skill.skillFamily.name == "ToolbotBodyPrimary1" || skill.skillFamily.name == "ToolbotBodyPrimary2")) { skill.stock = skill.maxStock; skill.rechargeStopwatch = 0f; }
        }
    }

    /// <summary>
    /// Records when sustained fire stopped, so AfterEnter can decay spin the next time the nailgun
    /// starts.
    /// </summary>
    private static void EndNailgunSpin(FireNailgun __instance) {
        if (__instance.outer && nailgunSpins.TryGetValue(__instance.outer, out var spin)) spin.ReleasedAt = Time.fixedTime;
    }

    /// <summary>
    /// Called from the FixedUpdate IL with the frame's delta time. It advances spin and returns a
    /// scaled delta, which makes the refire timer run faster or slower. For example, with a 5 s
    /// spin-up, 0.02 s adds 0.004 to the fraction, and at fraction 0 with a 75% initial rate the
    /// returned delta is 0.015.
    /// </summary>
    private static float NailgunRefireDelta(float delta, FireNailgun state) {
        if (!Get(nailgunSpinEnabled) || !state.outer || !nailgunSpins.TryGetValue(state.outer, out var spin)) return delta;
        spin.Fraction = Mathf.Clamp01(spin.Fraction + delta / Get(nailgunSpinUpTime));
        return delta * Mathf.Lerp(Get(nailgunInitialRate), Get(nailgunFullRate), spin.Fraction) / 100f;
    }

    /// <summary>
    /// Scales the bloom angle between the initial and full spread percentages; at fraction 0.5 with
    /// 125% and 50%, the angle is multiplied by 0.875.
    /// </summary>
    private static float NailgunSpread(float angle, FireNailgun state) {
        if (!Get(nailgunSpinEnabled) || !state.outer || !nailgunSpins.TryGetValue(state.outer, out var spin)) return angle;
        return angle * Mathf.Lerp(Get(nailgunInitialSpread), Get(nailgunFullSpread), spin.Fraction) / 100f;
    }

    /// <summary>
    /// After each GetDeltaTime or spreadBloomAngle call, the returned value is still on the stack.
    /// Pushing this and calling the helper replaces it with the adjusted value, so the surrounding
    /// IL is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> NailgunSpinIL(IEnumerable<CodeInstruction> instructions) {
        var deltaTime = AccessTools.Method(typeof(EntityState), "GetDeltaTime");
        var bloomAngle = AccessTools.PropertyGetter(typeof(CharacterBody), nameof(CharacterBody.spreadBloomAngle));
        var rate = AccessTools.Method(typeof(MULT), nameof(NailgunRefireDelta));
        var spread = AccessTools.Method(typeof(MULT), nameof(NailgunSpread));
        bool patchedRate = false, patchedSpread = false;
        foreach (var code in instructions) {
            yield return code;
            if (code.Calls(deltaTime)) {
                patchedRate = true;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, rate);
            } else if (code.Calls(bloomAngle)) {
                patchedSpread = true;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, spread);
            }
        }
        if (!patchedRate || !patchedSpread) RaldaLio.Log.Warning("MUL-T Auto-Nailgun spin-up could not patch both sustained fire rate and spread.");
    }

    /// <summary>
    /// Replaces the instance getter with a static call that takes the same body from the stack, so
    /// the stack shape and any labels on the instruction stay intact.
    /// </summary>
    private static IEnumerable<CodeInstruction> NailgunCrosshairIL(IEnumerable<CodeInstruction> instructions) {
        var bloomAngle = AccessTools.PropertyGetter(typeof(CharacterBody), nameof(CharacterBody.spreadBloomAngle));
        var displayedAngle = AccessTools.Method(typeof(MULT), nameof(DisplayedCrosshairSpread));
        bool patched = false;
        foreach (var code in instructions) {
            if (code.Calls(bloomAngle)) {
                code.opcode = OpCodes.Call;
                code.operand = displayedAngle;
                patched = true;
            }
            yield return code;
        }
        if (!patched) RaldaLio.Log.Warning("MUL-T Auto-Nailgun could not patch crosshair bloom.");
    }

    /// <summary>
    /// Shows no bloom on a MUL-T crosshair while spin-up is on and the nailgun is in the primary or
    /// secondary slot. In every other case the real bloom angle is returned.
    /// </summary>
    private static float DisplayedCrosshairSpread(CharacterBody body) {
        if (IsMULT(body) && Get(nailgunSpinEnabled) && body.skillLocator) {
            var locator = body.skillLocator;
            if (locator.primary?.skillDef?.activationState.stateType == typeof(FireNailgun)
                || locator.secondary?.skillDef?.activationState.stateType == typeof(FireNailgun)) return 0f;
        }
        return body.spreadBloomAngle;
    }

    /// <summary>
    /// Acts only on bullets fired by the scoped body inside a nailgun or rebar scope and tagged
    /// with a primary or secondary damage source.
    /// </summary>
    private static void BeforeBullet(BulletAttack __instance) {
        if (!activeBody || __instance.owner != activeBody.gameObject || activeIndex < 0 || activeIndex > 1) return;
        if (__instance.damageType.damageSource != DamageSource.Primary && __instance.damageType.damageSource != DamageSource.Secondary) return;
        // The power-mode bonus is applied even with no profile, which covers primaries that only
        // run under power mode.
        __instance.damage *= PrimaryMultiplier(activeBody);
        if (active == null) return;
        var skill = active.Skill;
        // The rebar's damage was already set through damageCoefficient, so only the nailgun is
        // rescaled here, by configured over native percentage. A native of 0.7 configured to 70
        // gives a ratio of 1.
        if (active.Index == 0) __instance.damage *= Get(skill.Damage) / Math.Max(0.001f, active.NativeDamage * 100f);
        __instance.procCoefficient = Get(skill.Proc);
        __instance.falloffModel = Get(skill.Falloff) == SurvivorSettings.BulletFalloff.None ? BulletAttack.FalloffModel.None
            : Get(skill.Falloff) == SurvivorSettings.BulletFalloff.Buckshot ? BulletAttack.FalloffModel.Buckshot : BulletAttack.FalloffModel.DefaultBullet;
    }

    /// <summary>
    /// Holds an attack's original damage and proc so they can be put back after Fire.
    /// </summary>
    private sealed class MeleeScope { internal float Damage, Proc; }
    /// <summary>
    /// The marker is looked up by attack object. For the saw, damage is set absolutely from the
    /// marker; for others it is scaled by configured over native percentage.
    /// </summary>
    private static void BeforeOverlap(OverlapAttack __instance, out MeleeScope __state) {
        __state = null;
        if (!melee.TryGetValue(__instance, out var marker)) return;
        __state = new MeleeScope { Damage = __instance.damage, Proc = __instance.procCoefficient };
        if (marker.Index == 3) __instance.damage = marker.Damage * PrimaryMultiplier(marker.Body);
        else if (marker.Profile != null) __instance.damage *= Get(marker.Profile.Skill.Damage) / Math.Max(0.001f, marker.Profile.NativeDamage * 100f);
        if (marker.Profile != null) __instance.procCoefficient = Get(marker.Profile.Skill.Proc);
    }

    /// <summary>
    /// Restoring the originals keeps the multiplications from compounding, because the same
    /// OverlapAttack object is fired repeatedly.
    /// </summary>
    private static Exception AfterOverlap(OverlapAttack __instance, MeleeScope __state, Exception __exception) {
        if (__state != null) { __instance.damage = __state.Damage; __instance.procCoefficient = __state.Proc; }
        return __exception;
    }

    /// <summary>
    /// A copy of the already adjusted fire info, used to launch the ICBM side rockets.
    /// </summary>
    private sealed class RocketVolley { internal FireProjectileInfo Info; }

    /// <summary>
    /// Matches by prefab reference and only for MUL-T owners; only scrap and canister profiles have
    /// a Projectile.
    /// </summary>
    private static Profile ForProjectile(GameObject prefab, CharacterBody body) =>
        IsMULT(body)
            ? profiles.Values.FirstOrDefault(p => p.Projectile && p.Projectile == prefab)
            : null;

    /// <summary>
    /// Rewrites the fire info by reference before the projectile is created.
    /// </summary>
    private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo, out RocketVolley __state) {
        __state = null;
        var owner = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null;
        var profile = ForProjectile(fireProjectileInfo.projectilePrefab, owner);
        // Projectiles that match no profile still get the power-mode bonus when fired inside the
        // scrap-launcher scope by that body, unless they are ICBM copies.
        if (profile == null) {
            if (!extraRocket && IsMULT(owner) && activeBody == owner && activeIndex == 2)
                fireProjectileInfo.damage *= PrimaryMultiplier(owner);
            return;
        }
        if (profile.Index == 4) {
            fireProjectileInfo.speedOverride = profile.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
            return;
        }
        // Scrap rockets take the configured speed. The extra rockets stop here because they copy
        // info whose damage was already multiplied.
        fireProjectileInfo.speedOverride = Get(scrapSpeed);
        if (extraRocket) return;
        fireProjectileInfo.damage *= PrimaryMultiplier(owner);
        // With ICBM Synergy on and at least one stack, damage is raised by the game's stack
        // multiplier, and the adjusted info is saved so the postfix can fire the two side rockets.
        int items = Get(icbm) && owner.inventory ? owner.inventory.GetItemCountEffective(DLC1Content.Items.MoreMissile) : 0;
        if (items > 0) {
            fireProjectileInfo.damage *= RoR2.MissileUtils.GetMoreMissileDamageMultiplier(items);
            __state = new RocketVolley { Info = fireProjectileInfo };
        }
    }

    /// <summary>
    /// Fires two copies turned 5 degrees left and right about world up. extraRocket is set for the
    /// duration and restored in finally, so the copies skip the volley logic even if firing throws.
    /// </summary>
    private static void AfterProjectile(RocketVolley __state) {
        if (__state == null) return;
        bool previous = extraRocket;
        extraRocket = true;
        try {
            foreach (float yaw in new[] { -5f, 5f }) {
                var shot = __state.Info;
                shot.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * shot.rotation;
                ProjectileManager.instance.FireProjectile(shot);
            }
        } finally { extraRocket = previous; }
    }

    /// <summary>
    /// Spawned projectiles are separate instances from the prefab, so they are matched to a profile
    /// by catalog index instead.
    /// </summary>
    private static void BeforeProjectileStart(ProjectileController __instance) {
        var owner = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
        if (!IsMULT(owner)) return;
        var profile = profiles.Values.FirstOrDefault(p => p.Projectile
            && p.Projectile.GetComponent<ProjectileController>().catalogIndex == __instance.catalogIndex);
        if (profile == null) return;
        var marker = __instance.GetComponent<ProjectileMarker>() ?? __instance.gameObject.AddComponent<ProjectileMarker>();
        marker.Profile = profile;
        marker.Origin = __instance.transform.position;
        var damage = __instance.GetComponent<ProjectileDamage>();
        // The owner's base damage is recovered from the projectile's damage: 48 at 400% gives 12.
        // The owner's damage stat is used when there is no ProjectileDamage or the percentage is
        // 0.
        marker.BaseDamage = damage && Get(profile.Skill.Damage) > 0 ? damage.damage / (Get(profile.Skill.Damage) / 100f) : owner.damage;
        __instance.procCoefficient = Get(profile.Skill.Proc);
        var explosion = __instance.GetComponent<ProjectileExplosion>();
        if (!explosion) return;
        if (profile.Skill.Radius != null) explosion.blastRadius = Get(profile.Skill.Radius);
        if (profile.Skill.Area != null) explosion.falloffModel = Area(Get(profile.Skill.Area));
        if (profile.Index == 4) explosion.childrenCount = Get(bombletCount);
    }

    /// <summary>
    /// Maps the config falloff to the blast model; any unlisted value gives None.
    /// </summary>
    private static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff value) =>
        value switch { SurvivorSettings.AreaFalloff.Linear => BlastAttack.FalloffModel.Linear,
            SurvivorSettings.AreaFalloff.HalfLinear => BlastAttack.FalloffModel.HalfLinear,
            SurvivorSettings.AreaFalloff.QuarterLinear => BlastAttack.FalloffModel.QuarterLinear,
            SurvivorSettings.AreaFalloff.SweetSpot => BlastAttack.FalloffModel.SweetSpot,
            _ => BlastAttack.FalloffModel.None };

    /// <summary>
    /// Runs when the canister explosion creates each bomblet. Damage becomes the base damage times
    /// the bomblet percentage: 12 at 44% gives 5.28.
    /// </summary>
    private static void AfterChild(ProjectileExplosion __instance, GameObject childProjectileInstance) {
        var marker = __instance.GetComponent<ProjectileMarker>();
        if (!marker || marker.Profile.Index != 4) return;
        var damage = childProjectileInstance.GetComponent<ProjectileDamage>();
        if (damage) damage.damage = marker.BaseDamage * Get(bombletDamage) / 100f;
        // Copying the marker lets bomblets carry the same origin and profile for the distance
        // falloff in BeforeProjectileDamage.
        var copy = childProjectileInstance.GetComponent<ProjectileMarker>() ?? childProjectileInstance.AddComponent<ProjectileMarker>();
        copy.Profile = marker.Profile;
        copy.Origin = marker.Origin;
        copy.BaseDamage = marker.BaseDamage;
    }

    /// <summary>
    /// Scales marked projectile hits by how far the hit lies from where the projectile spawned.
    /// Damage-over-time ticks and hits with no attacker are skipped.
    /// </summary>
    private static void BeforeProjectileDamage(DamageInfo damageInfo) {
        if (!damageInfo.inflictor || damageInfo.dotIndex != DotController.DotIndex.None) return;
        var marker = damageInfo.inflictor.GetComponent<ProjectileMarker>();
        if (!marker || !damageInfo.attacker) return;
        float distance = Vector3.Distance(marker.Origin, damageInfo.position);
        var falloff = Get(marker.Profile.Skill.Falloff);
        // Default keeps full damage within 25 m and falls linearly to 50% at 60 m; 42.5 m gives
        // 0.75. Buckshot keeps full damage within 7 m and falls to 25% at 25 m.
        if (falloff == SurvivorSettings.BulletFalloff.Default) damageInfo.damage *= .5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * .5f;
        else if (falloff == SurvivorSettings.BulletFalloff.Buckshot) damageInfo.damage *= .25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance)) * .75f;
    }

    private sealed class ProjectileMarker : MonoBehaviour { internal Profile Profile; internal Vector3 Origin; internal float BaseDamage; }

    /// <summary>
    /// Runs only on the server. Requiring the inflictor to be the attacker limits barrier to direct
    /// hits and excludes projectiles and damage over time.
    /// </summary>
    private static void OnDamageDealt(DamageReport report) {
        if (!NetworkServer.active || !profiles.ContainsKey(3) || !IsMULT(report.attackerBody) || report.damageDealt <= 0f) return;
        var info = report.damageInfo;
        if (info.dotIndex != DotController.DotIndex.None || info.inflictor != info.attacker) return;
        var body = report.attackerBody;
        // A hit counts as a saw hit only while a FireBuzzsaw state runs and its activating slot
        // matches the hit's damage source.
        bool saw = body.GetComponents<EntityStateMachine>().Any(machine => machine.state?.GetType().Name == nameof(FireBuzzsaw)
            && SurvivorSettings.Read(machine.state, "activatorSkillSlot") is GenericSkill slot && body.skillLocator
            && (slot == body.skillLocator.primary && info.damageType.damageSource == DamageSource.Primary
                || slot == body.skillLocator.secondary && info.damageType.damageSource == DamageSource.Secondary));
        // At 20%, 100 damage dealt grants 20 barrier.
        if (saw && body.healthComponent) body.healthComponent.AddBarrier(report.damageDealt * Get(barrierConversion) / 100f);
    }

    /// <summary>
    /// Replaces the saw's static frequency with 1 / interval, so 0.2 s gives 5 ticks per second;
    /// other bodies keep the original.
    /// </summary>
    private static float SawFrequency(float original, EntityState state) =>
        profiles.TryGetValue(3, out var profile) && IsMULT(Body(state)) ? 1f / Get(profile.Skill.Interval) : original;

    /// <summary>
    /// Inserted after each load of the static baseFireFrequency field, taking the loaded value and
    /// the state and leaving the replacement on the stack.
    /// </summary>
    private static IEnumerable<CodeInstruction> SawFrequencyIL(IEnumerable<CodeInstruction> instructions) {
        foreach (var code in instructions) {
            yield return code;
            if (code.opcode == OpCodes.Ldsfld && code.operand is FieldInfo field && field.Name == "baseFireFrequency") {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MULT), nameof(SawFrequency)));
            }
        }
    }

    /// <summary>
    /// Opens a transport scope for the dash impact. activeIndex is saved and restored but left
    /// unchanged during the scope.
    /// </summary>
    private static void BeforeImpact(EntityState __instance, out Scope __state) {
        __state = new Scope { Previous = active, Body = activeBody, Index = activeIndex };
        active = profiles.TryGetValue(5, out var profile) && IsMULT(Body(__instance)) ? profile : null;
        activeBody = active == null ? null : Body(__instance);
    }

    /// <summary>
    /// Inside the impact scope, utility damage dealt by the dashing body has its native knockback
    /// coefficient replaced by the configured damage times the ram bonus. For example, with a
    /// native coefficient of 10, 250% and ×4, the factor is 2.5 × 4 / 10 = 1.
    /// </summary>
    private static void BeforeImpactDamage(DamageInfo damageInfo) {
        if (active?.Index != 5 || !activeBody || damageInfo.attacker != activeBody.gameObject || damageInfo.damageType.damageSource != DamageSource.Utility) return;
        float native = SurvivorSettings.Value(active.Skill.Sample, "knockbackDamageCoefficient", 1f);
        damageInfo.damage *= Get(active.Skill.Damage) / 100f * Get(ramBonus) / Math.Max(0.001f, native);
        damageInfo.procCoefficient = Get(active.Skill.Proc);
    }

    /// <summary>
    /// Lets the authority jump mid-dash on a fresh, unclaimed press while jumps remain. Jumps past
    /// the base count use the 1.5 multiplier.
    /// </summary>
    private static void AfterTransportTick(EntityState __instance) {
        var body = Body(__instance);
        if (!IsMULT(body) || !Get(jump) || !Authority(__instance) || !body.inputBank || !body.inputBank.jump.justPressed || body.inputBank.jump.hasPressBeenClaimed) return;
        var motor = body.characterMotor as Component;
        if (!motor || SurvivorSettings.Value(motor, nameof(CharacterMotor.jumpCount), 0f) >= body.maxJumpCount || jumpVelocity == null) return;
        float multiplier = SurvivorSettings.Value(motor, nameof(CharacterMotor.jumpCount), 0f) >= body.baseJumpCount ? 1.5f : 1f;
        jumpVelocity.Invoke(null, [motor, body, multiplier, multiplier, false]);
        // The jump count is incremented by hand and the global jump event is triggered
        // reflectively.
        SurvivorSettings.Write(motor, nameof(CharacterMotor.jumpCount), (int)SurvivorSettings.Value(motor, nameof(CharacterMotor.jumpCount), 0f) + 1);
        AccessTools.Method(typeof(CharacterBody), "TriggerJumpEventGlobally")?.Invoke(body, null);
    }

    /// <summary>
    /// Called from RecalculateStats with each listed buff's constant. Armour boost during a dash
    /// returns the transport armour; in power mode the matching bonus or penalty buff returns the
    /// configured armour or slow, so 50 gives 0.5.
    /// </summary>
    private static float BuffStat(float original, CharacterBody body, string name) {
        if (!IsMULT(body)) return original;
        if (name == nameof(RoR2Content.Buffs.ArmorBoost) && profiles.ContainsKey(5) && HasState(body, nameof(ToolbotDash))) return Get(transportArmour);
        if (!InPowerMode(body)) return original;
        // Buffs are known here only by field name, so the BuffDef is fetched reflectively to
        // compare with the power-mode buffs.
        var field = AccessTools.Field(typeof(RoR2Content.Buffs), name);
        var buff = field?.GetValue(null) as BuffDef;
        if (buff && buff == powerBonus) return Get(powerArmour);
        if (buff && buff == powerPenalty) return Get(powerSlow) / 100f;
        return original;
    }

    private static void PatchSprint(Type type) => harmony.Patch(AccessTools.Method(type, nameof(EntityState.FixedUpdate)), transpiler: new HarmonyMethod(typeof(MULT), nameof(SprintIL)));

    /// <summary>
    /// Returns the value the state sees in place of isSprinting. For MUL-T it reports sprinting
    /// only when the skill's definition cancels sprint, or when no profile is found.
    /// </summary>
    private static bool CancelSprint(CharacterBody body, EntityState state) {
        if (!IsMULT(body)) return body.isSprinting;
        var profile = ForState(state);
        // Power-mode states derived from the dual-wield base are not in States, so they fall back
        // to the Power Mode profile.
        if (profile == null && State(nameof(ToolbotDualWieldBase)).IsInstanceOfType(state)) profiles.TryGetValue(7, out profile);
        return body.isSprinting && (profile == null || profile.Skill.Definition.canceledFromSprinting || profile.Skill.Definition.cancelSprintingOnActivation);
    }

    /// <summary>
    /// Each isSprinting call is replaced with this plus a call to CancelSprint, consuming the body
    /// already on the stack. Labels and exception blocks move to the first new instruction so
    /// branches into the call still land.
    /// </summary>
    private static IEnumerable<CodeInstruction> SprintIL(IEnumerable<CodeInstruction> instructions) {
        var getter = AccessTools.Property(typeof(CharacterBody), nameof(CharacterBody.isSprinting)).GetMethod;
        foreach (var code in instructions) {
            if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) && Equals(code.operand, getter)) {
                var load = new CodeInstruction(OpCodes.Ldarg_0);
                load.labels.AddRange(code.labels);
                load.blocks.AddRange(code.blocks);
                yield return load;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MULT), nameof(CancelSprint)));
            } else yield return code;
        }
    }

    /// <summary>
    /// With Require All set, a skill is usable only at full stock.
    /// </summary>
    private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result) {
        if (__result && definitions.TryGetValue(__instance, out var profile) && profile.Skill.RequireAll)
            __result = skillSlot.stock >= skillSlot.maxStock;
    }
    /// <summary>
    /// With Recharge All set, each recharge restores the slot to full stock.
    /// </summary>
    private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result) {
        if (definitions.TryGetValue(__instance, out var profile) && profile.Skill.RechargeAll) __result = skillSlot.maxStock;
    }
    /// <summary>
    /// With Consume All set, the shared SkillDef's stock cost is temporarily set to the slot's
    /// current stock; AfterPayment puts the original back, even if execution throws.
    /// </summary>
    private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out int? __state) {
        __state = null;
        if (definitions.TryGetValue(__instance, out var profile) && profile.Skill.ConsumeAll) {
            __state = __instance.stockToConsume;
            __instance.stockToConsume = skillSlot.stock;
        }
    }
    private static Exception AfterPayment(SkillDef __instance, int? __state, Exception __exception) {
        if (__state.HasValue) __instance.stockToConsume = __state.Value;
        return __exception;
    }

    /// <summary>
    /// Tracks the last listed RoR2Content buff field that was loaded. The next float constant is
    /// followed by a call to BuffStat, which receives the constant, the body and the buff's name,
    /// and returns a replacement.
    /// </summary>
    private static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> instructions) {
        var names = new[] {
            nameof(RoR2Content.Buffs.ArmorBoost), nameof(RoR2Content.Buffs.SmallArmorBoost),
            nameof(RoR2Content.Buffs.Slow50), nameof(RoR2Content.Buffs.Slow60), nameof(RoR2Content.Buffs.Slow80)
        };
        string pending = null;
        foreach (var code in instructions) {
            if (code.opcode == OpCodes.Ldsfld && code.operand is FieldInfo info && info.DeclaringType == typeof(RoR2Content.Buffs))
                pending = names.Contains(info.Name) ? info.Name : null;
            yield return code;
            if (pending == null || code.opcode != OpCodes.Ldc_R4) continue;
            string field = pending;
            // The pending name is cleared after one use, so each buff load rewrites at most one
            // constant.
            pending = null;
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Ldstr, field);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MULT), nameof(BuffStat)));
        }
    }
}
