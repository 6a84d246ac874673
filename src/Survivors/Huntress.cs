/*
 * Reworks one survivor's skills and adds a sprint-built crit buff, driven by BepInEx config
 * entries and Harmony patches on game methods. Init binds the startup switches and, when changes
 * are on, queues Load for after the game loads. Load finds the skill definition for each enabled
 * skill, binds its settings through BindSkill and patches its state's OnEnter. InstallHooks then
 * patches only the hooks that the loaded skills need. Most patches read live values through
 * ConfigManager.Get on each call, so ApplySettings, which reruns on every settings change, only
 * refreshes stats, definitions and description text. Thread-static fields carry context from a
 * prefix to nested calls and are restored by matching finalizers.
 */
namespace Tweaks.Survivors;

using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using RaldaLio;
using Config;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

internal static class Huntress
{
    const string Root = "Survivors - 02 Huntress";
    /// <summary>
    /// Names and StateNames are parallel arrays: entry i pairs a config section suffix with the
    /// entity state class name looked up for it. Load and BindSkill branch on these positions (2 is
    /// the glaive, 3 the cyclone, 4 and 5 the blinks, 6 arrow rain, 7 the ballista), so reordering
    /// either array changes which settings bind to which skill.
    /// </summary>
    static readonly string[] Names = { "Strafe", "Flurry", "Laser Glaive", "Laser Cyclone", "Blink", "Phase Blink", "Arrow Rain", "Ballista" };
    static readonly string[] StateNames = { "FireSeekingArrow", "FireFlurrySeekingArrow", "ThrowGlaive", "ThrowCycloneKickable", "BlinkState", "MiniBlinkState", "ArrowRain", "FireArrowSnipe" };
    /// <summary>
    /// Keyed by the Names entry. Init fills it before checking the master switch, so every
    /// per-skill switch exists even when the changes as a whole are off.
    /// </summary>
    static readonly Dictionary<string, ConfigEntry<bool>> switches = new();
    /// <summary>
    /// These entries are assigned only by BindMomentum and BindSkill and stay null until those run.
    /// Readers reach them behind checks on the Momentum switch or on the matching skill being
    /// loaded.
    /// </summary>
    static ConfigEntry<bool> enabled, statsEnabled, momentumEnabled, resetCrit, resetHit, includeFall, barrierGate, shieldGate, nectar;
    static ConfigEntry<int> critPerStack, maxStacks, gainStacks, loseStacks, volley, critVolley, bounces, cycloneLimit, rainLimit, ballistaShots;
    static ConfigEntry<float> buffDelay, buffInterval, grace, lossInterval, bounceBonus, juggleBonus, juggleGrace, returnDelay, blinkScale, phaseBlinkScale, rainHoldDuration, ballistaHoldDuration;
    static ConfigEntry<bool> primaryAim, juggling;
    static ConfigEntry<float> cycloneReturnSpeed, cycloneReturnDuration;
    static ConfigEntry<bool> cycloneCooldownOnReturn;
    /// <summary>
    /// Set at the start of Load. IsHuntress compares body indexes against it, so before Load runs
    /// every IsHuntress check is false and no patch acts.
    /// </summary>
    static CharacterBody prefabBody;
    /// <summary>
    /// Non-null only when stat changes are enabled, so the null check doubles as that switch in
    /// Load, ApplySettings and AfterBodyAwake.
    /// </summary>
    static SurvivorSettings.Stats stats;
    /// <summary>
    /// Keyed by state class name (the StateNames entry), which is how Skill() maps a running state
    /// instance back to its settings.
    /// </summary>
    static readonly Dictionary<string, SurvivorSettings.Skill> skills = new();
    /// <summary>
    /// The same Skill objects keyed by SkillDef, so hooks on SkillDef and GenericSkill can find
    /// settings from a slot's definition.
    /// </summary>
    static readonly Dictionary<SkillDef, SurvivorSettings.Skill> definitions = new();
    /// <summary>
    /// Filled only for Strafe, Flurry and the glaive. Its non-empty count decides whether the
    /// tracker patches are installed.
    /// </summary>
    static readonly Dictionary<SurvivorSettings.Skill, AimSettings> aiming = new();
    /// <summary>
    /// Server-side list of live AreaInstance markers in creation order. It enforces per-owner
    /// instance limits and detects when an owner's last rain ends.
    /// </summary>
    static readonly List<AreaInstance> areas = new();
    /// <summary>
    /// Read from the AimArrowSnipe sample's primarySkillDef field. AfterBallistaMaxStock recognises
    /// it to set the shot count.
    /// </summary>
    static SkillDef ballistaPrimaryDefinition;
    static BuffDef momentumBuff;
    static Harmony harmony;
    static GameObject rainPrefab, cyclonePrefab;
    /// <summary>
    /// Method handles of OnEnter methods already patched. Several skills can resolve to one method,
    /// for example Flurry patches FireSeekingArrow's OnEnter just as Strafe does, and patching it
    /// twice would run the handlers twice.
    /// </summary>
    static readonly HashSet<RuntimeMethodHandle> entered = new();
    static string nativeCycloneDescription;
    /// <summary>
    /// Native values captured in BindSkill before any change. They serve as baselines for radius
    /// scaling, the cyclone slowdown hand-off and the extra Flurry duration.
    /// </summary>
    static float nativeRainRadius, nativeCycloneRadius, nativeSlowDuration, nativeFlurryReload, nativeCritReload;
    static int nativeFlurryVolley, nativeCritVolley;
    /// <summary>
    /// Thread-static context: each is set by a prefix, read by nested calls, and restored to its
    /// previous value by a finalizer. Reentrant calls therefore nest correctly, and an exception
    /// does not leave a stale value behind.
    /// </summary>
    [ThreadStatic] static SurvivorSettings.Skill aimOverride;
    [ThreadStatic] static Orb arrivingOrb;
    [ThreadStatic] static SurvivorSettings.Skill ballistaBullet;

    /// <summary>
    /// A throwaway MonoBehaviour whose Start creates and registers the stackable Momentum buff,
    /// then destroys its own host object whether registration succeeded or not.
    /// </summary>
    sealed class ContentLoader : MonoBehaviour
    {
        void Start()
        {
            try
            {
                momentumBuff = ScriptableObject.CreateInstance<BuffDef>();
                momentumBuff.name = "MELREVEX_HUNTRESS_MOMENTUM";
                // canStack lets the buff count carry the stack number that AfterStats multiplies
                // by crit per stack.
                momentumBuff.canStack = true;
                momentumBuff.isDebuff = false;
                momentumBuff.buffColor = new Color(1f, 0.82f, 0.25f);
                // The icon load is guarded on its own, so a failed asset load only costs the icon
                // sprite and the buff is still registered.
                try
                {
                    BuffDef icon = Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/CritOnUse/bdFullCrit.asset").WaitForCompletion();
                    if (icon)
                        momentumBuff.iconSprite = icon.iconSprite;
                }
                catch (Exception exception)
                {
                    RaldaLio.Log.Warning("Momentum icon could not be loaded: " + exception.Message);
                }
                // Growth Nectar counting is the inverse of the ignore flag. ApplySettings rewrites
                // the same field whenever settings change.
                SurvivorSettings.Write(momentumBuff, "ignoreGrowthNectar", !ConfigManager.Get<bool>(nectar));
                R2API.ContentAddition.AddBuffDef(momentumBuff);
            }
            catch (Exception exception)
            {
                RaldaLio.Log.Warning("Momentum buff could not be registered: " + exception);
            }
            // The host was kept with DontDestroyOnLoad only so that this Start could run; it has
            // no other role.
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Binds the master, stat and Momentum switches and each skill switch as restart-only startup
    /// settings. Momentum's tunables are bound here, but skill tunables wait for Load because
    /// BindSkill reads native defaults from state samples and prefab assets.
    /// </summary>
    internal static void Init()
    {
        SurvivorSettings.BindGeneral();
        enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Huntress changes. Restart to apply. Vanilla: False.");
        statsEnabled = ConfigManager.BindStartupBool("Survivor-Stats - 02 Huntress", "Changes Enabled", true, "Enable Huntress stat changes. Restart to apply. Vanilla: False.");
        momentumEnabled = ConfigManager.BindStartupBool("Survivors - 02 Huntress - Momentum", "Changes Enabled", true, "Enable Momentum. Restart to apply. Vanilla: False.");
        foreach (string name in Names) switches[name] = ConfigManager.BindStartupBool("Survivors - 02 Huntress - " + name, "Changes Enabled", true, "Enable changes to " + name + ". Restart to apply. Vanilla: False.");
        // With the master switch off, nothing beyond the switches is bound and Load is never
        // subscribed, so no patches are applied.
        if (!enabled.Value)
            return;
        if (momentumEnabled.Value)
        {
            BindMomentum();
            // The host object is kept across scene loads so its ContentLoader survives long enough
            // for Start to run.
            GameObject host = new("melreVexHuntressMomentumContent");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<ContentLoader>();
        }
        // Load runs from the application's load event, after the state catalog and addressable
        // assets it queries are available.
        RoR2Application.onLoad += Load;
    }

    /// <summary>
    /// Binds Momentum's tunables under one section. Momentum.FixedUpdate, AfterStats, AfterDamage
    /// and MomentumDescription read them through ConfigManager.Get on every use rather than caching
    /// them.
    /// </summary>
    static void BindMomentum()
    {
        const string s = "Survivors - 02 Huntress - Momentum";
        critPerStack = SurvivorSettings.Int(s, "Crit Per Stack (%)", 1, 0, "Critical strike chance gained per stack.");
        maxStacks = SurvivorSettings.Int(s, "Maximum Stacks", 20, 0, "Maximum stacks of Momentum. -1 is unlimited.", -1);
        buffDelay = SurvivorSettings.Float(s, "Buff Delay", 3f, 0f, "Seconds of sprinting before gaining the first stacks.");
        buffInterval = SurvivorSettings.Float(s, "Buff Interval", .5f, 0f, "Seconds between stack gains while sprinting.", .001f);
        gainStacks = SurvivorSettings.Int(s, "Stacks Granted Per Interval", 1, 0, "Stacks gained each interval.");
        grace = SurvivorSettings.Float(s, "Grace Period", 3f, 0f, "Seconds without sprinting before losing stacks. -1 prevents stacks being lost this way.", -1f);
        lossInterval = SurvivorSettings.Float(s, "Loss Interval", .2f, 0f, "Seconds between stack losses while not sprinting.", .001f);
        loseStacks = SurvivorSettings.Int(s, "Stacks Lost Per Interval", 1, 0, "Stacks lost each interval.");
        resetCrit = SurvivorSettings.Bool(s, "Reset On Crit", false, false, "Reset Momentum when a critical hit deals damage.");
        resetHit = SurvivorSettings.Bool(s, "Reset On Hit", true, false, "Reset Momentum when you take damage.");
        includeFall = SurvivorSettings.Bool(s, "Including Fall Damage", false, false, "Allow fall damage to reset Momentum.");
        barrierGate = SurvivorSettings.Bool(s, "Barrier Gates Hit Reset", true, false, "Keep Momentum if the damage is completely absorbed by barrier.");
        shieldGate = SurvivorSettings.Bool(s, "Shield Gates Hit Reset", false, false, "Keep Momentum if the damage is completely absorbed by shield.");
        nectar = SurvivorSettings.Bool(s, "Growth Nectar", true, false, "Count Momentum as one buff towards Growth Nectar.");
    }

    /// <summary>
    /// Tries three namespaces in order and returns the first type found, or null if none match.
    /// Load treats null as an unavailable skill.
    /// </summary>
    static Type State(string name) => typeof(EntityStates.EntityState).Assembly.GetType("EntityStates.Huntress.HuntressWeapon." + name)
        ?? typeof(EntityStates.EntityState).Assembly.GetType("EntityStates.Huntress." + name)
        ?? typeof(EntityStates.EntityState).Assembly.GetType("EntityStates.Huntress.Weapon." + name);

    /// <summary>
    /// Looks in a single namespace only. A null result passed to Patch raises
    /// MissingMethodException, which aborts the rest of Load through its catch.
    /// </summary>
    static Type CycloneState(string name) => typeof(EntityStates.EntityState).Assembly.GetType("EntityStates.Huntress.Cyclone." + name);

    /// <summary>
    /// A fresh state instance, so BindSkill can read the game's field defaults without touching a
    /// live state.
    /// </summary>
    static object Sample(Type type) => EntityStateCatalog.InstantiateState(type);

    /// <summary>
    /// False when either body is missing, including before Load has set prefabBody.
    /// </summary>
    static bool IsHuntress(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;

    /// <summary>
    /// Walks from the state's concrete class up through its base classes. The first class name
    /// found in skills wins, but reaching a known skill class name that is not loaded returns null.
    /// A disabled skill's state therefore never inherits settings from a loaded base class, for
    /// example a FireFlurrySeekingArrow instance with Flurry disabled returns null even if one of
    /// its bases is loaded.
    /// </summary>
    static SurvivorSettings.Skill Skill(object state)
    {
        if (state == null) return null;
        for (Type type = state.GetType(); type != null; type = type.BaseType)
        {
            if (skills.TryGetValue(type.Name, out SurvivorSettings.Skill skill)) return skill;
            if (Array.IndexOf(StateNames, type.Name) >= 0) return null;
        }
        return null;
    }

    /// <summary>
    /// Resolves the method by name and attaches the named Huntress handlers. A missing type or
    /// method throws, so the calling Load stops and logs. Only OnEnter patches are deduplicated
    /// through entered; every other call patches again.
    /// </summary>
    static void Patch(Type type, string name, string prefix = null, string postfix = null, string finalizer = null)
    {
        MethodInfo method = type == null ? null : ReflectionTools.Method(type, name);
        if (method == null) throw new MissingMethodException(type?.FullName, name);
        if (name == "OnEnter" && !entered.Add(method.MethodHandle)) return;
        harmony.Patch(method,
            prefix == null ? null : new HarmonyMethod(typeof(Huntress), prefix),
            postfix == null ? null : new HarmonyMethod(typeof(Huntress), postfix),
            null,
            finalizer == null ? null : new HarmonyMethod(typeof(Huntress), finalizer));
    }

    /// <summary>
    /// Accepts either a GameObject or an object exposing gameObject (such as a component) and
    /// returns the GameObject. Null passes through as null.
    /// </summary>
    static GameObject ProjectileAsset(object value)
    {
        if (value is GameObject game) return game;
        return value == null ? null : SurvivorSettings.Read(value, "gameObject") as GameObject;
    }

    /// <summary>
    /// Order matters: prefabBody must exist before IsHuntress, AimSettings and BindSkill use it,
    /// harmony before any Patch call, and every skill must be registered before InstallHooks, which
    /// decides which hooks to add from the skills and aiming contents. Everything sits in one try,
    /// so a failure logs one warning and leaves any patches applied up to that point in place.
    /// </summary>
    static void Load()
    {
        try
        {
            prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Huntress/HuntressBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
            harmony = new Harmony("quameTia.sybeVia.Survivors.Huntress");
            if (statsEnabled.Value)
            {
                stats = new("Survivor-Stats - 02 Huntress", prefabBody, new() { { "baseAcceleration", 100f }, { "baseMoveSpeed", 8f } });
                stats.Apply(prefabBody);
            }
            // The Awake postfix serves both features: applying stats to new bodies and attaching
            // the Momentum component.
            if (stats != null || momentumEnabled.Value)
                Patch(typeof(CharacterBody), "Awake", postfix: nameof(AfterBodyAwake));
            if (momentumEnabled.Value)
            {
                // The stat postfix adds crit from the buff after the game's own recalculation.
                Patch(typeof(CharacterBody), "RecalculateStats", postfix: nameof(AfterStats));
                Stage.onStageStartGlobal += AfterStageStart;
            }

            // Collects every variant definition from every skill family on the prefab, dropping
            // nulls and duplicates, so a skill is found whichever slot it lives in.
            SkillDef[] definitions = prefabBody.GetComponents<GenericSkill>()
                .Where(s => s.skillFamily).SelectMany(s => s.skillFamily.variants.Select(v => v.skillDef))
                .Where(d => d).Distinct().ToArray();
            for (int index = 0; index < Names.Length; index++)
            {
                if (!switches[Names[index]].Value) continue;
                Type type = State(StateNames[index]);
                // Matches on the exact activation state type. Arrow Rain and Ballista also accept
                // definitions whose activation state is named BeginArrowRain or BeginArrowSnipe,
                // since those definitions start from an entry state rather than the state that is
                // patched.
                SkillDef definition = definitions.FirstOrDefault(d => d.activationState.stateType == type ||
                    index == 6 && d.activationState.stateType?.Name == "BeginArrowRain" ||
                    index == 7 && d.activationState.stateType?.Name == "BeginArrowSnipe");
                // A missing state type or definition only skips that skill with a warning; the
                // rest still load.
                if (type == null || !definition)
                {
                    RaldaLio.Log.Warning("Huntress skill unavailable: " + Names[index]);
                    continue;
                }
                SurvivorSettings.Skill skill = new("Survivors - 02 Huntress - " + Names[index], definition, type, switches[Names[index]]);
                BindSkill(skill, index);
                // The skill goes into both maps before its definition is applied, because every
                // later hook looks it up there.
                skill.Loaded = true;
                skills[StateNames[index]] = skill;
                Huntress.definitions[definition] = skill;
                skill.ApplyDefinition();
                // Registers this skill's extra stats text with the compatibility stats registry. A
                // proc getter is passed only when the skill bound a proc entry.
                ModCompatibility.LookingGlassSkillStats.Register(definition, () => ExtraStats(skill), skill.Proc == null ? null : () => ConfigManager.Get<float>(skill.Proc));
                // Flurry patches FireSeekingArrow's OnEnter. BeforeEnter and AfterEnter still tell
                // the two apart, because Skill() and the type-name checks use the running
                // instance's own class.
                Patch(index == 1 ? State("FireSeekingArrow") : type, "OnEnter", "BeforeEnter", "AfterEnter");
            }
            InstallHooks();
            ConfigManager.EffectiveSettingsChanged += ApplySettings;
            ApplySettings();
        }
        catch (Exception exception)
        {
            RaldaLio.Log.Warning("Huntress changes could not be loaded: " + exception);
        }
    }

    /// <summary>
    /// Position selects which settings exist. Every branch reads the game's native value from the
    /// sampled state or prefab and passes it alongside the new default, so the config can report
    /// it. The Bind arguments differ only for the glaive, cyclone and blinks.
    /// </summary>
    static void BindSkill(SurvivorSettings.Skill s, int index)
    {
        s.Bind(index == 3 ? 4.5f : index == 4 ? 6f : (float?)null, index == 3 ? 1 : null, index is 2 or 3 or 4 ? true : null,
            durationField: index is 4 or 5 ? "duration" : null, nativeConsumeOverride: index == 3 ? 1 : null);
        if (index < 2)
        {
            // Damage is stored in percent: a sampled coefficient of 1.5 becomes 150. BeforeEnter
            // divides the configured value by 100 before writing it back.
            s.BindDamage(SurvivorSettings.Value(s.Sample, "orbDamageCoefficient") * 100f, index == 0 ? 170f : null,
                SurvivorSettings.Value(s.Sample, "orbProcCoefficient", 1f));
            // Falls back to 0.1 seconds when the sampled state has no such field. Only Flurry uses
            // it, for the extra duration in AfterEnter.
            float reload = SurvivorSettings.Value(s.Sample, "baseArrowReloadDuration", .1f);
            s.ProjectileSpeed = SurvivorSettings.Float(s.Section, "Projectile Speed (m/s)", index == 0 ? 120f : 80f, index == 0 ? 120f : 80f, "Arrow travel speed in metres per second.", .01f);

            // Strafe gets an 80 m default lock-on distance and Flurry 60 m. The angle default
            // comes from the tracker inside AimSettings.
            aiming[s] = new(s.Section, index == 0 ? 80f : 60f);
            if (index == 1)
            {
                // Native volley counts and reload times are kept so AfterEnter lengthens the state
                // only for arrows beyond the native count.
                nativeFlurryVolley = (int)SurvivorSettings.Value(s.Sample, "maxArrowCount", 3f);
                nativeCritVolley = (int)SurvivorSettings.Value(s.Sample, "critMaxArrowCount", 6f);
                nativeFlurryReload = reload;
                nativeCritReload = SurvivorSettings.Value(s.Sample, "critBaseArrowReloadDuration", reload);
                volley = SurvivorSettings.Int(s.Section, "Volley", 3, nativeFlurryVolley, "Arrows fired per volley.", 1);
                critVolley = SurvivorSettings.Int(s.Section, "Crit Volley", 6, nativeCritVolley, "Arrows fired per critical volley.", 1);
            }
        }
        if (index == 2)
        {
            s.BindDamage(SurvivorSettings.Value(s.Sample, "damageCoefficient") * 100f, null, SurvivorSettings.Value(s.Sample, "glaiveProcCoefficient", .8f));
            bounces = SurvivorSettings.Int(s.Section, "Bounces", 6, (int)SurvivorSettings.Value(s.Sample, "maxBounceCount"), "Number of glaive bounces.");
            // The native per-bounce multiplier is shown as a percentage increase: 1.1 gives 10%.
            // BeforeEnter writes back 1 + percent / 100, so the default 20 becomes a 1.2
            // multiplier.
            var perBounce = (SurvivorSettings.Value(s.Sample, "damageCoefficientPerBounce", 1.1f) - 1f) * 100f;
            bounceBonus = SurvivorSettings.Float(s.Section, "Damage Increase Per Bounce (%)", 20f, perBounce, "Increase the glaive's current damage per bounce.");
            var travelSpeed = SurvivorSettings.Value(s.Sample, "glaiveTravelSpeed", 120f);
            s.ProjectileSpeed = SurvivorSettings.Float(s.Section, "Projectile Speed (m/s)", travelSpeed, travelSpeed, "Glaive travel speed in metres per second.", .01f);

            aiming[s] = new(s.Section, 60f);
            // Lets the glaive borrow the lock-on settings of whichever aimed primary is equipped;
            // see ResolveAim.
            primaryAim = SurvivorSettings.Bool(s.Section, "(Client) Use Primary Lock On Values", true, false, "Use the equipped primary's targeting settings.");
        }
        if (index == 3)
        {
            // Saved so SetDescription can fall back to the native projectile-mode text.
            nativeCycloneDescription = SurvivorSettings.Read(s.Definition, "projectileSkillDescriptionToken") as string;
            cyclonePrefab = ProjectileAsset(SurvivorSettings.Read(s.Sample, "projectilePrefab"));
            ProjectileOverlapAttack attack = cyclonePrefab.GetComponent<ProjectileOverlapAttack>();
            // DamageFactor is the prefab's per-tick coefficient, and the shown damage is state
            // coefficient × factor. For example, a factor of 0.25 and a state coefficient of 4
            // shows 100%; configuring 200% makes BeforeEnter write 2 / 0.25 = 8.
            s.DamageFactor = attack.damageCoefficient;
            s.BindDamage(SurvivorSettings.Value(s.Sample, "damageCoefficient") * s.DamageFactor * 100f, 200f,
                cyclonePrefab.GetComponent<ProjectileController>().procCoefficient * attack.overlapProcCoefficient, true);
            // Uses the reset interval when it is positive, otherwise the firing period: a fire
            // frequency of 10 gives 0.1 seconds.
            float interval = attack.resetInterval > 0f ? attack.resetInterval : 1f / attack.fireFrequency;
            s.Interval = SurvivorSettings.Float(s.Section, "Damage Interval", .2f, interval,
                "Seconds between damage ticks. 0.2 seconds is 5 ticks per second.", .001f);
            // Measured from the unscaled prefab hitbox. BeforeProjectileStart divides the
            // configured radius by it to get the scale factor.
            nativeCycloneRadius = RadiusOf(cyclonePrefab);
            s.Radius = SurvivorSettings.Float(s.Section, "AOE Radius", nativeCycloneRadius, nativeCycloneRadius, "Cyclone radius in metres.", .01f);
            s.Area = ConfigManager.Bind(s.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None,
                "Damage falloff from the centre of the cyclone. Vanilla: None.", false);
            juggling = SurvivorSettings.Bool(s.Section, "Enable Juggling", false, true,
                "Allow a returning cyclone to be juggled by using the skill again.");
            // Uses the same factor conversion as damage, so the percentage describes effective
            // per-tick damage per juggle.
            juggleBonus = SurvivorSettings.Float(s.Section, "Damage Increase Per Juggle (%)", 400f,
                SurvivorSettings.Value(s.Sample, "damageCoefficientPerCombo") * s.DamageFactor * 100f,
                "Extra base damage per tick for each successful juggle.");
            // The native value is CatchCyclone's baseDuration, which BeforeCatch overwrites on
            // each catch.
            juggleGrace = SurvivorSettings.Float(s.Section, "Juggle Grace Period", .5f, SurvivorSettings.Value(Sample(State("CatchCyclone")), "baseDuration"),
                "Seconds after a catch in which a juggle can be performed.");
            // A value of 0 means unlimited; BeforeProjectileStart uses 1 whenever juggling is on,
            // whatever this holds.
            cycloneLimit = SurvivorSettings.Int(s.Section, "Maximum Cyclones", 0, 1,
                "Maximum active cyclones per player. 0 is unlimited. Always 1 while juggling is enabled.");
            returnDelay = SurvivorSettings.Float(s.Section, "Delay Before Returning", 2f, 0f, "Seconds the cyclone lingers after stopping before returning.");
            cycloneReturnSpeed = SurvivorSettings.Float(s.Section, "Return Speed (%)", 50f, 100f, "Return travel speed as a percentage of vanilla, including its acceleration and juggle speed bonus.", .01f);
            // A value of -1 becomes infinity through ReturnLifetime, which ReturnDuration feeds
            // into the Return state's IL.
            cycloneReturnDuration = SurvivorSettings.Float(s.Section, "Maximum Return Duration", -1f, SurvivorSettings.Value(Sample(CycloneState("Return")), "maxDuration"),
                "Maximum seconds spent returning. -1 allows the cyclone to remain out until caught.", -1f);
            cycloneCooldownOnReturn = SurvivorSettings.Bool(s.Section, "Cooldown Starts On Return", true, false, "Each active cyclone reserves one stock. Returned or removed cyclones allow those stocks to recharge; further returns do not reset cooldown progress.");
            // BeforeSlowUpdate lets the slowdown state run normally until this native duration has
            // passed, then holds the cyclone still.
            nativeSlowDuration = SurvivorSettings.Value(Sample(CycloneState("SlowDown")), "duration", 1f);
            var travelSpeed = SurvivorSettings.Value(Sample(CycloneState("FlyOut")), "speed", 40f);
            s.ProjectileSpeed = SurvivorSettings.Float(s.Section, "Projectile Speed (m/s)", 90f, travelSpeed, "Outbound cyclone speed in metres per second.", .01f);
        }
        if (index == 4 || index == 5)
        {
            // A percentage that BeforeBlinkUpdate uses to blend base speed toward current movement
            // speed.
            var distanceScale = SurvivorSettings.Float(s.Section, "Scale Distance With Movement Speed (%)", 50f, 100f,
                "How much movement speed changes blink distance. 0 keeps the base distance; 100 uses full movement speed scaling.");
            if (index == 4) blinkScale = distanceScale; else phaseBlinkScale = distanceScale;
        }
        if (index == 6 || index == 7)
        {
            // Rain's hold limit lives on its own sampled state and Ballista's on AimArrowSnipe,
            // matching the two state names BeforeBarrageEnter checks.
            var hold = index == 6 ? s.Sample : Sample(State("AimArrowSnipe"));
            float maximum = SurvivorSettings.Value(hold, "maxDuration", 5f);
            // The new default is never below 5 seconds, even when the native limit is shorter.
            var holdTime = SurvivorSettings.Float(s.Section, "Aiming Time", Math.Max(5f, maximum), maximum,
                "Seconds you can aim in the air before automatically firing. -1 allows unlimited aiming.", -1f);
            if (index == 6) rainHoldDuration = holdTime; else ballistaHoldDuration = holdTime;
        }
        if (index == 6)
        {
            rainPrefab = ProjectileAsset(SurvivorSettings.Read(s.Sample, "projectilePrefab"));
            ProjectileDotZone zone = rainPrefab.GetComponent<ProjectileDotZone>();
            // The native period comes from the slower of the two frequencies: reset 4 and fire 10
            // give 1/4 = 0.25 seconds.
            float nativeInterval = 1f / Math.Min(zone.resetFrequency, zone.fireFrequency);
            s.DamageFactor = zone.damageCoefficient;
            s.Interval = SurvivorSettings.Float(s.Section, "Damage Interval", .25f, nativeInterval, "Seconds between damage ticks.", .001f);
            s.BindDamage(SurvivorSettings.Value(s.Sample, "damageCoefficient") * s.DamageFactor * 100f, 100f,
                rainPrefab.GetComponent<ProjectileController>().procCoefficient * zone.overlapProcCoefficient, true);
            // A value of -1 keeps the zone until it is removed, and 0 makes BeforeProjectileStart
            // destroy it at once.
            s.Duration = SurvivorSettings.Float(s.Section, "AOE Duration", 8f, zone.lifetime, "Seconds the rain lasts. -1 lasts until the effect is removed.", -1f);
            // Prefers the state's arrowRainRadius field and falls back to the prefab's hitbox
            // measurement.
            nativeRainRadius = SurvivorSettings.Value(s.Sample, "arrowRainRadius", RadiusOf(rainPrefab));
            s.Radius = SurvivorSettings.Float(s.Section, "AOE Radius", 11.5f, nativeRainRadius, "Rain radius in metres.", .01f);
            s.Area = ConfigManager.Bind(s.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None,
                "Damage falloff from the centre of the rain. Vanilla: None.", false);
            rainLimit = SurvivorSettings.Int(s.Section, "Maximum Instances Of AOE", -1, -1,
                "Maximum active rain areas per player. The oldest is removed when exceeded. -1 is unlimited.", -1);
        }
        if (index == 7)
        {
            // The shot count falls back to 3 when the sampled state has no primary definition.
            ballistaPrimaryDefinition = SurvivorSettings.Read(Sample(State("AimArrowSnipe")), "primarySkillDef") as SkillDef;
            ballistaShots = SurvivorSettings.Int(s.Section, "Shots", 3, ballistaPrimaryDefinition ? ballistaPrimaryDefinition.baseMaxStock : 3,
                "Number of shots available each time Ballista is used.", 1);
            s.BindDamage(SurvivorSettings.Value(s.Sample, "damageCoefficient") * 100f, null, SurvivorSettings.Value(s.Sample, "procCoefficient", 1f));
            float interval = SurvivorSettings.Value(s.Sample, "baseDuration", .1f);
            s.Interval = SurvivorSettings.Float(s.Section, "Damage Interval", interval, interval,
                "Seconds between shots before attack speed is applied.", .001f);
        }
    }

    /// <summary>
    /// Installs shared hooks in groups, each guarded by which skills loaded. Any failing Patch
    /// throws, so hooks after it are not installed and Load's catch logs the error.
    /// </summary>
    static void InstallHooks()
    {
        if (skills.Count > 0)
        {
            // Stock rules for every loaded skill: RequireAll, RechargeAll and ConsumeAll all act
            // through these three SkillDef methods.
            Patch(typeof(SkillDef), "HasRequiredStockAndDelay", postfix: nameof(AfterRequired));
            Patch(typeof(SkillDef), "GetRechargeStock", postfix: nameof(AfterRecharge));
            Patch(typeof(SkillDef), "OnExecute", "BeforeStockPayment", finalizer: nameof(AfterStockPayment));
        }
        // TakeDamage serves both Momentum resets and the distance falloff applied to orbs and
        // areas.
        if (momentumEnabled.Value || skills.Values.Any(s => s.Damage != null)) Patch(typeof(HealthComponent), "TakeDamage", "BeforeDamage", "AfterDamage");
        if (aiming.Count > 0)
        {
            // The tracker search is narrowed or replaced per skill. HasTarget is patched on a
            // definition type found by name, and a null type makes Patch throw.
            Patch(typeof(HuntressTracker), "SearchForTarget", "BeforeSearch", finalizer: "AfterSearch");
            Patch(typeof(SkillDef).Assembly.GetType("RoR2.Skills.HuntressTrackingSkillDef"), "HasTarget", "BeforeHasTarget");
        }
        if (skills.ContainsKey("FireSeekingArrow") || skills.ContainsKey("FireFlurrySeekingArrow") || skills.ContainsKey("ThrowGlaive"))
        {
            // Orb hooks: the add hook sets proc and speed, Begin forces speed again, and the
            // arrival prefix and finalizer bracket the damage call so BeforeDamage can apply
            // falloff.
            Patch(typeof(OrbManager), "AddOrb", "BeforeOrbAdded");
            Patch(typeof(GenericDamageOrb), "Begin", "BeforeArrowBegin");
            // Used as a postfix here, so the configured speed is written after that Begin's own
            // body has run.
            if (skills.ContainsKey("FireFlurrySeekingArrow")) Patch(typeof(HuntressFlurryArrowOrb), "Begin", postfix: "BeforeArrowBegin");
            Patch(typeof(GenericDamageOrb), "OnArrival", "BeforeOrbArrival", finalizer: nameof(AfterOrbArrival));
            Patch(typeof(LightningOrb), "Begin", "BeforeGlaiveBegin");
            Patch(typeof(LightningOrb), "OnArrival", "BeforeOrbArrival", finalizer: nameof(AfterOrbArrival));
        }
        if (skills.ContainsKey("ThrowCycloneKickable") || skills.ContainsKey("ArrowRain"))
        {
            // Patched directly because Patch looks methods up by name only and FireProjectile has
            // more than one overload.
            MethodInfo fire = ReflectionTools.Method(typeof(ProjectileManager), "FireProjectile", new[] { typeof(FireProjectileInfo) });
            harmony.Patch(fire, prefix: new HarmonyMethod(typeof(Huntress), nameof(BeforeProjectileLaunch)));
            Patch(typeof(ProjectileController), "Start", "BeforeProjectileStart");
        }
        if (skills.ContainsKey("ThrowCycloneKickable"))
        {
            Type cyclone = typeof(SkillDef).Assembly.GetType("RoR2.Skills.HuntressCycloneSkillDef");
            Patch(cyclone, "CanExecute", "BeforeCycloneCanExecute");
            Patch(cyclone, "GetCurrentIcon", postfix: "AfterCycloneIcon");
            Patch(cyclone, "GetCurrentDescriptionToken", postfix: "AfterCycloneDescription");
            Patch(cyclone, "GetRechargeInterval", postfix: "AfterCycloneRecharge");
            Patch(cyclone, "GetRechargeRate", postfix: "AfterCycloneRechargeRate");
            // The two-argument RunRecharge overload is chosen explicitly for the same reason.
            harmony.Patch(AccessTools.Method(typeof(GenericSkill), "RunRecharge", new[] { typeof(float), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(Huntress), nameof(BeforeCycloneRunRecharge)), postfix: new HarmonyMethod(typeof(Huntress), nameof(AfterCycloneRunRecharge)));
            // Both Return-state methods get the IL rewrite that routes their static speed and
            // duration reads through ReturnSpeed and ReturnDuration.
            harmony.Patch(ReflectionTools.Method(CycloneState("Return"), "FixedUpdate"),
                prefix: new HarmonyMethod(typeof(Huntress), nameof(BeforeReturnUpdate)), transpiler: new HarmonyMethod(typeof(Huntress), nameof(CycloneReturnIL)));
            harmony.Patch(ReflectionTools.Method(CycloneState("Return"), "UpdatePrediction"), transpiler: new HarmonyMethod(typeof(Huntress), nameof(CycloneReturnIL)));
            Patch(State("ThrowCycloneKickable"), "FireLaserCyclone", "BeforeCycloneFire", finalizer: nameof(AfterCycloneFire));
            // Patched for every GenericSkill; BeforeCycloneDeduct acts only inside a cyclone throw
            // and for the cyclone slot.
            Patch(typeof(GenericSkill), "DeductStock", "BeforeCycloneDeduct");
            Patch(State("CatchCyclone"), "OnEnter", "BeforeCatch");
            Patch(State("CatchCyclone"), "FixedUpdate", "BeforeCatchUpdate");
            Patch(CycloneState("BaseCycloneState"), "OnEnter", postfix: "AfterCycloneStateEnter");
            Patch(CycloneState("FlyOut"), "OnEnter", "BeforeFlyOut");
            Patch(CycloneState("SlowDown"), "OnEnter", postfix: "AfterSlowEnter");
            Patch(CycloneState("SlowDown"), "FixedUpdate", "BeforeSlowUpdate");
        }
        if (skills.ContainsKey("FireArrowSnipe"))
        {
            Patch(typeof(SkillDef), "GetMaxStock", postfix: "AfterBallistaMaxStock");
            Patch(typeof(EntityStates.GenericBulletBaseState), "FireBullet", "BeforeBulletScope", finalizer: nameof(AfterBulletScope));
            Patch(typeof(BulletAttack), "Fire", "BeforeBullet");
        }
        // One patch on BlinkState serves both blinks; BeforeBlinkUpdate picks the scale by the
        // instance's class name.
        if (skills.ContainsKey("BlinkState") || skills.ContainsKey("MiniBlinkState")) Patch(State("BlinkState"), "FixedUpdate", "BeforeBlinkUpdate");
        if (skills.ContainsKey("ArrowRain") || skills.ContainsKey("FireArrowSnipe")) Patch(State("BaseArrowBarrage"), "OnEnter", "BeforeBarrageEnter");
    }

    /// <summary>
    /// Runs once from Load and again on every effective settings change. It reapplies stats to the
    /// prefab and every live body, refreshes the Momentum passive and buff flag, and rebuilds each
    /// loaded skill's definition and description token.
    /// </summary>
    static void ApplySettings()
    {
        if (stats != null)
        {
            stats.Apply(prefabBody);
            // Scans every live body, recalculating stats on each one that matches, so changes take
            // effect mid-run.
            foreach (CharacterBody body in UnityEngine.Object.FindObjectsOfType<CharacterBody>())
                if (IsHuntress(body))
                {
                    stats.Apply(body);
                    body.RecalculateStats();
                }
        }
        if (momentumBuff) SurvivorSettings.Write(momentumBuff, "ignoreGrowthNectar", !ConfigManager.Get(nectar));
        if (momentumEnabled.Value)
        {
            R2API.LanguageAPI.Add("MELREVEX_HUNTRESS_MOMENTUM_NAME", "Momentum");
            R2API.LanguageAPI.Add("MELREVEX_HUNTRESS_MOMENTUM_DESC", MomentumDescription());
            // Edits a copy of passiveSkill and assigns it back, so the change lands even though
            // the field holds a value type.
            SkillLocator locator = prefabBody.GetComponent<SkillLocator>();
            if (locator)
            {
                var passive = locator.passiveSkill;
                passive.enabled = true;
                passive.skillNameToken = "MELREVEX_HUNTRESS_MOMENTUM_NAME";
                passive.skillDescriptionToken = "MELREVEX_HUNTRESS_MOMENTUM_DESC";
                if (momentumBuff) passive.icon = momentumBuff.iconSprite;
                locator.passiveSkill = passive;
            }
        }
        foreach (SurvivorSettings.Skill skill in skills.Values)
        {
            skill.ApplyDefinition();
            // One token per state, formed from a fixed prefix, the upper-cased state name and a
            // _DESC suffix, for example ..._ARROWRAIN_DESC.
            string token = "MELREVEX_HUNTRESS_" + skill.StateType.Name.ToUpperInvariant() + "_DESC";
            // The description is produced by a callback, so it reflects the current settings. The
            // cyclone also passes its saved native text.
            SurvivorSettings.SetDescription(skill, token, () => Description(skill), skill.StateType.Name == "ThrowCycloneKickable" ? nativeCycloneDescription : null);
            skill.Definition.skillDescriptionToken = token;
            if (skill.StateType.Name == "ThrowCycloneKickable")
            {
                // With juggling off, keyword tokens are dropped when either the token or its
                // localised text mentions juggling, compared without regard to case.
                if (!ConfigManager.Get(juggling))
                    skill.Definition.keywordTokens = skill.Definition.keywordTokens.Where(keyword => keyword.IndexOf("JUGGL", StringComparison.OrdinalIgnoreCase) < 0 && Language.GetString(keyword).IndexOf("juggl", StringComparison.OrdinalIgnoreCase) < 0).ToArray();
                // The cyclone definition has separate projectile-mode fields. They are pointed at
                // the main name and description tokens, and both projectile recharge fields are
                // written as -1.
                ReflectionTools.Field(skill.Definition.GetType(), "projectileSkillNameToken")?.SetValue(skill.Definition, skill.Definition.skillNameToken);
                SurvivorSettings.Write(skill.Definition, "projectileSkillRechargeInterval", -1f);
                SurvivorSettings.Write(skill.Definition, "projectileSkillRechargeSpeed", -1f);
                FieldInfo projectileDescription = ReflectionTools.Field(skill.Definition.GetType(), "projectileSkillDescriptionToken");
                projectileDescription?.SetValue(skill.Definition, token);
            }
        }
    }

    /// <summary>
    /// Builds the passive text from live settings. With maximum stacks 20 and 1% per stack it reads
    /// "by up to 20%"; a negative maximum omits that phrase.
    /// </summary>
    static string MomentumDescription()
    {
        string text = "While sprinting, gradually builds up a buff that increases your " + SurvivorSettings.Damage("crit chance");
        if (ConfigManager.Get(maxStacks) >= 0) text += " by up to " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(maxStacks) * (float)ConfigManager.Get(critPerStack)) + "%");
        text += ".";
        if (ConfigManager.Get(resetCrit)) text += " Landing a " + SurvivorSettings.Damage("critical hit") + " resets the buff.";
        if (ConfigManager.Get(resetHit)) text += " If you are hit, the buff resets.";
        return text;
    }

    /// <summary>
    /// Damage text is empty for skills without a damage entry. It includes the tick interval when
    /// one is bound and is marked periodic for rain and cyclone. Ballista's text uses "arrow" for
    /// one shot, and AgileText is prepended.
    /// </summary>
    static string Description(SurvivorSettings.Skill s)
    {
        string damage = s.Damage == null ? "" : SurvivorSettings.DamageText(ConfigManager.Get(s.Damage), s.Interval == null ? 0f : ConfigManager.Get(s.Interval), s.StateType.Name == "ArrowRain" || s.StateType.Name == "ThrowCycloneKickable");
        string text = s.StateType.Name switch
        {
            "FireSeekingArrow" => "Fire a seeking arrow for " + damage + ".",
            "FireFlurrySeekingArrow" => "Draw back a volley of " + SurvivorSettings.Damage(ConfigManager.Get(volley).ToString()) + " seeking arrows for " + damage + " each. Critical strikes fire " + SurvivorSettings.Damage(ConfigManager.Get(critVolley).ToString()) + " arrows.",
            "ThrowGlaive" => "Throw a seeking glaive that bounces " + SurvivorSettings.Damage(ConfigManager.Get(bounces).ToString()) + " times for " + damage + ". Damage increases by " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(bounceBonus)) + "%") + " per bounce.",
            "ThrowCycloneKickable" => "Throw a cyclone that deals " + damage + " to nearby enemies before returning." + (ConfigManager.Get(cycloneCooldownOnReturn) ? " Each returning cyclone allows a stock to recharge." : "") + (ConfigManager.Get(juggling) ? " Catch and juggle it to add " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(juggleBonus)) + "% damage") + " per tick." : ""),
            "BlinkState" => SurvivorSettings.Utility("Disappear and teleport") + " forward.",
            "MiniBlinkState" => SurvivorSettings.Utility("Disappear and teleport") + " a short distance. Can store multiple charges.",
            "ArrowRain" => "Teleport into the sky. Target an area to rain arrows, " + SurvivorSettings.Utility("slowing") + " enemies and dealing " + damage + ".",
            "FireArrowSnipe" => "Teleport into the sky and fire " + SurvivorSettings.Damage(ConfigManager.Get(ballistaShots).ToString()) + " powerful " + (ConfigManager.Get(ballistaShots) == 1 ? "arrow" : "arrows") + " for " + damage + " each.",
            _ => "Teleport into the sky and fire powerful arrows for " + damage + ".",
        };
        return s.AgileText + text;
    }

    /// <summary>
    /// Builds newline-separated "Name: value" lines for the stats registry, adding each only when
    /// the skill bound that entry. Negative hold, duration and return times print as Unlimited.
    /// </summary>
    static string ExtraStats(SurvivorSettings.Skill s)
    {
        StringBuilder text = new();
        Action<string, string> add = (name, value) => text.Append("\n").Append(name).Append(": ").Append(SurvivorSettings.Utility(value));
        if (s.ProjectileSpeed != null) add("Projectile Speed", SurvivorSettings.Number(ConfigManager.Get(s.ProjectileSpeed)) + "m/s");
        if (s.Radius != null) add("AOE Radius", SurvivorSettings.Number(ConfigManager.Get(s.Radius)) + "m");
        if (s.Periodic && s.Interval != null) add("Damage Interval", SurvivorSettings.Number(ConfigManager.Get(s.Interval)) + "s");
        ConfigEntry<float> holdTime = s.StateType.Name == "ArrowRain" ? rainHoldDuration : s.StateType.Name == "FireArrowSnipe" ? ballistaHoldDuration : null;
        if (holdTime != null) add("Aiming Time", ConfigManager.Get(holdTime) < 0f ? "Unlimited" : SurvivorSettings.Number(ConfigManager.Get(holdTime)) + "s");
        if (s.Duration != null) add("Duration", ConfigManager.Get(s.Duration) < 0f ? "Unlimited" : SurvivorSettings.Number(ConfigManager.Get(s.Duration)) + "s");
        if (aiming.TryGetValue(s, out AimSettings aim))
        {
            // The glaive shows "Equipped primary" only when both the effective value and the local
            // entry enable borrowing the primary's lock-on.
            if (s.StateType.Name == "ThrowGlaive" && ConfigManager.Get(primaryAim) && primaryAim.Value) add("Lock On", "Equipped primary");
            else { add("Lock On Angle", SurvivorSettings.Number(aim.Angle) + "°"); add("Lock On Distance", SurvivorSettings.Number(aim.Distance) + "m"); }
        }
        if (s.StateType.Name == "ThrowCycloneKickable")
        {
            add("Return Delay", SurvivorSettings.Number(ConfigManager.Get(returnDelay)) + "s");
            add("Return Speed", SurvivorSettings.Number(ConfigManager.Get(cycloneReturnSpeed)) + "%");
            add("Maximum Return Duration", ConfigManager.Get(cycloneReturnDuration) < 0f ? "Unlimited" : SurvivorSettings.Number(ConfigManager.Get(cycloneReturnDuration)) + "s");
            add("Maximum Cyclones", ConfigManager.Get(juggling) ? "1" : ConfigManager.Get(cycloneLimit) == 0 ? "Unlimited" : ConfigManager.Get(cycloneLimit).ToString());
        }
        return text.ToString();
    }

    /// <summary>
    /// Applies stats to each spawned body and attaches one Momentum component. The GetComponent
    /// check keeps repeated Awake calls from adding a second.
    /// </summary>
    static void AfterBodyAwake(CharacterBody __instance)
    {
        if (!IsHuntress(__instance)) return;
        if (stats != null) stats.Apply(__instance);
        if (momentumEnabled.Value && !__instance.GetComponent<Momentum>()) __instance.gameObject.AddComponent<Momentum>().Body = __instance;
    }

    /// <summary>
    /// Runs after the game recalculates stats, so the bonus stacks on top: 12 stacks at 1% per
    /// stack adds 12 crit.
    /// </summary>
    static void AfterStats(CharacterBody __instance)
    {
        if (momentumEnabled.Value && momentumBuff && IsHuntress(__instance)) __instance.crit += __instance.GetBuffCount(momentumBuff.buffIndex) * ConfigManager.Get(critPerStack);
    }

    /// <summary>
    /// Server-only: every Momentum clock and buff count is cleared at each stage start.
    /// </summary>
    static void AfterStageStart(Stage stage)
    {
        if (NetworkServer.active)
            foreach (Momentum momentum in UnityEngine.Object.FindObjectsOfType<Momentum>())
                momentum.Clear();
    }

    /// <summary>
    /// Health, shield and barrier before a hit. AfterDamage compares against them to see which pool
    /// absorbed the damage.
    /// </summary>
    sealed class HitSnapshot { internal float Health, Shield, Barrier; }

    /// <summary>
    /// Takes a snapshot only when a server-side Momentum reset could follow: the victim has
    /// Momentum, or reset-on-crit is on and a crit comes from an attacker with Momentum. It also
    /// scales damage for falloff, before the game applies it.
    /// </summary>
    static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo, out HitSnapshot __state)
    {
        bool relevant = momentumEnabled.Value && NetworkServer.active && (__instance.GetComponent<Momentum>() ||
            ConfigManager.Get(resetCrit) && damageInfo.crit && damageInfo.attacker && damageInfo.attacker.GetComponent<Momentum>());
        __state = relevant ? new() { Health = __instance.health, Shield = __instance.shield, Barrier = __instance.barrier } : null;

        // Orb falloff applies only while a tracked orb is arriving and only to that orb's own
        // target, using the distance from the orb's origin to the target. With default falloff at
        // 40 m the multiplier is 0.5 + 0.571 × 0.5 ≈ 0.79.
        if (arrivingOrb != null && arrivingOrb.target && arrivingOrb.target.healthComponent == __instance)
        {
            SurvivorSettings.Skill skill = SkillForOrb(arrivingOrb);
            if (skill != null)
                damageInfo.damage *= BulletFalloff(ConfigManager.Get(skill.Falloff), (arrivingOrb.target.transform.position - arrivingOrb.origin).magnitude);
        }
        // AreaInstance markers exist only on the server, so area falloff applies there, measured
        // from the area's centre to the damage position.
        if (damageInfo.inflictor && damageInfo.inflictor.GetComponent<AreaInstance>() is AreaInstance area)
        {
            SurvivorSettings.Skill skill = area.Skill;
            float distance = Vector3.Distance(damageInfo.position, area.transform.position);
            if (skill.Area != null) damageInfo.damage *= AreaFalloff(ConfigManager.Get(skill.Area), distance, ConfigManager.Get(skill.Radius));
            if (skill.Falloff != null) damageInfo.damage *= BulletFalloff(ConfigManager.Get(skill.Falloff), distance);
        }
    }

    /// <summary>
    /// A null snapshot means BeforeDamage judged the hit irrelevant. Rejected hits and hits that
    /// removed nothing from the pools also return early, so fully blocked damage never resets
    /// Momentum.
    /// </summary>
    static void AfterDamage(HealthComponent __instance, DamageInfo damageInfo, HitSnapshot __state)
    {
        if (__state == null || !momentumEnabled.Value || damageInfo.rejected) return;
        float delta = __state.Health + __state.Shield + __state.Barrier - __instance.health - __instance.shield - __instance.barrier;
        if (delta <= 0f) return;
        var momentum = __instance.GetComponent<Momentum>();
        // A victim that died loses all stacks regardless of the hit-reset setting.
        if (momentum && !__instance.alive) momentum.Clear();
        if (momentum && ConfigManager.Get(resetHit))
        {
            object rawType = damageInfo.damageType;
            // The damage type may wrap the DamageType enum in a field named damageType. It is read
            // through reflection, and the raw value is used when no such field exists.
            object unwrapped = SurvivorSettings.Read(rawType, "damageType") ?? rawType;
            bool fall = unwrapped is DamageType damage && (damage & DamageType.FallDamage) != 0;
            // Barrier gating holds when neither health nor shield fell, so the loss came only from
            // barrier. For example, 30 damage against 50 barrier keeps Momentum.
            bool barrierGated = ConfigManager.Get(barrierGate) && __instance.health >= __state.Health && __instance.shield >= __state.Shield;
            // Shield gating holds when health is intact but shield dropped. Barrier may also have
            // fallen in the same hit.
            bool shieldGated = ConfigManager.Get(shieldGate) && __instance.health >= __state.Health && __instance.shield < __state.Shield;
            if ((!fall || ConfigManager.Get(includeFall)) && !barrierGated && !shieldGated) momentum.Clear();
        }
        if (damageInfo.crit && ConfigManager.Get(resetCrit) && damageInfo.attacker)
        {
            Momentum attacker = damageInfo.attacker.GetComponent<Momentum>();
            if (attacker) attacker.Clear();
        }
    }

    /// <summary>
    /// Pure timing state for one body's stacks, without any Unity calls. Momentum.FixedUpdate calls
    /// Tick once per physics step with live settings and writes the returned count to the buff.
    /// </summary>
    internal sealed class MomentumClock
    {
        internal int Stacks;
        private bool wasSprinting;
        private bool gainStarted;
        private bool lossStarted;
        private float sprintTime;
        private float idleTime;
        private float gainTime;
        private float lossTime;

        internal void Clear()
        {
            Stacks = 0;
            gainStarted = lossStarted = wasSprinting = false;
            sprintTime = idleTime = gainTime = lossTime = 0f;
        }

        /// <summary>
        /// Sprinting builds up after a delay and then gains each interval; not sprinting drains
        /// after a grace period and then loses each interval. Example with delay 3, interval 0.5, 1
        /// stack and 0.02 s steps: the first stack arrives when sprint time reaches 3.00, and the
        /// next after 25 more steps.
        /// </summary>
        internal int Tick(bool sprinting, float delta, float delay, float interval,
            int granted, int maximum, float idleGrace, float lossEvery, int lost)
        {
            if (sprinting)
            {
                // Starting a new sprint restarts the delay, so brief sprints do not add up across
                // stops.
                if (!wasSprinting)
                {
                    gainTime = sprintTime = 0f;
                    gainStarted = false;
                }
                // Any sprinting step cancels the idle timer, so grace restarts after every sprint.
                lossTime = idleTime = 0f;
                lossStarted = false;
                sprintTime += delta;
                // The epsilon absorbs float drift from summing fixed deltas, so a 3-second delay
                // triggers on the step that reaches it.
                if (!gainStarted && sprintTime + 1e-5f >= delay)
                {
                    gainStarted = true;
                    Stacks = AddStacks(Stacks, granted, maximum);
                    // Time past the delay carries into the interval timer, so large steps do not
                    // lose progress.
                    gainTime = Math.Max(0f, sprintTime - delay);
                }
                else if (gainStarted) gainTime += delta;
                if (gainStarted)
                {
                    // Several intervals can be due in one step when the interval is shorter than
                    // the step; all are granted at once and the remainder is kept.
                    int due = (int)Math.Floor((gainTime + 1e-6f) / interval);
                    if (due > 0)
                    {
                        // Long arithmetic keeps granted × due from overflowing before AddStacks
                        // clamps the result.
                        Stacks = AddStacks(Stacks, (long)granted * due, maximum);
                        gainTime -= due * interval;
                    }
                }
            }
            else
            {
                gainTime = sprintTime = 0f;
                gainStarted = false;
                idleTime += delta;
                // A negative grace disables losses entirely. Otherwise the first loss happens as
                // soon as grace is reached, with later losses each lossEvery seconds.
                if (idleGrace >= 0f && idleTime + 1e-5f >= idleGrace)
                {
                    if (!lossStarted)
                    {
                        lossStarted = true;
                        Stacks = Math.Max(0, Stacks - lost);
                        lossTime = Math.Max(0f, idleTime - idleGrace);
                    }
                    else lossTime += delta;
                    int due = (int)Math.Floor((lossTime + 1e-6f) / lossEvery);
                    if (due > 0)
                    {
                        // Computed in long and floored at zero, so large loss counts cannot go
                        // negative.
                        Stacks = (int)Math.Max(0L, Stacks - (long)lost * due);
                        lossTime -= due * lossEvery;
                    }
                }
            }
            wasSprinting = sprinting;
            // The loss branch never clamps, so this keeps stacks within a maximum that was lowered
            // while stacks were held. A negative maximum means unlimited.
            if (maximum >= 0) Stacks = Math.Min(Stacks, maximum);
            return Stacks;
        }

        /// <summary>
        /// A negative maximum caps only at int.MaxValue, and the long sum is clamped before the
        /// cast.
        /// </summary>
        private static int AddStacks(int stacks, long add, int max) =>
            (int)Math.Min(max < 0 ? int.MaxValue : max, stacks + add);
    }

    /// <summary>
    /// Per-body driver for the clock. It acts only on the server, where buff counts are set; on
    /// clients FixedUpdate returns at once.
    /// </summary>
    sealed class Momentum : MonoBehaviour
    {
        internal CharacterBody Body;
        private readonly MomentumClock clock = new();

        internal void Clear()
        {
            clock.Clear();
            if (NetworkServer.active && Body && momentumBuff) Body.SetBuffCount(momentumBuff.buffIndex, 0);
        }

        private void FixedUpdate()
        {
            // Skips until the buff is registered and has a valid index.
            if (!NetworkServer.active || !Body || !momentumBuff || momentumBuff.buffIndex == BuffIndex.None) return;
            // A missing or dead health component clears stacks and skips the tick.
            if (!Body.healthComponent || !Body.healthComponent.alive) { Clear(); return; }
            int stacks = clock.Tick(Body.isSprinting, Time.fixedDeltaTime, ConfigManager.Get(buffDelay),
                ConfigManager.Get(buffInterval), ConfigManager.Get(gainStacks), ConfigManager.Get(maxStacks),
                ConfigManager.Get(grace), ConfigManager.Get(lossInterval), ConfigManager.Get(loseStacks));
            // Writes the buff only when the count changed, avoiding a buff update every physics
            // step.
            if (Body.GetBuffCount(momentumBuff.buffIndex) != stacks) Body.SetBuffCount(momentumBuff.buffIndex, stacks);
        }
    }

    /// <summary>
    /// Server-side marker added in BeforeProjectileStart to rain and cyclone projectiles. It ties
    /// each one to its skill and owner for falloff, instance limits and cooldown blocking.
    /// </summary>
    sealed class AreaInstance : MonoBehaviour
    {
        internal SurvivorSettings.Skill Skill;
        internal GameObject Owner;
        internal bool IsRain;

        /// <summary>
        /// When an owner's last rain area is gone and the skill uses cooldown-after-duration, the
        /// special slot's blocked cooldown is released, provided the slot still holds this skill.
        /// </summary>
        private void OnDestroy()
        {
            areas.Remove(this);
            if (NetworkServer.active && IsRain && Skill != null && Skill.CooldownAfterDuration && Owner &&
                !areas.Any(a => a && a.IsRain && a.Owner == Owner))
            {
                GenericSkill special = Owner.GetComponent<CharacterBody>().skillLocator.special;
                if (special && special.skillDef == Skill.Definition) special.SetBlockedCooldownSkillState(false);
            }
        }
    }

    /// <summary>
    /// Default: full damage up to 25 m, falling linearly to 50% at 60 m and beyond. Buckshot: full
    /// up to 12 m, falling to 30% at 40 m. Any other mode returns 1.
    /// </summary>
    internal static float BulletFalloff(SurvivorSettings.BulletFalloff mode, float distance)
        => mode == SurvivorSettings.BulletFalloff.Default ? .5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * .5f :
            mode == SurvivorSettings.BulletFalloff.Buckshot ? .3f + Mathf.Clamp01(Mathf.InverseLerp(40f, 12f, distance)) * .7f : 1f;

    /// <summary>
    /// Distance as a fraction of radius, clamped to 0–1, with the radius floored at 0.001 so it is
    /// never zero. At radius 10 and distance 5: Linear 0.5, HalfLinear 0.75, QuarterLinear 0.625,
    /// SweetSpot 1, since 0.5 is not above 0.5.
    /// </summary>
    internal static float AreaFalloff(SurvivorSettings.AreaFalloff mode, float distance, float radius)
    {
        float fraction = Mathf.Clamp01(distance / Math.Max(.001f, radius));
        return mode switch
        {
            SurvivorSettings.AreaFalloff.Linear => 1f - fraction,
            SurvivorSettings.AreaFalloff.HalfLinear => 1f - fraction * .5f,
            SurvivorSettings.AreaFalloff.QuarterLinear => 1f - fraction * .75f,
            SurvivorSettings.AreaFalloff.SweetSpot => fraction > .5f ? .25f : 1f,
            _ => 1f,
        };
    }

    /// <summary>
    /// Per-skill lock-on limits. Angle and Distance return the smaller of the effective value and
    /// the local entry, matching the cap stated in the entry descriptions.
    /// </summary>
    sealed class AimSettings
    {
        private readonly ConfigEntry<float> angle, distance;
        internal readonly ConfigEntry<bool> Crosshair;
        internal float Angle => Math.Min(ConfigManager.Get(angle), angle.Value);
        internal float Distance => Math.Min(ConfigManager.Get(distance), distance.Value);

        internal AimSettings(string section, float defaultDistance)
        {
            HuntressTracker tracker = prefabBody.GetComponent<HuntressTracker>();
            float nativeAngle = tracker.maxTrackingAngle, nativeDistance = tracker.maxTrackingDistance;
            // The default angle is 1.3 times the tracker's native angle, capped at 180: a native
            // 60° gives 78°.
            float maximumAngle = Math.Min(180f, nativeAngle * 1.3f);
            angle = ConfigManager.Bind(section, "(Client) Lock On Angle", maximumAngle, new ConfigDescription("Lock-on angle in degrees, capped at the host's value. Vanilla: " + SurvivorSettings.Number(nativeAngle) + ".", new AcceptableValueRange<float>(0f, 180f)), false);
            distance = SurvivorSettings.Float(section, "(Client) Lock On Distance", defaultDistance, nativeDistance, "Lock-on distance in metres, capped at the host's value.");
            Crosshair = ConfigManager.BindBool(section, "Target Closest To Crosshair (Client)", true, "Prefer the enemy closest to the crosshair instead of the closest enemy. Vanilla: False.", true);
        }
    }

    /// <summary>
    /// Tracker fields saved by BeforeSearch and restored by AfterSearch.
    /// </summary>
    sealed class AimSnapshot { internal float Angle, Distance, Priority; }

    /// <summary>
    /// When the glaive borrows the primary's aim, the result follows the equipped primary's skill.
    /// If that primary is not a loaded aimed skill, the result is null and the tracker keeps its
    /// own limits.
    /// </summary>
    static AimSettings ResolveAim(CharacterBody body, SurvivorSettings.Skill skill)
    {
        if (skill != null && skill.StateType.Name == "ThrowGlaive" && ConfigManager.Get(primaryAim) && primaryAim.Value)
            skill = body && body.skillLocator.primary && definitions.TryGetValue(body.skillLocator.primary.skillDef, out SurvivorSettings.Skill primary) ? primary : null;
        return skill != null && aiming.TryGetValue(skill, out AimSettings settings) ? settings : null;
    }

    /// <summary>
    /// Uses the skill set by SearchNow, otherwise the equipped primary's skill. It narrows the
    /// tracker's angle, distance and priority angle for this search only. With closest-to-crosshair
    /// on, it runs its own angle-sorted line-of-sight search and skips the game's search; otherwise
    /// the game's search runs under the narrowed limits.
    /// </summary>
    static bool BeforeSearch(HuntressTracker __instance, Ray aimRay, out AimSnapshot __state)
    {
        __state = null;
        CharacterBody body = __instance.GetComponent<CharacterBody>();
        if (!IsHuntress(body)) return true;
        SurvivorSettings.Skill skill = aimOverride;
        if (skill == null && body.skillLocator.primary) definitions.TryGetValue(body.skillLocator.primary.skillDef, out skill);
        AimSettings settings = ResolveAim(body, skill);
        if (settings == null) return true;
        __state = new() { Angle = __instance.maxTrackingAngle, Distance = __instance.maxTrackingDistance,
            Priority = SurvivorSettings.Value(__instance, "maxPriorityTargetAngle", 10f) };
        __instance.maxTrackingAngle = settings.Angle;
        __instance.maxTrackingDistance = settings.Distance;
        // The priority angle is never widened, only capped at the lock-on angle.
        SurvivorSettings.Write(__instance, "maxPriorityTargetAngle", Math.Min(__state.Priority, settings.Angle));
        if (!settings.Crosshair.Value) return true;

        TeamMask mask = TeamMask.all;
        mask.RemoveTeam(body.teamComponent.teamIndex);
        BullseyeSearch search = new()
        {
            teamMaskFilter = mask, filterByLoS = true, searchOrigin = aimRay.origin,
            searchDirection = aimRay.direction, sortMode = BullseyeSearch.SortMode.Angle,
            maxDistanceFilter = settings.Distance, maxAngleFilter = settings.Angle,
        };
        search.RefreshCandidates();
        search.FilterOutGameObject(body.gameObject);
        // Writes the private target field through reflection; an empty search result clears the
        // target.
        ReflectionTools.Field(typeof(HuntressTracker), "trackingTarget").SetValue(__instance, search.GetResults().FirstOrDefault());
        return false;
    }

    /// <summary>
    /// The finalizer restores the tracker fields even when the search threw. Returning the
    /// exception rethrows it unchanged.
    /// </summary>
    static Exception AfterSearch(HuntressTracker __instance, AimSnapshot __state, Exception __exception)
    {
        if (__state != null)
        {
            __instance.maxTrackingAngle = __state.Angle;
            __instance.maxTrackingDistance = __state.Distance;
            SurvivorSettings.Write(__instance, "maxPriorityTargetAngle", __state.Priority);
        }
        return __exception;
    }

    /// <summary>
    /// Runs the tracker search immediately under the given skill's aim. The previous override is
    /// restored afterwards, so nested calls unwind correctly.
    /// </summary>
    static void SearchNow(CharacterBody body, SurvivorSettings.Skill skill)
    {
        HuntressTracker tracker = body.GetComponent<HuntressTracker>();
        InputBankTest input = body.GetComponent<InputBankTest>();
        if (!tracker || !input) return;
        SurvivorSettings.Skill previous = aimOverride;
        try { aimOverride = skill; ReflectionTools.Method(typeof(HuntressTracker), "SearchForTarget").Invoke(tracker, new object[] { new Ray(input.aimOrigin, input.aimDirection) }); }
        finally { aimOverride = previous; }
    }

    /// <summary>
    /// For aimed skills it searches with that skill's own limits and reports whether a target
    /// exists, then puts back the previous target. Checking a secondary therefore does not change
    /// the target the primary is tracking.
    /// </summary>
    static bool BeforeHasTarget(GenericSkill skillSlot, ref bool __result)
    {
        if (!skillSlot || !definitions.TryGetValue(skillSlot.skillDef, out SurvivorSettings.Skill skill) || !aiming.ContainsKey(skill)) return true;
        CharacterBody body = skillSlot.characterBody;
        HuntressTracker tracker = body.GetComponent<HuntressTracker>();
        if (!tracker) return true;
        HurtBox previous = tracker.GetTrackingTarget();
        try { SearchNow(body, skill); __result = tracker.GetTrackingTarget(); }
        finally { ReflectionTools.Field(typeof(HuntressTracker), "trackingTarget").SetValue(tracker, previous); }
        return false;
    }

    /// <summary>
    /// Sets the shot count for the aiming primary definition and for any definition activating the
    /// ballista state, on this survivor only.
    /// </summary>
    static void AfterBallistaMaxStock(SkillDef __instance, GenericSkill skillSlot, ref int __result)
    {
        if (skillSlot && IsHuntress(skillSlot.characterBody) && (__instance == ballistaPrimaryDefinition || __instance.activationState.stateType == skills["FireArrowSnipe"].StateType))
            __result = ConfigManager.Get(ballistaShots);
    }

    /// <summary>
    /// Installed on the shared barrage base state, so the concrete class name picks which hold time
    /// applies. A negative setting becomes infinity, so the state never times out.
    /// </summary>
    static void BeforeBarrageEnter(EntityStates.EntityState __instance)
    {
        if (!__instance.outer || !IsHuntress(__instance.outer.GetComponent<CharacterBody>())) return;
        string state = __instance.GetType().Name;
        ConfigEntry<float> holdTime = state == "ArrowRain" ? rainHoldDuration : state == "AimArrowSnipe" ? ballistaHoldDuration : null;
        if (holdTime == null) return;
        float value = ConfigManager.Get(holdTime);
        SurvivorSettings.Write(__instance, "maxDuration", value < 0f ? float.PositiveInfinity : value);
    }

    /// <summary>
    /// Runs before the state's own OnEnter, so fields it reads on entry already hold configured
    /// values. Aimed skills first refresh the tracker target under their own limits.
    /// </summary>
    static void BeforeEnter(EntityStates.EntityState __instance)
    {
        SurvivorSettings.Skill skill = Skill(__instance);
        if (skill == null || !__instance.outer) return;
        CharacterBody body = __instance.outer.GetComponent<CharacterBody>();
        if (!IsHuntress(body)) return;
        if (aiming.ContainsKey(skill)) SearchNow(body, skill);
        string type = __instance.GetType().Name;
        if (type == "FireSeekingArrow" || type == "FireFlurrySeekingArrow")
        {
            // Percent back to a coefficient: 170 becomes 1.7.
            SurvivorSettings.Write(__instance, "orbDamageCoefficient", ConfigManager.Get(skill.Damage) / 100f);
            SurvivorSettings.Write(__instance, "orbProcCoefficient", ConfigManager.Get(skill.Proc));
            if (type == "FireFlurrySeekingArrow")
            {
                SurvivorSettings.Write(__instance, "maxArrowCount", ConfigManager.Get(volley));
                SurvivorSettings.Write(__instance, "critMaxArrowCount", ConfigManager.Get(critVolley));
            }
        }
        if (type == "ThrowGlaive")
        {
            SurvivorSettings.Write(__instance, "damageCoefficient", ConfigManager.Get(skill.Damage) / 100f);
            SurvivorSettings.Write(__instance, "glaiveProcCoefficient", ConfigManager.Get(skill.Proc));
            SurvivorSettings.Write(__instance, "maxBounceCount", ConfigManager.Get(bounces));
            SurvivorSettings.Write(__instance, "damageCoefficientPerBounce", 1f + ConfigManager.Get(bounceBonus) / 100f);
            SurvivorSettings.Write(__instance, "glaiveTravelSpeed", ConfigManager.Get(skill.ProjectileSpeed));
        }
        if (type == "ThrowCycloneKickable")
        {
            // Divided by the prefab factor so state coefficient × factor equals the configured
            // damage. The floor avoids division by zero.
            SurvivorSettings.Write(__instance, "damageCoefficient", ConfigManager.Get(skill.Damage) / 100f / Math.Max(.00001f, skill.DamageFactor));
            SurvivorSettings.Write(__instance, "damageCoefficientPerCombo", ConfigManager.Get(juggleBonus) / 100f / Math.Max(.00001f, skill.DamageFactor));
            // Zeroing the combo counter keeps a throw from counting as a juggle when juggling is
            // off.
            if (!ConfigManager.Get(juggling)) SurvivorSettings.Write(__instance, "comboCounter", (byte)0);
        }
        if (type == "BlinkState" || type == "MiniBlinkState")
        {
            SurvivorSettings.Write(__instance, "duration", ConfigManager.Get(skill.Duration));
            // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed
            // first.
            blinks.Remove(__instance);
            // The native coefficient comes from the unmodified sample, so per-step rewrites in
            // BeforeBlinkUpdate cannot compound.
            blinks.Add(__instance, new() { Coefficient = SurvivorSettings.Value(skill.Sample, "speedCoefficient", 25f) });
        }
        if (type == "ArrowRain")
        {
            SurvivorSettings.Write(__instance, "damageCoefficient", ConfigManager.Get(skill.Damage) / 100f / Math.Max(.00001f, skill.DamageFactor));
            SurvivorSettings.Write(__instance, "arrowRainRadius", ConfigManager.Get(skill.Radius));
        }
        if (type == "FireArrowSnipe")
        {
            SurvivorSettings.Write(__instance, "damageCoefficient", ConfigManager.Get(skill.Damage) / 100f);
            SurvivorSettings.Write(__instance, "procCoefficient", ConfigManager.Get(skill.Proc));
            SurvivorSettings.Write(__instance, "baseDuration", ConfigManager.Get(skill.Interval));
        }
    }

    /// <summary>
    /// Lengthens a Flurry volley by one reload per arrow beyond the native count, divided by attack
    /// speed: 5 arrows against a native 3, with 0.1 s reload and attack speed 2, add 0.1 s.
    /// </summary>
    static void AfterEnter(EntityStates.EntityState __instance)
    {
        SurvivorSettings.Skill skill = Skill(__instance);
        if (skill == null) return;
        if (skill.StateType.Name == "FireFlurrySeekingArrow")
        {
            bool critical = SurvivorSettings.Read(__instance, "isCrit") is bool value && value;
            int wanted = critical ? ConfigManager.Get(critVolley) : ConfigManager.Get(volley);
            int native = critical ? nativeCritVolley : nativeFlurryVolley;
            float reload = critical ? nativeCritReload : nativeFlurryReload;
            float attackSpeed = __instance.outer.GetComponent<CharacterBody>().attackSpeed;
            float nativeDuration = SurvivorSettings.Value(__instance, "duration", 0f);
            SurvivorSettings.Write(__instance, "duration", nativeDuration + Math.Max(0, wanted - native) * reload / Math.Max(.01f, attackSpeed));
        }
    }

    sealed class BlinkData { internal float Coefficient; }

    /// <summary>
    /// Keyed by state instance; entries disappear when the state object is collected.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, BlinkData> blinks = new();
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, StopData> stops = new();
    sealed class StopData { internal float Since = -1f; }

    /// <summary>
    /// Rewrites speedCoefficient every physics step as native coefficient × blended speed / current
    /// speed. With base 7, current 14 and scale 50, the blended speed is 10.5 and the coefficient
    /// 25 × 10.5 / 14 = 18.75. At scale 100 the coefficient stays native.
    /// </summary>
    static void BeforeBlinkUpdate(EntityStates.EntityState __instance)
    {
        SurvivorSettings.Skill skill = Skill(__instance);
        if (skill == null || !__instance.outer || !blinks.TryGetValue(__instance, out BlinkData blink)) return;
        CharacterBody body = __instance.outer.GetComponent<CharacterBody>();
        float scale = ConfigManager.Get(skill.StateType.Name == "MiniBlinkState" ? phaseBlinkScale : blinkScale);
        // Base speed at the current level, times the sprint multiplier when sprinting, so
        // sprinting alone is not scaled down.
        float baseSpeed = body.baseMoveSpeed + body.levelMoveSpeed * (body.level - 1f);
        if (body.isSprinting) baseSpeed *= body.sprintingSpeedMultiplier;
        float speed = baseSpeed + (body.moveSpeed - baseSpeed) * scale / 100f;
        SurvivorSettings.Write(__instance, "speedCoefficient", blink.Coefficient * speed / Math.Max(.001f, body.moveSpeed));
    }

    /// <summary>
    /// Uses only the first hitbox. Sphere and capsule return radius × x scale, a box returns half
    /// its x size × x scale, and anything missing gives 1.
    /// </summary>
    static float RadiusOf(GameObject prefab)
    {
        HitBoxGroup group = prefab.GetComponent<HitBoxGroup>();
        if (!group || group.hitBoxes.Length == 0 || !group.hitBoxes[0]) return 1f;
        HitBox box = group.hitBoxes[0];
        SphereCollider sphere = box.GetComponent<SphereCollider>();
        if (sphere) return sphere.radius * box.transform.lossyScale.x;
        CapsuleCollider capsule = box.GetComponent<CapsuleCollider>();
        if (capsule) return capsule.radius * box.transform.lossyScale.x;
        BoxCollider collider = box.GetComponent<BoxCollider>();
        return (collider ? collider.size.x : 1f) * box.transform.lossyScale.x * .5f;
    }

    /// <summary>
    /// The glaive is recognised by lightning type and arrows by orb class name, and only for this
    /// survivor's attacks. Anything else, or a skill not loaded, returns null.
    /// </summary>
    static SurvivorSettings.Skill SkillForOrb(Orb orb)
    {
        if (orb is LightningOrb lightning && lightning.lightningType == LightningOrb.LightningType.HuntressGlaive && lightning.attacker && IsHuntress(lightning.attacker.GetComponent<CharacterBody>()))
            return skills.TryGetValue("ThrowGlaive", out SurvivorSettings.Skill skill) ? skill : null;
        if (orb is GenericDamageOrb damage && damage.attacker && IsHuntress(damage.attacker.GetComponent<CharacterBody>()))
        {
            string state = orb.GetType().Name == "HuntressFlurryArrowOrb" ? "FireFlurrySeekingArrow" : orb.GetType().Name == "HuntressArrowOrb" ? "FireSeekingArrow" : "";
            return skills.TryGetValue(state, out SurvivorSettings.Skill skill) ? skill : null;
        }
        return null;
    }

    /// <summary>
    /// Sets proc and speed when the orb is queued, before it begins travelling.
    /// </summary>
    static void BeforeOrbAdded(Orb orb)
    {
        SurvivorSettings.Skill skill = SkillForOrb(orb);
        if (skill == null) return;
        SurvivorSettings.Write(orb, "procCoefficient", ConfigManager.Get(skill.Proc));
        if (skill.ProjectileSpeed != null) SurvivorSettings.Write(orb, "speed", ConfigManager.Get(skill.ProjectileSpeed));
    }

    /// <summary>
    /// Applied again at Begin, as a prefix on the base orb and a postfix on the Flurry orb.
    /// </summary>
    static void BeforeArrowBegin(GenericDamageOrb __instance)
    {
        SurvivorSettings.Skill skill = SkillForOrb(__instance);
        if (skill != null) __instance.speed = ConfigManager.Get(skill.ProjectileSpeed);
    }

    static void BeforeGlaiveBegin(LightningOrb __instance)
    {
        SurvivorSettings.Skill skill = SkillForOrb(__instance);
        if (skill != null) __instance.speed = ConfigManager.Get(skill.ProjectileSpeed);
    }

    /// <summary>
    /// Sets the arriving orb only for recognised orbs, and saves the previous value for the
    /// finalizer.
    /// </summary>
    static void BeforeOrbArrival(Orb __instance, out Orb __state)
    {
        __state = arrivingOrb;
        arrivingOrb = SkillForOrb(__instance) == null ? null : __instance;
    }

    /// <summary>
    /// Restores the outer value and rethrows any exception unchanged.
    /// </summary>
    static Exception AfterOrbArrival(Orb __state, Exception __exception)
    {
        arrivingOrb = __state;
        return __exception;
    }

    /// <summary>
    /// Records the firing state's skill, which is null for unrelated states, so bullets fired
    /// elsewhere see no override.
    /// </summary>
    static void BeforeBulletScope(object __instance, out SurvivorSettings.Skill __state)
    {
        __state = ballistaBullet;
        ballistaBullet = Skill(__instance);
    }

    static Exception AfterBulletScope(SurvivorSettings.Skill __state, Exception __exception)
    {
        ballistaBullet = __state;
        return __exception;
    }

    /// <summary>
    /// Acts only inside a ballista shot, setting its proc and mapping the configured falloff onto
    /// the bullet's own falloff model.
    /// </summary>
    static void BeforeBullet(BulletAttack __instance)
    {
        if (ballistaBullet == null || ballistaBullet.StateType.Name != "FireArrowSnipe") return;
        __instance.procCoefficient = ConfigManager.Get(ballistaBullet.Proc);
        __instance.falloffModel = ConfigManager.Get(ballistaBullet.Falloff) == SurvivorSettings.BulletFalloff.None ? BulletAttack.FalloffModel.None :
            ConfigManager.Get(ballistaBullet.Falloff) == SurvivorSettings.BulletFalloff.Buckshot ? BulletAttack.FalloffModel.Buckshot : BulletAttack.FalloffModel.DefaultBullet;
    }

    sealed class StockPayment { internal int Cost; }

    /// <summary>
    /// ConsumeAll spends the whole current stock by raising stockToConsume for this call. The
    /// shared definition's value is restored in the finalizer even on an exception.
    /// </summary>
    static void BeforeStockPayment(SkillDef __instance, GenericSkill skillSlot, out StockPayment __state)
    {
        __state = null;
        if (definitions.TryGetValue(__instance, out SurvivorSettings.Skill skill) && skill.ConsumeAll)
        {
            __state = new() { Cost = __instance.stockToConsume };
            __instance.stockToConsume = skillSlot.stock;
        }
    }

    static Exception AfterStockPayment(SkillDef __instance, StockPayment __state, Exception __exception)
    {
        if (__state != null) __instance.stockToConsume = __state.Cost;
        return __exception;
    }

    /// <summary>
    /// RequireAll blocks use until the slot is full.
    /// </summary>
    static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
    {
        if (definitions.TryGetValue(__instance, out SurvivorSettings.Skill skill) && skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false;
    }

    /// <summary>
    /// RechargeAll refills the slot to maximum in one recharge.
    /// </summary>
    static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result)
    {
        if (definitions.TryGetValue(__instance, out SurvivorSettings.Skill skill) && skill.RechargeAll) __result = skillSlot.maxStock;
    }

    /// <summary>
    /// Matches this survivor's projectiles by catalog index, or by the instantiated "(Clone)" name
    /// when no index is set.
    /// </summary>
    static bool Matches(ProjectileController controller, GameObject prefab) => controller && prefab && controller.owner &&
        IsHuntress(controller.owner.GetComponent<CharacterBody>()) && ((controller.catalogIndex >= 0 && prefab.GetComponent<ProjectileController>() && controller.catalogIndex == prefab.GetComponent<ProjectileController>().catalogIndex) || controller.gameObject.name == prefab.name + "(Clone)");

    /// <summary>
    /// Only the cyclone uses a launch-time speed override; rain keeps its native launch.
    /// </summary>
    static void BeforeProjectileLaunch(ref FireProjectileInfo fireProjectileInfo)
    {
        if (!fireProjectileInfo.owner || !IsHuntress(fireProjectileInfo.owner.GetComponent<CharacterBody>())) return;
        if (fireProjectileInfo.projectilePrefab == cyclonePrefab && skills.TryGetValue("ThrowCycloneKickable", out SurvivorSettings.Skill skill))
            fireProjectileInfo.speedOverride = ConfigManager.Get(skill.ProjectileSpeed);
    }

    /// <summary>
    /// Reconfigures each newly started rain or cyclone: proc, damage tick timing, lifetime and
    /// radius. On the server it also tags the projectile with a marker and enforces the per-owner
    /// instance limits.
    /// </summary>
    static void BeforeProjectileStart(ProjectileController __instance)
    {
        bool rain = Matches(__instance, rainPrefab);
        bool cycloneProjectile = Matches(__instance, cyclonePrefab);
        if (!rain && !cycloneProjectile) return;
        SurvivorSettings.Skill skill = skills[rain ? "ArrowRain" : "ThrowCycloneKickable"];
        __instance.procCoefficient = ConfigManager.Get(skill.Proc);
        ProjectileDotZone zone = __instance.GetComponent<ProjectileDotZone>();
        ProjectileOverlapAttack attack = __instance.GetComponent<ProjectileOverlapAttack>();
        float interval = ConfigManager.Get(skill.Interval);
        if (zone)
        {
            zone.lifetime = ConfigManager.Get(skill.Duration);
            // Reset frequency is the inverse of the interval, so 0.25 s means 4 resets per second.
            // Fire frequency is raised to at least that so checks keep pace.
            zone.resetFrequency = 1f / interval;
            zone.fireFrequency = Math.Max(zone.fireFrequency, 1f / interval);
            // Proc is carried on the controller, so the per-overlap proc is set to 1.
            zone.overlapProcCoefficient = 1f;
        }
        if (attack)
        {
            attack.resetInterval = interval;
            attack.fireFrequency = Math.Max(attack.fireFrequency, 1f / interval);
            attack.overlapProcCoefficient = 1f;
        }
        float nativeRadius = rain ? nativeRainRadius : nativeCycloneRadius;
        // Scale factor from configured to native radius: a native 10 and configured 15 give 1.5.
        // Rain scales its whole object, while the cyclone scales only its hitboxes.
        float scale = ConfigManager.Get(skill.Radius) / Math.Max(.001f, nativeRadius);
        if (rain) __instance.transform.localScale *= scale;
        else foreach (HitBox box in __instance.GetComponent<HitBoxGroup>().hitBoxes) if (box) box.transform.localScale *= scale;
        if (rain) foreach (Component component in __instance.GetComponents<Component>())
            {
                if (component == zone || component == __instance) continue;
                // Durations of zero or less keep the lifetime timers at float.MaxValue. A zero
                // duration is instead handled by destroying the marker's object on the server.
                float rainDuration = ConfigManager.Get(skill.Duration) > 0f ? ConfigManager.Get(skill.Duration) : float.MaxValue;
                if (component.GetType().Name == "DestroyOnTimer") SurvivorSettings.Write(component, "duration", rainDuration);
                if (component is ProjectileSimple) SurvivorSettings.Write(component, "lifetime", rainDuration);
            }
        if (NetworkServer.active)
        {
            AreaInstance marker = __instance.gameObject.AddComponent<AreaInstance>();
            marker.Skill = skill;
            marker.Owner = __instance.owner;
            marker.IsRain = rain;
            areas.RemoveAll(a => !a);
            areas.Add(marker);
            // Rain uses its own limit. The cyclone uses 1 while juggling, treats 0 as unlimited
            // (-1), and otherwise uses the configured count.
            int limit = rain ? ConfigManager.Get(rainLimit) : ConfigManager.Get(juggling) ? 1 : ConfigManager.Get(cycloneLimit) == 0 ? -1 : ConfigManager.Get(cycloneLimit);
            if (limit >= 0)
            {
                var matching = areas.Where(a => a && a.IsRain == rain && a.Owner == marker.Owner).ToList();
                // Matching areas are in creation order, so the oldest are destroyed first: with
                // limit 2 and 3 matches, only the first is removed.
                for (int index = 0; index < matching.Count - limit; index++) NetworkServer.Destroy(matching[index].gameObject);
            }
            if (rain && ConfigManager.Get(skill.Duration) == 0f) NetworkServer.Destroy(marker.gameObject);
            // Blocks the special's cooldown while rain is active; AreaInstance.OnDestroy releases
            // it when the owner's last rain ends.
            if (rain && skill.CooldownAfterDuration && marker.Owner.GetComponent<CharacterBody>().skillLocator.special is GenericSkill slot)
                slot.SetBlockedCooldownSkillState(true);
        }
    }

    /// <summary>
    /// Replaces the cyclone definition's check with plain rules: enough stock (a full slot under
    /// RequireAll), ready, and an idle state machine able to interrupt. The game's check is
    /// skipped.
    /// </summary>
    static bool BeforeCycloneCanExecute(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
    {
        if (!definitions.TryGetValue(__instance, out SurvivorSettings.Skill skill)) return true;
        bool canPay = skillSlot.stock >= __instance.requiredStock && (!skill.RequireAll || skillSlot.stock >= skillSlot.maxStock);
        __result = canPay && __instance.IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState() &&
            skillSlot.stateMachine.CanInterruptState(__instance.interruptPriority);
        return false;
    }
    static void AfterCycloneDescription(SkillDef __instance, ref string __result)
    {
        // With juggling off, the base description and icon are always shown rather than the
        // projectile-mode variants.
        if (definitions.ContainsKey(__instance) && !ConfigManager.Get(juggling)) __result = __instance.skillDescriptionToken;
    }
    static void AfterCycloneIcon(SkillDef __instance, ref Sprite __result)
    {
        if (definitions.ContainsKey(__instance) && !ConfigManager.Get(juggling)) __result = __instance.icon;
    }
    static void AfterCycloneRecharge(SkillDef __instance, ref float __result)
    {
        // Recharge always uses the base interval at a rate of 1, whatever the cyclone definition
        // would compute.
        if (definitions.ContainsKey(__instance)) __result = __instance.baseRechargeInterval;
    }
    static void AfterCycloneRechargeRate(SkillDef __instance, GenericSkill skillSlot, ref float __result)
    {
        if (definitions.ContainsKey(__instance)) __result = 1f;
    }
    static bool ReturnCooldownEnabled(GenericSkill slot) => slot && definitions.TryGetValue(slot.skillDef, out SurvivorSettings.Skill skill) && skill.StateType.Name == "ThrowCycloneKickable" && ConfigManager.Get(skill.Enabled) && ConfigManager.Get(cycloneCooldownOnReturn);
    /// <summary>
    /// Counts this owner's live cyclones, skipping prediction copies on the server and counting a
    /// prediction id only once. The limit is max stock minus active: with 2 stock and one cyclone
    /// out, 1.
    /// </summary>
    static int CycloneRechargeLimit(GenericSkill slot)
    {
        int active = 0;
        HashSet<ushort> predictionsCounted = new();
        GameObject ownerObject = slot.characterBody ? slot.characterBody.gameObject : null;
        foreach (ProjectileLocator locator in InstanceTracker.GetInstancesList<ProjectileLocator>())
        {
            if (!locator) continue;
            ProjectileController controller = locator.GetComponent<ProjectileController>();
            if (!controller || controller.owner != ownerObject || !Matches(controller, cyclonePrefab)) continue;
            if (NetworkServer.active && controller.isPrediction) continue;
            if (controller.predictionId != 0 && !predictionsCounted.Add(controller.predictionId)) continue;
            active++;
        }
        return Math.Max(0, slot.maxStock - active);
    }
    /// <summary>
    /// Caps the stock the slot may recharge to and passes that cap to the postfix. At or above the
    /// limit it zeroes the stopwatch and skips recharge. Otherwise continuous recharge is clamped
    /// to the time left until the limit: limit 2, stock 1, interval 4, 1 per recharge and stopwatch
    /// 3 allow at most 1 second.
    /// </summary>
    static bool BeforeCycloneRunRecharge(GenericSkill __instance, ref float dt, bool continuous, out int __state)
    {
        __state = -1;
        if (!ReturnCooldownEnabled(__instance)) return true;
        int limit = CycloneRechargeLimit(__instance);
        __state = Math.Max(__instance.stock, limit);
        if (__instance.stock >= limit) { __instance.rechargeStopwatch = 0f; return false; }
        if (continuous && __instance.rechargeStock > 0) dt = Math.Min(dt, Math.Max(0f, (limit - __instance.stock) * __instance.CalculateFinalRechargeInterval() / __instance.rechargeStock - __instance.rechargeStopwatch));
        return true;
    }
    /// <summary>
    /// A negative state means the prefix did not act. Otherwise the stock is trimmed to the cap,
    /// and the stopwatch is held at zero once the limit is reached.
    /// </summary>
    static void AfterCycloneRunRecharge(GenericSkill __instance, int __state)
    {
        if (__state < 0) return;
        if (__instance.stock > __state) __instance.stock = __state;
        if (__instance.stock >= CycloneRechargeLimit(__instance)) __instance.rechargeStopwatch = 0f;
    }

    static bool ConfiguredCyclone(EntityStates.EntityState state) => OurCyclone(state) && skills.TryGetValue("ThrowCycloneKickable", out SurvivorSettings.Skill skill) && ConfigManager.Get(skill.Enabled);
    internal static float ReturnLifetime(float configured) => configured < 0f ? float.PositiveInfinity : configured;
    /// <summary>
    /// Called from the rewritten IL with the native value: speed 60 at 50% becomes 30, and
    /// unaffected cyclones keep the native value.
    /// </summary>
    static float ReturnSpeed(float native, EntityStates.EntityState state) => ConfiguredCyclone(state) ? native * ConfigManager.Get(cycloneReturnSpeed) / 100f : native;
    static float ReturnDuration(float native, EntityStates.EntityState state) => ConfiguredCyclone(state) ? ReturnLifetime(ConfigManager.Get(cycloneReturnDuration)) : native;

    /// <summary>
    /// On the server, a returning cyclone whose owner is dead is destroyed and the update is
    /// skipped.
    /// </summary>
    static bool BeforeReturnUpdate(EntityStates.EntityState __instance)
    {
        if (!ConfiguredCyclone(__instance)) return true;
        ProjectileController controller = __instance.outer.GetComponent<ProjectileController>();
        CharacterBody owner = controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
        if (NetworkServer.active && owner && owner.healthComponent && !owner.healthComponent.alive)
        {
            NetworkServer.Destroy(__instance.outer.gameObject);
            return false;
        }
        return true;
    }
    /// <summary>
    /// Set while FireLaserCyclone runs, so BeforeCycloneDeduct knows a throw is in progress.
    /// </summary>
    [ThreadStatic] static object cycloneThrow;
    static void BeforeCycloneFire(object __instance, out object __state)
    {
        __state = cycloneThrow;
        cycloneThrow = __instance;
    }
    static Exception AfterCycloneFire(object __state, Exception __exception)
    {
        cycloneThrow = __state;
        return __exception;
    }
    /// <summary>
    /// During a throw the deduction amount is replaced: a juggle (combo counter above zero) pays
    /// the whole stock or the normal cost, while a fresh throw pays nothing.
    /// </summary>
    static void BeforeCycloneDeduct(GenericSkill __instance, ref int __0)
    {
        if (cycloneThrow == null || !skills.TryGetValue("ThrowCycloneKickable", out SurvivorSettings.Skill skill) || __instance.skillDef != skill.Definition) return;
        bool juggle = SurvivorSettings.Value(cycloneThrow, "comboCounter") > 0f;
        __0 = juggle ? skill.ConsumeAll ? __instance.stock : skill.Definition.stockToConsume : 0;
    }
    static void BeforeCatch(EntityStates.EntityState __instance)
    {
        if (!skills.ContainsKey("ThrowCycloneKickable") || !__instance.outer || !IsHuntress(__instance.outer.GetComponent<CharacterBody>())) return;
        // The catch window becomes the configured juggle grace.
        SurvivorSettings.Write(__instance, "baseDuration", ConfigManager.Get(juggleGrace));
    }
    /// <summary>
    /// When juggling is off or the slot cannot pay for a throw, the authority returns to the main
    /// state and the catch update is skipped.
    /// </summary>
    static bool BeforeCatchUpdate(EntityStates.EntityState __instance)
    {
        if (!skills.TryGetValue("ThrowCycloneKickable", out SurvivorSettings.Skill skill) || !__instance.outer) return true;
        CharacterBody body = __instance.outer.GetComponent<CharacterBody>();
        if (!IsHuntress(body)) return true;
        GenericSkill slot = body.skillLocator.secondary;
        bool canThrow = slot && slot.stock >= Math.Max(skill.Definition.requiredStock, skill.Definition.stockToConsume) &&
            (!skill.RequireAll || slot.stock >= slot.maxStock);
        if (!ConfigManager.Get(juggling) || !canThrow)
        {
            if (Util.HasEffectiveAuthority(body.gameObject)) __instance.outer.SetNextStateToMain();
            return false;
        }
        return true;
    }

    static bool OurCyclone(EntityStates.EntityState state) => state.outer && Matches(state.outer.GetComponent<ProjectileController>(), cyclonePrefab);
    /// <summary>
    /// Each cyclone state entry reapplies the configured proc, with the overlap proc held at 1.
    /// </summary>
    static void AfterCycloneStateEnter(EntityStates.EntityState __instance)
    {
        if (!OurCyclone(__instance)) return;
        ProjectileController controller = __instance.outer.GetComponent<ProjectileController>();
        ProjectileOverlapAttack attack = __instance.outer.GetComponent<ProjectileOverlapAttack>();
        controller.procCoefficient = ConfigManager.Get(skills["ThrowCycloneKickable"].Proc);
        if (attack) attack.overlapProcCoefficient = 1f;
    }
    static void BeforeFlyOut(EntityStates.EntityState __instance)
    {
        if (OurCyclone(__instance)) SurvivorSettings.Write(__instance, "speed", ConfigManager.Get(skills["ThrowCycloneKickable"].ProjectileSpeed));
    }
    static void AfterSlowEnter(EntityStates.EntityState __instance)
    {
        // Each slowdown entry gets fresh stop data, so Since starts unset.
        if (OurCyclone(__instance)) { stops.Remove(__instance); stops.Add(__instance, new()); }
    }
    /// <summary>
    /// Runs the game's slowdown until its native duration passes. After that the cyclone holds
    /// still, stop time is recorded once, and after the return delay the authority switches to
    /// Return. The game's update is skipped from then on.
    /// </summary>
    static bool BeforeSlowUpdate(EntityStates.EntityState __instance)
    {
        if (!OurCyclone(__instance) || !stops.TryGetValue(__instance, out StopData stop) || SurvivorSettings.Value(__instance, "fixedAge") + Time.fixedDeltaTime < nativeSlowDuration) return true;
        Rigidbody body = __instance.outer.GetComponent<Rigidbody>();
        if (body) body.velocity = Vector3.zero;
        if (stop.Since < 0f) stop.Since = Time.fixedTime;
        if (Time.fixedTime - stop.Since >= ConfigManager.Get(returnDelay) && Util.HasEffectiveAuthority(__instance.outer.gameObject))
            __instance.outer.SetNextState(EntityStateCatalog.InstantiateState(CycloneState("Return")));
        return false;
    }

    /// <summary>
    /// Rewrites Return-state IL: after each load of the static maxSpeed or speedPerCombo it inserts
    /// a call to ReturnSpeed(value, this), and after maxDuration a call to ReturnDuration. In
    /// FixedUpdate, an AnimationCurve.Evaluate result before any speed field is wrapped as speed
    /// too.
    /// </summary>
    static IEnumerable<CodeInstruction> CycloneReturnIL(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
    {
        int speed = 0, duration = 0;
        string replacement = null;
        foreach (CodeInstruction instruction in input)
        {
            // The instruction is emitted first, so the inserted call consumes the value it pushed
            // and any labels stay on it.
            yield return instruction;
            replacement = null;
            if (instruction.opcode == OpCodes.Ldsfld && instruction.operand is FieldInfo field && field.DeclaringType == CycloneState("Return"))
            {
                if (field.Name == "maxSpeed" || field.Name == "speedPerCombo") { replacement = nameof(ReturnSpeed); speed++; }
                else if (field.Name == "maxDuration") { replacement = nameof(ReturnDuration); duration++; }
            }
            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(AnimationCurve) && method.Name == "Evaluate" && __originalMethod.Name == "FixedUpdate" && speed == 0) { replacement = nameof(ReturnSpeed); speed++; }
            if (replacement == null) continue;
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Huntress), replacement));
        }
        // Throws when no speed site was found, or when FixedUpdate did not have exactly one
        // duration read. The throw happens while Harmony enumerates, so the patch fails and Load's
        // catch logs it.
        if (speed == 0 || (__originalMethod.Name == "FixedUpdate" && duration != 1)) throw new InvalidOperationException("Huntress cyclone return patch could not find the native speed/duration fields.");
    }
}
