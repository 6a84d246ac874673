/*
 * Reconfigures the Seeker survivor's skills, passive and base stats through Harmony patches driven
 * by config entries. Init binds restart-only toggles and, when enabled, defers Load until the game
 * has loaded. Load finds the body prefab and builds a Profile for each enabled skill index, using
 * the parallel Names and States arrays. It binds that Profile's settings from native values read
 * by reflection, hooks its entity states and installs the game patches. Patched game methods find
 * the right Profile either from a Shot component tagged onto spawned projectiles and vehicles, or
 * from the thread-static activeState set while a Seeker state method runs. Apply rewrites skill
 * definitions and keyword tokens once at load and again whenever effective settings change.
 */
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Config;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Survivors;

internal static class Seeker {
    private const string Root = "Survivors - 14 Seeker";
    private const string StatsRoot = "Survivor-Stats - 14 Seeker";
    /// <summary>
    /// Names and States are parallel arrays. Index i gives both the config section suffix and the
    /// EntityStates.Seeker type name for the same skill. That index is the Profile.Index tested
    /// throughout, from 0 for Spirit Punch to 7 for Soul Search.
    /// </summary>
    private static readonly string[] Names = { "Spirit Punch", "Unseen Hand", "Soul Spiral", "Sojourn", "Reprieve", "Meditate", "Palm Blast", "Soul Search" };
    private static readonly string[] States = { "SpiritPunch", "UnseenHand", "SoulSpiral", "Sojourn", "Reprieve", "Meditate", "BaseChargePalmBlast", "SoulSearch" };
    /// <summary>
    /// profiles is keyed by skill index and holds only skills that were enabled and found on the
    /// prefab. definitions maps the same Profile objects by SkillDef, so the SkillDef stock and
    /// cooldown hooks can find them.
    /// </summary>
    private static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
    private static readonly Dictionary<SkillDef, Profile> definitions = new Dictionary<SkillDef, Profile>();
    private static readonly Dictionary<int, ConfigEntry<bool>> switches = new Dictionary<int, ConfigEntry<bool>>();
    /// <summary>
    /// Records methods that already carry the state prefix and finalizer, so a method reached
    /// through several Seeker state types is patched only once.
    /// </summary>
    private static readonly HashSet<MethodBase> hooks = new HashSet<MethodBase>();
    /// <summary>
    /// Remembers hits whose built-in slow was stripped in BeforeDamage, so AfterDamage can apply
    /// the configured slow instead. The weak table lets an entry go once its DamageInfo is no
    /// longer referenced.
    /// </summary>
    private static readonly ConditionalWeakTable<DamageInfo, Shot> slowHits = new ConditionalWeakTable<DamageInfo, Shot>();
    /// <summary>
    /// Live Reprieve cyclones per owner body, oldest first, used by AfterCyclone to enforce the
    /// instance cap.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterBody, SpawnList> cyclones = new ConditionalWeakTable<CharacterBody, SpawnList>();
    private static ConfigEntry<bool> enabled, passiveEnabled, statsEnabled;
    private static ConfigEntry<int> maxStacks;
    private static ConfigEntry<float> statBonus;
    private static CharacterBody prefab;
    private static SurvivorSettings.Stats stats;
    private static string nativePassiveDescription;
    private static Harmony harmony;
    /// <summary>
    /// Thread-static context set by the state, healing and palm prefixes and put back by EndScope
    /// or AfterPalmEnemy. It lets hits and blasts raised inside a Seeker state method be traced to
    /// that skill's Profile. It also carries the overlapped Palm Blast target from
    /// ApplyDamageToEnemy into IncreaseCharactersHit.
    /// </summary>
    [ThreadStatic] private static EntityState activeState;
    [ThreadStatic] private static Profile activeHealing;
    [ThreadStatic] private static CharacterBody palmEnemy;

    /// <summary>
    /// Resolves a game type by full name from the assembly that holds EntityState. It returns null
    /// when no such type exists, and Patch then throws on the null type.
    /// </summary>
    private static Type GameType(string name) => typeof(EntityState).Assembly.GetType(name);
    private static Type State(string name) => GameType("EntityStates.Seeker." + name);
    /// <summary>
    /// Compares body indices with the loaded prefab, so every spawned Seeker body matches. Returns
    /// false until Load has set prefab.
    /// </summary>
    private static bool IsSeeker(CharacterBody body) => body && prefab && body.bodyIndex == prefab.bodyIndex;
    private static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
    /// <summary>
    /// Walks from the runtime type up through each base type using DeclaredOnly, which is how
    /// private members declared on a base class are reached. At each level a field wins over a
    /// property of the same name. A null object or unknown name returns null, which callers treat
    /// as "use the fallback".
    /// </summary>
    private static object Read(object obj, string name) {
        if (obj == null) return null;
        for (var type = obj.GetType(); type != null; type = type.BaseType) {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (field != null) return field.GetValue(obj);
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (property?.GetGetMethod(true) != null) return property.GetValue(obj, null);
        }
        return null;
    }
    /// <summary>
    /// Uses the same lookup order as Read. An unknown name, or a property with no setter, is
    /// silently ignored, so the game's own value stays in place.
    /// </summary>
    private static void Write(object obj, string name, object value) {
        if (obj == null) return;
        for (var type = obj.GetType(); type != null; type = type.BaseType) {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (field != null) { field.SetValue(obj, value); return; }
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (property?.GetSetMethod(true) != null) { property.SetValue(obj, value, null); return; }
        }
    }
    /// <summary>
    /// Any IConvertible value, such as an int or byte field, comes back as a float. A missing
    /// member or null object yields the fallback, so Number(null, "radius", 4f) is 4.
    /// </summary>
    private static float Number(object obj, string name, float fallback = 0f) { return Read(obj, name) is IConvertible value ? Convert.ToSingle(value) : fallback; }
    private static GameObject Asset(object obj) { return obj as GameObject ?? Read(obj, "gameObject") as GameObject; }
    /// <summary>
    /// Looks up a component by its type name. Returns null when the object is missing or the type
    /// is absent from the game assembly.
    /// </summary>
    private static Component Component(GameObject obj, string type) { return obj && GameType(type) != null ? obj.GetComponent(GameType(type)) : null; }
    /// <summary>
    /// Creates a throwaway state instance only so its default field values can be read.
    /// </summary>
    private static object Sample(Type type) { return type == null ? null : EntityStateCatalog.InstantiateState(type); }
    /// <summary>
    /// Short readers for a Profile's named settings. A key that Bind did not register for that
    /// skill index makes the dictionary indexer throw KeyNotFoundException.
    /// </summary>
    private static float F(Profile p, string key) { return ConfigManager.Get<float>(p.F[key]); }
    private static int I(Profile p, string key) { return ConfigManager.Get<int>(p.I[key]); }
    private static bool B(Profile p, string key) { return ConfigManager.Get<bool>(p.B[key]); }
    private static void Float(Profile p, string key, float value, float vanilla, string description, float minimum = 0f) {
        p.F[key] = SurvivorSettings.Float(p.Skill.Section, key, value, vanilla, description, minimum);
    }
    private static void Int(Profile p, string key, int value, int vanilla, string description, int minimum = 0) {
        p.I[key] = SurvivorSettings.Int(p.Skill.Section, key, value, vanilla, description, minimum);
    }
    private static void Bool(Profile p, string key, bool value, bool vanilla, string description) {
        p.B[key] = SurvivorSettings.Bool(p.Skill.Section, key, value, vanilla, description);
    }
    private static BuffDef Chakra => RoR2.DLC2Content.Buffs.ChakraBuff;
    private static int Stacks(CharacterBody body) => body ? body.GetBuffCount(Chakra) : 0;
    /// <summary>
    /// Falls back to 7 when the Tranquility settings were never bound because the passive changes
    /// are off.
    /// </summary>
    private static int StackLimit => maxStacks == null ? 7 : ConfigManager.Get<int>(maxStacks);

    /// <summary>
    /// Only binds the restart-only toggles here. Everything else waits for RoR2Application.onLoad,
    /// because skill families, catalogs and language strings must exist first. When the master
    /// toggle is off, nothing is hooked at all.
    /// </summary>
    internal static void Init() {
        SurvivorSettings.BindGeneral();
        enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Seeker changes. Restart to apply. Vanilla: False.");
        passiveEnabled = ConfigManager.BindStartupBool("Survivors - 14 Seeker - Tranquility", "Changes Enabled", true, "Enable Tranquility changes. Restart to apply. Vanilla: False.");
        statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Seeker stat changes. Restart to apply. Vanilla: False.");
        for (var i = 0; i < Names.Length; i++)
            switches[i] = ConfigManager.BindStartupBool("Survivors - 14 Seeker - " + Names[i], "Changes Enabled", true, "Enable " + Names[i] + " changes. Restart to apply. Vanilla: False.");
        if (enabled.Value) RoR2Application.onLoad += Load;
    }
    /// <summary>
    /// AccessTools.Method also finds inherited methods, so the result is re-resolved as a declared
    /// method on its declaring type, with the same parameter types, before patching. Handler
    /// methods are looked up by name on this class. A null type or missing method throws, which
    /// ends Load at the catch below.
    /// </summary>
    private static void Patch(Type type, string name, string prefix = null, string postfix = null, string finalizer = null, string transpiler = null, Type[] args = null) {
        var method = type == null ? null : AccessTools.Method(type, name, args);
        if (method == null) throw new MissingMethodException(type?.FullName, name);
        method = (MethodInfo)AccessTools.DeclaredMethod(method.DeclaringType, method.Name, method.GetParameters().Select(p => p.ParameterType).ToArray());
        harmony.Patch(method,
            prefix: prefix == null ? null : new HarmonyMethod(typeof(Seeker), prefix),
            postfix: postfix == null ? null : new HarmonyMethod(typeof(Seeker), postfix),
            transpiler: transpiler == null ? null : new HarmonyMethod(typeof(Seeker), transpiler),
            finalizer: finalizer == null ? null : new HarmonyMethod(typeof(Seeker), finalizer));
    }
    /// <summary>
    /// Gives each lifecycle method of a Seeker state the BeforeState prefix and the EndScope
    /// finalizer. A method declared outside EntityStates.Seeker, such as a base EntityState method
    /// shared by every state, is skipped. The hooks set stops a method inherited by several states
    /// from being patched twice.
    /// </summary>
    private static void Hook(Type type) {
        foreach (var name in new[] { "OnEnter", "FixedUpdate", "Update", "OnExit" }) {
            var method = type == null ? null : AccessTools.Method(type, name);
            if (method == null || method.DeclaringType.Namespace != "EntityStates.Seeker") continue;
            method = (MethodInfo)AccessTools.DeclaredMethod(method.DeclaringType, method.Name, method.GetParameters().Select(p => p.ParameterType).ToArray());
            if (!hooks.Add(method)) continue;
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Seeker), nameof(BeforeState)), finalizer: new HarmonyMethod(typeof(Seeker), nameof(EndScope)));
        }
    }
    private static void Load() {
        // Any exception, including a patch target that cannot be found, is logged as a warning.
        // The remaining setup steps are then left undone instead of breaking game load.
        try {
            // Blocks until the Addressables prefab has loaded. Every IsSeeker check compares
            // against this body's index.
            prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Seeker/SeekerBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
            harmony = new Harmony("quameTia.sybeVia.Survivors.Seeker");
            // Captured before any SetText override, so the Tranquility tooltip can still show the
            // game's own passive text when passive changes are off.
            nativePassiveDescription = Language.GetString(prefab.GetComponent<SkillLocator>().passiveSkill.skillDescriptionToken);
            // Default stats that differ from the prefab's. stats stays null when stat changes are
            // off, which also skips the CharacterBody.Awake patch in InstallHooks.
            if (statsEnabled.Value) stats = new SurvivorSettings.Stats(StatsRoot, prefab, new Dictionary<string, float> {
                { "baseArmor", 0f }, { "baseMaxHealth", 110f }, { "levelMaxHealth", 33f }
            });
            if (passiveEnabled.Value) {
                // The 1–255 range keeps the limit within the byte stack counts that the patched
                // SeekerController methods receive.
                maxStacks = ConfigManager.Bind(
                    "Survivors - 14 Seeker - Tranquility", "Maximum Stacks", 7,
                    new ConfigDescription("Maximum number of Tranquility stacks. Vanilla: 7.", new AcceptableValueRange<int>(1, 255)));
                statBonus = SurvivorSettings.Float(
                    "Survivors - 14 Seeker - Tranquility", "Stat Increase Per Stack (%)",
                    1f, 0f, "Stat bonus granted by each Tranquility stack.");
                var token = prefab.GetComponent<SkillLocator>().passiveSkill.skillDescriptionToken;
                // Passes a delegate, so the passive text is rebuilt from the current limit and
                // bonus rather than fixed at load.
                SurvivorSettings.SetText(token, PassiveDescription);
                // Each of these SeekerController methods has every loaded integer 7 replaced by
                // the configured stack limit.
                foreach (var method in new[] { "CmdIncrementChakraGate", "UnlockGateEffects", "UnlockPalmBlastEffects", "Start" })
                    Patch(GameType("RoR2.SeekerController"), method, transpiler: nameof(StackLimitIL));
                Patch(GameType("RoR2.SeekerController"), "UpdatePetalsUI", nameof(BeforePetals));
            }
            // Collects every SkillDef from every variant of every skill family on the prefab,
            // without duplicates. This lets non-default variants be matched to their state types
            // too.
            var skills = prefab.GetComponents<GenericSkill>().Where(g => g.skillFamily).SelectMany(g => g.skillFamily.variants).Select(v => v.skillDef).Where(d => d).Distinct().ToArray();
            for (var i = 0; i < Names.Length; i++) {
                if (!switches[i].Value) continue;
                var state = State(States[i]);
                // Tries an exact state-type match first. For Palm Blast the configured state is
                // the base charge type, so index 6 falls back to any skill whose activation state
                // derives from it.
                var def = skills.FirstOrDefault(d => d.activationState.stateType == state);
                if (!def && i == 6) def = skills.FirstOrDefault(d => state != null && d.activationState.stateType != null && state.IsAssignableFrom(d.activationState.stateType));
                // A skill that is not found skips only its own profile. Index 7 is skipped without
                // a warning.
                if (!def) { if (i != 7) Log.Warning("Seeker skill unavailable: " + Names[i]); continue; }
                var p = new Profile { Index = i, Skill = new SurvivorSettings.Skill("Survivors - 14 Seeker - " + Names[i], def, state, switches[i]) };
                Bind(p);
                // Marks the skill as loaded only after Bind has finished reading the native
                // values.
                p.Skill.Loaded = true;
                profiles[i] = p; definitions[def] = p;
                // Hooks both the configured state type and the definition's actual activation
                // type, which may be a subclass. Palm Blast also hooks its fire state, so
                // BeforeState runs while the blast is being fired.
                Hook(state); Hook(def.activationState.stateType); if (i == 6) Hook(State("BaseFirePalmBlast"));
                // Soul Search keeps the game's own description. Every other skill gets a delegate
                // that rebuilds its text from current settings.
                if (i != 7) SurvivorSettings.SetDescription(p.Skill, def.skillDescriptionToken, () => Description(p));
                // The proc getter is passed only when the skill has a proc entry. Otherwise null
                // is passed.
                ModCompatibility.LookingGlassSkillStats.Register(def, () => Extra(p), p.Skill.Proc == null ? (Func<float>)null : () => ConfigManager.Get<float>(p.Skill.Proc));
            }
            InstallHooks();
            // The first Apply runs after patches are installed, and its handler is then subscribed
            // so later setting changes reapply the same way.
            Apply();
            ConfigManager.EffectiveSettingsChanged += Apply;
            // Each skill that scales with Tranquility gets its own tooltip token, whose text is
            // built from that skill's current per-stack values.
            foreach (var p in profiles.Values)
                if (HasTranquilityBonus(p)) SurvivorSettings.SetText(TranquilityToken(p), () => TranquilityTooltip(p));
            // The Saving Grace keyword is shared by Meditate and Palm Blast. When only Palm Blast
            // is loaded, the text shows 7% because no Meditate setting exists.
            if (profiles.ContainsKey(5) || profiles.ContainsKey(6))
                SurvivorSettings.SetText("KEYWORD_MELREVEX_SEEKER_SAVING_GRACE", () => "<style=cKeywordName>Saving Grace</style><style=cSub>Increase stats by " + SurvivorSettings.Number(profiles.TryGetValue(5, out var p) ? F(p, "Saving Grace Stat Bonus (%)") : 7f) + "%. Revive fallen allies once per stage.</style>");
            if (profiles.ContainsKey(2))
                SurvivorSettings.SetText("KEYWORD_MELREVEX_SEEKER_EXHILARATE", () => "<style=cKeywordName>Exhilarate</style><style=cSub>Reusing Soul Spiral while at the spiral limit increases existing spirals' rotation speed and damage by " + SurvivorSettings.Number(F(profiles[2], "Exhilarate Rotation Speed And Damage Bonus (%)")) + "% per boost.</style>");
        }
        catch (Exception e) { Log.Warning("Seeker changes could not be loaded: " + e); }
    }
    private static void Bind(Profile p) {
        var skill = p.Skill; var index = p.Index;
        // Indices 2 to 4 pass true for changedAgile. All other indices pass null.
        skill.Bind(changedAgile: index >= 2 && index <= 4 ? true : (bool?)null);
        var sample = skill.Sample;
        // Unseen Hand stores its projectile in a differently named field. A missing field leaves
        // these prefab references null, and Matches then skips them.
        p.Projectile = Asset(Read(sample, index == 1 ? "fistProjectilePrefab" : "projectilePrefab"));
        p.Finisher = Asset(Read(sample, "projectileFinisherPrefab"));
        p.Charged = Asset(Read(sample, "chargedProjectilePrefab"));
        // Palm Blast's projectile prefabs live on the fire state, not the charge state sampled
        // above, so they are read from a separate BaseFirePalmBlast sample.
        if (index == 6) {
            var state = Sample(State("BaseFirePalmBlast"));
            p.Projectile = Asset(Read(state, "projectilePrefab"));
            p.Charged = Asset(Read(state, "chargedProjectilePrefab"));
            Float(p, "Charge Time", Number(sample, "baseChargeDuration", 1f), Number(sample, "baseChargeDuration", 1f), "Time to fully charge, before attack speed is applied.", .001f);
        }
        if (index == 3 || index == 4) {
            p.Vehicle = Asset(Read(sample, "vehiclePrefab"));
            // Sojourn and Reprieve each use their own vehicle component type. Its cyclonePrefab
            // becomes the cyclone that Reprieve's profile recognizes.
            var vehicle = Component(p.Vehicle, index == 3 ? "RoR2.SojournVehicle" : "RoR2.ReprieveVehicle");
            p.Cyclone = Asset(Read(vehicle, "cyclonePrefab"));
            // The minimum of -1 allows the unlimited value that BeforeVehicleTick checks before
            // ejecting.
            skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", -1f, -1f, "Maximum flight duration in seconds. -1 lasts until cancelled or forced to end.", -1f);
            Float(p, "Turn Speed (%)", Number(vehicle, "turnSpeedCoeficient", 1f) * 100, Number(vehicle, "turnSpeedCoeficient", 1f) * 100, "How quickly flight turns towards your aim. 100 turns instantly.");
            if (index == 3) {
                Float(p, "Flight Acceleration Time", Number(vehicle, "afterGraceLerpDownTime", 1f), Number(vehicle, "afterGraceLerpDownTime", 1f), "Time for flight speed to adjust after the initial grace period.", .001f);
                Float(p, "Healing Reduction Per Second (%)", 10f, 10f, "Healing penalty added for each second spent in Sojourn.");
                // The vehicle counts health-cost timing in ticks of this interval, so tick counts
                // are multiplied by it to expose seconds. BeforeVehicleEnter divides by the
                // configured interval to convert back. For example, 30 ticks at 0.2 s appears as a
                // 6 s delay.
                var time = Number(vehicle, "agePerTenthSecondsCheck", .1f);
                Float(p, "Health Cost Per Tick (%)", Number(vehicle, "incrementalFlightDamage", .0075f) * 100, Number(vehicle, "incrementalFlightDamage", .0075f) * 100, "Health consumed by each flight damage tick.");
                Float(p, "Health Cost Interval", time, time, "Seconds between flight damage ticks.", .001f);
                Float(p, "Health Cost Increase (%)", Number(vehicle, "delayedIncreasedFlightDamage", .0005f) * 100, Number(vehicle, "delayedIncreasedFlightDamage", .0005f) * 100, "Additional health consumed per tick after each increase.");
                Float(p, "Health Cost Increase Delay", Number(vehicle, "thresholdToStartExtraFlightDamage", 50) * time, Number(vehicle, "thresholdToStartExtraFlightDamage", 50) * time, "Time before the flight damage starts increasing.");
                Float(p, "Health Cost Increase Interval", Number(vehicle, "delayedSecondsToIncreaseFlightDamage", 50) * time, Number(vehicle, "delayedSecondsToIncreaseFlightDamage", 50) * time, "Seconds between increases in flight damage.", .001f);
            }
            else {
                Float(p, "Barrier Gained (%)", 20, Number(sample, "barrierOnReprieveEnter", .4f) * 100, "Maximum health granted as barrier when entering Reprieve.");
                Float(p, "Extra Barrier Per Tranquility Stack (%)", Number(sample, "barrierTranquilityGrowth", .1f) * 100, Number(sample, "barrierTranquilityGrowth", .1f) * 100, "Extra barrier granted when entering Reprieve per Tranquility stack.");
                Float(p, "Flight Acceleration (%)", Number(vehicle, "speedIncreasePercent", .05f) * 100, Number(vehicle, "speedIncreasePercent", .05f) * 100, "Flight speed gained at each acceleration interval.");
                Float(p, "Flight Acceleration Interval", Number(vehicle, "speedIncreaseFrenquency", .5f), Number(vehicle, "speedIncreaseFrenquency", .5f), "Seconds between increases in flight speed.", .001f);
                var controller = Component(p.Cyclone, "RoR2.SeekerCycloneController");
                Float(p, "Cyclone Duration", 4f, Number(controller, "baseLifetime", 5f), "Cyclone duration in seconds.", .001f);
                Float(p, "Cyclone Healing (%)", 1f, Number(controller, "allyHealingPercent", .01f) * 100, "Allies' maximum health restored by each cyclone pulse.");
                Float(p, "Cyclone Damage Increase Per Second Of Flight (%)", 50, Number(controller, "damageBonusPerSecondOfFlight", .5f) * 100, "Extra cyclone damage for each second spent flying.");
                Float(p, "Cyclone Healing Increase Per Second Of Flight (%)", 1, Number(controller, "healingBonusPerSecondOfFlight", .01f) * 100, "Extra healing per pulse for each second spent flying.");
                Float(p, "Cyclone Duration Per Tranquility Stack", .5f, Number(controller, "durationBonusPerStack", .25f), "Extra cyclone duration granted by each Tranquility stack.");
                // -1 means no cap. Above the cap, AfterCyclone destroys the oldest cyclones on the
                // server.
                Int(p, "Max Instances Of AOE", -1, -1, "Maximum active cyclones per player. The oldest is removed when exceeded. -1 is unlimited.", -1);
            }
        }
        // Palm Blast's controller is looked up on both its normal and charged prefabs. For other
        // skills these lookups find nothing and return null.
        var stableProjectile = Component(p.Projectile, "PalmBlastProjectileController");
        var charged = Component(p.Charged, "PalmBlastProjectileController");
        var vehicleController = Component(p.Vehicle, index == 3 ? "RoR2.SojournVehicle" : "RoR2.ReprieveVehicle");
        // Chooses where native damage lives for each skill. Index 6 reads the Palm Blast
        // projectile, index 4 the cyclone controller and index 3 the Sojourn vehicle blast. The
        // rest read the sampled state, under a skill-specific field name for 1 and 2.
        var nativeDamage = index == 1 ? Number(sample, "fistDamageCoefficient", 1f) : index == 2 ? Number(sample, "dmgCoefficient", 1f) : index == 6 ? Number(stableProjectile, "damageCoefficient", 3f) : index == 4
            ? Number(Component(p.Cyclone, "RoR2.SeekerCycloneController"), "damageCoefficient", 1f)
            : index == 3 ? Number(vehicleController, "blastDamageCoefficient", 1f) : Number(sample, "damageCoefficient", 1f);
        // Damage is stored as a percent, so a 2.5 coefficient binds as 250. Unseen Hand is given a
        // proc coefficient of 1, and Meditate reads its blast proc field instead of
        // procCoefficient.
        skill.BindDamage(nativeDamage * 100, index == 4 ? 100 : index == 6 ? 400 : (float?)null, index == 1 ? 1f : Number(sample, index == 5 ? "blastProcCoefficient" : "procCoefficient", 1f), index == 4, (float?)null);
        if (p.Projectile) {
            // Spirit Punch uses a fixed 72 m/s and Palm Blast reads its controller. Soul Spiral
            // converts angular speed into linear orbit speed as degrees per second × radius ×
            // π/180, so 180 °/s at radius 4 gives about 12.57 m/s. Every other skill takes the
            // first usable speed field found on the prefab.
            var speed = index == 0 ? 72f
                : index == 2 ? Number(Component(p.Projectile, "RoR2.SoulSpiralProjectile"), "degreesPerSecond", 0f) * Number(Component(p.Projectile, "RoR2.SoulSpiralProjectile"), "radius", 0f) * Mathf.PI / 180f
                : index == 6 ? Number(stableProjectile, "projectileSpeed", 60f)
                : ProjectileSpeed(p.Projectile);
            skill.ProjectileSpeed = SurvivorSettings.Float(skill.Section, "Projectile Speed (m/s)", speed, speed, "Projectile speed in metres per second.");
            skill.NativeProjectileSpeed = speed;
            // Stores the charged-to-normal speed ratio so BeforePalmInit can scale the configured
            // speed for charged blasts. For example, 90 versus 60 m/s gives 1.5, so a configured
            // 40 m/s fires charged blasts at 60 m/s.
            if (index == 6 && speed > 0) p.ChargedSpeedRatio = Number(charged, "projectileSpeed", speed) / speed;
        }
        // Spirit Punch's area effect is its finisher explosion, and Reprieve's is its cyclone.
        var effect = index == 0 ? p.Finisher : index == 4 ? p.Cyclone : p.Projectile;
        var explosion = effect ? effect.GetComponentInChildren<ProjectileExplosion>(true) : null;
        // Reads the radius from whichever object owns it for each skill. It falls back first to
        // the prefab's explosion, then to the state's blastRadius.
        var radius = index == 5 ? Number(sample, "blastRadius", 10f)
            : index == 6 ? Number(stableProjectile, "healRadius", 4f)
            : index == 4 ? Number(Component(p.Cyclone, "RoR2.SeekerCycloneController"), "allyHealingRadius", 8.4f)
            : index == 3 ? Number(vehicleController, "baseMaxBlastSize", 10f)
            : index == 2 ? Number(Component(p.Projectile, "RoR2.SoulSpiralProjectile"), "radius", 0f)
            : explosion ? explosion.blastRadius : Number(sample, "blastRadius", 0f);
        // NativeRadius is kept so AfterCyclone can scale the cyclone model by configured radius
        // over native radius.
        p.NativeRadius = radius;
        skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", index == 0 ? 7f : index == 4 ? 20f : radius, radius,
            index == 0 ? "Explosion radius of the third punch in metres." : index == 2 ? "Orbit radius in metres." : index == 6 ? "Healing radius of Palm Blast in metres." : "Effect radius in metres.");
        // Converts the explosion's falloff by enum member name, so both enums must share member
        // names. Meditate, which has no explosion, defaults to Linear, and the others to None.
        var native = explosion ? (SurvivorSettings.AreaFalloff)Enum.Parse(typeof(SurvivorSettings.AreaFalloff), explosion.falloffModel.ToString()) : index == 5 ? SurvivorSettings.AreaFalloff.Linear : SurvivorSettings.AreaFalloff.None;
        // Soul Spiral and Palm Blast get no falloff entry, so Area returns None for them.
        if (index != 2 && index != 6) skill.Area = ConfigManager.Bind(skill.Section, "AOE Damage Falloff", native, "Damage falloff from the centre of the effect. Vanilla: " + native + ".");
        if (index == 0) {
            Float(p, "3rd Hit Damage (%)", 350f, Number(sample, "comboDamageCoefficient", 3.5f) * 100f, "Third punch damage as a percentage of base damage.");
            Float(p, "3rd Hit Bonus Damage Per Tranquility Stack (%)", 50f, Number(sample, "dmgBuffIncrease", .2f) * 100f, "Extra third punch damage granted by each Tranquility stack.");
            // Limited to the four values that Slow maps to a buff. Any other value would fall
            // through to the 50% slow.
            p.I["Slow Power On Hit (%)"] = ConfigManager.Bind(skill.Section, "Slow Power On Hit (%)", 50, new ConfigDescription("Slow applied on hit. Vanilla: 50.", new AcceptableValueList<int>(30, 50, 60, 80)));
            Float(p, "Bonus Projectile Speed Per 100% Attack Speed", 2f, 2f, "Projectile speed gained per 100% additional attack speed, in metres per second.");
        }
        if (index == 1) {
            var healing = Component(p.Projectile, "RoR2.Projectile.UnseenHandHealingProjectile");
            Float(p, "Base Healing (%)", 3.5f, Number(healing, "fractionOfDamage", 0f) * 100, "Damage dealt returned as healing.");
            Float(p, "Extra Healing Per Tranquility Stack (%)", 4f, Number(healing, "chakraIncrease", 0f) * 100, "Extra damage returned as healing per Tranquility stack.");
        }
        if (index == 2) {
            var spiral = Component(p.Projectile, "RoR2.SoulSpiralProjectile");
            var limit = Component(p.Projectile, "RoR2.Projectile.ProjectileOverlapLimitHits");
            var healing = Component(p.Projectile, "RoR2.Projectile.UnseenHandHealingProjectile");
            // The native bonus is derived from the spiral's boost coefficient c as c/(c+1)×100, so
            // c = 2 gives about 66.7%.
            Float(p, "Exhilarate Rotation Speed And Damage Bonus (%)", 66f, Number(spiral, "speedBoostCoefficient", 2f) / (Number(spiral, "speedBoostCoefficient", 2f) + 1f) * 100, "Rotation speed and damage gained from each Exhilarate boost.");
            Int(p, "Base Hits", 11, (int)Number(limit, "hitLimit", 11), "Hits each spiral can deal before disappearing.", 1);
            Int(p, "Extra Hits Per Tranquility Stack", 3, (int)Number(spiral, "hitStackPerBuff", 1), "Extra hits granted by each Tranquility stack.");
            Float(p, "Last Hit Damage Multiplier", 2f, Number(spiral, "lastHitDamageMultiplier", 2f), "Damage multiplier of the final hit.");
            Float(p, "Barrier On Hit (%)", 3f, Number(healing, "barrierPercent", 0f) * 100, "Maximum health granted as barrier per hit.");
            Float(p, "Extra Barrier Per Tranquility Stack (%)", 1f, Number(healing, "chakraIncrease", 0f) * 100, "Extra barrier per hit granted by each Tranquility stack.");
            Bool(p, "Scale With Max HP", true, false, "Scale barrier with current maximum health. Otherwise use level-one health.");
            // A negative result means no ProjectileOverlapAttack was found. In that case no Damage
            // Interval entry is made, and AfterSpiralOwner leaves the interval alone.
            var resetInterval = Number(Component(p.Projectile, "RoR2.Projectile.ProjectileOverlapAttack"), "resetInterval", -1);
            if (resetInterval >= 0) skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", Math.Max(.001f, resetInterval), resetInterval, "Minimum time between hits against the same target.", .001f);
            // This is -1 when the prefab has no ProjectileSimple. AfterSpiralOwner turns any
            // negative duration into an infinite lifetime.
            var lifetime = Number(p.Projectile ? p.Projectile.GetComponent<ProjectileSimple>() : null, "lifetime", -1);
            skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", lifetime, lifetime, "Spiral lifetime in seconds. -1 lasts until all hits are used.", -1f);
            // The native spiral cap is read from the spiral manager on the prefab's
            // SeekerController, defaulting to 6 when it cannot be read.
            var manager = Read(Component(prefab.gameObject, "RoR2.SeekerController"), "soulSpiralManager");
            var limitValue = (int)Number(manager, "soulSpiralLimit", 6);
            Int(p, "Max Instances Of AOE", limitValue, limitValue, "Maximum active spirals per player. Recasting at the limit triggers Exhilarate. -1 is unlimited.", -1);
        }
        // One interval drives both the cyclone's pulses and its overlap-hit reset in
        // BeforeCyclone.
        if (index == 4) skill.Interval = SurvivorSettings.Float(skill.Section, "Cyclone Interval", .5f, Number(Component(p.Cyclone, "RoR2.SeekerCycloneController"), "allyHealingFrequency", .5f), "Seconds between cyclone damage and healing pulses.", .001f);
        if (index == 5) {
            Float(p, "Saving Grace Stat Bonus (%)", 7, 7, "Stat bonus granted by Saving Grace.");
            // This value replaces the 0.04 literal in Meditate.Update, through MeditateHealingIL.
            Float(p, "Ally Healing (%)", 10, 4, "Allies' maximum health restored by a successful meditation.");
            Float(p, "Barrier On Cast (%)", 25, Number(sample, "startingOverShieldPercentage", .15f) * 100, "Maximum health granted as barrier when meditation begins.");
            Float(p, "Damage Bonus Per Tranquility Stack (%)", 200, Number(sample, "percentPerGate", .2f) * 100, "Extra damage granted by each Tranquility stack.");
            Float(p, "Healing Bonus Per Tranquility Stack (%)", 5, Number(sample, "healingExplosionAmount", .01f) * 100, "Extra healing granted by each Tranquility stack.");
            Bool(p, "Multiply Radius Per Tranquility Stack", true, true, "Scale the healing and damage radius with Tranquility stacks.");
            skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", Number(sample, "duration", 10f), Number(sample, "duration", 10f), "Time available to complete the meditation.", .001f);
        }
        if (index == 6) {
            // When on, AfterPalmUnlock runs the gate unlock effects once Palm Blast raises the
            // gate count to the stack limit.
            Bool(p, "Grants Saving Grace At Max Tranquility", false, false, "Reaching maximum Tranquility through Palm Blast grants Saving Grace and revives fallen allies.");
            Int(p, "Multihit Threshold", 3, 3, "Targets hit to gain a Tranquility stack and barrier.", 1);
            Float(p, "Barrier On Multihit (%)", 20, Number(stableProjectile, "barrierPercent", .25f) * 100, "Maximum health granted as barrier on a multihit.");
            Bool(p, "Barrier Based On Actual Max HP", true, true, "Scale multihit barrier with current maximum health. Otherwise use level-one health.");
            Bool(p, "Teleporter Boss Instantly Grants Tranquility", true, true, "Hitting the active teleporter boss immediately grants a Tranquility stack.");
            Float(p, "Base Healing (%)", 10, Number(stableProjectile, "allyHealingPercent", .03f) * 100, "Allies' maximum health restored by an uncharged blast.");
            Float(p, "Base Size (%)", 100, Number(stableProjectile, "projectileSize", 1f) * 100, "Size of an uncharged blast.");
            Float(p, "Charged Damage (%)", 700, Number(charged, "damageCoefficient", 7f) * 100, "Fully charged damage as a percentage of base damage.");
            Float(p, "Charged Healing (%)", 15, Number(charged, "allyHealingPercent", .15f) * 100, "Allies' maximum health restored by a fully charged blast.");
            Float(p, "Charged Size (%)", 150, Number(charged, "projectileSize", 1.5f) * 100, "Size of a fully charged blast.");
            Float(p, "Size Growth Per Tranquility (%)", 15, Number(stableProjectile, "bonusProjectileSizePerStack", .15f) * 100, "Extra blast size granted by each Tranquility stack.");
            Float(p, "Damage Bonus Per Tranquility (%)", 250, Number(stableProjectile, "bonusDamageCoefficientPerStack", 3.5f) * 100, "Extra damage granted by each Tranquility stack.");
            Float(p, "Healing Bonus Per Tranquility (%)", 5, Number(stableProjectile, "bonusAllyHealingPercentPerStack", .06f) * 100, "Extra healing granted by each Tranquility stack.");
            Bool(p, "Excess Healing Is Converted To Barrier", true, true, "Convert healing beyond an ally's missing health into barrier.");
        }
    }
    /// <summary>
    /// Returns the first non-negative float found among these field names across the prefab's
    /// components, in component order. Values stored as other numeric types do not pass the float
    /// check. Returns 0 when nothing matches.
    /// </summary>
    private static float ProjectileSpeed(GameObject obj) {
        foreach (var component in obj.GetComponents<Component>()) {
            object value = Read(component, "desiredForwardSpeed") ?? Read(component, "projectileSpeed") ?? Read(component, "velocity");
            if (value is float speed && speed >= 0) return speed;
        }
        return 0f;
    }
    /// <summary>
    /// Patches are grouped by what is loaded, so a disabled skill's game methods are left
    /// untouched.
    /// </summary>
    private static void InstallHooks() {
        if (stats != null) Patch(typeof(CharacterBody), "Awake", postfix: nameof(AfterBody));
        if (passiveEnabled.Value) {
            Patch(typeof(CharacterBody), "RecalculateStats", postfix: nameof(AfterStats));
            Tweaks.Items.Common.CommonItemSupport.EnsureCapacity();
            // The capacity callback runs BeforeCapacity for every body it is given. The method
            // itself filters out non-Seeker bodies.
            Tweaks.Items.Common.CommonItemSupport.Capacity += BeforeCapacity;
        }
        if (profiles.Count > 0) {
            // OnExecute gets a finalizer as well as a prefix, so the stock cost swapped in by
            // BeforePayment is put back even when the method throws.
            Patch(typeof(SkillDef), "OnExecute", prefix: nameof(BeforePayment), finalizer: nameof(AfterPayment));
            Patch(typeof(SkillDef), "GetRechargeStock", postfix: nameof(AfterRecharge));
            Patch(typeof(SkillDef), "HasRequiredStockAndDelay", postfix: nameof(AfterRequired));
            Patch(typeof(SkillDef), "OnFixedUpdate", prefix: nameof(BeforeSkillTick));
            // The args array selects the FireProjectile overload that takes a FireProjectileInfo.
            Patch(typeof(ProjectileManager), "FireProjectile", prefix: nameof(BeforeProjectile), args: new[] { typeof(FireProjectileInfo) });
            // Projectiles are tagged twice: once at initialization, where the fired prefab is
            // known, and once at Start for projectiles that bypass FireProjectile.
            // ConfigureProjectile ignores any projectile that already carries a Shot.
            Patch(typeof(ProjectileManager), "InitializeProjectile", postfix: nameof(AfterProjectileInitialized));
            Patch(typeof(ProjectileController), "Start", postfix: nameof(AfterProjectileStart));
            Patch(typeof(HealthComponent), "TakeDamage", prefix: nameof(BeforeDamage), postfix: nameof(AfterDamage));
            Patch(typeof(BlastAttack), "Fire", prefix: nameof(BeforeBlast));
        }
        if (profiles.ContainsKey(1) || profiles.ContainsKey(2)) {
            // The healing component is shared by Unseen Hand and Soul Spiral. The prefix picks the
            // profile, the transpiler reroutes base-health reads, and EndScope restores
            // activeHealing afterwards.
            Patch(GameType("RoR2.Projectile.UnseenHandHealingProjectile"), "OnDamageInflictedServer", prefix: nameof(BeforeHealingProjectile), finalizer: nameof(EndScope), transpiler: nameof(SpiralHealthIL));
        }
        if (profiles.ContainsKey(2)) {
            Patch(GameType("RoR2.SoulSpiralProjectile"), "AssignSpiralOwner", prefix: nameof(BeforeSpiralOwner), postfix: nameof(AfterSpiralOwner));
            Patch(GameType("RoR2.SoulSpiralOrbiter"), "UpdateCurrentSpeedAndDamage", prefix: nameof(BeforeSpiralOrbit));
            Patch(GameType("RoR2.SeekerSoulSpiralManager"), "CheckOurSpiralBudget", prefix: nameof(BeforeSpiralBudget));
        }
        if (profiles.ContainsKey(3) || profiles.ContainsKey(4)) {
            Patch(GameType("RoR2.SojournVehicleBase"), "OnPassengerEnter", prefix: nameof(BeforeVehicleEnter), postfix: nameof(AfterVehicleEnter));
            Patch(GameType("RoR2.SojournVehicleBase"), "FixedUpdate", prefix: nameof(BeforeVehicleTick));
            Patch(GameType("RoR2.SojournVehicleBase"), "FixedUpdateMovement", prefix: nameof(BeforeVehicleMovement));
        }
        // Only the Heal overload with these three parameter types is rewritten.
        if (profiles.ContainsKey(3)) Patch(typeof(HealthComponent), "Heal", transpiler: nameof(SojournHealingIL), args: new[] { typeof(float), typeof(ProcChainMask), typeof(bool) });
        if (profiles.ContainsKey(4)) Patch(GameType("RoR2.SeekerCycloneController"), "HandleChargeBonuses", prefix: nameof(BeforeCyclone), postfix: nameof(AfterCyclone));
        if (profiles.ContainsKey(5)) {
            Patch(State("Meditate"), "Update", transpiler: nameof(MeditateHealingIL));
            Patch(State("Meditate"), "CalculateBlastEffectScale", postfix: nameof(AfterMeditateScale));
            // RecalculateStats may also carry the AfterStats postfix. This transpiler only changes
            // the Saving Grace constant.
            Patch(typeof(CharacterBody), "RecalculateStats", transpiler: nameof(SavingGraceIL));
        }
        // Meditate.Update can receive two transpilers. This stack-limit one is applied when either
        // the passive changes or the Meditate changes are on.
        if (passiveEnabled.Value || profiles.ContainsKey(5)) Patch(State("Meditate"), "Update", transpiler: nameof(StackLimitIL));
        if (profiles.ContainsKey(6)) {
            Patch(GameType("PalmBlastProjectileController"), "Init", prefix: nameof(BeforePalmInit));
            Patch(GameType("PalmBlastProjectileController"), "IncreaseCharactersHit", prefix: nameof(BeforePalmCount));
            Patch(GameType("PalmBlastProjectileController"), "ApplyDamageToEnemy", prefix: nameof(BeforePalmEnemy), finalizer: nameof(AfterPalmEnemy));
            Patch(GameType("PalmBlastProjectileController"), "ApplyHealingToAlly", prefix: nameof(BeforePalmHealing), transpiler: nameof(PalmOverhealIL), finalizer: nameof(EndScope));
            Patch(GameType("RoR2.SeekerController"), "UnlockPalmBlastEffects", postfix: nameof(AfterPalmUnlock));
        }
    }
    /// <summary>
    /// Reapplies the stat block to the prefab and to each live Seeker body, and rewrites each
    /// loaded skill definition. It swaps the game's Tranquility and Exhilarate keyword tokens for
    /// the ones registered in Load. Marking stats dirty makes live bodies recompute with the new
    /// values.
    /// </summary>
    private static void Apply() {
        stats?.Apply(prefab);
        foreach (var p in profiles.Values) {
            p.Skill.ApplyDefinition();
            if (HasTranquilityBonus(p)) {
                // Strips any keyword whose token or localized title is Tranquility before adding
                // the per-skill token, so the two never appear side by side.
                p.Skill.Definition.keywordTokens = (p.Skill.Definition.keywordTokens ?? Array.Empty<string>()).Where(token => !IsTranquilityKeyword(token)).ToArray();
                p.Skill.SetKeyword(TranquilityToken(p), true);
            }
            // && binds tighter than ||, so this applies to Meditate always, and to Palm Blast only
            // when its Saving Grace setting is on.
            if (p.Index == 5 || p.Index == 6 && B(p, "Grants Saving Grace At Max Tranquility")) p.Skill.SetKeyword("KEYWORD_MELREVEX_SEEKER_SAVING_GRACE", true);
            if (p.Index == 2) {
                p.Skill.Definition.keywordTokens = (p.Skill.Definition.keywordTokens ?? Array.Empty<string>()).Where(token => !IsKeyword(token, "EXHILARATE", "Exhilarate")).ToArray();
                p.Skill.SetKeyword("KEYWORD_MELREVEX_SEEKER_EXHILARATE", true);
            }
        }
        foreach (var body in CharacterBody.readOnlyInstancesList) if (IsSeeker(body)) { stats?.Apply(body); body.MarkAllStatsDirty(); }
    }
    private static void AfterBody(CharacterBody __instance) {
        if (IsSeeker(__instance)) stats?.Apply(__instance);
    }
    /// <summary>
    /// Scales max health and max shield by 1 + stacks × bonus / 100 for Seeker bodies. With 4
    /// stacks at 1%, both grow by 4%. Zero stacks or a zero bonus leave them unchanged.
    /// </summary>
    private static void BeforeCapacity(CharacterBody body) {
        if (!IsSeeker(body)) return;
        var multiplier = 1 + Stacks(body) * ConfigManager.Get<float>(statBonus) / 100;
        foreach (var name in new[] { "maxHealth", "maxShield" }) Write(body, name, Number(body, name) * multiplier);
    }
    /// <summary>
    /// After the game recalculates stats, multiplies regen, damage, move speed, attack speed and
    /// armor by the same factor. The increase is added to crit as percentage points. Three stacks
    /// at 1% give ×1.03 and +3 crit.
    /// </summary>
    private static void AfterStats(CharacterBody __instance) {
        if (!IsSeeker(__instance)) return;
        var increase = Stacks(__instance) * ConfigManager.Get<float>(statBonus) / 100;
        var multiplier = 1 + increase;
        foreach (var name in new[] { "regen", "damage", "moveSpeed", "attackSpeed", "armor" }) Write(__instance, name, Number(__instance, name) * multiplier);
        Write(__instance, "crit", __instance.crit + increase * 100);
    }
    /// <summary>
    /// The per-stack clause is dropped when the bonus is unbound or not positive, leaving only the
    /// stack limit.
    /// </summary>
    private static string PassiveDescription() => "Gain <style=cIsUtility>Tranquility</style> to empower your skills" + (statBonus == null || ConfigManager.Get<float>(statBonus) <= 0 ? "" : " and increase your stats by <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get<float>(statBonus)) + "%</style> per stack") + ". Stacks up to <style=cIsUtility>" + StackLimit + "</style> times.";
    /// <summary>
    /// Matches by assignability, so subclasses of a configured state count too. Palm Blast also
    /// claims subclasses of its fire state. A null state, or one belonging to no loaded skill,
    /// yields null.
    /// </summary>
    private static Profile ForState(EntityState state) {
        if (state == null) return null;
        var type = state.GetType();
        foreach (var p in profiles.Values) if (p.Skill.StateType.IsAssignableFrom(type) || p.Index == 6 && State("BaseFirePalmBlast").IsAssignableFrom(type)) return p;
        return null;
    }
    /// <summary>
    /// Writes the first field of this name found up the hierarchy; properties are not considered,
    /// and an unknown name does nothing. For a static field, the old value is saved in the scope so
    /// EndScope can restore it. An instance field keeps the new value on that state object.
    /// </summary>
    private static void Set(Scope scope, object obj, string name, object value) {
        for (var type = obj.GetType(); type != null; type = type.BaseType) {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (field == null) continue;
            if (field.IsStatic) scope.Fields.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(null)));
            field.SetValue(field.IsStatic ? null : obj, value); return;
        }
    }
    /// <summary>
    /// Prefix on each hooked state lifecycle method. It always saves the previous context into
    /// __state, even for other bodies, because EndScope restores from it unconditionally. For a
    /// Seeker body it marks this state active and writes configured values into its fields before
    /// the game code runs. Settings kept as percents are divided by 100, while radius, proc and
    /// duration are written as they are.
    /// </summary>
    private static void BeforeState(EntityState __instance, out Scope __state) {
        __state = new Scope { Previous = activeState, PreviousHealing = activeHealing };
        var p = ForState(__instance);
        if (p == null || !IsSeeker(Body(__instance))) return;
        activeState = __instance;
        if (p.Index == 0) {
            Set(__state, __instance, "damageCoefficient", ConfigManager.Get<float>(p.Skill.Damage) / 100);
            Set(__state, __instance, "comboDamageCoefficient", F(p, "3rd Hit Damage (%)") / 100);
            Set(__state, __instance, "dmgBuffIncrease", F(p, "3rd Hit Bonus Damage Per Tranquility Stack (%)") / 100);
        }
        if (p.Index == 1) Set(__state, __instance, "fistDamageCoefficient", ConfigManager.Get<float>(p.Skill.Damage) / 100);
        if (p.Index == 2) Set(__state, __instance, "dmgCoefficient", ConfigManager.Get<float>(p.Skill.Damage) / 100);
        if (p.Index == 4) {
            Set(__state, __instance, "barrierOnReprieveEnter", F(p, "Barrier Gained (%)") / 100);
            Set(__state, __instance, "barrierTranquilityGrowth", F(p, "Extra Barrier Per Tranquility Stack (%)") / 100);
        }
        if (p.Index == 5) {
            Set(__state, __instance, "damageCoefficient", ConfigManager.Get<float>(p.Skill.Damage) / 100);
            Set(__state, __instance, "percentPerGate", F(p, "Damage Bonus Per Tranquility Stack (%)") / 100);
            Set(__state, __instance, "healingExplosionAmount", F(p, "Healing Bonus Per Tranquility Stack (%)") / 100);
            Set(__state, __instance, "startingOverShieldPercentage", F(p, "Barrier On Cast (%)") / 100);
            Set(__state, __instance, "blastRadius", ConfigManager.Get<float>(p.Skill.Radius));
            Set(__state, __instance, "blastProcCoefficient", ConfigManager.Get<float>(p.Skill.Proc));
            Set(__state, __instance, "duration", ConfigManager.Get<float>(p.Skill.Duration));
        }
        // Charge time is written only on the charge state. The fire state, which ForState also
        // maps to Palm Blast, is left alone here.
        if (p.Index == 6 && State("BaseChargePalmBlast").IsAssignableFrom(__instance.GetType())) Set(__state, __instance, "baseChargeDuration", F(p, "Charge Time"));
        if (p.Index == 7) {
            Set(__state, __instance, "damageCoefficient", ConfigManager.Get<float>(p.Skill.Damage) / 100);
            Set(__state, __instance, "blastRadius", ConfigManager.Get<float>(p.Skill.Radius));
        }
    }
    /// <summary>
    /// Finalizer shared by several patches. It restores saved static fields in reverse order, so a
    /// field set twice in one scope ends at its first saved value. It then restores the
    /// thread-static context and returns the exception unchanged, so errors still propagate.
    /// </summary>
    private static Exception EndScope(Scope __state, Exception __exception) {
        if (__state != null) {
            for (var i = __state.Fields.Count - 1; i >= 0; i--) __state.Fields[i].Key.SetValue(null, __state.Fields[i].Value);
            activeState = __state.Previous;
            activeHealing = __state.PreviousHealing;
        }
        return __exception;
    }
    /// <summary>
    /// With a source prefab, only reference identity counts. Without one, a spawned instance
    /// matches its prefab's valid projectile catalog index, or Unity's "(Clone)" name suffix. A
    /// source that matches no prefab never falls back to the instance check.
    /// </summary>
    private static bool Matches(Profile p, GameObject source, ProjectileController instance = null) {
        foreach (var prefab in new[] { p.Projectile, p.Finisher, p.Charged, p.Cyclone }) {
            if (!prefab) continue;
            if (source) {
                if (ReferenceEquals(source, prefab)) return true;
            }
            else {
                var controller = prefab.GetComponent<ProjectileController>();
                if (instance && ((controller && controller.catalogIndex >= 0 && controller.catalogIndex == instance.catalogIndex) || instance.gameObject.name == prefab.name + "(Clone)")) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Requires the projectile's owner to be a Seeker body. It then returns the first profile whose
    /// prefabs match.
    /// </summary>
    private static Profile ProjectileProfile(ProjectileController pc, GameObject source = null) {
        if (!pc || !pc.owner || !IsSeeker(pc.owner.GetComponent<CharacterBody>())) return null;
        return profiles.Values.FirstOrDefault(p => Matches(p, source, pc));
    }
    /// <summary>
    /// Runs before the projectile spawns, while FireProjectileInfo can still be changed. Only
    /// Seeker-owned shots from a known prefab are touched.
    /// </summary>
    private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo) {
        var body = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null;
        if (!IsSeeker(body)) return;
        var source = fireProjectileInfo.projectilePrefab;
        var p = profiles.Values.FirstOrDefault(profile => Matches(profile, source));
        if (p == null) return;
        // Speed is clamped at 0. For Spirit Punch it grows with attack speed above 1: 72 m/s at
        // 1.5 attack speed with a bonus of 2 gives 73 m/s.
        if (p.Skill.ProjectileSpeed != null) fireProjectileInfo.speedOverride = Math.Max(0, ConfigManager.Get<float>(p.Skill.ProjectileSpeed) + (p.Index == 0 ? (body.attackSpeed - 1) * F(p, "Bonus Projectile Speed Per 100% Attack Speed") : 0));
        if (p.Index == 0) {
            var finisher = ReferenceEquals(fireProjectileInfo.projectilePrefab, p.Finisher);
            // Spirit Punch damage is recomputed from body damage. The finisher uses third-hit
            // percent plus stacks × per-stack percent, so 350 + 2 × 50 = 450% deals 4.5× body
            // damage. Ordinary orbs use the skill's damage percent.
            fireProjectileInfo.damage = body.damage * (finisher ? F(p, "3rd Hit Damage (%)") + Stacks(body) * F(p, "3rd Hit Bonus Damage Per Tranquility Stack (%)") : ConfigManager.Get<float>(p.Skill.Damage)) / 100;
        }
    }
    private static void AfterProjectileInitialized(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo) => ConfigureProjectile(projectileController, fireProjectileInfo.projectilePrefab);
    private static void AfterProjectileStart(ProjectileController __instance) => ConfigureProjectile(__instance);
    /// <summary>
    /// Adds the Shot marker that the damage hooks later read, then applies proc coefficient,
    /// explosion radius and falloff. The Shot check makes a second call for the same projectile
    /// return early.
    /// </summary>
    private static void ConfigureProjectile(ProjectileController pc, GameObject source = null) {
        if (!pc || pc.GetComponent<Shot>()) return;
        var p = ProjectileProfile(pc, source);
        if (p == null) return;
        var shot = pc.gameObject.AddComponent<Shot>();
        shot.Profile = p;
        // The spawn position is stored so BeforeDamage can measure bullet falloff from it.
        shot.Origin = pc.transform.position;
        // The finisher is recognized by prefab identity when the source is known, and by clone
        // name otherwise.
        shot.Finisher = p.Finisher && (source ? ReferenceEquals(source, p.Finisher) : pc.gameObject.name == p.Finisher.name + "(Clone)");
        pc.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
        var explosion = pc.GetComponentInChildren<ProjectileExplosion>(true);
        // Spirit Punch's ordinary orbs keep their own explosion; only its finisher gets the
        // configured radius and falloff.
        if (explosion && (p.Index != 0 || shot.Finisher)) {
            explosion.blastRadius = ConfigManager.Get<float>(p.Skill.Radius);
            explosion.falloffModel = Area(p);
        }
        // Unseen Hand's healing fractions are written again in BeforeHealingProjectile, just
        // before the healing is applied.
        var healing = Component(pc.gameObject, "RoR2.Projectile.UnseenHandHealingProjectile");
        if (healing != null && p.Index == 1) {
            Write(healing, "fractionOfDamage", F(p, "Base Healing (%)") / 100);
            Write(healing, "chakraIncrease", F(p, "Extra Healing Per Tranquility Stack (%)") / 100);
        }
    }
    /// <summary>
    /// Returns None when the skill has no falloff entry. Otherwise the configured value is
    /// converted by enum member name.
    /// </summary>
    private static BlastAttack.FalloffModel Area(Profile p) => p.Skill.Area == null ? BlastAttack.FalloffModel.None : (BlastAttack.FalloffModel)Enum.Parse(typeof(BlastAttack.FalloffModel), ConfigManager.Get<SurvivorSettings.AreaFalloff>(p.Skill.Area).ToString());
    private static BuffDef Slow(int amount) => amount switch { 30 => JunkContent.Buffs.Slow30, 60 => RoR2Content.Buffs.Slow60, 80 => RoR2Content.Buffs.Slow80, _ => RoR2Content.Buffs.Slow50 };
    /// <summary>
    /// Takes the profile from a Shot on the inflictor or its parents. Without a Shot it uses the
    /// active Seeker state, and then the attacker must be that state's own body. Damage is scaled
    /// by bullet falloff from the shot origin or the body core: with Default falloff, a hit at 42.5
    /// m keeps .5 + (17.5/35) × .5 = .75 of its damage.
    /// </summary>
    private static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo) {
        var shot = damageInfo.inflictor ? damageInfo.inflictor.GetComponentInParent<Shot>() : null;
        var p = shot ? shot.Profile : ForState(activeState);
        var body = Body(activeState);
        if (p == null || (!shot && (!IsSeeker(body) || !ReferenceEquals(damageInfo.attacker, body.gameObject)))) return;
        // Spirit Punch finisher hits, and any of its hits flagged SlowOnHit, lose the built-in
        // slow. The hit is recorded so AfterDamage applies the configured strength instead. Remove
        // comes first because the weak table's Add throws on an existing key.
        if (shot && p.Index == 0 && (shot.Finisher || ((DamageType)(damageInfo.damageType & DamageType.SlowOnHit)) != 0)) {
            damageInfo.damageType &= ~DamageType.SlowOnHit;
            slowHits.Remove(damageInfo); slowHits.Add(damageInfo, shot);
        }
        damageInfo.damage *= Falloff(ConfigManager.Get<SurvivorSettings.BulletFalloff>(p.Skill.Falloff), Vector3.Distance(shot ? shot.Origin : body.corePosition, damageInfo.position));
        // Reprieve cyclones also apply area falloff, measured from the cyclone's current position
        // rather than its spawn point.
        if (shot && p.Index == 4) damageInfo.damage *= AreaFactor(ConfigManager.Get<SurvivorSettings.AreaFalloff>(p.Skill.Area), Vector3.Distance(shot.transform.position, damageInfo.position), ConfigManager.Get<float>(p.Skill.Radius));
    }
    private static void AfterDamage(HealthComponent __instance, DamageInfo damageInfo) {
        // Server only. It is skipped for rejected hits and dead targets, and the slow lasts 2
        // seconds.
        if (NetworkServer.active && !damageInfo.rejected && __instance.alive && __instance.body && slowHits.TryGetValue(damageInfo, out var shot)) __instance.body.AddTimedBuff(Slow(I(shot.Profile, "Slow Power On Hit (%)")), 2);
    }
    /// <summary>
    /// Buckshot deals full damage up to 12 m and falls linearly to 30% at 40 m. Default deals full
    /// damage up to 25 m and falls to 50% at 60 m. Any other type leaves damage unchanged.
    /// </summary>
    internal static float Falloff(SurvivorSettings.BulletFalloff type, float distance) {
        return type == SurvivorSettings.BulletFalloff.Buckshot ? .3f + Mathf.Clamp01((40 - distance) / 28) * .7f
            : type == SurvivorSettings.BulletFalloff.Default ? .5f + Mathf.Clamp01((60 - distance) / 35) * .5f : 1;
    }
    /// <summary>
    /// Distance is taken as a fraction of the radius, clamped to 0..1, and the radius is floored at
    /// .001 to avoid dividing by zero. At radius 10 and distance 5: Linear gives .5, HalfLinear
    /// .75, QuarterLinear .625 and SweetSpot 1. SweetSpot drops to .25 only beyond half the radius,
    /// and other types return 1.
    /// </summary>
    internal static float AreaFactor(SurvivorSettings.AreaFalloff type, float distance, float radius) {
        var value = Mathf.Clamp01(distance / Math.Max(.001f, radius));
        return type == SurvivorSettings.AreaFalloff.Linear ? 1 - value : type == SurvivorSettings.AreaFalloff.HalfLinear ? 1 - value * .5f
            : type == SurvivorSettings.AreaFalloff.QuarterLinear ? 1 - value * .75f : type == SurvivorSettings.AreaFalloff.SweetSpot ? distance > radius / 2 ? .25f : 1 : 1;
    }
    /// <summary>
    /// Sets activeHealing to the projectile's profile, or to null for projectiles not owned by a
    /// Seeker, so SpiralHealth knows which skill is healing. EndScope restores the old value
    /// afterwards. The fields are written on every call, so changed settings reach live
    /// projectiles.
    /// </summary>
    private static void BeforeHealingProjectile(Component __instance, out Scope __state) {
        __state = new Scope { Previous = activeState, PreviousHealing = activeHealing };
        var pc = __instance.GetComponent<ProjectileController>();
        var p = ProjectileProfile(pc);
        activeHealing = p;
        if (p != null && p.Index == 1) {
            Write(__instance, "fractionOfDamage", F(p, "Base Healing (%)") / 100);
            Write(__instance, "chakraIncrease", F(p, "Extra Healing Per Tranquility Stack (%)") / 100);
        }
        if (p != null && p.Index == 2) {
            Write(__instance, "barrierPercent", F(p, "Barrier On Hit (%)") / 100);
            Write(__instance, "chakraIncrease", F(p, "Extra Barrier Per Tranquility Stack (%)") / 100);
        }
    }
    /// <summary>
    /// Stands in for each baseMaxHealth read in the healing method. Soul Spiral with scaling on
    /// uses current max health. Everything else, including Unseen Hand, keeps base max health as
    /// the game read it.
    /// </summary>
    private static float SpiralHealth(CharacterBody body) { return activeHealing?.Index == 2 && B(activeHealing, "Scale With Max HP") ? body.maxHealth : body.baseMaxHealth; }
    /// <summary>
    /// Swaps each ldfld of CharacterBody.baseMaxHealth for a static call that takes the body. Both
    /// pop the body reference and push a float, so the stack stays balanced.
    /// </summary>
    private static IEnumerable<CodeInstruction> SpiralHealthIL(IEnumerable<CodeInstruction> instructions) {
        foreach (var instruction in instructions) {
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field && field.DeclaringType == typeof(CharacterBody) && field.Name == "baseMaxHealth") {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Seeker), nameof(SpiralHealth));
            }
            yield return instruction;
        }
    }
    /// <summary>
    /// Writes the base hit values and orbit radius before the game assigns the spiral's owner, so
    /// its own setup uses them.
    /// </summary>
    private static void BeforeSpiralOwner(Component __instance) {
        if (!profiles.TryGetValue(2, out var p)) return;
        var pc = __instance.GetComponent<ProjectileController>();
        if (!pc || !pc.owner || !IsSeeker(pc.owner.GetComponent<CharacterBody>())) return;
        Write(__instance, "baseHitLimit", I(p, "Base Hits"));
        Write(__instance, "hitStackPerBuff", I(p, "Extra Hits Per Tranquility Stack"));
        Write(__instance, "lastHitDamageMultiplier", F(p, "Last Hit Damage Multiplier"));
        Write(__instance, "radius", ConfigManager.Get<float>(p.Skill.Radius));
    }
    private static void AfterSpiralOwner(Component __instance) {
        if (!profiles.TryGetValue(2, out var p)) return;
        var pc = __instance.GetComponent<ProjectileController>();
        var body = pc && pc.owner ? pc.owner.GetComponent<CharacterBody>() : null;
        if (!IsSeeker(body)) return;
        // The hit limit is base hits plus stacks × extra hits, so 11 base hits with 3 stacks at 3
        // extra each gives 20.
        Write(Component(__instance.gameObject, "RoR2.Projectile.ProjectileOverlapLimitHits"), "hitLimit", I(p, "Base Hits") + Stacks(body) * I(p, "Extra Hits Per Tranquility Stack"));
        var overlap = __instance.GetComponent<ProjectileOverlapAttack>();
        if (overlap) {
            if (p.Skill.Interval != null) overlap.resetInterval = ConfigManager.Get<float>(p.Skill.Interval);
            overlap.overlapProcCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
        }
        var simple = pc.GetComponent<ProjectileSimple>();
        // A negative duration means unlimited, so the lifetime becomes positive infinity.
        if (simple) simple.lifetime = ConfigManager.Get<float>(p.Skill.Duration) < 0 ? float.PositiveInfinity : ConfigManager.Get<float>(p.Skill.Duration);
        // Tags the spiral with a Shot if no earlier projectile hook has done so.
        ConfigureProjectile(pc);
    }
    /// <summary>
    /// Replaces the orbiter's speed and damage update for Seeker spirals, returning false so the
    /// game's version is skipped. Base angular speed comes from configured linear speed and radius
    /// as v/r × 180/π, so 20 m/s at radius 5 gives about 229 °/s. Each Exhilarate boost adds the
    /// configured percent to both speed target and damage: 2 boosts at 66% add 1.32, giving 2.32×
    /// base projectile damage.
    /// </summary>
    private static bool BeforeSpiralOrbit(object __instance, float _currentTime) {
        var owner = Read(__instance, "seekerController") as Component;
        if (!owner || !IsSeeker(owner.GetComponent<CharacterBody>()) || !profiles.TryGetValue(2, out var p)) return true;
        var elapsed = _currentTime - Number(__instance, "boostChangedTimeStamp");
        var args = new object[] { _currentTime, elapsed };
        // The expiry method is called by reflection with elapsed passed by reference, so the
        // updated value is read back from the args array.
        AccessTools.Method(__instance.GetType(), "HandleBoostExpiring").Invoke(__instance, args);
        elapsed = (float)args[1];
        var delta = _currentTime - Number(__instance, "prevTimeStamp");
        var effective = Number(__instance, "boostCount") * F(p, "Exhilarate Rotation Speed And Damage Bonus (%)") / 100;
        var getBase = ConfigManager.Get<float>(p.Skill.ProjectileSpeed) / Math.Max(.001f, ConfigManager.Get<float>(p.Skill.Radius)) * 180 / Mathf.PI;
        Write(__instance, "baseDegreesPerSecond", getBase);
        var target = getBase * effective;
        // Extra speed eases toward the target over boostEaseDuration, which is floored to avoid
        // dividing by zero. Mathf.Lerp clamps once elapsed passes the ease time.
        var current = Mathf.Lerp(Number(__instance, "currentAdditionalDegreesPerSecond"), target, elapsed / Math.Max(.001f, Number(__instance, "boostEaseDuration")));
        Write(__instance, "targetAdditionalDegreesPerSecond", target);
        Write(__instance, "currentAdditionalDegreesPerSecond", current);
        // Rotation accumulates base plus current extra speed over the time since the previous
        // update.
        Write(__instance, "degreesRotated", Number(__instance, "degreesRotated") + delta * (Number(__instance, "baseDegreesPerSecond") + current));
        Write(__instance, "currentDamageMultiplier", Number(__instance, "baseProjectileDamage", 1) * (1 + effective));
        Write(__instance, "prevTimeStamp", _currentTime);
        return false;
    }
    /// <summary>
    /// A ReprieveVehicle maps to index 4, and any other vehicle type to Sojourn. Returns null when
    /// the body is not a Seeker or that skill is not loaded.
    /// </summary>
    private static Profile VehicleProfile(Component vehicle, CharacterBody body = null) {
        body = body ?? Read(vehicle, "characterBody") as CharacterBody;
        if (!IsSeeker(body)) return null;
        var index = vehicle.GetType().Name == "ReprieveVehicle" ? 4 : 3;
        return profiles.TryGetValue(index, out var p) ? p : null;
    }
    /// <summary>
    /// Runs before the vehicle takes its passenger, so the vehicle's own entry logic sees the
    /// configured blast and flight values.
    /// </summary>
    private static void BeforeVehicleEnter(Component __instance, GameObject passenger) {
        var p = VehicleProfile(__instance, passenger ? passenger.GetComponent<CharacterBody>() : null);
        if (p == null) return;
        Write(__instance, "blastDamageCoefficient", ConfigManager.Get<float>(p.Skill.Damage) / 100);
        Write(__instance, "blastProcCoefficient", ConfigManager.Get<float>(p.Skill.Proc));
        Write(__instance, "blastFalloffModel", Area(p));
        if (p.Index == 3) {
            Write(__instance, "baseMaxBlastSize", ConfigManager.Get<float>(p.Skill.Radius));
            Write(__instance, "afterGraceLerpDownTime", F(p, "Flight Acceleration Time"));
            Write(__instance, "incrementalFlightDamage", F(p, "Health Cost Per Tick (%)") / 100);
            // Tick-based fields are set from seconds divided by the configured tick interval, so a
            // 5 s delay at 0.1 s ticks becomes 50 ticks.
            var time = F(p, "Health Cost Interval");
            Write(__instance, "agePerTenthSecondsCheck", time); Write(__instance, "increaseAgeCheck", time);
            Write(__instance, "thresholdToStartExtraFlightDamage", F(p, "Health Cost Increase Delay") / time);
            Write(__instance, "delayedSecondsToIncreaseFlightDamage", F(p, "Health Cost Increase Interval") / time);
            Write(__instance, "delayedIncreasedFlightDamage", F(p, "Health Cost Increase (%)") / 100);
        }
        else {
            Write(__instance, "speedIncreasePercent", F(p, "Flight Acceleration (%)") / 100);
            Write(__instance, "speedIncreaseFrenquency", F(p, "Flight Acceleration Interval"));
            // Turn speed is written, clamped to 0..1, only for Reprieve. Sojourn's turning is done
            // in BeforeVehicleMovement.
            Write(__instance, "turnSpeedCoeficient", Mathf.Clamp01(F(p, "Turn Speed (%)") / 100));
        }
    }
    /// <summary>
    /// Sets proc on both the stored coefficient and any overlap attack already built. It then tags
    /// the vehicle with a Shot, so its hits find the profile and falloff is measured from the entry
    /// point.
    /// </summary>
    private static void AfterVehicleEnter(Component __instance, GameObject passenger) {
        var p = VehicleProfile(__instance);
        if (p == null) return;
        Write(__instance, "overlapProcCoefficient", ConfigManager.Get<float>(p.Skill.Proc));
        if (Read(__instance, "overlapAttack") is OverlapAttack attack) attack.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
        var shot = __instance.gameObject.GetComponent<Shot>() ?? __instance.gameObject.AddComponent<Shot>();
        shot.Profile = p; shot.Origin = __instance.transform.position;
    }
    /// <summary>
    /// On the server, forces an eject through the seat's command method once the vehicle's age
    /// reaches the configured duration. A duration of -1 turns this off.
    /// </summary>
    private static void BeforeVehicleTick(Component __instance) {
        var p = VehicleProfile(__instance);
        if (p == null) return;
        var duration = ConfigManager.Get<float>(p.Skill.Duration);
        if (NetworkServer.active && duration >= 0 && Number(__instance, "age") >= duration) {
            var seat = Read(__instance, "vehicleSeat"); AccessTools.Method(seat.GetType(), "CallCmdEjectPassenger").Invoke(seat, null);
        }
    }
    /// <summary>
    /// Takes over Sojourn movement only when turn speed is below 100%, returning false so the
    /// game's movement is skipped. Each call slerps the facing toward the aim by that fraction, so
    /// 25% covers a quarter of the remaining angle. Velocity then follows the new facing at the
    /// vehicle's current speed. Missing input or rigidbody lets the game's movement run instead.
    /// </summary>
    private static bool BeforeVehicleMovement(Component __instance) {
        var p = VehicleProfile(__instance);
        if (p == null || p.Index != 3 || F(p, "Turn Speed (%)") >= 100) return true;
        var seat = Read(__instance, "vehicleSeat");
        var input = Read(seat, "currentPassengerInputBank") as InputBankTest;
        var rigidbody = Read(__instance, "vehicleRigidbody") as Rigidbody;
        if (!input || !rigidbody) return true;
        var ray = CameraRigController.ModifyAimRayIfApplicable(input.GetAimRay(), __instance.gameObject, out _);
        var forward = Vector3.Slerp(__instance.transform.forward, ray.direction, Mathf.Clamp01(F(p, "Turn Speed (%)") / 100));
        rigidbody.MoveRotation(Quaternion.LookRotation(forward));
        rigidbody.velocity = forward * Number(__instance, "currentSpeed");
        return false;
    }
    /// <summary>
    /// Writes every cyclone setting before HandleChargeBonuses runs, so the per-stack and
    /// per-flight bonuses build on the configured bases.
    /// </summary>
    private static void BeforeCyclone(Component __instance) {
        var pc = __instance.GetComponent<ProjectileController>();
        if (!pc || !pc.owner || !IsSeeker(pc.owner.GetComponent<CharacterBody>()) || !profiles.TryGetValue(4, out var p)) return;
        Write(__instance, "damageCoefficient", ConfigManager.Get<float>(p.Skill.Damage) / 100);
        Write(__instance, "damageBonusPerSecondOfFlight", F(p, "Cyclone Damage Increase Per Second Of Flight (%)") / 100);
        Write(__instance, "baseLifetime", F(p, "Cyclone Duration"));
        Write(__instance, "durationBonusPerStack", F(p, "Cyclone Duration Per Tranquility Stack"));
        Write(__instance, "allyHealingRadius", ConfigManager.Get<float>(p.Skill.Radius));
        Write(__instance, "allyHealingPercent", F(p, "Cyclone Healing (%)") / 100);
        Write(__instance, "allyHealingFrequency", ConfigManager.Get<float>(p.Skill.Interval));
        // The refresh timer is set as well, so the first pulse also waits the configured interval.
        Write(__instance, "allyHealingRefreshTimer", ConfigManager.Get<float>(p.Skill.Interval));
        Write(__instance, "healingBonusPerSecondOfFlight", F(p, "Cyclone Healing Increase Per Second Of Flight (%)") / 100);
        var overlap = __instance.GetComponent<ProjectileOverlapAttack>();
        if (overlap) { overlap.resetInterval = ConfigManager.Get<float>(p.Skill.Interval); overlap.overlapProcCoefficient = ConfigManager.Get<float>(p.Skill.Proc); }
    }
    /// <summary>
    /// Acts once per cyclone, because Shot.Finisher is reused as a processed flag and later calls
    /// return early. The model is scaled by configured over native radius, so 20 m against 10 m
    /// doubles it. The cyclone then joins its owner's list, and on the server the oldest are
    /// destroyed until the count fits the cap. A cap of -1 leaves it uncapped.
    /// </summary>
    private static void AfterCyclone(Component __instance) {
        var pc = __instance.GetComponent<ProjectileController>();
        var p = ProjectileProfile(pc);
        if (p == null || p.Index != 4) return;
        ConfigureProjectile(pc);
        var shot = pc.GetComponent<Shot>();
        if (shot && shot.Finisher) return;
        if (shot) shot.Finisher = true;
        if (p.NativeRadius > 0) __instance.transform.localScale *= ConfigManager.Get<float>(p.Skill.Radius) / p.NativeRadius;
        var body = pc.owner.GetComponent<CharacterBody>();
        var list = cyclones.GetOrCreateValue(body);
        // Destroyed cyclones compare equal to null under Unity's operator and are dropped before
        // counting.
        list.Objects.RemoveAll(g => !g);
        list.Objects.Add(pc.gameObject);
        var limit = I(p, "Max Instances Of AOE");
        if (NetworkServer.active && limit >= 0) while (list.Objects.Count > limit) { UnityEngine.Object.Destroy(list.Objects[0]); list.Objects.RemoveAt(0); }
    }
    /// <summary>
    /// Replaces the spiral budget check for Seeker spirals. limit counts requested spirals plus
    /// live ones, and __result allows a new spiral only when uncapped or below the configured cap.
    /// For a cap of 6 with 1 requested and 5 live, the count is 6, so the cast is refused. The
    /// manager's limit grows to at least the cap (or the count plus one when uncapped), and its
    /// array to twice that limit.
    /// </summary>
    private static bool BeforeSpiralBudget(object __instance, ref bool __result) {
        var body = Read(__instance, "seekerBody") as CharacterBody;
        if (!IsSeeker(body) || !profiles.TryGetValue(2, out var p)) return true;
        var values = Read(__instance, "soulSpiralArray") as Array; if (values == null) return true;
        var active = (int)Number(__instance, "soulSpiralLimit", 6);
        var limit = Math.Max(0, (int)Number(__instance, "spiralsRequested"));
        for (var i = 0; i < Math.Min(active, values.Length); i++) { var spiral = values.GetValue(i) as UnityEngine.Object; if (spiral != null && spiral) limit++; }
        var configured = I(p, "Max Instances Of AOE");
        var required = configured < 0 ? limit + 1 : configured;
        active = Math.Max(active, required);
        if (values.Length < active * 2) {
            var copy = Array.CreateInstance(values.GetType().GetElementType(), active * 2);
            Array.Copy(values, copy, values.Length); Write(__instance, "soulSpiralArray", copy);
        }
        Write(__instance, "soulSpiralLimit", active);
        __result = configured < 0 || limit < configured;
        return false;
    }
    /// <summary>
    /// Only blasts fired by the active Seeker state's own body get the skill's falloff and proc
    /// coefficient.
    /// </summary>
    private static void BeforeBlast(BlastAttack __instance) {
        var p = ForState(activeState);
        var body = Body(activeState);
        if (p == null || !IsSeeker(body) || !ReferenceEquals(__instance.attacker, body.gameObject)) return;
        __instance.falloffModel = Area(p);
        __instance.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
    }
    /// <summary>
    /// Prefix on the controller's Init that writes normal or charged values before Init reads them.
    /// A charged blast is recognized only by the charged prefab's clone name.
    /// </summary>
    private static void BeforePalmInit(Component __instance, CharacterBody body) {
        if (!IsSeeker(body) || !profiles.TryGetValue(6, out var p)) return;
        var charged = p.Charged && __instance.gameObject.name == p.Charged.name + "(Clone)";
        Write(__instance, "damageCoefficient", (charged ? F(p, "Charged Damage (%)") : ConfigManager.Get<float>(p.Skill.Damage)) / 100);
        Write(__instance, "allyHealingPercent", F(p, charged ? "Charged Healing (%)" : "Base Healing (%)") / 100);
        Write(__instance, "projectileSize", F(p, charged ? "Charged Size (%)" : "Base Size (%)") / 100);
        Write(__instance, "bonusProjectileSizePerStack", F(p, "Size Growth Per Tranquility (%)") / 100);
        Write(__instance, "bonusDamageCoefficientPerStack", F(p, "Damage Bonus Per Tranquility (%)") / 100);
        Write(__instance, "bonusAllyHealingPercentPerStack", F(p, "Healing Bonus Per Tranquility (%)") / 100);
        Write(__instance, "barrierPercent", F(p, "Barrier On Multihit (%)") / 100);
        Write(__instance, "healRadius", ConfigManager.Get<float>(p.Skill.Radius));
        Write(__instance, "procCoefficient", ConfigManager.Get<float>(p.Skill.Proc));
        Write(__instance, "projectileSpeed", ConfigManager.Get<float>(p.Skill.ProjectileSpeed) * (charged ? p.ChargedSpeedRatio : 1));
        var shot = __instance.gameObject.GetComponent<Shot>() ?? __instance.gameObject.AddComponent<Shot>();
        shot.Profile = p; shot.Origin = __instance.transform.position;
    }
    /// <summary>
    /// Saves the previous target in __state and exposes the current one through palmEnemy for
    /// IncreaseCharactersHit. AfterPalmEnemy restores the old value even when an exception is
    /// thrown.
    /// </summary>
    private static void BeforePalmEnemy(Component __instance, GameObject overlappedObject, out CharacterBody __state) {
        __state = palmEnemy;
        palmEnemy = overlappedObject ? overlappedObject.GetComponent<CharacterBody>() : null;
    }
    private static Exception AfterPalmEnemy(CharacterBody __state, Exception __exception) { palmEnemy = __state; return __exception; }
    /// <summary>
    /// Reads the teleporter's boss group members by reflection. Returns false when any link in the
    /// chain is missing.
    /// </summary>
    private static bool IsTeleporterBoss(CharacterBody body) {
        if (!body || !body.master || !TeleporterInteraction.instance) return false;
        var group = Read(TeleporterInteraction.instance, "bossGroup");
        var squad = Read(group, "combatSquad");
        return Read(squad, "membersList") is IEnumerable<CharacterMaster> members && members.Contains(body.master);
    }
    /// <summary>
    /// Replaces the hit counter. When enabled, a hit flagged special on the active teleporter boss
    /// grants a stack at once without counting. Otherwise the count rises, and reaching the
    /// threshold grants a stack, resets the count and gives barrier. With threshold 3 and 2 earlier
    /// hits, the next hit triggers, and a 500 max-health body at 20% gains 100 barrier.
    /// </summary>
    private static bool BeforePalmCount(Component __instance, bool isSpecialEnemy, ref bool __result) {
        var body = Read(__instance, "ownerBody") as CharacterBody;
        if (!IsSeeker(body) || !profiles.TryGetValue(6, out var p)) return true;
        var instantBoss = isSpecialEnemy && B(p, "Teleporter Boss Instantly Grants Tranquility") && IsTeleporterBoss(palmEnemy);
        var count = (int)Number(__instance, "charactersHit");
        if (!instantBoss) count++;
        var multiHit = !instantBoss && count >= I(p, "Multihit Threshold");
        __result = instantBoss || multiHit;
        if (__result) {
            // The stack is added by calling the controller's CmdIncrementChakraGate wrapper
            // through reflection.
            var controller = Read(__instance, "seekerController"); AccessTools.Method(controller.GetType(), "CallCmdIncrementChakraGate").Invoke(controller, null);
            if (multiHit) {
                count = 0;
                var barrier = B(p, "Barrier Based On Actual Max HP") ? body.maxHealth : body.baseMaxHealth;
                body.healthComponent.AddBarrierAuthority(barrier * F(p, "Barrier On Multihit (%)") / 100);
            }
        }
        Write(__instance, "charactersHit", count);
        // On every counted hit, whether or not a stack was granted, the projectile stops moving
        // and its hit delay restarts.
        Write(Read(__instance, "projectileSimple"), "desiredForwardSpeed", 0f);
        Write(__instance, "hitDelayTimer", Number(__instance, "hitDelay"));
        return false;
    }
    /// <summary>
    /// Sets activeHealing to Palm Blast only for a Seeker owner, so the overheal check applies to
    /// Seeker blasts alone. EndScope restores the previous value.
    /// </summary>
    private static void BeforePalmHealing(Component __instance, out Scope __state) { __state = new Scope { Previous = activeState, PreviousHealing = activeHealing }; var body=Read(__instance,"ownerBody") as CharacterBody; activeHealing = IsSeeker(body) && profiles.TryGetValue(6,out var p)?p:null; }
    private static bool BeforeOverhealBarrier() { return activeHealing?.Index != 6 || B(activeHealing, "Excess Healing Is Converted To Barrier"); }
    /// <summary>
    /// Receives the AddBarrier calls from ApplyHealingToAlly. The barrier is skipped only when the
    /// active healing is Palm Blast with overheal conversion turned off.
    /// </summary>
    private static void AddPalmOverheal(HealthComponent health, float amount) { if (BeforeOverhealBarrier()) health.AddBarrier(amount); }
    /// <summary>
    /// Swaps each HealthComponent.AddBarrier call for a static call that takes the same health
    /// reference and amount, so the stack stays balanced.
    /// </summary>
    private static IEnumerable<CodeInstruction> PalmOverhealIL(IEnumerable<CodeInstruction> instructions) {
        foreach (var instruction in instructions) {
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) && instruction.operand is MethodInfo method && method.DeclaringType == typeof(HealthComponent) && method.Name == nameof(HealthComponent.AddBarrier)) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Seeker), nameof(AddPalmOverheal));
            }
            yield return instruction;
        }
    }
    /// <summary>
    /// On the server, when Palm Blast's Saving Grace setting is on and the gate count has reached
    /// the stack limit, also runs the gate unlock effects.
    /// </summary>
    private static void AfterPalmUnlock(Component __instance, byte chakraGate) {
        if (!NetworkServer.active || !profiles.TryGetValue(6, out var p) || !B(p, "Grants Saving Grace At Max Tranquility") || chakraGate < StackLimit) return;
        AccessTools.Method(__instance.GetType(), "UnlockGateEffects").Invoke(__instance, new object[] { chakraGate });
    }
    /// <summary>
    /// Rescales the stack count into the 0..7 range that the petal UI method receives, rounding up.
    /// With a limit of 10, 5 stacks show as 4. A limit of 7 passes the value through unchanged.
    /// </summary>
    private static void BeforePetals(ref byte value) { if (StackLimit != 7) value = (byte)Mathf.Clamp(Mathf.CeilToInt(value * 7f / StackLimit), 0, 7); }
    private static int MaximumStacks() => StackLimit;

    /// <summary>
    /// Replaces every instruction that loads the integer constant 7 with a call that returns the
    /// configured limit. The call pushes an int just as the constant did, so the stack stays
    /// balanced. This applies to every 7 in the patched method.
    /// </summary>
    private static IEnumerable<CodeInstruction> StackLimitIL(IEnumerable<CodeInstruction> instructions) {
        foreach (var instruction in instructions) {
            if (instruction.LoadsConstant(7)) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Seeker), nameof(MaximumStacks));
            }
            yield return instruction;
        }
    }
    /// <summary>
    /// Returns the configured ally healing as a fraction, or 0.04 when Meditate is not loaded.
    /// </summary>
    private static float MeditationBaseHealing() { return profiles.TryGetValue(5, out var p) ? F(p, "Ally Healing (%)") / 100 : .04f; }
    /// <summary>
    /// Replaces the 0.04 float literal in Meditate.Update with a call returning the configured
    /// fraction. Both push one float.
    /// </summary>
    private static IEnumerable<CodeInstruction> MeditateHealingIL(IEnumerable<CodeInstruction> instructions) {
        foreach (var instruction in instructions) {
            if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && Math.Abs(value - .04f) < .00001f) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Seeker), nameof(MeditationBaseHealing));
            }
            yield return instruction;
        }
    }
    /// <summary>
    /// With radius scaling on, the scale equals the stack count with a floor of 1, so 0 or 1 stack
    /// gives 1 and 4 stacks give 4. With it off, the scale is always 1.
    /// </summary>
    private static void AfterMeditateScale(EntityState __instance, int chakraAmount, ref float __result) {
        if (profiles.TryGetValue(5, out var p) && IsSeeker(Body(__instance))) __result = B(p, "Multiply Radius Per Tranquility Stack") ? Math.Max(1, chakraAmount) : 1;
    }
    /// <summary>
    /// Takes the literal and the HealthComponent from the stack. It returns the configured
    /// per-second penalty for a Seeker, or the literal unchanged otherwise.
    /// </summary>
    private static float HealingPenalty(float original, HealthComponent health) { return profiles.TryGetValue(3, out var p) && IsSeeker(health.body) ? F(p, "Healing Reduction Per Second (%)") / 100 : original; }
    /// <summary>
    /// After each load of a field named SojournHealing, watches the next 24 instructions for the
    /// 0.1 float literal. Right after it, the code pushes the HealthComponent and calls
    /// HealingPenalty, which consumes both and leaves one float. Setting remaining to 0 stops a
    /// second insert in the same window.
    /// </summary>
    private static IEnumerable<CodeInstruction> SojournHealingIL(IEnumerable<CodeInstruction> instructions) {
        var remaining = 0;
        foreach (var instruction in instructions) {
            if (instruction.opcode == OpCodes.Ldsfld && instruction.operand is FieldInfo field && field.Name == "SojournHealing") remaining = 24;
            else if (remaining > 0) remaining--;
            yield return instruction;
            if (remaining > 0 && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && Math.Abs(value - .1f) < .00001f) {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Seeker), nameof(HealingPenalty)));
                remaining = 0;
            }
        }
    }
    /// <summary>
    /// Returns the local slot that an instruction stores (when store is true) or loads, covering
    /// the numbered, short and long forms. Returns -1 for any other opcode.
    /// </summary>
    private static int LocalIndex(CodeInstruction instruction, bool store) {
        var opcode = instruction.opcode;
        if (opcode == (store ? OpCodes.Stloc_0 : OpCodes.Ldloc_0)) return 0;
        if (opcode == (store ? OpCodes.Stloc_1 : OpCodes.Ldloc_1)) return 1;
        if (opcode == (store ? OpCodes.Stloc_2 : OpCodes.Ldloc_2)) return 2;
        if (opcode == (store ? OpCodes.Stloc_3 : OpCodes.Ldloc_3)) return 3;
        if (opcode != (store ? OpCodes.Stloc : OpCodes.Ldloc) && opcode != (store ? OpCodes.Stloc_S : OpCodes.Ldloc_S)) return -1;
        return instruction.operand is LocalBuilder builder ? builder.LocalIndex : Convert.ToInt32(instruction.operand);
    }
    /// <summary>
    /// Returns the configured bonus in the same form as the literal it replaces: 7 stays a percent
    /// and .07 becomes a fraction, so a setting of 10 yields 10 or .1. Without Meditate loaded, the
    /// literal passes through unchanged.
    /// </summary>
    private static float SavingGraceBonus(float original) { return profiles.TryGetValue(5, out var p) ? F(p, "Saving Grace Stat Bonus (%)") / (original > 1 ? 1 : 100) : original; }
    /// <summary>
    /// First finds the local stored within six instructions after each load of a RevitalizeBuff
    /// field, keeping the last one found. Then, for each .07 or 7 float literal with a load of that
    /// local within four instructions before or after it, inserts a call to SavingGraceBonus. The
    /// call consumes the literal and pushes the replacement. If nothing matches, a warning is
    /// logged.
    /// </summary>
    private static IEnumerable<CodeInstruction> SavingGraceIL(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        var local = -1;
        for (var i = 0; i < code.Count; i++) {
            if (code[i].opcode == OpCodes.Ldsfld && code[i].operand is FieldInfo field && field.Name == "RevitalizeBuff") {
                for (var j = i + 1; j < Math.Min(code.Count, i + 7); j++) {
                    var found = LocalIndex(code[j], true);
                    if (found >= 0) { local = found; break; }
                }
            }
        }
        var replaced = 0;
        for (var i = 0; i < code.Count; i++) {
            var instruction = code[i];
            yield return instruction;
            if (local < 0 || instruction.opcode != OpCodes.Ldc_R4 || !(instruction.operand is float value) || (Math.Abs(value - .07f) > .00001f && Math.Abs(value - 7) > .00001f)) continue;
            if (!code.Skip(Math.Max(0, i - 4)).Take(Math.Min(code.Count, i + 5) - Math.Max(0, i - 4)).Any(c => LocalIndex(c, false) == local)) continue;
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Seeker), nameof(SavingGraceBonus)));
            replaced++;
        }
        if (replaced == 0) Log.Warning("Seeker: Saving Grace stat scaling could not be located.");
    }
    /// <summary>
    /// For skills that consume all stock, temporarily sets the definition's cost to the slot's
    /// current stock. The cost lives on the shared SkillDef, so AfterPayment must put the saved
    /// value back.
    /// </summary>
    private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out Payment __state) {
        __state = null;
        if (IsSeeker(skillSlot.characterBody) && definitions.TryGetValue(__instance, out var p) && p.Skill.ConsumeAll) {
            __state = new Payment { Cost = __instance.stockToConsume };
            __instance.stockToConsume = skillSlot.stock;
        }
    }
    private static Exception AfterPayment(SkillDef __instance, Payment __state, Exception __exception) { if (__state != null) __instance.stockToConsume = __state.Cost; return __exception; }
    /// <summary>
    /// For recharge-all skills, each recharge refills the slot to its maximum stock.
    /// </summary>
    private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result) { if (IsSeeker(skillSlot.characterBody) && definitions.TryGetValue(__instance, out var p) && p.Skill.RechargeAll) __result = skillSlot.maxStock; }
    /// <summary>
    /// For require-all skills, the skill cannot be used until the slot is at full stock, whatever
    /// else the check returned.
    /// </summary>
    private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result) { if (IsSeeker(skillSlot.characterBody) && definitions.TryGetValue(__instance, out var p) && p.Skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false; }
    /// <summary>
    /// Zeroes the recharge tick's delta time while any state machine on the body is running this
    /// skill's state. This holds the cooldown until the skill ends.
    /// </summary>
    private static void BeforeSkillTick(SkillDef __instance, GenericSkill skillSlot, ref float deltaTime) {
        if (!IsSeeker(skillSlot.characterBody) || !definitions.TryGetValue(__instance, out var p) || !p.Skill.CooldownAfterDuration) return;
        if (skillSlot.characterBody.GetComponents<EntityStateMachine>().Any(m => ForState(m.state) == p)) deltaTime = 0;
    }
    private static string Percent(float value) => SurvivorSettings.Number(value) + "%";
    private static string Damage(float value) => SurvivorSettings.Damage(Percent(value) + " damage");
    private static string Healing(float value) => "<style=cIsHealing>" + Percent(value) + "</style>";
    private static string Tranquility => "<style=cIsUtility>Tranquility</style>";
    /// <summary>
    /// Sojourn and Soul Search have no per-skill Tranquility tooltip or keyword swap.
    /// </summary>
    private static bool HasTranquilityBonus(Profile p) => p.Index == 0 || p.Index == 1 || p.Index == 2 || p.Index == 4 || p.Index == 5 || p.Index == 6;
    private static string TranquilityToken(Profile p) => "KEYWORD_MELREVEX_SEEKER_TRANQUILITY_" + p.Index;
    private static bool IsTranquilityKeyword(string token) => IsKeyword(token, "TRANQUIL", "Tranquility");
    /// <summary>
    /// Matches either a token name that contains the text, case-insensitively, or localized text
    /// whose keyword-name style holds the title, optionally in square brackets and with spaces
    /// around it.
    /// </summary>
    private static bool IsKeyword(string token, string match, string title) {
        if (string.IsNullOrEmpty(token)) return false;
        if (token.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        var text = Language.GetString(token) ?? "";
        return Regex.IsMatch(text, "<style=cKeywordName>\\s*\\[?\\s*" + Regex.Escape(title) + "\\s*\\]?\\s*</style>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// Builds the per-skill Tranquility tooltip from current settings. It is wrapped in the same
    /// keyword-name and sub styles that IsKeyword looks for.
    /// </summary>
    private static string TranquilityTooltip(Profile p) {
        var text = p.Index == 0 ? "Each stack adds " + Damage(F(p, "3rd Hit Bonus Damage Per Tranquility Stack (%)")) + " to the third hit."
            : p.Index == 1 ? "Each stack restores an additional " + Healing(F(p, "Extra Healing Per Tranquility Stack (%)")) + " of damage dealt as health."
            : p.Index == 2 ? "Each stack grants " + SurvivorSettings.Utility(I(p, "Extra Hits Per Tranquility Stack").ToString()) + " additional hits per spiral and " + Healing(F(p, "Extra Barrier Per Tranquility Stack (%)")) + " additional barrier per hit."
            : p.Index == 4 ? "Each stack grants " + Healing(F(p, "Extra Barrier Per Tranquility Stack (%)")) + " additional barrier on entering flight and extends the cyclone by " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Cyclone Duration Per Tranquility Stack")) + " seconds") + "."
            : p.Index == 5 ? "Each stack adds " + Damage(F(p, "Damage Bonus Per Tranquility Stack (%)")) + " and " + Healing(F(p, "Healing Bonus Per Tranquility Stack (%)")) + " healing." + (B(p, "Multiply Radius Per Tranquility Stack") ? " The blast radius is multiplied by your stack count, with a minimum of 1x." : "")
            : p.Index == 6 ? "Each stack adds " + Damage(F(p, "Damage Bonus Per Tranquility (%)")) + ", " + Healing(F(p, "Healing Bonus Per Tranquility (%)")) + " healing and " + SurvivorSettings.Utility(Percent(F(p, "Size Growth Per Tranquility (%)"))) + " blast size."
            : passiveEnabled.Value ? PassiveDescription() : nativePassiveDescription;
        return "<style=cKeywordName>Tranquility</style><style=cSub>" + text + "</style>";
    }
    /// <summary>
    /// Rebuilt from current settings each time the description delegate runs. The skill's agile
    /// text leads every variant.
    /// </summary>
    private static string Description(Profile p) {
        var text = p.Skill.AgileText;
        var damage = ConfigManager.Get<float>(p.Skill.Damage);
        return p.Index == 0 ? text + "Fire spirit orbs for " + Damage(damage) + ". Every third hit explodes for " + Damage(F(p, "3rd Hit Damage (%)")) + " and <style=cIsUtility>slows</style> enemies by " + SurvivorSettings.Utility(Percent(I(p, "Slow Power On Hit (%)"))) + "."
            : p.Index == 1 ? text + "Crush enemies with a massive hand for " + Damage(damage) + ". Heal for " + Healing(F(p, "Base Healing (%)")) + " of damage dealt."
            : p.Index == 2 ? text + "<style=cIsUtility>Exhilarate</style>. Summon a soul spiral that strikes for " + Damage(damage) + ", granting " + Healing(F(p, "Barrier On Hit (%)")) + " barrier on hit. Its final hit deals " + SurvivorSettings.Damage(SurvivorSettings.Number(F(p, "Last Hit Damage Multiplier")) + "x damage") + "."
            : p.Index == 3 ? text + "Transform into a spirit, gaining <style=cIsUtility>flight</style> and passing through enemies. Consume health while flying and explode for " + Damage(damage) + " when flight ends. Healing received is reduced by " + SurvivorSettings.Utility(Percent(F(p, "Healing Reduction Per Second (%)"))) + " for each second spent flying."
            : p.Index == 4 ? text + "Gain " + Healing(F(p, "Barrier Gained (%)")) + " barrier and take flight. Leave behind a healing cyclone, dealing " + SurvivorSettings.DamageText(damage, ConfigManager.Get<float>(p.Skill.Interval), true) + " and restoring " + Healing(F(p, "Cyclone Healing (%)")) + " health per pulse. Longer flights strengthen the cyclone, and " + Tranquility + " extends its duration."
            : p.Index == 5 ? text + "<style=cIsUtility>Meditate</style> to gain " + Tranquility + ". Grant " + Healing(F(p, "Barrier On Cast (%)")) + " barrier when you begin. Complete the sequence to blast enemies for " + Damage(damage) + " and heal nearby allies for " + Healing(F(p, "Ally Healing (%)")) + " of your maximum health. At maximum " + Tranquility + ", grant <style=cIsHealing>Saving Grace</style> and revive fallen allies."
            : p.Index == 6 ? text + "Fire a palm blast for " + Damage(damage) + " and heal allies for " + Healing(F(p, "Base Healing (%)")) + ". Fully charge it to deal " + Damage(F(p, "Charged Damage (%)")) + " and heal for " + Healing(F(p, "Charged Healing (%)")) + ". Hit " + I(p, "Multihit Threshold") + " targets" + (B(p, "Teleporter Boss Instantly Grants Tranquility") ? " or the teleporter boss" : "") + " to gain " + Tranquility + "." + (B(p, "Excess Healing Is Converted To Barrier") ? " Excess healing becomes <style=cIsHealing>barrier</style>." : "") + (B(p, "Grants Saving Grace At Max Tranquility") ? " Reaching maximum " + Tranquility + " grants <style=cIsHealing>Saving Grace</style> and revives fallen allies." : "")
            : text + "Fire a spirit orb for " + Damage(damage) + ".";
    }
    /// <summary>
    /// Builds newline-prefixed stat lines only for settings that exist on this skill. A negative
    /// duration is shown as Unlimited.
    /// </summary>
    private static string Extra(Profile p) {
        var text = "";
        if (p.Skill.ProjectileSpeed != null) text += "\nProjectile Speed: " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.ProjectileSpeed)) + "m/s");
        if (p.Skill.Radius != null) text += "\nRadius: " + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.Radius)) + "m");
        if (p.Skill.Duration != null) text += "\nDuration: " + SurvivorSettings.Utility(ConfigManager.Get<float>(p.Skill.Duration) < 0 ? "Unlimited" : SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.Duration)) + "s");
        if (p.Index == 0) text += "\nPer Tranquility: " + Damage(F(p, "3rd Hit Bonus Damage Per Tranquility Stack (%)")) + " on the third hit";
        if (p.Index == 1) text += "\nPer Tranquility: " + Healing(F(p, "Extra Healing Per Tranquility Stack (%)")) + " extra healing from damage dealt";
        if (p.Index == 2) text += "\nHits: " + SurvivorSettings.Utility(I(p, "Base Hits") + " (+" + I(p, "Extra Hits Per Tranquility Stack") + " per Tranquility)") + "\nExtra Barrier: " + Healing(F(p, "Extra Barrier Per Tranquility Stack (%)")) + " per Tranquility";
        if (p.Index == 4) text += "\nCyclone Duration: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Cyclone Duration")) + "s (+" + SurvivorSettings.Number(F(p, "Cyclone Duration Per Tranquility Stack")) + "s per Tranquility)");
        if (p.Index == 5) text += "\nPer Tranquility: " + Damage(F(p, "Damage Bonus Per Tranquility Stack (%)")) + ", " + Healing(F(p, "Healing Bonus Per Tranquility Stack (%)")) + " healing";
        if (p.Index == 6) text += "\nPer Tranquility: " + Damage(F(p, "Damage Bonus Per Tranquility (%)")) + ", " + Healing(F(p, "Healing Bonus Per Tranquility (%)")) + " healing, " + SurvivorSettings.Utility(Percent(F(p, "Size Growth Per Tranquility (%)"))) + " size";
        return text;
    }
    /// <summary>
    /// Per-skill context. It holds the prefab references used to recognize spawned objects, the
    /// setting dictionaries filled by Bind, the native radius for cyclone scaling, and the
    /// charged-to-normal speed ratio, which stays 1 unless Palm Blast sets it.
    /// </summary>
    private sealed class Profile { internal int Index; internal SurvivorSettings.Skill Skill; internal GameObject Projectile, Finisher, Charged, Vehicle, Cyclone; internal readonly Dictionary<string, ConfigEntry<float>> F = new Dictionary<string, ConfigEntry<float>>(); internal readonly Dictionary<string, ConfigEntry<int>> I = new Dictionary<string, ConfigEntry<int>>(); internal readonly Dictionary<string, ConfigEntry<bool>> B = new Dictionary<string, ConfigEntry<bool>>(); internal float NativeRadius; internal float ChargedSpeedRatio = 1f; }
    /// <summary>
    /// Saved context for one patched call: the previous thread-static values, plus any static
    /// fields overwritten by Set along with their old values.
    /// </summary>
    private sealed class Scope { internal EntityState Previous; internal Profile PreviousHealing; internal readonly List<KeyValuePair<FieldInfo, object>> Fields = new List<KeyValuePair<FieldInfo, object>>(); }
    /// <summary>
    /// Holds the stock cost replaced by BeforePayment until AfterPayment restores it.
    /// </summary>
    private sealed class Payment { internal int Cost; }
    /// <summary>
    /// Marker component added to Seeker projectiles, vehicles and cyclones. The damage hooks find
    /// it through GetComponentInParent on the inflictor. Finisher marks the third-hit orb for
    /// Spirit Punch and serves as an already-processed flag for cyclones.
    /// </summary>
    private sealed class Shot : MonoBehaviour { internal Profile Profile; internal bool Finisher; internal Vector3 Origin; }
    /// <summary>
    /// List of live cyclones for one body, oldest first, held in the weak table keyed by that body.
    /// </summary>
    private sealed class SpawnList { internal readonly List<GameObject> Objects = new List<GameObject>(); }
}
