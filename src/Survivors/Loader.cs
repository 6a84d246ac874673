/*
 * Reconfigures the Loader survivor's seven skills and its barrier passive from config entries by
 * patching game methods with Harmony once the game has loaded. Init binds startup toggles and,
 * when the master toggle is on, schedules Load; Load finds each skill's definition on the Loader
 * body prefab, seeds its settings from vanilla values into a Profile, and installs the patches.
 * Entity-state prefixes write configured values into the running state, record any overwritten
 * static fields in a Scope, and EndScope puts them back. Projectiles fired by a Loader get a
 * Marker holding their Profile, which the damage, pylon and cooldown hooks read later, while Apply
 * reapplies definitions and stats whenever effective settings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System.Text;
using EntityStates;
using EntityStates.Loader;
using RaldaLio;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Math = System.Math;

namespace Tweaks.Survivors;

/// <summary>
/// Each hook first checks for a Loader body, a Marker or a SkillDef registered here, so other
/// survivors pass through unchanged.
/// </summary>
internal static class Loader
{
    private const string Root = "Survivors - 09 Loader";
    private const string StatsRoot = "Survivor-Stats - 09 Loader";
    /// <summary>
    /// The three arrays are parallel: index i names one skill in each, and Profile.Index plus the
    /// literal checks below (1–2 hooks, 3–4 punches, 5 pylon, 6 slam) rely on this order.
    /// </summary>
    private static readonly string[] Names = { "Knuckleboom", "Grapple Fist", "Spiked Fist", "Charged Gauntlet", "Thunder Gauntlet", "M551 Pylon", "Thunderslam" };
    /// <summary>
    /// The activation and attack entries differ only where a skill first charges: index 3 enters
    /// ChargeFist, and SwingChargedFist deals the hit.
    /// </summary>
    private static readonly string[] Activations = { nameof(SwingComboFist), nameof(FireHook), nameof(FireYankHook), nameof(ChargeFist), nameof(ChargeZapFist), nameof(ThrowPylon), nameof(PreGroundSlam) };
    private static readonly string[] Attacks = { nameof(SwingComboFist), nameof(FireHook), nameof(FireYankHook), nameof(SwingChargedFist), nameof(SwingZapFist), nameof(ThrowPylon), nameof(GroundSlam) };
    /// <summary>
    /// Holds only skills that bound without error, so ContainsKey(4), (5) and (6) decide whether
    /// the cone, pylon and slam patches are installed.
    /// </summary>
    private static readonly Dictionary<int, Profile> profiles = [];
    /// <summary>
    /// Lets the SkillDef patches find a profile, because they run with no entity state to inspect.
    /// </summary>
    private static readonly Dictionary<SkillDef, Profile> definitions = [];
    private static readonly Dictionary<string, ConfigEntry<bool>> switches = [];
    /// <summary>
    /// Dedup keys pair a method handle with the patch names, so a method that two hooked state
    /// types inherit is patched only once.
    /// </summary>
    private static readonly HashSet<string> patched = [];
    private static ConfigEntry<bool> enabled, statsEnabled, passiveEnabled;
    private static ConfigEntry<int> barrier, pylonTargets, basePylons, maxPylons;
    private static ConfigEntry<float> coneDamage, coneProc, inactiveTime;
    private static CharacterBody prefabBody;
    private static SurvivorSettings.Stats stats;
    private static Harmony harmony;
    private static GameObject conePrefab;
    /// <summary>
    /// Reused buffer for GetComponents in BeforeSkillUpdate; it is cleared after each use.
    /// </summary>
    private static readonly List<EntityStateMachine> machines = [];
    /// <summary>
    /// The Loader state whose hooked method is running on this thread; BeforeBlast reads it to tell
    /// that a blast comes from Thunderslam, and Scope saves and restores it around nested calls.
    /// </summary>
    [ThreadStatic] private static EntityState activeState;

    /// <summary>
    /// Settings for one loaded skill; entries that a skill does not use stay null, and readers test
    /// for null first.
    /// </summary>
    private sealed class Profile
    {
        internal int Index;
        internal SurvivorSettings.Skill Skill;
        internal GameObject Projectile;
        internal ConfigEntry<float> Range, ChargeTime, MinimumSpeed, ChargeSpeed, VelocityDamage;
        internal ConfigEntry<bool> SimpleDescription;
        /// <summary>
        /// The cone prefab's own radius, used as the divisor when hitboxes are scaled to the
        /// configured radius.
        /// </summary>
        internal float NativeConeRadius;
    }
    /// <summary>
    /// Harmony passes this from a prefix to its finalizer: Previous restores activeState, and
    /// Fields holds the original values of static fields that were overwritten.
    /// </summary>
    private sealed class Scope
    {
        internal EntityState Previous;
        internal readonly List<KeyValuePair<FieldInfo, object>> Fields = [];
    }
    /// <summary>
    /// Attached to Loader-owned projectile instances; Active tracks the enabled ones so the
    /// cooldown hook can find live pylons without searching the scene.
    /// </summary>
    private sealed class Marker : MonoBehaviour
    {
        internal Profile Profile;
        internal Vector3 Origin;
        internal bool Cone;
        internal float Born;
        internal ProjectileProximityBeamController Beam;
        internal static readonly HashSet<Marker> Active = [];
        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);
        /// <summary>
        /// Runs only for pylons on the server and times everything from Born, e.g. inactive time
        /// 1.65 and lifetime 16.65 zap from 1.65s until the object is destroyed at 16.65s.
        /// </summary>
        private void FixedUpdate()
        {
            // A missing Profile gives a null Index, which is not 5, so the method returns.
            if (Profile?.Index != 5 || !NetworkServer.active) return;
            if (Beam) Beam.enabled = Time.fixedTime - Born >= ConfigManager.Get(inactiveTime);
            if (Time.fixedTime - Born >= ConfigManager.Get(Profile.Skill.Duration)) NetworkServer.Destroy(gameObject);
        }
    }
    /// <summary>
    /// Carries a skill's original stockToConsume from BeforePayment to AfterPayment.
    /// </summary>
    private sealed class Payment { internal int Cost; }

    /// <summary>
    /// Looks the state type up by name in the game assembly; an unknown name gives null, which the
    /// callers check.
    /// </summary>
    private static System.Type State(string name) => typeof(EntityState).Assembly.GetType("EntityStates.Loader." + name);
    private static CharacterBody Body(EntityState state) => state != null && state.outer ? state.outer.GetComponent<CharacterBody>() : null;
    private static bool IsLoader(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
    /// <summary>
    /// A fresh state instance, used only to read vanilla default values.
    /// </summary>
    private static object Sample(string name) => EntityStateCatalog.InstantiateState(State(name));
    /// <summary>
    /// Looks up the attack name first and falls back to the activation name (ChargeFist maps to 3);
    /// a state from another namespace, an unknown name (-1) or an unloaded skill gives null.
    /// </summary>
    private static Profile ForState(EntityState state) => state is null || state.GetType().Namespace != "EntityStates.Loader" ? null :
        profiles.TryGetValue(Array.IndexOf(Attacks, state.GetType().Name) is var a && a >= 0 ? a : Array.IndexOf(Activations, state.GetType().Name), out var b) ? b : null;
    /// <summary>
    /// Walks from the runtime type up through its base types with DeclaredOnly, so private members
    /// of base classes are found; a field wins over a property of the same name, and null means
    /// none was found.
    /// </summary>
    private static object Read(object instance, string name)
    {
        if (instance is null) return null;
        for (var type = instance.GetType(); type != null; type = type.BaseType)
        {
            if (type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly) is { } field) return field.GetValue(instance);
            if (type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly) is { } prop) return prop.GetValue(instance);
        }
        return null;
    }
    /// <summary>
    /// Any IConvertible value is converted to float; a missing or non-convertible member gives the
    /// fallback.
    /// </summary>
    private static float Number(object instance, string name, float fallback = 0f) => Read(instance, name) is IConvertible convertible ? Convert.ToSingle(convertible) : fallback;

    /// <summary>
    /// The toggles bound here are read only during Load, so a change needs a restart; with the
    /// master toggle off, Load is never scheduled.
    /// </summary>
    internal static void Init()
    {
        SurvivorSettings.BindGeneral();
        enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Loader changes. Restart to apply. Vanilla: False.");
        statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Loader stat changes. Restart to apply. Vanilla: False.");
        passiveEnabled = ConfigManager.BindStartupBool(Root + " - Scrap Barrier", "Changes Enabled", true, "Enable Scrap Barrier changes. Restart to apply. Vanilla: False.");
        foreach (var name in Names) switches[name] = ConfigManager.BindStartupBool(Root + " - " + name, "Changes Enabled", true, "Enable " + name + " changes. Restart to apply. Vanilla: False.");
        if (enabled.Value) RoR2Application.onLoad += Load;
    }
    /// <summary>
    /// Throws MissingMethodException when the type or method cannot be resolved, so the caller's
    /// try can log that skill as failed; a repeat request with the same target and patch names is
    /// ignored.
    /// </summary>
    private static void Patch(System.Type type, string method, string prefix = null, string postfix = null, string finalizer = null, System.Type[] args = null)
    {
        var target = type is null ? null : ReflectionTools.Method(type, method, args, null);
        if (target is null) throw new MissingMethodException(type?.FullName, method);
        if (!patched.Add(target.MethodHandle.Value + ":" + prefix + ":" + postfix + ":" + finalizer)) return;
        harmony.Patch(target, prefix is null ? null : new HarmonyMethod(typeof(Loader), prefix), postfix is null ? null : new HarmonyMethod(typeof(Loader), postfix), null, finalizer is null ? null : new HarmonyMethod(typeof(Loader), finalizer));
    }
    /// <summary>
    /// Patches the four lifecycle methods where the state type or one of its own bases declares
    /// them, skipping those inherited straight from EntityState or BaseState so the shared base
    /// implementations stay unpatched.
    /// </summary>
    private static void Hook(System.Type type)
    {
        foreach (var name in new[] { "OnEnter", "FixedUpdate", "OnExit", "OnMeleeHitAuthority" })
        {
            var method = type is null ? null : ReflectionTools.Method(type, name, null, null);
            if (method is null || method.DeclaringType == typeof(EntityState) || method.DeclaringType == typeof(BaseState)) continue;
            // The finalizer runs even when the original throws, so overwritten static fields and
            // activeState are always restored.
            Patch(type, name, nameof(BeforeState), null, nameof(EndScope));
        }
    }
    /// <summary>
    /// Everything is keyed to the body prefab, so it loads first; a failing skill is logged and
    /// skipped, while a failure outside the loop stops the remaining patches and is logged.
    /// </summary>
    private static void Load()
    {
        try
        {
            prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/LoaderBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
            harmony = new("quameTia.sybeVia.Survivors.Loader");
            if (statsEnabled.Value) stats = new(StatsRoot, prefabBody, null);
            if (passiveEnabled.Value)
            {
                // Converts the vanilla fraction to a percentage, e.g. 0.05 becomes 5.
                var amount = Number(Sample("SwingComboFist"), "barrierPercentagePerHit", .05f) * 100f;
                barrier = SurvivorSettings.Int(Root + " - Scrap Barrier", "Barrier Gain (%)", 5, (int)Math.Round(amount), "Maximum health gained as temporary barrier when a gauntlet attack hits.", 0);
                // Patches the shared LoaderMeleeAttack method, so the configured barrier reaches
                // every gauntlet state that runs it.
                Patch(State(nameof(LoaderMeleeAttack)), "OnMeleeHitAuthority", nameof(BeforeBarrier), null, nameof(EndScope));
                SurvivorSettings.SetText(prefabBody.GetComponent<SkillLocator>().passiveSkill.skillDescriptionToken, () => "Loader is <style=cIsUtility>immune to fall damage</style>. Striking enemies with Loader's gauntlets grants <style=cIsHealing>" + ConfigManager.Get(barrier) + "% temporary barrier</style>.");
            }
            // Gathers each variant's SkillDef from every slot that has a family, so a skill is
            // found whatever slot holds it.
            var defs = prefabBody.GetComponents<GenericSkill>().Where(HasFamily).SelectMany(slot => slot.skillFamily.variants.Select(variant => variant.skillDef)).Where(d => d).Distinct().ToArray();
            for (var i = 0; i < Names.Length; i++)
            {
                // A disabled skill gets no profile, so its state and projectile hooks find nothing
                // and leave it vanilla.
                if (!switches[Names[i]].Value) continue;
                try
                {
                    var type = State(Attacks[i]);
                    // Matches a definition by its activation state type, since charge skills enter
                    // a different state than the one that attacks.
                    var def = defs.FirstOrDefault(d => d.activationState.stateType == State(Activations[i]));
                    if (!def || type is null) throw new MissingMemberException("Loader skill unavailable: " + Names[i]);
                    // The profile is registered only after Bind succeeds, so a skill whose assets
                    // are missing never reaches the maps the hooks read.
                    var p = new Profile { Index = i, Skill = new(Root + " - " + Names[i], def, type, switches[Names[i]]) };
                    Bind(p);
                    p.Skill.Loaded = true;
                    profiles[i] = p;
                    definitions[def] = p;
                    Hook(type);
                    // The activation state is hooked too, so charge settings such as
                    // baseChargeDuration reach ChargeFist and ChargeZapFist.
                    if (Activations[i] != Attacks[i]) Hook(State(Activations[i]));
                    SurvivorSettings.SetDescription(p.Skill, "MELREVEX_LOADER_SKILL_" + i, () => Description(p));
                    LookingGlassSkillStats.Register(def, () => Extra(p), p.Skill.Proc is null ? null : () => ConfigManager.Get(p.Skill.Proc));
                }
                catch (Exception e) { Log.Warning("Loader skill could not be loaded: " + Names[i] + ": " + e); }
            }
            // New Loader bodies get the configured stats as they awake; bodies that already exist
            // are covered by Apply.
            if (stats != null) Patch(typeof(CharacterBody), "Awake", null, nameof(AfterBody));
            // These SkillDef and projectile patches are shared by all skills, so they are
            // installed once if any skill loaded.
            if (profiles.Count > 0)
            {
                Patch(typeof(SkillDef), "OnExecute", nameof(BeforePayment), null, nameof(AfterPayment));
                Patch(typeof(SkillDef), "HasRequiredStockAndDelay", null, nameof(AfterRequired));
                Patch(typeof(SkillDef), "GetRechargeStock", null, nameof(AfterRecharge));
                Patch(typeof(SkillDef), "OnFixedUpdate", nameof(BeforeSkillUpdate));
                Patch(typeof(HealthComponent), "TakeDamage", nameof(BeforeDamage));
                // The argument list picks the FireProjectile overload that takes a
                // FireProjectileInfo.
                Patch(typeof(ProjectileManager), "FireProjectile", nameof(BeforeProjectile), null, null, [typeof(FireProjectileInfo)]);
                // Both initialization and Start call Configure; the Marker check turns the second
                // call into a no-op.
                Patch(typeof(ProjectileManager), "InitializeProjectile", null, nameof(AfterProjectileInitialized));
                Patch(typeof(ProjectileController), "Start", nameof(BeforeProjectileStart));
            }
            if (profiles.ContainsKey(5))
            {
                Patch(typeof(ProjectileProximityBeamController), "UpdateServer", nameof(BeforePylonUpdate));
                Patch(typeof(CharacterMaster), "GetDeployableSameSlotLimit", null, nameof(AfterPylonLimit));
            }
            if (profiles.ContainsKey(6)) Patch(typeof(BlastAttack), "Fire", nameof(BeforeBlast));
            // Subscribes first, then applies once so the current settings take effect right away.
            ConfigManager.EffectiveSettingsChanged += Apply;
            Apply();
        }
        catch (Exception e) { Log.Warning("Loader changes could not be loaded: " + e); }
    }
    /// <summary>
    /// Seeds each config default from the vanilla state sample and its prefabs; a required asset
    /// that is missing throws MissingMemberException, which aborts only this skill in Load.
    /// </summary>
    private static void Bind(Profile p)
    {
        var sample = p.Skill.Sample; var skill = p.Skill;
        skill.Bind(null, p.Index == 1 ? 2 : null);
        // Coefficients become percentages here, e.g. 3.2 becomes 320.
        var damage = Number(sample, "damageCoefficient", 0f) * 100f;
        var proc = Number(sample, "procCoefficient", 1f);
        p.Projectile = Read(sample, "projectilePrefab") as GameObject;
        if (p.Index is 1 or 2)
        {
            if (!p.Projectile) throw new MissingMemberException("Loader hook projectile is unavailable.");
            var grapple = p.Projectile.GetComponent<ProjectileGrappleController>();
            if (!grapple) throw new MissingMemberException("Loader hook controller is unavailable.");
            p.Range = SurvivorSettings.Float(skill.Section, "Range", 80f, grapple.maxTravelDistance, "Maximum hook travel distance in metres.", 0f);
            // Hook damage is dealt by the projectile, so its controller holds the vanilla proc
            // coefficient.
            proc = p.Projectile.GetComponent<ProjectileController>().procCoefficient;
        }
        if (p.Index is 3 or 4)
        {
            // Charge time lives on the charging state, not on the swing state sampled above.
            var charge = Sample(p.Index == 3 ? nameof(ChargeFist) : nameof(ChargeZapFist));
            p.ChargeTime = SurvivorSettings.Float(skill.Section, "Max Charge Time", p.Index == 4 ? .4f : 2.5f, Number(charge, "baseChargeDuration", 1f), "Seconds needed to fully charge, before attack speed is applied. 0 is instant.", 0f);
            p.VelocityDamage = SurvivorSettings.Float(skill.Section, "Extra Damage Per 1m/s Velocity (%)", 30f, Number(sample, "velocityDamageCoefficient", .3f) * 100f, "Extra damage per metre per second of punch velocity, as a percentage of base damage.", 0f);
            p.SimpleDescription = ConfigManager.BindBool(skill.Section, "Simplify Description", true, "Show the normal punch damage instead of the full velocity damage formula. Vanilla: True.", true);
            if (p.Index == 3)
            {
                var minimum = Number(sample, "minLungeSpeed", 20f);
                var maximum = Number(sample, "maxLungeSpeed", 90f);
                p.MinimumSpeed = SurvivorSettings.Float(skill.Section, "Minimum Launch Speed (m/s)", minimum, minimum, "Velocity gained from an uncharged punch, in metres per second.", 0f);
                // The charge bonus is stored as a difference that BeforeState adds back, e.g. min
                // 20 and max 90 give 70, and the max lunge speed is rebuilt as 20 + 70 = 90.
                p.ChargeSpeed = SurvivorSettings.Float(skill.Section, "Velocity Gained From Charging (m/s)", Math.Max(0, maximum - minimum), Math.Max(0, maximum - minimum), "Extra launch velocity gained at full charge, in metres per second.", 0f);
            }
            else
            {
                // Thunder Gauntlet leaves ChargeSpeed null, so BeforeState sets its min and max
                // lunge speeds to the same value.
                p.MinimumSpeed = SurvivorSettings.Float(skill.Section, "Velocity (m/s)", 70f, Number(sample, "maxLungeSpeed", 70f), "Launch velocity added by Thunder Gauntlet, in metres per second.", 0f);
                conePrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/LoaderZapCone.prefab").WaitForCompletion();
                if (!conePrefab) throw new MissingMemberException("Thunder Gauntlet lightning cone prefab is unavailable.");
                var beam = conePrefab.GetComponentInChildren<ProjectileProximityBeamController>(true);
                var overlap = conePrefab.GetComponentInChildren<ProjectileOverlapAttack>(true);
                if (!beam && !overlap) throw new MissingMemberException("Thunder Gauntlet lightning cone has no supported attack controller.");
                var coneDamageDefault = beam ? beam.damageCoefficient : overlap.damageCoefficient;
                // When there is no beam, the effective proc is the controller's proc times the
                // overlap's proc coefficient.
                var coneProcDefault = beam ? beam.procCoefficient : Number(conePrefab.GetComponent<ProjectileController>(), "procCoefficient", 1f) * overlap.overlapProcCoefficient;
                coneDamage = SurvivorSettings.Float(skill.Section, "Lightning Cone Damage (%)", 900f, coneDamageDefault * 100f, "Lightning cone damage as a percentage of base damage.", 0f);
                coneProc = SurvivorSettings.Float(skill.Section, "Lightning Cone Proc Coefficient", coneProcDefault, coneProcDefault, "Proc coefficient of the lightning cone.", 0f);
                p.NativeConeRadius = beam ? beam.attackRange : Radius(conePrefab);
                skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", p.NativeConeRadius, p.NativeConeRadius, "Lightning cone hitbox radius in metres.", 0f);
            }
        }
        if (p.Index == 5)
        {
            if (!p.Projectile) throw new MissingMemberException("Loader pylon projectile is unavailable.");
            var beam = p.Projectile.GetComponentInChildren<ProjectileProximityBeamController>(true);
            if (!beam) throw new MissingMemberException("Loader pylon beam controller is unavailable.");
            // The total zap damage multiplies the state coefficient by the beam coefficient,
            // because Configure later sets the beam coefficient to 1.
            damage *= beam.damageCoefficient;
            proc = beam.procCoefficient;
            inactiveTime = SurvivorSettings.Float(skill.Section, "Inactive Time", 1.65f, 1.65f, "Seconds before a newly deployed pylon starts zapping.", 0f);
            // Lifetime comes from a DestroyOnTimer component matched by type name, then from
            // ProjectileSimple, then from 15 seconds.
            var lifetime = p.Projectile.GetComponents<Component>().FirstOrDefault(component => component && component.GetType().Name == "DestroyOnTimer") is { } timer ? Number(timer, "duration", Number(p.Projectile.GetComponent<ProjectileSimple>(), "lifetime", 15f)) : Number(p.Projectile.GetComponent<ProjectileSimple>(), "lifetime", 15f);
            skill.Duration = SurvivorSettings.Float(skill.Section, "Lifetime", 16.65f, lifetime, "Total pylon lifetime in seconds, including its inactive time.", .001f);
            skill.Interval = SurvivorSettings.Float(skill.Section, "Zap Interval", .7f, beam.attackInterval, "Seconds between zaps after the first zap.", .001f);
            skill.Radius = SurvivorSettings.Float(skill.Section, "Zap Range", 25f, beam.attackRange, "Maximum zap range in metres.", 0f);
            pylonTargets = SurvivorSettings.Int(skill.Section, "Zap Targets", 10, beam.attackFireCount, "Maximum targets per zap. 0 hits every target in range.", 0);
            basePylons = SurvivorSettings.Int(skill.Section, "Default Maximum", 3, 3, "Pylons that can be active at base. Each extra special stock adds one pylon.", 0);
            maxPylons = SurvivorSettings.Int(skill.Section, "Absolute Maximum", 3, 3, "Absolute maximum active pylons per player.", 0);
        }
        if (p.Index == 6)
        {
            // Thunderslam deals its damage through a blast, so its damage, proc and radius come
            // from the blast fields.
            damage = Number(sample, "blastDamageCoefficient", 0f) * 100f;
            proc = Number(sample, "blastProcCoefficient", 1f);
            skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", Number(sample, "blastRadius", 0f), Number(sample, "blastRadius", 0f), "Explosion radius in metres.", 0f);
            skill.Area = ConfigManager.Bind(skill.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None, "Damage falloff from the centre of the explosion. Vanilla: None.");
        }
        // Grapple Fist binds damage only if its vanilla value is above zero.
        if (p.Index != 1 || damage > 0) skill.BindDamage(damage, null, proc, p.Index == 5);
        // Projectile speed is bound only if some component on the prefab reports a positive
        // desiredForwardSpeed.
        if (p.Projectile && p.Projectile.GetComponents<Component>().Any(component => component && Number(component, "desiredForwardSpeed", -1f) > 0)) skill.BindProjectileSpeed(p.Projectile);
    }
    /// <summary>
    /// Does nothing before Load has the prefab; it reapplies stats to the prefab and to living
    /// Loader bodies, marking their stats dirty so they are recomputed.
    /// </summary>
    private static void Apply()
    {
        if (!prefabBody) return;
        stats?.Apply(prefabBody);
        foreach (var body in CharacterBody.readOnlyInstancesList) if (IsLoader(body)) { stats?.Apply(body); body.MarkAllStatsDirty(); }
        foreach (var p in profiles.Values)
        {
            p.Skill.ApplyDefinition();
            // Both punches keep the heavy keyword in their tooltip.
            if (p.Index is 3 or 4) p.Skill.SetKeyword("KEYWORD_HEAVY");
        }
    }
    private static void AfterBody(CharacterBody __instance) { if (IsLoader(__instance)) stats?.Apply(__instance); }
    /// <summary>
    /// Searches the type hierarchy for the field and returns silently if it is missing; the
    /// original value is recorded only for static fields, while instance writes stay on the state
    /// object.
    /// </summary>
    private static void Set(Scope scope, object target, string name, object value)
    {
        FieldInfo field = null;
        // Each pass reads the field from the current type before moving to its base, and the loop
        // ends once a field is found.
        for (var type = target.GetType(); type != null && field is null; field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly), type = type.BaseType) { }
        if (field is null) return;
        if (field.IsStatic) scope.Fields.Add(new(field, field.GetValue(null)));
        // Converts the value to the field's type, e.g. a float written to an int field.
        field.SetValue(field.IsStatic ? null : target, Convert.ChangeType(value, field.FieldType));
    }
    /// <summary>
    /// A Scope is always created, even for non-Loader states, so EndScope can restore activeState;
    /// configured values are written before the original method reads them.
    /// </summary>
    private static void BeforeState(EntityState __instance, out Scope __state)
    {
        __state = new() { Previous = activeState };
        var p = ForState(__instance);
        if (p is null) return;
        if (!IsLoader(Body(__instance))) return;
        activeState = __instance;
        var skill = p.Skill;
        // Percentages become coefficients here, e.g. 320 becomes 3.2.
        if (skill.Damage != null) Set(__state, __instance, p.Index == 6 ? "blastDamageCoefficient" : "damageCoefficient", ConfigManager.Get(skill.Damage) / 100f);
        if (skill.Proc != null) Set(__state, __instance, p.Index == 6 ? "blastProcCoefficient" : "procCoefficient", ConfigManager.Get(skill.Proc));
        if (p.Index is 3 or 4)
        {
            // A configured charge time of 0 is clamped to 0.0001 so the charge duration never
            // reaches zero.
            Set(__state, __instance, "baseChargeDuration", Math.Max(.0001f, ConfigManager.Get(p.ChargeTime)));
            Set(__state, __instance, "minLungeSpeed", ConfigManager.Get(p.MinimumSpeed));
            // Without a charge bonus, the max lunge speed equals the minimum.
            Set(__state, __instance, "maxLungeSpeed", ConfigManager.Get(p.MinimumSpeed) + (p.ChargeSpeed is null ? 0 : ConfigManager.Get(p.ChargeSpeed)));
            Set(__state, __instance, "velocityDamageCoefficient", ConfigManager.Get(p.VelocityDamage) / 100f);
        }
        if (p.Index == 6) Set(__state, __instance, "blastRadius", ConfigManager.Get(skill.Radius));
    }
    private static void BeforeBarrier(EntityState __instance, out Scope __state)
    {
        __state = new() { Previous = activeState };
        if (IsLoader(Body(__instance))) Set(__state, __instance, "barrierPercentagePerHit", ConfigManager.Get(barrier) / 100f);
    }
    /// <summary>
    /// Fields are restored in reverse, so when one field was set twice its earliest original value
    /// wins; returning the exception unchanged lets Harmony rethrow it.
    /// </summary>
    private static Exception EndScope(Scope __state, Exception __exception)
    {
        if (__state != null)
        {
            for (var i = __state.Fields.Count - 1; i >= 0; i--) __state.Fields[i].Key.SetValue(null, __state.Fields[i].Value);
            activeState = __state.Previous;
        }
        return __exception;
    }
    /// <summary>
    /// Runs before the spawn: the lightning cone gets an absolute damage from the body's damage
    /// stat, and other tracked projectiles get their configured speed.
    /// </summary>
    private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo)
    {
        if (!fireProjectileInfo.owner || !IsLoader(fireProjectileInfo.owner.GetComponent<CharacterBody>())) return;
        if (profiles.ContainsKey(4) && conePrefab && ReferenceEquals(fireProjectileInfo.projectilePrefab, conePrefab))
        {
            // e.g. body damage 12 with 900% cone damage gives 108.
            fireProjectileInfo.damage = fireProjectileInfo.owner.GetComponent<CharacterBody>().damage * ConfigManager.Get(coneDamage) / 100f;
            return;
        }
        var projectile = fireProjectileInfo.projectilePrefab;
        var p = profiles.Values.FirstOrDefault(profile => profile.Projectile && ReferenceEquals(profile.Projectile, projectile));
        if (p?.Skill.ProjectileSpeed != null) fireProjectileInfo.speedOverride = p.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
    }
    private static void AfterProjectileInitialized(ProjectileController projectileController) => Configure(projectileController);
    private static void BeforeProjectileStart(ProjectileController __instance)
    {
        Configure(__instance);
    }
    /// <summary>
    /// Matches by the instance name with its "(Clone)" suffix, or by the shared projectile catalog
    /// index.
    /// </summary>
    private static bool Matches(ProjectileController pc, GameObject prefab) => prefab && (pc.gameObject.name == prefab.name + "(Clone)" ||
        (pc.catalogIndex >= 0 && prefab.GetComponent<ProjectileController>() && pc.catalogIndex == prefab.GetComponent<ProjectileController>().catalogIndex));
    /// <summary>
    /// Tags each Loader projectile once, recording its spawn time and origin for the pylon timing
    /// and falloff hooks, then writes the configured values into its components.
    /// </summary>
    private static void Configure(ProjectileController pc)
    {
        if (!pc || pc.GetComponent<Marker>() || !pc.owner || !IsLoader(pc.owner.GetComponent<CharacterBody>())) return;
        var cone = profiles.ContainsKey(4) && conePrefab && Matches(pc, conePrefab);
        var p = cone ? profiles[4] : profiles.Values.FirstOrDefault(profile => profile.Projectile && Matches(pc, profile.Projectile));
        if (p is null) return;
        var marker = pc.gameObject.AddComponent<Marker>();
        marker.Profile = p;
        marker.Cone = cone;
        marker.Born = Time.fixedTime;
        marker.Origin = pc.transform.position;
        if (p.Skill.Proc != null) pc.procCoefficient = ConfigManager.Get(p.Skill.Proc);
        if (cone)
        {
            pc.procCoefficient = ConfigManager.Get(coneProc);
            var beam = pc.GetComponentInChildren<ProjectileProximityBeamController>(true);
            if (beam)
            {
                // The damage was already set in BeforeProjectile, so the coefficient stays 1 to
                // avoid scaling it twice.
                beam.damageCoefficient = 1;
                beam.procCoefficient = ConfigManager.Get(coneProc);
                beam.attackRange = ConfigManager.Get(p.Skill.Radius);
            }
            var overlap = pc.GetComponentInChildren<ProjectileOverlapAttack>(true);
            if (overlap)
            {
                // The overlap proc is set to 1 so the controller's proc, set to the cone proc
                // above, is the effective value.
                overlap.damageCoefficient = overlap.overlapProcCoefficient = 1;
            }
            if (!beam)
            {
                var group = pc.GetComponent<HitBoxGroup>();
                // Hitboxes scale by the ratio of configured to native radius, e.g. native 2 and
                // configured 3 give ×1.5; the divisor never drops below 0.001.
                if (group) foreach (var hitbox in group.hitBoxes) if (hitbox) hitbox.transform.localScale *= ConfigManager.Get(p.Skill.Radius) / Math.Max(.001f, p.NativeConeRadius);
            }
        }
        if (p.Index is 1 or 2)
        {
            var grapple = pc.GetComponent<ProjectileGrappleController>();
            if (grapple) grapple.maxTravelDistance = ConfigManager.Get(p.Range);
        }
        if (p.Index == 5)
        {
            marker.Beam = pc.GetComponentInChildren<ProjectileProximityBeamController>(true);
            if (marker.Beam)
            {
                marker.Beam.damageCoefficient = 1;
                marker.Beam.procCoefficient = ConfigManager.Get(p.Skill.Proc);
                marker.Beam.attackRange = ConfigManager.Get(p.Skill.Radius);
                marker.Beam.attackInterval = ConfigManager.Get(p.Skill.Interval);
                marker.Beam.listClearInterval = ConfigManager.Get(p.Skill.Interval);
                // The beam starts off unless the inactive time is 0; after that,
                // Marker.FixedUpdate enables it on the server.
                marker.Beam.enabled = NetworkServer.active && ConfigManager.Get(inactiveTime) <= 0;
            }
            var simple = pc.GetComponent<ProjectileSimple>();
            if (simple) simple.lifetime = ConfigManager.Get(p.Skill.Duration);
            foreach (var timer in pc.GetComponentsInChildren<Component>(true)) if (timer && timer.GetType().Name == "DestroyOnTimer") SurvivorSettings.Write(timer, "duration", ConfigManager.Get(p.Skill.Duration));
        }
    }
    /// <summary>
    /// Returning false skips the original update while the pylon is still inactive; each later tick
    /// reapplies the settings, so config changes reach pylons already placed.
    /// </summary>
    private static bool BeforePylonUpdate(ProjectileProximityBeamController __instance)
    {
        var marker = __instance.GetComponentInParent<Marker>();
        if (!marker || marker.Profile.Index != 5) return true;
        if (Time.fixedTime - marker.Born < ConfigManager.Get(inactiveTime)) return false;
        __instance.attackInterval = __instance.listClearInterval = ConfigManager.Get(marker.Profile.Skill.Interval);
        __instance.attackRange = ConfigManager.Get(marker.Profile.Skill.Radius);
        __instance.procCoefficient = ConfigManager.Get(marker.Profile.Skill.Proc);
        var targetCount = ConfigManager.Get(pylonTargets);
        // A target count of 0 means every living enemy in range.
        if (targetCount == 0)
        {
            var controller = marker.GetComponent<ProjectileController>();
            var search = new BullseyeSearch
            {
                searchOrigin = marker.transform.position,
                maxDistanceFilter = __instance.attackRange,
                maxAngleFilter = 180,
                teamMaskFilter = TeamMask.GetEnemyTeams(TeamComponent.GetObjectTeam(controller.owner)),
                filterByLoS = false
            };
            search.RefreshCandidates();
            // Distinct health components are counted, so an enemy with several hurtboxes counts
            // once.
            targetCount = search.GetResults().Where(h => h && h.healthComponent && h.healthComponent.alive).Select(h => h.healthComponent).Distinct().Count();
        }
        __instance.attackFireCount = targetCount;
        return true;
    }
    /// <summary>
    /// Applies only when the equipped special is the pylon skill, e.g. base 3 with maxStock 2 gives
    /// 3 + 1 = 4, capped by an absolute maximum of 3 to 3.
    /// </summary>
    private static void AfterPylonLimit(CharacterMaster __instance, DeployableSlot slot, ref int __result)
    {
        if (slot != DeployableSlot.LoaderPylon) return;
        var body = __instance.GetBody();
        if (!IsLoader(body) || !body.skillLocator || !body.skillLocator.special || !definitions.TryGetValue(body.skillLocator.special.skillDef, out var profile) || profile.Index != 5) return;
        __result = Math.Min(ConfigManager.Get(maxPylons), ConfigManager.Get(basePylons) + Math.Max(0, body.skillLocator.special.maxStock - 1));
    }
    private static void BeforeBlast(BlastAttack __instance)
    {
        // A blast is treated as Thunderslam's only while a Loader's GroundSlam or PreGroundSlam
        // method is running on this thread.
        if (ForState(activeState)?.Index != 6 || !IsLoader(Body(activeState))) return;
        __instance.falloffModel = Area(ConfigManager.Get(profiles[6].Skill.Area));
    }
    private static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff value) => value switch
    {
        SurvivorSettings.AreaFalloff.Linear => BlastAttack.FalloffModel.Linear,
        SurvivorSettings.AreaFalloff.HalfLinear => BlastAttack.FalloffModel.HalfLinear,
        SurvivorSettings.AreaFalloff.QuarterLinear => BlastAttack.FalloffModel.QuarterLinear,
        SurvivorSettings.AreaFalloff.SweetSpot => BlastAttack.FalloffModel.SweetSpot,
        _ => BlastAttack.FalloffModel.None
    };
    /// <summary>
    /// Scales damage by distance from the projectile's spawn point, and skips hits with no attacker
    /// or on the attacker itself.
    /// </summary>
    private static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo)
    {
        var marker = damageInfo.inflictor ? damageInfo.inflictor.GetComponentInParent<Marker>() : null;
        if (!marker || marker.Profile.Skill.Falloff is null || !damageInfo.attacker || damageInfo.attacker == __instance.gameObject) return;
        var distance = Vector3.Distance(marker.Origin, damageInfo.position);
        var falloff = ConfigManager.Get(marker.Profile.Skill.Falloff);
        // Full damage up to 25m, falling linearly to half at 60m, e.g. 42.5m gives 0.75.
        if (falloff == SurvivorSettings.BulletFalloff.Default) damageInfo.damage *= Mathf.Lerp(1f, .5f, Mathf.InverseLerp(25, 60, distance));
        // Full damage up to 7m, falling linearly to a quarter at 25m, e.g. 16m gives 0.625.
        if (falloff == SurvivorSettings.BulletFalloff.Buckshot) damageInfo.damage *= Mathf.Lerp(1f, .25f, Mathf.InverseLerp(7, 25, distance));
    }
    /// <summary>
    /// Uses the first hitbox: a sphere or capsule gives its radius, a box gives half its x size,
    /// and each is scaled by the hitbox's world x scale (a box 4 wide at scale 2 gives 4); with no
    /// hitbox it returns 1.
    /// </summary>
    private static float Radius(GameObject prefab)
    {
        var a = prefab.GetComponent<HitBoxGroup>()?.hitBoxes.FirstOrDefault();
        if (!a) return 1;
        if (a.GetComponent<SphereCollider>() is { } sphere) return sphere.radius * a.transform.lossyScale.x;
        if (a.GetComponent<CapsuleCollider>() is { } capsule) return capsule.radius * a.transform.lossyScale.x;
        var box = a.GetComponent<BoxCollider>();
        return (box ? box.size.x : 1) * a.transform.lossyScale.x * .5f;
    }
    /// <summary>
    /// For skills that consume all stock, stockToConsume is set to the slot's current stock for the
    /// duration of OnExecute, e.g. 3 stocks are all spent at once.
    /// </summary>
    private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out Payment __state)
    {
        __state = null;
        if (!definitions.TryGetValue(__instance, out var def) || !def.Skill.ConsumeAll) return;
        __state = new Payment { Cost = __instance.stockToConsume };
        __instance.stockToConsume = skillSlot.stock;
    }
    /// <summary>
    /// As a finalizer, this restores the original cost even when OnExecute throws.
    /// </summary>
    private static Exception AfterPayment(SkillDef __instance, Payment __state, Exception __exception)
    {
        if (__state != null) __instance.stockToConsume = __state.Cost;
        return __exception;
    }
    /// <summary>
    /// Blocks use until every stock is full.
    /// </summary>
    private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
    {
        if (!definitions.TryGetValue(__instance, out var def) || !def.Skill.RequireAll || skillSlot.stock >= skillSlot.maxStock) return;
        __result = false;
    }
    /// <summary>
    /// Makes a single recharge refill every stock.
    /// </summary>
    private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result)
    {
        if (!definitions.TryGetValue(__instance, out var def) || !def.Skill.RechargeAll) return;
        __result = skillSlot.maxStock;
    }
    /// <summary>
    /// Sets deltaTime to 0 so the cooldown waits while this skill's state runs on any of the body's
    /// state machines or, for the pylon, while a pylon it owns is still alive.
    /// </summary>
    private static void BeforeSkillUpdate(SkillDef __instance, GenericSkill skillSlot, ref float deltaTime)
    {
        if (!definitions.TryGetValue(__instance, out var def) || !def.Skill.CooldownAfterDuration || !skillSlot.characterBody) return;
        skillSlot.characterBody.GetComponents(machines);
        var running = false;
        foreach (var machine in machines) if (machine && ForState(machine.state) == def) { running = true; break; }
        machines.Clear();
        if (def.Index == 5 && !running) foreach (var marker in Marker.Active)
        {
            if (!marker || !ReferenceEquals(marker.Profile, def)) continue;
            var controller = marker.GetComponent<ProjectileController>();
            // A pylon belongs to this slot when its controller's owner is the slot's GameObject.
            if (controller && ReferenceEquals(controller.owner, skillSlot.gameObject)) { running = true; break; }
        }
        if (running) deltaTime = 0;
    }
    /// <summary>
    /// e.g. base 320, 30 per m/s and 20 m/s give 320 + 600 = 920.
    /// </summary>
    internal static float PunchDamage(float baseDamage, float velocityDamage, float speed) => baseDamage + velocityDamage * speed;
    /// <summary>
    /// Builds the tooltip from live config values; the simple punch text shows the range from
    /// minimum to full-charge speed, e.g. 320, 30, 20 and 70 give 920–3020%.
    /// </summary>
    private static string Description(Profile p)
    {
        var skill = p.Skill;
        var damage = skill.Damage is null ? "" : SurvivorSettings.DamageText(ConfigManager.Get(skill.Damage), skill.Interval is null ? 0 : ConfigManager.Get(skill.Interval), skill.Periodic);
        string text;
        if (p.Index == 0) text = "Swing at nearby enemies for " + damage + ".";
        else if (p.Index is 1 or 2) text = "Fire your gauntlet forward" + (p.Index == 2 ? " for " + damage + ", pulling small enemies to you" : ", pulling you to the target") + ".";
        else if (p.Index is 3 or 4)
        {
            if (ConfigManager.Get(p.SimpleDescription))
            {
                var lowest = PunchDamage(ConfigManager.Get(skill.Damage), ConfigManager.Get(p.VelocityDamage), ConfigManager.Get(p.MinimumSpeed));
                var highest = PunchDamage(ConfigManager.Get(skill.Damage), ConfigManager.Get(p.VelocityDamage), ConfigManager.Get(p.MinimumSpeed) + (p.ChargeSpeed is null ? 0 : ConfigManager.Get(p.ChargeSpeed)));
                text = (p.Index == 3 ? "Charge a piercing punch" : "Charge a single-target punch") + " for " + SurvivorSettings.Damage(SurvivorSettings.Number(lowest) + (highest == lowest ? "" : "–" + SurvivorSettings.Number(highest)) + "% damage") + ".";
            }
            else text = "Charge a punch for " + damage + ", plus " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(p.VelocityDamage)) + "% damage") + " per <style=cIsUtility>1m/s of velocity</style>.";
            // Thunder Gauntlet also lists the lightning cone's configured damage.
            if (p.Index == 4) text += " On hit, release lightning for " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(coneDamage)) + "% damage") + ".";
        }
        else if (p.Index == 5) text = "Throw a floating pylon that zaps nearby enemies for " + damage + ". Lasts <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(skill.Duration)) + " seconds</style>. Can place up to <style=cIsUtility>" + Math.Min(ConfigManager.Get(basePylons), ConfigManager.Get(maxPylons)) + "</style>.";
        else text = "Slam your fists into the ground, dealing " + damage + " and <style=cIsUtility>stunning</style> nearby enemies.";
        // Both punches are prefixed with Heavy after the agile text.
        return skill.AgileText + (p.Index is 3 or 4 ? "<style=cIsUtility>Heavy.</style> " : "") + text;
    }
    /// <summary>
    /// Builds the extra stat rows for the LookingGlass display, each on a new line; a setting that
    /// is null adds no row.
    /// </summary>
    private static string Extra(Profile p)
    {
        var text = new StringBuilder();
        Action<string, string> row = (key, value) => text.Append("\n").Append(key).Append(": <style=cIsUtility>").Append(value).Append("</style>");
        if (p.Range != null) row("Range", SurvivorSettings.Number(ConfigManager.Get(p.Range)) + "m");
        if (p.Skill.ProjectileSpeed != null) row("Projectile Speed", SurvivorSettings.Number(ConfigManager.Get(p.Skill.ProjectileSpeed)) + "m/s");
        if (p.ChargeTime != null) { row("Max Charge Time", SurvivorSettings.Number(ConfigManager.Get(p.ChargeTime)) + "s"); row("Launch Velocity", SurvivorSettings.Number(ConfigManager.Get(p.MinimumSpeed)) + (p.ChargeSpeed is null ? "" : "–" + SurvivorSettings.Number(ConfigManager.Get(p.MinimumSpeed) + ConfigManager.Get(p.ChargeSpeed))) + "m/s"); }
        if (p.Skill.Radius != null) row(p.Index == 5 ? "Zap Range" : "Radius", SurvivorSettings.Number(ConfigManager.Get(p.Skill.Radius)) + "m");
        if (p.Index == 5) { row("Inactive Time", SurvivorSettings.Number(ConfigManager.Get(inactiveTime)) + "s"); row("Zap Targets", ConfigManager.Get(pylonTargets) == 0 ? "All" : ConfigManager.Get(pylonTargets).ToString()); row("Absolute Maximum", ConfigManager.Get(maxPylons).ToString()); }
        return text.ToString();
    }
    private static bool HasFamily(GenericSkill s) => s.skillFamily;
}
