/*
 * Reworks the False Son survivor through configuration entries and Harmony patches. Init binds
 * restart-only toggles and, if the master toggle is on, defers Load until the game finishes
 * loading. Load finds the body prefab and its skill definitions and builds one Profile per enabled
 * skill with its config entries. It then installs hooks, applies the settings, and reapplies them
 * whenever effective settings change. Game entity-state members are reached by name through
 * reflection, so a missing member reads as a fallback value rather than failing. Prefix and
 * finalizer pairs keep the running skill state in a thread-static slot and undo temporary edits,
 * which lets the attack, bullet, projectile and damage hooks tell which skill caused them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Log = RaldaLio.Log;
using ReflectionTools = RaldaLio.ReflectionTools;

namespace Tweaks.Survivors
{
    using Config = Config.ConfigManager;

    internal static class FalseSon
    {
        /// <summary>
        /// Display names of the seven reworked skills. The position in this array is the profile
        /// index that every switch on Index relies on, and it lines up entry for entry with States.
        /// </summary>
        private static readonly string[] Names =
        {
            "Club of the Forsaken", "Lunar Spikes", "Lunar Stakes",
            "Step of the Brothers", "Meridians Will", "Laser of the Father", "Laser Burst"
        };

        /// <summary>
        /// Entry state type names, parallel to Names, used to find each skill definition by its
        /// activation state; ClubSwing also identifies the primary state machine.
        /// </summary>
        private static readonly string[] States =
        {
            "ClubSwing", "LunarSpikes", "LunarStake", "StepBrothers",
            "MeridiansWillAim", "LaserFather", "LaserFatherBurstPrep"
        };

        /// <summary>
        /// Loaded profiles keyed by skill index. A key is absent when its switch is off or its
        /// definition or bindings failed to load, and many hooks are installed only when a given
        /// key exists.
        /// </summary>
        private static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
        /// <summary>
        /// Same profiles keyed by skill definition, so the SkillDef hooks can recognise a reworked
        /// skill with one lookup.
        /// </summary>
        private static readonly Dictionary<SkillDef, Profile> definitions = new Dictionary<SkillDef, Profile>();
        /// <summary>
        /// Per-skill startup toggles keyed by the same index as Names, bound in Init before the
        /// game finishes loading.
        /// </summary>
        private static readonly Dictionary<int, ConfigEntry<bool>> switches = new Dictionary<int, ConfigEntry<bool>>();
        /// <summary>
        /// Lunar Tampering entries keyed by strings such as "Unused Lunar Spike Armour".
        /// BeforeTampering and PassiveBonuses rebuild these keys, so their format must stay
        /// identical to BindPassive.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> passive = new Dictionary<string, ConfigEntry<float>>();
        /// <summary>
        /// Methods that already carry the state hooks, so a method reached through several related
        /// states is patched only once.
        /// </summary>
        private static readonly HashSet<MethodBase> stateHooks = new HashSet<MethodBase>();
        /// <summary>
        /// Per-state-instance scratch data (laser tick timer, refill flag, dash hit count). The
        /// weak table lets entries go away together with their state objects.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityStates.EntityState, Runtime> runtime = new ConditionalWeakTable<EntityStates.EntityState, Runtime>();
        /// <summary>
        /// Last shield contribution seen per body, used to force a Growth recount only when that
        /// value changes.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, GrowthCache> growthCache = new ConditionalWeakTable<CharacterBody, GrowthCache>();
        /// <summary>
        /// Config section prefixes; the skill, Growth, Tampering and Ruin sections append " - " and
        /// a name to Root.
        /// </summary>
        private const string Root = "Survivors - 15 False Son";
        private const string StatsRoot = "Survivor-Stats - 15 False Son";

        /// <summary>
        /// Restart-only toggles that are read during loading; changing them later has no effect
        /// until the game restarts.
        /// </summary>
        private static ConfigEntry<bool> enabled, statsEnabled, generalEnabled, passiveEnabled, ruinEnabled;
        private static ConfigEntry<bool> shieldGrowth, ruinRefresh;
        private static ConfigEntry<float> growthRate, shieldEfficiency, ruinDamage, ruinHealing, ruinDuration;
        /// <summary>
        /// Controller values read from the prefab before any patch changes them, so the Growth cost
        /// increase can be scaled in proportion to the configured rate.
        /// </summary>
        private static float nativeGrowthRate, nativeGrowthIncrease;
        /// <summary>
        /// Name of the state machine that runs the club swing. Apply moves the dash and teleport
        /// onto it when they may not overlap the club or laser.
        /// </summary>
        private static string primaryMachine = "Weapon";
        /// <summary>
        /// Body prefab whose bodyIndex lets IsFalseSon recognise live bodies; every hook stays
        /// inert until Load sets it.
        /// </summary>
        private static CharacterBody prefab;
        private static SurvivorSettings.Stats stats;
        private static Harmony harmony;
        /// <summary>
        /// Skill state whose patched method is currently running on this thread. BeforeState pushes
        /// it and EndScope pops it back, so nested calls restore the outer state and the attack
        /// hooks fired inside a state can see which skill caused them.
        /// </summary>
        [ThreadStatic] private static EntityStates.EntityState activeState;

        #region Transparent EntityStates access

        /// <summary>
        /// Resolves a type by full name from the game's assembly and returns null if no such type
        /// exists.
        /// </summary>
        private static Type GameType(string name)
        {
            return typeof(EntityStates.EntityState).Assembly.GetType(name);
        }

        private static Type State(string name) => GameType("EntityStates.FalseSon." + name);
        /// <summary>
        /// Builds a throwaway state instance so its default field values can serve as the vanilla
        /// values for settings.
        /// </summary>
        private static object Sample(string name) => EntityStateCatalog.InstantiateState(State(name));

        /// <summary>
        /// A null state or a state without an outer machine yields null, which IsFalseSon then
        /// rejects.
        /// </summary>
        private static CharacterBody Body(EntityStates.EntityState state)
        {
            return state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// Both sides are Unity objects, so destroyed ones test false, and before Load sets prefab
        /// every check fails.
        /// </summary>
        private static bool IsFalseSon(CharacterBody body)
        {
            return body && prefab && body.bodyIndex == prefab.bodyIndex;
        }

        /// <summary>
        /// Walks from the runtime type up through each base type with DeclaredOnly, so private
        /// members declared on a base class are still found. At each level a field wins over a
        /// property, and a property counts only if it has a getter of any visibility. Returns null
        /// for a null object or when nothing matches.
        /// </summary>
        private static object Read(object obj, string name)
        {
            if (obj == null) return null;
            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null) return field.GetValue(obj);
                var property = type.GetProperty(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (property?.GetGetMethod(true) != null) return property.GetValue(obj, null);
            }
            return null;
        }

        /// <summary>
        /// Mirrors Read for assignment: the first field or settable property found from the most
        /// derived type upward receives the value, and nothing happens if the object is null or
        /// nothing matches.
        /// </summary>
        private static void Write(object obj, string name, object value)
        {
            if (obj == null) return;
            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(obj, value);
                    return;
                }
                var property = type.GetProperty(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (property?.GetSetMethod(true) != null)
                {
                    property.SetValue(obj, value, null);
                    return;
                }
            }
        }

        /// <summary>
        /// Reads any convertible member as a float using the invariant culture and returns fallback
        /// when the member is missing or not convertible; for example, an int hitLimit of 4 comes
        /// back as 4f.
        /// </summary>
        private static float Number(object obj, string key, float fallback = 0)
        {
            if (Read(obj, key) is IConvertible value)
                return Convert.ToSingle(value, CultureInfo.InvariantCulture);
            return fallback;
        }

        /// <summary>
        /// Accepts either a GameObject or any object that exposes a gameObject member, such as a
        /// component.
        /// </summary>
        private static GameObject Asset(object obj) => obj as GameObject ?? Read(obj, "gameObject") as GameObject;

        /// <summary>
        /// Looks up a component by its type name; a null object or an unknown type gives null
        /// instead of throwing.
        /// </summary>
        private static Component Component(GameObject obj, string type)
        {
            return obj && GameType(type) != null ? obj.GetComponent(GameType(type)) : null;
        }

        #endregion

        #region Settings

        /// <summary>
        /// Read a skill's extra settings by key. The key must have been bound for that profile in
        /// Bind, otherwise the dictionary lookup throws.
        /// </summary>
        private static float F(Profile p, string key) => Config.Get<float>(p.F[key]);
        private static int I(Profile p, string key) => Config.Get<int>(p.I[key]);
        private static bool B(Profile p, string key) => Config.Get<bool>(p.B[key]);

        /// <summary>
        /// The Bind helpers store each extra entry under the profile's skill section and key,
        /// passing the default and the vanilla value through to SurvivorSettings.
        /// </summary>
        private static void Float(Profile p, string key, float value, float vanilla,
            string description, float minimum = 0)
        {
            p.F[key] = SurvivorSettings.Float(p.Skill.Section, key, value, vanilla, description, minimum);
        }

        private static void Int(Profile p, string key, int value, int vanilla,
            string description, int minimum = 0)
        {
            p.I[key] = SurvivorSettings.Int(p.Skill.Section, key, value, vanilla, description, minimum);
        }

        private static void Bool(Profile p, string key, bool value, bool vanilla, string description)
        {
            p.B[key] = SurvivorSettings.Bool(p.Skill.Section, key, value, vanilla, description);
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Binds only startup toggles here and leaves everything else to Load. Load is subscribed
        /// only when the master toggle is on, so turning it off leaves the game unpatched.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();

            enabled = Config.BindStartupBool(Root, "Changes Enabled", true,
                "Enable False Son changes. Restart to apply. Vanilla: False.");
            statsEnabled = Config.BindStartupBool(StatsRoot, "Changes Enabled", true,
                "Enable False Son stat changes. Restart to apply. Vanilla: False.");
            generalEnabled = Config.BindStartupBool(Root + " - Growth", "Changes Enabled", true,
                "Enable Growth changes. Restart to apply. Vanilla: False.");
            passiveEnabled = Config.BindStartupBool(Root + " - Lunar Tampering", "Changes Enabled", true,
                "Enable Lunar Tampering changes. Restart to apply. Vanilla: False.");
            ruinEnabled = Config.BindStartupBool(Root + " - Lunar Ruin", "Changes Enabled", true,
                "Enable Lunar Ruin changes. Restart to apply. Vanilla: False.");
            // One toggle per skill, in Names order, so switches[i] lines up with profile index i.
            for (int i = 0; i < Names.Length; i++)
                switches[i] = Config.BindStartupBool(Root + " - " + Names[i], "Changes Enabled", true,
                    "Enable " + Names[i] + " changes. Restart to apply. Vanilla: False.");

            // Load runs after the game has finished loading, when the body prefab and the catalogs
            // exist.
            if (enabled.Value) RoR2Application.onLoad += Load;
        }

        #endregion

        #region Loading

        /// <summary>
        /// Patches a method found by name and optional argument types, with handlers named as
        /// methods of this class. A missing target throws; inside Load that exception is caught and
        /// logged, and the remaining hooks are not installed.
        /// </summary>
        private static void Patch(Type type, string name, string prefix = null, string postfix = null,
            string finalizer = null, string transpiler = null, Type[] args = null)
        {
            var method = type == null ? null :
                ReflectionTools.Method(type, name, args);
            if (method == null) throw new MissingMethodException(type?.FullName, name);
            harmony.Patch(method,
                prefix == null ? null : new HarmonyMethod(typeof(FalseSon), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(FalseSon), postfix),
                transpiler == null ? null : new HarmonyMethod(typeof(FalseSon), transpiler),
                finalizer == null ? null : new HarmonyMethod(typeof(FalseSon), finalizer));
        }

        /// <summary>
        /// Gives each listed method of a state type the BeforeState and AfterState pair plus the
        /// EndScope finalizer.
        /// </summary>
        private static void Hook(Type type)
        {
            if (type == null) return;
            foreach (var name in new[] { "OnEnter", "FixedUpdate", "Update", "OnExit",
                "DetonateAuthority", "FireBullet", "FireBurstLaser", "ApplyDamage" })
            {
                var method = ReflectionTools.Method(type, name);
                // Skips methods declared outside the False Son namespace, so base EntityState
                // methods shared by every state are never patched. Also skips methods already
                // patched through another related state.
                if (method == null || method.DeclaringType.Namespace != "EntityStates.FalseSon" || !stateHooks.Add(method)) continue;
                harmony.Patch(method, new HarmonyMethod(typeof(FalseSon), nameof(BeforeState)),
                    new HarmonyMethod(typeof(FalseSon), nameof(AfterState)), null,
                    new HarmonyMethod(typeof(FalseSon), nameof(EndScope)));
            }
        }

        /// <summary>
        /// Runs once when the game finishes loading; any exception is logged and stops the rest of
        /// loading.
        /// </summary>
        private static void Load()
        {
            try
            {
                // Loads the body prefab synchronously, because everything below depends on it.
                var bodyObject = Addressables.LoadAssetAsync<GameObject>(
                    "RoR2/DLC2/FalseSon/FalseSonBody.prefab").WaitForCompletion();
                if (!bodyObject) throw new InvalidOperationException("False Son body could not be loaded.");
                prefab = bodyObject.GetComponent<CharacterBody>();

                harmony = new Harmony("quameTia.sybeVia.Survivors.FalseSon");
                // Stats are bound only if the stats section is enabled; otherwise stats stays null
                // and the stat hooks are not installed.
                if (statsEnabled.Value) stats = new SurvivorSettings.Stats(StatsRoot, prefab);
                // The controller is found by type name. If it is absent, the bindings that read it
                // fall back to their default numbers.
                var controller = Component(bodyObject, "RoR2.FalseSonController");
                if (generalEnabled.Value) BindGrowth(controller);
                if (passiveEnabled.Value) BindPassive();
                if (ruinEnabled.Value) BindRuin();

                // Collects every distinct skill definition from all skill families on the body, so
                // any variant can be matched by its activation state.
                var skills = bodyObject.GetComponents<GenericSkill>()
                    .Where(g => g.skillFamily)
                    .SelectMany(g => g.skillFamily.variants.Select(v => v.skillDef))
                    .Where(d => d).Distinct().ToArray();
                // Falls back to "Weapon" when no definition starts with ClubSwing.
                primaryMachine = skills.FirstOrDefault(d => d.activationState.stateType == State("ClubSwing"))
                    ?.activationStateMachineName ?? "Weapon";

                // Each skill loads inside its own try block, so one failure logs a warning and
                // leaves the other skills working.
                for (int i = 0; i < Names.Length; i++)
                {
                    if (!switches[i].Value) continue;
                    try
                    {
                        var stateType = State(States[i]);
                        // The definition is matched by its activation state type rather than by
                        // its name.
                        var definition = skills.FirstOrDefault(d => d.activationState.stateType == stateType);
                        if (!definition)
                        {
                            Log.Warning("False Son skill unavailable: " + Names[i]);
                            continue;
                        }
                        var profile = new Profile
                        {
                            Index = i,
                            Skill = new SurvivorSettings.Skill(
                                Root + " - " + Names[i], definition, stateType, switches[i]),
                            NativeMachine = definition.activationStateMachineName
                        };
                        // Binding happens before the profile is registered. If Bind throws, the
                        // skill never enters profiles or definitions, and no hook treats it as
                        // loaded.
                        Bind(profile, controller);
                        profile.Skill.Loaded = true;
                        profiles[i] = profile;
                        definitions[definition] = profile;
                        // Hooks every state the skill can pass through, not just its entry state.
                        foreach (var state in RelatedStates(i)) Hook(State(state));
                        // The description is supplied as a callback, so the text follows later
                        // setting changes.
                        SurvivorSettings.SetDescription(profile.Skill, definition.skillDescriptionToken, () => Description(profile));
                        ModCompatibility.LookingGlassSkillStats.Register(definition,
                            () => Extra(profile), () => Config.Get<float>(profile.Skill.Proc));
                    }
                    catch (Exception e) { Log.Warning("False Son " + Names[i] + " changes could not be loaded: " + e); }
                }

                // Order matters: hooks must exist before Apply pushes settings onto the prefab and
                // live bodies, and Apply then reruns on each effective settings change.
                InstallHooks();
                Apply();
                Config.EffectiveSettingsChanged += Apply;

                // Registers keyword text for the custom tokens that Apply adds to the skill
                // definitions.
                foreach (var profile in profiles.Values)
                {
                    // Spikes and Stakes share the Ruin keyword, so the same text is set once for
                    // each of them that loaded.
                    if ((profile.Index == 1 || profile.Index == 2) && ruinEnabled.Value)
                    {
                        SurvivorSettings.SetText("KEYWORD_MELREVEX_FALSESON_RUIN",
                            RuinDescription);
                    }
                    if (profile.Index == 2)
                    {
                        SurvivorSettings.SetText("KEYWORD_MELREVEX_FALSESON_LIGHTNING",
                            () => "<style=cKeywordName>Lunar Lightning</style><style=cSub>Call down lightning on struck enemies for " + SurvivorSettings.Number(F(profile, "Lightning Strike Damage (%)")) + "% damage in a " + SurvivorSettings.Number(Config.Get<float>(profile.Skill.Radius)) + "m radius.</style>");
                    }
                    if (HasGrowth(profile))
                    {
                        SurvivorSettings.SetText("KEYWORD_MELREVEX_FALSESON_GROWTH_" +
                            profile.Index, () => GrowthDescription(profile));
                    }
                    if (profile.Index == 4)
                    {
                        SurvivorSettings.SetText("KEYWORD_MELREVEX_FALSESON_CORE",
                            () => "<style=cKeywordName>Energized Core</style><style=cSub>Triple Lunar Tampering bonuses for " + SurvivorSettings.Number(F(profile, "Energized Core Duration")) + " seconds.</style>");
                    }
                }
            }
            catch (Exception e) { Log.Warning("False Son changes could not be loaded: " + e); }
        }

        /// <summary>
        /// Lists every entity state each skill index uses. ForState matches state type names
        /// against these lists, so a state missing here gets no settings applied. Any index not
        /// listed, meaning 6, maps to the burst states.
        /// </summary>
        private static IEnumerable<string> RelatedStates(int i)
        {
            switch (i)
            {
            case 0: return new[] { "ClubSwing", "ClubSwing3", "OverheadClubSwing", "ChargedClubSwing", "PreClubGroundSlam", "ClubGroundSlam" };
            case 1: return new[] { "LunarSpikes" };
            case 2: return new[] { "LunarStake" };
            case 3: return new[] { "StepBrothers" };
            case 4: return new[] { "MeridiansWillAim", "MeridiansWillTeleport", "MeridiansWillFire" };
            case 5: return new[] { "LaserFather", "LaserFatherCharged" };
            default: return new[] { "LaserFatherBurstPrep", "LaserFatherBurst" };
            }
        }

        /// <summary>
        /// Searches the loaded profiles linearly by the state's short type name. Only states in the
        /// False Son namespace qualify, and states that belong to unloaded skills return null.
        /// </summary>
        private static Profile ForState(EntityStates.EntityState state)
        {
            if (state == null || state.GetType().Namespace != "EntityStates.FalseSon") return null;
            foreach (var profile in profiles.Values)
                if (RelatedStates(profile.Index).Contains(state.GetType().Name)) return profile;
            return null;
        }

        #endregion

        #region Bindings

        /// <summary>
        /// Reads the native Growth costs (25 and 5 when missing) before any patch changes them. The
        /// rate has a floor of 0.01, so the proportional scaling in BeforeControllerStart never
        /// divides by zero.
        /// </summary>
        private static void BindGrowth(Component controller)
        {
            nativeGrowthRate = Number(controller, "growthStartCost", 25);
            nativeGrowthIncrease = Number(controller, "defaultGrowthLevelCostIncrease", 5);
            growthRate = SurvivorSettings.Float(Root + " - Growth", "Growth Rate", nativeGrowthRate,
                nativeGrowthRate, "Bonus health needed for the first extra Lunar Spike. Later thresholds increase as normal.", 0.01f);
            shieldGrowth = SurvivorSettings.Bool(Root + " - Growth", "Growth Can Use Shield", true,
                false, "Allow maximum shield to contribute to Growth.");
            shieldEfficiency = SurvivorSettings.Float(Root + " - Growth", "Shield Efficiency (%)", 50, 0,
                "Shield effectiveness when contributing to Growth.", 0);
        }

        /// <summary>
        /// Binds eight entries, four stats for unused spikes and four for used ones. Unused spikes
        /// default to 5% attack speed and 2.5 armour, used spikes to 5% movement speed and 2.5
        /// regeneration, and the other pairings to 0.
        /// </summary>
        private static void BindPassive()
        {
            foreach (var stock in new[] { "Unused", "Used" })
                foreach (var key in new[] { "Attack Speed (%)", "Armour", "Movement Speed (%)", "Health Regeneration" })
                {
                    float vanilla = stock == "Unused"
                        ? (key == "Attack Speed (%)" ? 5 : key == "Armour" ? 2.5f : 0)
                        : (key == "Movement Speed (%)" ? 5 : key == "Health Regeneration" ? 2.5f : 0);
                    string name = stock + " Lunar Spike " + key;
                    passive[name] = SurvivorSettings.Float(Root + " - Lunar Tampering", name, vanilla, vanilla,
                        key + " gained per " + stock.ToLowerInvariant() + " Lunar Spike.", 0);
                }
            // The passive description is replaced only when the prefab's passive slot is enabled.
            var skillLocator = prefab.GetComponent<SkillLocator>();
            if (skillLocator && skillLocator.passiveSkill.enabled)
            {
                SurvivorSettings.SetText(skillLocator.passiveSkill.skillDescriptionToken,
                    PassiveDescription);
            }
        }

        private static void BindRuin()
        {
            string section = Root + " - Lunar Ruin";
            ruinDamage = SurvivorSettings.Float(section, "Bonus Damage Taken (%)", 10, 10,
                "Extra damage taken per Lunar Ruin stack.", 0);
            // Healing reduction is bound directly with a 0..100 range, so the multiplier 1 −
            // value/100 stays between 0 and 1.
            ruinHealing = Config.Bind(section, "Healing Reduction (%)", 20f,
                new ConfigDescription("Healing reduction while affected by Lunar Ruin. Vanilla: 20.",
                    new AcceptableValueRange<float>(0, 100)));
            ruinDuration = SurvivorSettings.Float(section, "Duration", 5, 5,
                "Lunar Ruin duration in seconds.", 0);
            ruinRefresh = SurvivorSettings.Bool(section, "Stacks Refresh Duration", true, true,
                "New Lunar Ruin stacks refresh existing stacks.");
        }

        /// <summary>
        /// Binds all settings for one skill, taking vanilla values from sample states, prefabs and
        /// the controller.
        /// </summary>
        private static void Bind(Profile p, Component controller)
        {
            var skill = p.Skill;
            int i = p.Index;
            var sample = skill.Sample;
            skill.Bind(null, null, i == 3 || i == 4 ? true : (bool?)null);

            // Several skills keep their damage in a later state than the entry state, so the
            // vanilla numbers are read from that later state.
            object source;
            switch (i)
            {
            case 0: source = Sample("ChargedClubSwing"); break;
            case 4: source = Sample("MeridiansWillFire"); break;
            case 5: source = Sample("LaserFatherCharged"); break;
            case 6: source = Sample("LaserFatherBurst"); break;
            default: source = sample; break;
            }
            // The teleport stores its damage in a field named damage. The club reads its swing
            // coefficient from the entry state, not the charged swing. The other skills read
            // damageCoefficient, with 1 when it is missing.
            float damage = i == 4 ? Number(source, "damage", 10) : Number(i == 0 ? sample : source, "damageCoefficient", 1);
            float proc = i == 5 ? Number(source, "procCoefficientPerTick", 1) : Number(source, "procCoefficient", 1);
            // Laser ticks get their own damage, proc and bullet falloff entries and are marked
            // periodic.
            if (i == 5)
            {
                skill.Damage = SurvivorSettings.Float(skill.Section, "Maximum Damage (%)", 175,
                    damage * 100, "Maximum damage per laser tick as a percentage of base damage.", 0);
                skill.Proc = SurvivorSettings.Float(skill.Section, "Proc Coefficient", 0.75f, proc,
                    "Proc coefficient per laser tick.", 0);
                skill.Falloff = Config.Bind(skill.Section, "Damage Falloff",
                    SurvivorSettings.BulletFalloff.None,
                    "Damage falloff over distance. Vanilla: Default.");
                skill.Periodic = true;
            }
            else if (i == 4)
            {
                skill.Damage = SurvivorSettings.Float(skill.Section, "Damage (%)", damage * 100, damage * 100,
                    "Damage per hit as a percentage of base damage.", 0);
                skill.Proc = SurvivorSettings.Float(skill.Section, "Proc Coefficient", 0.5f, proc,
                    "Proc coefficient per hit.", 0);
                skill.Falloff = Config.Bind(skill.Section, "Damage Falloff",
                    SurvivorSettings.BulletFalloff.None,
                    "Damage falloff over distance. Vanilla: None.");
            }
            else
            {
                // For spikes and stakes, the vanilla proc is the projectile's coefficient times
                // its overlap multiplier, for example 1 × 0.5 = 0.5. AfterProjectile later sets
                // the overlap multiplier to 1, so the single setting becomes the whole value.
                if ((i == 1 || i == 2) && Asset(Read(sample, "projectilePrefab")) is GameObject shotProjectile)
                    proc = Number(shotProjectile.GetComponent<ProjectileController>(), "procCoefficient", proc) *
                        Number(shotProjectile.GetComponent<ProjectileOverlapAttack>(), "overlapProcCoefficient", 1);
                skill.BindDamage(damage * 100, i == 3 ? 200 : (float?)null, proc);
            }

            // Club, dash and teleport get an AOE radius and an area falloff choice. The teleport
            // defaults to 25m rather than its vanilla radius.
            if (i == 0 || i == 3 || i == 4)
            {
                float defaultRadius = i == 0 ? Number(source, "blastRadius", 8) : Number(source, "blastRadius", 10);
                skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius",
                    i == 4 ? 25 : defaultRadius, defaultRadius,
                    i == 0 ? "Base charged slam radius in metres. Charge increases the final radius." : "Explosion radius in metres.", 0);
                skill.Area = Config.Bind(skill.Section, "AOE Damage Falloff",
                    SurvivorSettings.AreaFalloff.None,
                    "Damage falloff from the centre of the explosion. Vanilla: None.");
            }

            if (i == 1 || i == 2)
            {
                // Spikes and stakes need their projectile prefab to recognise fired projectiles
                // later; a missing prefab aborts this skill's load.
                p.Projectile = Asset(Read(sample, "projectilePrefab"));
                if (!p.Projectile) throw new InvalidOperationException("Projectile prefab unavailable.");
                skill.BindProjectileSpeed(p.Projectile);
            }

            if (i == 0)
            {
                // The charged slam damage default is 1000%, while vanilla is read as
                // blastDamageCoefficient × 100 (1500 if the field is missing).
                Float(p, "Charged Slam Damage (%)", 1000,
                    Number(source, "blastDamageCoefficient", 15) * 100,
                    "Damage of a fully charged slam as a percentage of base damage.", 0);
                Float(p, "Charged Slam Charge Time", 1.5f,
                    Number(Sample("ClubSwing3"), "baseChargeDuration", 1.5f),
                    "Time to fully charge a slam before attack speed is applied.", 0.001f);
                object slam = Sample("ClubGroundSlam");
                Float(p, "Falling Slam Proc Coefficient", 1,
                    Number(slam, "airTimeBonusProcCoefficient", 1),
                    "Proc coefficient of a falling slam after the airborne threshold.", 0);
                // Both the default and the vanilla value are the native multiplier, so this entry
                // changes nothing until it is edited.
                Float(p, "Falling Slam Increased Blast Radius",
                    Number(slam, "airTimeBlastRadiusMultiplier", 1),
                    Number(slam, "airTimeBlastRadiusMultiplier", 1),
                    "Extra radius multiplier per second spent falling.", 0);
                Bool(p, "Fix Falling Slam Proc Coefficient Bug", true, false,
                    "Keep the falling slam proc bonus from carrying over to later slams.");
            }
            if (i == 2)
            {
                // Each stake counts as 2 spikes by default, with a floor of 1.
                Int(p, "Counts As Lunar Spikes", 2,
                    (int)Number(controller, "lunarStakeStockStatValue", 2),
                    "Lunar Spikes represented by each Lunar Stake for Growth and Lunar Tampering.", 1);
                // The lightning child prefab is stored so AfterProjectile can tell lightning
                // strikes from stakes. Vanilla lightning damage is the child coefficient times the
                // stake coefficient.
                object lightning = Component(p.Projectile, "RoR2.Projectile.LunarStakesLightningController");
                p.Lightning = Asset(Read(lightning, "childProjectilePrefab"));
                Float(p, "Lightning Strike Damage (%)", 200,
                    Number(lightning, "childDamageCoefficient", 1) * damage * 100,
                    "Lightning strike damage as a percentage of base damage.", 0);
                float radius = Number(Component(p.Lightning, "RoR2.Projectile.ProjectileImpactExplosion"),
                    "blastRadius", 6);
                skill.Radius = SurvivorSettings.Float(skill.Section, "Lightning Strike Radius", 6, radius,
                    "Lightning strike radius in metres.", 0);
                skill.Area = Config.Bind(skill.Section, "AOE Damage Falloff",
                    SurvivorSettings.AreaFalloff.None,
                    "Damage falloff from the centre of the lightning strike. Vanilla: None.");
                // The game's hit limit includes the final hit, so pierces are one less: a hitLimit
                // of 4 gives 3. AfterProjectile writes the value back as pierces + 1, and -1 means
                // no limit.
                Int(p, "Maximum Pierces", 3,
                    Math.Max(0, (int)Number(Component(p.Projectile, "RoR2.Projectile.ProjectileOverlapLimitHits"), "hitLimit", 4) - 1),
                    "Enemies a stake can pass through before its final hit. -1 is unlimited.", -1);
            }
            // The vanilla value of the overlap toggle is true only when the skill already runs on
            // a different machine from the club.
            if (i == 3 || i == 4)
            {
                Float(p, "Movement Speed Range Modifier (%)", 50, 100,
                    "Effect of movement speed changes on travel range. 0 uses your base movement speed.", 0);
                Bool(p, "Can Use With Club And Laser", true,
                    p.NativeMachine != primaryMachine,
                    "Allow this skill without interrupting the club charge or laser.");
            }
            if (i == 3)
            {
                Bool(p, "Fix Hidden Attack Proc Coefficient", true, false,
                    "Prevent the hidden enemy detection attack from triggering item effects.");
                float dash = Number(sample, "dashDuration", .3f);
                skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", dash, dash,
                    "Dash duration in seconds.", 0.001f);
            }
            if (i == 4)
            {
                Float(p, "Energized Core Duration", 4, Number(source, "coreBuffDuration", 4),
                    "Duration of Energized Core in seconds.", 0);
                Float(p, "Growth Extra Duration", .33f, Number(source, "bonusDurationFromGrowth", .33f),
                    "Extra Energized Core duration per Growth level.", 0);
                Float(p, "Pull Radius", 15, Number(source, "forcePullRadius", 15),
                    "Radius within which enemies are pulled inward, in metres.", 0);
                // The vanilla range at base speed is the indicator distance plus speedModifier ×
                // base move speed; a missing speedModifier reads as 0, leaving just the indicator
                // distance.
                Float(p, "Base Teleport Range", 35,
                    Number(sample, "maxDistanceForIndicator", 35) +
                    Number(sample, "speedModifier") * prefab.baseMoveSpeed,
                    "Teleport range at your base movement speed, in metres.", 0);
            }
            if (i == 5)
            {
                // The vanilla minimum is 17.5% of the maximum coefficient, and BeforeBullet
                // interpolates from this minimum to the maximum as the laser charges.
                Float(p, "Minimum Damage (%)", 30, damage * 17.5f, "Minimum damage per laser tick as a percentage of base damage.", 0);
                Float(p, "Laser Charge Time", 2, Number(sample, "baseChargeDuration", 2),
                    "Time to fully charge the laser before attack speed is applied.", 0.001f);
                // The vanilla interval is the reciprocal of the fire frequency: 8 ticks per second
                // gives 0.125 seconds. The 0.001 guard prevents division by zero.
                skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", .125f,
                    1 / Math.Max(.001f, Number(source, "baseFireFrequency", 8)),
                    "Seconds between laser hits before attack speed is applied.", 0.001f);
                skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", 5,
                    Number(source, "maximumDuration", 6),
                    "Base laser duration in seconds.", 0.001f);
                Bool(p, "Fix Attack Speed Scaling", true, false,
                    "Allow attack speed to increase the laser tick rate normally.");
                Float(p, "Growth Duration Increase", .6666667f, .6666667f,
                    "Extra laser duration from the first Growth level. Later levels give smaller increases as normal.", 0);
                // The refill text is parsed by RefillCount and may be All, a whole number or a
                // percentage.
                p.Refill = Config.Bind(skill.Section, "Recharge Lunar Spikes Or Stakes", "All",
                    "Stocks restored when the laser begins. Use a whole number, percentage, or All. Vanilla: Accelerates secondary recharge during the laser.");
            }
            if (i == 6)
            {
                p.Refill = Config.Bind(skill.Section, "Recharge Lunar Spikes Or Stakes", "50%",
                    "Stocks restored when the burst begins. Use a whole number, percentage, or All. Vanilla: " + SurvivorSettings.Number(Number(sample, "secondaryRefillPercentage", .5f) * 100) + "%.");
                // Vanilla gain is one stock per laserBurstStockStatValue Growth levels, so a value
                // of 4 gives 0.25; the divisor is kept at least 1.
                Float(p, "Growth Stock Gain", .25f, 1 / Math.Max(1, Number(controller, "laserBurstStockStatValue", 4)),
                    "Extra Laser Burst stocks gained per Growth level.", 0);
            }
        }

        #endregion

        #region Hooks

        /// <summary>
        /// Installs only the patches that the enabled features and loaded skills need.
        /// </summary>
        private static void InstallHooks()
        {
            var controllerType = GameType("RoR2.FalseSonController");
            if (stats != null)
            {
                // Stats are pushed onto each False Son body when it starts and again before every
                // stat recalculation.
                Patch(typeof(CharacterBody), "Start", null, nameof(AfterBody));
                Patch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats), nameof(BeforeStats));
            }
            if (generalEnabled.Value)
            {
                // Controller Start gets a prefix, so the configured costs are in place before the
                // original Start runs.
                Patch(controllerType, "Start", nameof(BeforeControllerStart));
                Patch(controllerType, "GetBonusHealth", null, nameof(AfterBonusHealth));
                Patch(controllerType, "Update", nameof(BeforeControllerUpdate));
            }
            if (passiveEnabled.Value)
            {
                Patch(typeof(CharacterBody), "ComputeTamperedHeartBonus", nameof(BeforeTampering));
                // The transpiler redirects the Tampering buff checks inside RecalculateStats to
                // HasTampering.
                Patch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats),
                    null, null, null, nameof(TamperingGatesIL));
            }
            if (profiles.ContainsKey(2) || profiles.ContainsKey(6))
            {
                // This prefix is added when either stakes or burst loaded, but it writes the stake
                // value only when the stake profile exists.
                Patch(controllerType, "Start", nameof(BeforeControllerStocks));
                if (profiles.ContainsKey(6))
                    Patch(controllerType, "GetGrowthSpecialStock", nameof(BeforeBurstStocks));
            }
            if (profiles.ContainsKey(5)) Patch(controllerType, "GetGrowthLaserBonusDuration", nameof(BeforeLaserGrowth));
            if (ruinEnabled.Value)
            {
                // Heal is chosen by its (float, ProcChainMask, bool) overload, and InflictDot
                // takes its info by reference, hence MakeByRefType.
                Patch(typeof(HealthComponent), "Heal", null, null, null, nameof(RuinHealIL),
                    new[] { typeof(float), typeof(ProcChainMask), typeof(bool) });
                Patch(typeof(HealthComponent), "TakeDamageProcess", null, null, null, nameof(RuinDamageIL));
                Patch(typeof(DotController), "InflictDot",
                    nameof(BeforeRuin), null, nameof(AfterRuin), null, new[] { typeof(InflictDotInfo).MakeByRefType() });
            }
            // With no loaded skill, none of the skill and attack hooks below are needed.
            if (profiles.Count == 0) return;

            // The stock and cooldown hooks act only on definitions in the definitions map and only
            // on False Son bodies.
            Patch(typeof(SkillDef), "OnExecute", nameof(BeforePayment), null, nameof(AfterPayment));
            Patch(typeof(SkillDef), "GetRechargeStock", null, nameof(AfterRecharge));
            Patch(typeof(SkillDef), "CanExecute", null, nameof(AfterRequired));
            Patch(typeof(SkillDef), "OnFixedUpdate", nameof(BeforeSkillTick));

            // Blast and overlap hooks serve the club and the dash.
            if (profiles.ContainsKey(0) || profiles.ContainsKey(3))
                Patch(typeof(RoR2.BlastAttack), "Fire", "BeforeBlast", null, null, null, Type.EmptyTypes);
            if (profiles.ContainsKey(0) || profiles.ContainsKey(3))
                Patch(typeof(OverlapAttack), "Fire", nameof(BeforeOverlap), nameof(AfterOverlap), null, null,
                    new[] { typeof(List<HurtBox>) });
            if (profiles.ContainsKey(1) || profiles.ContainsKey(2))
            {
                Patch(typeof(ProjectileManager), "FireProjectile", nameof(BeforeProjectile), null, null, null,
                    new[] { typeof(FireProjectileInfo) });
                Patch(typeof(ProjectileController), "Start", null, nameof(AfterProjectile));
            }
            // This damage prefix serves teleport area falloff and the distance falloff of tagged
            // projectiles.
            if (profiles.ContainsKey(4) || profiles.ContainsKey(1) || profiles.ContainsKey(2))
                Patch(typeof(HealthComponent), "TakeDamageProcess", nameof(BeforeDamage));
            if (profiles.ContainsKey(5) || profiles.ContainsKey(6))
                Patch(typeof(BulletAttack), "Fire", "BeforeBullet", null, null, null, Type.EmptyTypes);
        }

        /// <summary>
        /// Pushes current settings onto the prefab, the skill definitions, the keywords and every
        /// live False Son body. It runs once after hooking and again on each effective settings
        /// change, so each step has to be repeatable.
        /// </summary>
        private static void Apply()
        {
            stats?.Apply(prefab);
            foreach (var profile in profiles.Values)
            {
                profile.Skill.ApplyDefinition();
                // When overlap is allowed, dash and teleport run on the Body machine, keeping
                // their native machine if the prefab has none. Otherwise they share the primary
                // machine, so using them interrupts the club or laser.
                if (profile.Index == 3 || profile.Index == 4)
                {
                    string machine = profile.NativeMachine;
                    if (B(profile, "Can Use With Club And Laser"))
                    {
                        var body = prefab.GetComponents<EntityStateMachine>()
                            .FirstOrDefault(m => m.customName == "Body");
                        if (body) machine = body.customName;
                    }
                    else
                    {
                        machine = primaryMachine;
                    }
                    profile.Skill.Definition.activationStateMachineName = machine;
                }
                // Both the compact and the underscored token spellings are removed, as is any
                // token whose localized heading matches, before the custom keyword is added.
                if ((profile.Index == 1 || profile.Index == 2) && ruinEnabled.Value)
                {
                    ReplaceKeyword(profile, "LUNARRUIN", "KEYWORD_MELREVEX_FALSESON_RUIN", "Lunar Ruin");
                    ReplaceKeyword(profile, "LUNAR_RUIN", "KEYWORD_MELREVEX_FALSESON_RUIN");
                }
                if (profile.Index == 2)
                {
                    ReplaceKeyword(profile, "LUNARLIGHTNING", "KEYWORD_MELREVEX_FALSESON_LIGHTNING", "Lunar Lightning");
                    ReplaceKeyword(profile, "LUNAR_LIGHTNING", "KEYWORD_MELREVEX_FALSESON_LIGHTNING");
                }
                if (HasGrowth(profile))
                    ReplaceKeyword(profile, "GROWTH", "KEYWORD_MELREVEX_FALSESON_GROWTH_" + profile.Index, "Growth");
                if (profile.Index == 4)
                    ReplaceKeyword(profile, "ENERGIZEDCORE", "KEYWORD_MELREVEX_FALSESON_CORE", "Energized Core");
            }

            // Live bodies get their stats reapplied, all stats marked dirty, and the controller's
            // force flags set so Growth and skill stocks are recalculated. The Growth flag is set
            // only when Growth changes are enabled.
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (IsFalseSon(body))
                {
                    stats?.Apply(body);
                    body.MarkAllStatsDirty();
                    var controller = Component(body.gameObject, "RoR2.FalseSonController");
                    if (generalEnabled.Value) Write(controller, "forceUpdateGrowth", true);
                    Write(controller, "forceUpdateSpecialSkillStock", true);
                    Write(controller, "forceUpdateSecondarySkillStock", true);
                }
        }

        /// <summary>
        /// Removes every keyword token that matches the old keyword, then adds the custom token.
        /// The custom token's own text carries the same heading, so on later calls it is removed
        /// here too and added back by SetKeyword.
        /// </summary>
        private static void ReplaceKeyword(Profile p, string match, string token, string title = null)
        {
            p.Skill.Definition.keywordTokens = (p.Skill.Definition.keywordTokens ?? Array.Empty<string>())
                .Where(t => !IsKeyword(t, match, title)).ToArray();
            p.Skill.SetKeyword(token, true);
        }

        /// <summary>
        /// A token matches if its name contains the match text in any case, or if a title is given
        /// and its localized text has a keyword heading with that title, optionally in square
        /// brackets, as in &lt;style=cKeywordName&gt;[Growth]&lt;/style&gt;.
        /// </summary>
        private static bool IsKeyword(string token, string match, string title)
        {
            if (string.IsNullOrEmpty(token)) return false;
            if (token.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return title != null && Regex.IsMatch(Language.GetString(token) ?? "",
                @"<style=cKeywordName>\s*\[?\s*" + Regex.Escape(title) + @"\s*\]?\s*</style>",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static void AfterBody(CharacterBody __instance)
        {
            if (IsFalseSon(__instance)) stats?.Apply(__instance);
        }

        private static void BeforeStats(CharacterBody __instance)
        {
            if (IsFalseSon(__instance)) stats?.Apply(__instance);
        }

        /// <summary>
        /// Sets the first Growth threshold to the configured rate and scales the per-level increase
        /// by the same ratio. With native 25 and 5 and a rate of 50, the increase becomes 5 × 50 /
        /// 25 = 10.
        /// </summary>
        private static void BeforeControllerStart(Component __instance)
        {
            if (!IsFalseSon(__instance.GetComponent<CharacterBody>())) return;
            Write(__instance, "growthStartCost", Config.Get<float>(growthRate));
            Write(__instance, "defaultGrowthLevelCostIncrease",
                nativeGrowthIncrease * Config.Get<float>(growthRate) / Math.Max(.01f, nativeGrowthRate));
        }

        /// <summary>
        /// Runs each frame before the controller updates, catching shield and rate changes that the
        /// controller would not notice by itself.
        /// </summary>
        private static void BeforeControllerUpdate(Component __instance)
        {
            var body = __instance.GetComponent<CharacterBody>();
            if (!IsFalseSon(body)) return;
            // The cache starts at NaN, which never equals a number, so the first update on each
            // body always forces a Growth recount.
            var cache = growthCache.GetOrCreateValue(body);
            float shield = Config.Get<bool>(shieldGrowth) ? body.maxShield * Config.Get<float>(shieldEfficiency) / 100 : 0;
            if (cache.Shield != shield)
            {
                cache.Shield = shield;
                Write(__instance, "forceUpdateGrowth", true);
            }
            // A rate change since Start shows up as a mismatch between the controller's start cost
            // and the setting. The costs are rewritten, the cost table is rebuilt through
            // ExpandGrowthLevelTotalCosts, and Growth is reset to level 0 so it is recounted
            // against the new thresholds.
            if (Math.Abs(Number(__instance, "growthStartCost") - Config.Get<float>(growthRate)) > .0001f)
            {
                BeforeControllerStart(__instance);
                ReflectionTools.Method(__instance.GetType(), "ExpandGrowthLevelTotalCosts").Invoke(__instance, new object[] { true });
                Write(__instance, "growthLevel", 0);
                Write(__instance, "forceUpdateGrowth", true);
            }
        }

        /// <summary>
        /// Counts maximum shield as bonus health at the configured efficiency: 200 shield at 50%
        /// adds 100.
        /// </summary>
        private static void AfterBonusHealth(Component __instance, ref float __result)
        {
            var body = __instance.GetComponent<CharacterBody>();
            if (IsFalseSon(body) && Config.Get<bool>(shieldGrowth))
                __result += body.maxShield * Config.Get<float>(shieldEfficiency) / 100;
        }

        private static void BeforeControllerStocks(Component __instance)
        {
            if (!IsFalseSon(__instance.GetComponent<CharacterBody>())) return;
            if (profiles.TryGetValue(2, out Profile p))
                Write(__instance, "lunarStakeStockStatValue", I(p, "Counts As Lunar Spikes"));
        }

        /// <summary>
        /// Replaces the burst stock formula with floor(growth level × gain): level 7 at 0.25 gives
        /// 1.75, so one extra stock. Returning false skips the original method.
        /// </summary>
        private static bool BeforeBurstStocks(Component __instance, ref int __result)
        {
            if (!IsFalseSon(__instance.GetComponent<CharacterBody>()) || !profiles.TryGetValue(6, out Profile p))
                return true;
            __result = Mathf.FloorToInt(Number(__instance, "growthLevel") * F(p, "Growth Stock Gain"));
            return false;
        }

        /// <summary>
        /// Sums 2/(i+2) over Growth levels 1 to the current level, capped at 49, then scales by the
        /// configured first bonus relative to 2/3. Level 1 gives exactly the first bonus; level 2
        /// with the default gives 0.6667 + 0.5 = 1.1667 seconds. Zero or negative levels give 0.
        /// </summary>
        private static float GrowthLaserDuration(int growth, float firstBonus)
        {
            float duration = 0;
            for (int i = 1; i <= Math.Min(Math.Max(0, growth), 49); i++) duration += 2f / (i + 2);
            return duration * firstBonus / .6666667f;
        }

        private static bool BeforeLaserGrowth(Component __instance, ref float __result)
        {
            if (!IsFalseSon(__instance.GetComponent<CharacterBody>()) || !profiles.TryGetValue(5, out Profile p))
                return true;
            __result = GrowthLaserDuration((int)Number(__instance, "growthLevel"), F(p, "Growth Duration Increase"));
            return false;
        }

        #endregion

        #region Lunar Tampering

        /// <summary>
        /// Replaces the Tampering bonus for one stat with the sum over both buff stacks. __0 is the
        /// stat selector, compared by its name, and unknown stats fall through to the original.
        /// Percent stats are divided by 100: 3 unused spikes at 5% attack speed give 0.15, tripled
        /// to 0.45 under Energized Core.
        /// </summary>
        private static bool BeforeTampering(CharacterBody __instance, object __0, ref float __result)
        {
            if (!IsFalseSon(__instance)) return true;
            string name;
            switch (__0.ToString())
            {
            case "AttackSpeed": name = "Attack Speed (%)"; break;
            case "Armor":       name = "Armour"; break;
            case "MoveSpeed":   name = "Movement Speed (%)"; break;
            case "HealthRegen": name = "Health Regeneration"; break;
            default:            return true;
            }
            float unused = __instance.GetBuffCount(RoR2.DLC2Content.Buffs.TamperingASAndArmorBonus);
            float used = __instance.GetBuffCount(RoR2.DLC2Content.Buffs.TamperingMSAndHRBonus);
            float total = unused * Config.Get<float>(passive["Unused Lunar Spike " + name]) +
                used * Config.Get<float>(passive["Used Lunar Spike " + name]);
            if (name.EndsWith("(%)", StringComparison.Ordinal)) total /= 100;
            __result = total * (__instance.HasBuff(RoR2.DLC2Content.Buffs.EnergizedCore) ? 3 : 1);
            return false;
        }

        private static bool HasTampering(CharacterBody body, BuffDef buff)
        {
            return IsFalseSon(body)
                ? body.HasBuff(RoR2.DLC2Content.Buffs.TamperingASAndArmorBonus) ||
                  body.HasBuff(RoR2.DLC2Content.Buffs.TamperingMSAndHRBonus)
                : body.HasBuff(buff);
        }

        /// <summary>
        /// For each load of one of the two Tampering buff fields, redirects the HasBuff call found
        /// within the next three instructions to HasTampering. Four replacements are expected; any
        /// other count is logged, and the edited list is returned either way.
        /// </summary>
        private static IEnumerable<CodeInstruction> TamperingGatesIL(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            int changed = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].operand is not FieldInfo field ||
                    (field.Name != "TamperingASAndArmorBonus" && field.Name != "TamperingMSAndHRBonus")) continue;
                for (int j = i + 1; j < Math.Min(i + 4, list.Count); j++)
                {
                    if (list[j].operand is MethodInfo method &&
                        method.Name == "HasBuff" && method.GetParameters().Length == 1 &&
                        method.GetParameters()[0].ParameterType == typeof(BuffDef))
                    {
                        list[j].opcode = OpCodes.Call;
                        list[j].operand = ReflectionTools.Method(typeof(FalseSon), nameof(HasTampering));
                        changed++;
                        break;
                    }
                }
            }
            if (changed != 4) Log.Warning($"False Son: expected four Lunar Tampering stat checks, found {changed}.");
            return list;
        }

        #endregion

        #region Lunar Ruin

        /// <summary>
        /// Ruin settings as fractions: 10% extra damage gives 0.1, and 20% healing reduction gives
        /// a multiplier of 0.8.
        /// </summary>
        private static float RuinDamageBonus() => Config.Get<float>(ruinDamage) / 100;
        private static float RuinHealMultiplier() => 1 - Config.Get<float>(ruinHealing) / 100;

        /// <summary>
        /// The transpilers look for the native constants 0.1 and 0.8, which equal the default
        /// settings, so the defaults keep the native behaviour.
        /// </summary>
        private static IEnumerable<CodeInstruction> RuinDamageIL(IEnumerable<CodeInstruction> i) =>
            RuinConstantIL(i, .1f, nameof(RuinDamageBonus));
        private static IEnumerable<CodeInstruction> RuinHealIL(IEnumerable<CodeInstruction> i) =>
            RuinConstantIL(i, .8f, nameof(RuinHealMultiplier));

        /// <summary>
        /// After each load of a field named lunarruin, the first float constant within the next 23
        /// instructions that equals the original becomes a call to the replacement. The static
        /// method pushes one float just as the constant did, so the stack shape is unchanged and
        /// the setting is read on every hit or heal. If no constant is found, a warning is logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> RuinConstantIL(
            IEnumerable<CodeInstruction> instructions, float original, string replacement)
        {
            var list = instructions.ToList();
            bool changed = false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].operand is not FieldInfo field || field.Name != "lunarruin") continue;
                for (int j = i + 1; j < Math.Min(list.Count, i + 24); j++)
                {
                    if (list[j].opcode == OpCodes.Ldc_R4 && list[j].operand is float value &&
                        Math.Abs(value - original) < .000001f)
                    {
                        list[j].opcode = OpCodes.Call;
                        list[j].operand = ReflectionTools.Method(typeof(FalseSon), replacement);
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed) Log.Warning("False Son: Lunar Ruin modifier could not be located: " + replacement);
            return list;
        }

        /// <summary>
        /// Snapshot of one existing dot stack's timer and total duration.
        /// </summary>
        private class DotTimes { public object Stack; public float Timer, Duration; }
        private class RuinScope { public readonly List<DotTimes> Times = new List<DotTimes>(); }

        /// <summary>
        /// Server only. Sets the new Lunar Ruin's duration from config. When stacks must not
        /// refresh, it snapshots every existing Ruin stack on the victim's dot controller, found
        /// through the static locator keyed by instance ID, so AfterRuin can put the old timers
        /// back. If any piece is missing, __state stays null and nothing is restored.
        /// </summary>
        private static void BeforeRuin(ref InflictDotInfo inflictDotInfo, out RuinScope __state)
        {
            __state = null;
            if (!NetworkServer.active || inflictDotInfo.dotIndex.ToString() != "LunarRuin") return;
            inflictDotInfo.duration = Config.Get<float>(ruinDuration);
            if (Config.Get<bool>(ruinRefresh) || !inflictDotInfo.victimObject) return;
            var controllers = ReflectionTools.Field(typeof(DotController), "dotControllerLocator")
                ?.GetValue(null) as IDictionary;
            object controller = controllers?[inflictDotInfo.victimObject.GetInstanceID()];
            if (Read(controller, "dotStackList") is not IEnumerable stacks) return;
            __state = new RuinScope();
            foreach (object stack in stacks)
                if (Read(stack, "dotIndex")?.ToString() == "LunarRuin")
                    __state.Times.Add(new DotTimes { Stack = stack,
                        Timer = Number(stack, "timer"), Duration = Number(stack, "totalDuration") });
        }

        /// <summary>
        /// Finalizer: restores the snapshots even if InflictDot threw, then returns the exception
        /// unchanged so Harmony rethrows it.
        /// </summary>
        private static Exception AfterRuin(RuinScope __state, Exception __exception)
        {
            if (__state != null)
                foreach (var old in __state.Times)
                {
                    Write(old.Stack, "timer", old.Timer);
                    Write(old.Stack, "totalDuration", old.Duration);
                }
            return __exception;
        }

        #endregion

        #region Skills and states

        /// <summary>
        /// Assigns a state field by name. A static field is shared by every instance, so its old
        /// value is recorded in the scope for EndScope to restore; an instance field is simply
        /// overwritten on this state object. With no field found it falls back to Write, which may
        /// set a property.
        /// </summary>
        private static void Set(Scope scope, object instance, string field, object value)
        {
            var info = ReflectionTools.Field(instance.GetType(), field);
            if (info == null) { Write(instance, field, value); return; }
            if (info.IsStatic) scope.Fields.Add(new KeyValuePair<FieldInfo, object>(info, info.GetValue(null)));
            info.SetValue(info.IsStatic ? null : instance, value);
        }

        /// <summary>
        /// Scales only the part of current move speed that differs from the level-scaled base. With
        /// base 7 at level 1, current 10.5 and 50%, the result is 7 + 3.5 × 0.5 = 8.75; 0% gives
        /// the base speed, and the result is never negative.
        /// </summary>
        private static float MovementSpeed(CharacterBody body, float percentage)
        {
            float baseSpeed = body.baseMoveSpeed + body.levelMoveSpeed *
                Math.Max(0, body.level - 1);
            return Math.Max(0, baseSpeed + (body.moveSpeed - baseSpeed) * percentage / 100);
        }

        /// <summary>
        /// Prefix for every hooked state method. For False Son states of loaded skills, it pushes
        /// the state into activeState and writes configured values into the state's fields before
        /// the original reads them. Otherwise __state stays null, which tells EndScope to do
        /// nothing.
        /// </summary>
        private static void BeforeState(EntityStates.EntityState __instance, MethodBase __originalMethod, out Scope __state)
        {
            __state = null;
            var profile = ForState(__instance);
            var body = Body(__instance);
            if (profile == null || !IsFalseSon(body)) return;
            __state = new Scope { Previous = activeState };
            activeState = __instance;
            string state = __instance.GetType().Name;

            if (profile.Index == 0)
            {
                if (state == "ClubSwing" || state == "OverheadClubSwing")
                {
                    Set(__state, __instance, "damageCoefficient", Config.Get<float>(profile.Skill.Damage) / 100);
                    Set(__state, __instance, "procCoefficient", Config.Get<float>(profile.Skill.Proc));
                }
                if (state == "ClubSwing3") Set(__state, __instance, "baseChargeDuration", F(profile, "Charged Slam Charge Time"));
                if (state == "ChargedClubSwing" || state == "ClubGroundSlam")
                {
                    Set(__state, __instance, "blastDamageCoefficient", F(profile, "Charged Slam Damage (%)") / 100);
                    Set(__state, __instance, "blastRadius", Config.Get<float>(profile.Skill.Radius));
                    // The charged swing always takes the configured proc; the ground slam takes it
                    // only when the falling slam proc setting is on, and otherwise keeps its
                    // native coefficient.
                    if (state == "ChargedClubSwing" || B(profile, "Fix Falling Slam Proc Coefficient Bug"))
                        Set(__state, __instance, "blastProcCoefficient", Config.Get<float>(profile.Skill.Proc));
                    if (state == "ClubGroundSlam")
                    {
                        Set(__state, __instance, "airTimeBonusProcCoefficient", F(profile, "Falling Slam Proc Coefficient"));
                        Set(__state, __instance, "airTimeBlastRadiusMultiplier", F(profile, "Falling Slam Increased Blast Radius"));
                    }
                }
            }
            if (profile.Index == 1 || profile.Index == 2)
                Set(__state, __instance, "damageCoefficient", Config.Get<float>(profile.Skill.Damage) / 100);
            if (profile.Index == 3)
            {
                Set(__state, __instance, "damageCoefficient", Config.Get<float>(profile.Skill.Damage) / 100);
                Set(__state, __instance, "blastRadius", Config.Get<float>(profile.Skill.Radius));
                Set(__state, __instance, "dashDuration", Config.Get<float>(profile.Skill.Duration));
                // Dash travel uses the scaled move speed, written before each FixedUpdate.
                if (__originalMethod.Name == "FixedUpdate")
                    Write(__instance, "moveSpeedStat", MovementSpeed(body, F(profile, "Movement Speed Range Modifier (%)")));
            }
            if (profile.Index == 4)
            {
                // On entry only. The stored indicator distance is the wanted range minus
                // speedModifier × current move speed, so a reader that adds that product back gets
                // Base Teleport Range + speedModifier × (scaled speed − base speed), clamped at 0.
                // With speedModifier 0 it is just the base range.
                if (state == "MeridiansWillAim" && __originalMethod.Name == "OnEnter")
                {
                    float handled = Number(__instance, "speedModifier");
                    float speed = MovementSpeed(body, F(profile, "Movement Speed Range Modifier (%)"));
                    Set(__state, __instance, "maxDistanceForIndicator",
                        Math.Max(0, F(profile, "Base Teleport Range") + handled * (speed - body.baseMoveSpeed)) - handled * body.moveSpeed);
                }
                if (state == "MeridiansWillFire")
                {
                    Set(__state, __instance, "blastRadius", Config.Get<float>(profile.Skill.Radius));
                    Set(__state, __instance, "forcePullRadius", F(profile, "Pull Radius"));
                    Set(__state, __instance, "coreBuffDuration", F(profile, "Energized Core Duration"));
                    Set(__state, __instance, "bonusDurationFromGrowth", F(profile, "Growth Extra Duration"));
                    Set(__state, __instance, "damage", Config.Get<float>(profile.Skill.Damage) / 100);
                }
            }
            if (profile.Index == 5)
            {
                if (state == "LaserFather") Set(__state, __instance, "baseChargeDuration", F(profile, "Laser Charge Time"));
                if (state == "LaserFatherCharged")
                {
                    Set(__state, __instance, "maximumDuration", Config.Get<float>(profile.Skill.Duration));
                    // The interval setting is turned back into a frequency: 0.125 seconds becomes
                    // 8 per second.
                    Set(__state, __instance, "baseFireFrequency", 1 / Config.Get<float>(profile.Skill.Interval));
                    Set(__state, __instance, "procCoefficientPerTick", Config.Get<float>(profile.Skill.Proc));
                    // The gradual secondary refill during the laser is switched off; AfterState
                    // gives a one-time refill instead.
                    Set(__state, __instance, "spikeRefillAmountPerSecond", 0f);
                    // With the attack speed setting on, the state's own fire stopwatch is held at
                    // negative infinity before each FixedUpdate, and AfterState fires the ticks
                    // from its own timer.
                    if (__originalMethod.Name == "FixedUpdate" && B(profile, "Fix Attack Speed Scaling"))
                        Write(__instance, "fireStopwatch", float.NegativeInfinity);
                }
            }
            // The burst's native refill percentage is zeroed in favour of the same one-time
            // refill.
            if (profile.Index == 6 && state == "LaserFatherBurstPrep")
                Set(__state, __instance, "secondaryRefillPercentage", 0f);
        }

        /// <summary>
        /// Postfix for hooked state methods. It runs after the original, so it can adjust objects
        /// that OnEnter or FixedUpdate created or changed.
        /// </summary>
        private static void AfterState(EntityStates.EntityState __instance, MethodBase __originalMethod)
        {
            var profile = ForState(__instance);
            var body = Body(__instance);
            if (profile == null || !IsFalseSon(body)) return;
            string state = __instance.GetType().Name;

            if (__originalMethod.Name == "OnEnter")
            {
                // The dash's detection overlap gets proc 0 when the hidden attack setting is on,
                // and the configured proc otherwise.
                if (profile.Index == 3 && Read(__instance, "overlapAttack") is OverlapAttack attack)
                    attack.procCoefficient = B(profile, "Fix Hidden Attack Proc Coefficient") ? 0 : Config.Get<float>(profile.Skill.Proc);
                // On entering the charged laser or the burst prep, the authority refills secondary
                // stocks. The Refilled flag in the per-state record prevents a second refill on
                // the same state object.
                if ((profile.Index == 5 && state == "LaserFatherCharged") ||
                    (profile.Index == 6 && state == "LaserFatherBurstPrep"))
                {
                    var data = runtime.GetOrCreateValue(__instance);
                    if (!data.Refilled && (bool?)Read(__instance, "isAuthority") == true)
                    {
                        var secondary = body.GetComponent<SkillLocator>().secondary;
                        // Example: maximum 4, stock 1 and All gives min(3, 4) = 3 stocks added.
                        int missing = secondary.maxStock - secondary.stock;
                        int amount = RefillCount(Config.Get<string>(profile.Refill), secondary.maxStock, missing);
                        for (int i = 0; i < amount; i++) secondary.AddOneStock();
                        data.Refilled = true;
                    }
                }
            }

            // Custom laser firing, on the authority only. The interval shrinks with attack speed:
            // 0.125 s at 2× becomes 0.0625 s, so with 0.02 s fixed steps a tick fires every three
            // or four steps, and the remainder carries over.
            if (profile.Index == 5 && state == "LaserFatherCharged" && __originalMethod.Name == "FixedUpdate" &&
                B(profile, "Fix Attack Speed Scaling") && (bool?)Read(__instance, "isAuthority") == true)
            {
                var data = runtime.GetOrCreateValue(__instance);
                float interval = Config.Get<float>(profile.Skill.Interval) / Math.Max(.01f, body.attackSpeed);
                int ticks = TakeLaserTicks(data, Time.fixedDeltaTime, interval);
                for (int i = 0; i < ticks; i++)
                {
                    // Each tick aims from the muzzle to the laser end effect, falling back to the
                    // aim ray and maxDistance (100 by default). A zero-length offset keeps the aim
                    // direction, and the bullet range is the distance plus 0.1.
                    var aim = (Ray)Read(__instance, "aimRay");
                    var muzzle = Read(__instance, "muzzleTransform") as Transform;
                    var end = Read(__instance, "laserEffectEnd") as Transform;
                    var origin = muzzle ? muzzle.position : aim.origin;
                    var point = end ? end.position : aim.GetPoint(Number(__instance, "maxDistance", 100f));
                    var offset = point - origin;
                    var ray = new Ray(origin, offset.sqrMagnitude > 0 ? offset.normalized : aim.direction);
                    ReflectionTools.Method(__instance.GetType(), "FireBullet").Invoke(__instance,
                        new object[] { Read(__instance, "modelTransform"), ray, "MuzzleLaser", offset.magnitude + .1f });
                }
            }
        }

        /// <summary>
        /// Adds the frame time and removes whole intervals, returning how many ticks fell due. At
        /// most 256 ticks are returned per call, so a tiny interval cannot run away, and any excess
        /// stays in the timer.
        /// </summary>
        private static int TakeLaserTicks(Runtime data, float deltaTime, float interval)
        {
            data.LaserTimer += Math.Max(0, deltaTime);
            int ticks = 0;
            while (data.LaserTimer >= interval && ticks < 256) { data.LaserTimer -= interval; ticks++; }
            return ticks;
        }

        /// <summary>
        /// All means the full maximum; any other text goes through SurvivorSettings.Reload with the
        /// maximum. The result is clamped to 0..missing, so a refill never exceeds the empty slots:
        /// 3 requested with 1 missing adds 1.
        /// </summary>
        private static int RefillCount(string text, int maximum, int missing)
        {
            int amount = string.Equals(text?.Trim(), "All", StringComparison.OrdinalIgnoreCase)
                ? maximum : SurvivorSettings.Reload(text, maximum);
            return Math.Max(0, Math.Min(missing, amount));
        }

        /// <summary>
        /// Settings and assets of one loaded skill. Index follows Names (0 club, 1 spikes, 2
        /// stakes, 3 dash, 4 teleport, 5 laser, 6 burst) and selects behaviour throughout.
        /// </summary>
        private class Profile
        {
            public int Index;
            public SurvivorSettings.Skill Skill;
            /// <summary>
            /// Projectile prefab for spikes or stakes, compared by reference in BeforeProjectile
            /// and by Matches in AfterProjectile.
            /// </summary>
            public GameObject Projectile;
            public GameObject Lightning;
            /// <summary>
            /// Machine name from the definition at load. It is kept because Apply reassigns the
            /// definition's machine.
            /// </summary>
            public string NativeMachine;
            /// <summary>
            /// Refill text for the laser and the burst; null for the other skills.
            /// </summary>
            public ConfigEntry<string> Refill;
            public readonly Dictionary<string, ConfigEntry<float>> F = new Dictionary<string, ConfigEntry<float>>();
            public readonly Dictionary<string, ConfigEntry<int>> I = new Dictionary<string, ConfigEntry<int>>();
            public readonly Dictionary<string, ConfigEntry<bool>> B = new Dictionary<string, ConfigEntry<bool>>();
        }
        /// <summary>
        /// Undo record for one hooked call: the previous active state and the static fields to
        /// restore.
        /// </summary>
        private class Scope
        {
            public EntityStates.EntityState Previous;
            public readonly List<KeyValuePair<FieldInfo, object>> Fields = new List<KeyValuePair<FieldInfo, object>>();
        }
        private class Runtime
        {
            public float LaserTimer;
            public bool Refilled;
            public int DashHits;
        }
        /// <summary>
        /// The NaN start makes the first comparison in BeforeControllerUpdate always differ.
        /// </summary>
        private class GrowthCache { public float Shield = float.NaN; }

        /// <summary>
        /// Finalizer for every hooked state method. It restores recorded static fields in reverse
        /// order, so a field set twice ends at its first saved value, then pops activeState.
        /// Returning the exception lets it propagate.
        /// </summary>
        private static Exception EndScope(Scope __state, Exception __exception)
        {
            if (__state != null)
            {
                for (int i = __state.Fields.Count - 1; i >= 0; i--)
                    __state.Fields[i].Key.SetValue(null, __state.Fields[i].Value);
                activeState = __state.Previous;
            }
            return __exception;
        }

        /// <summary>
        /// Acts only on overlap attacks fired while a hooked state is active and owned by that
        /// state's body. The club takes the configured proc. For the dash, the hit list is made
        /// non-null so AfterOverlap can count hits, and the hit count is reset before each fire.
        /// </summary>
        private static void BeforeOverlap(OverlapAttack __instance, ref List<HurtBox> hitResults)
        {
            var profile = ForState(activeState);
            var body = Body(activeState);
            if (profile == null || !IsFalseSon(body) || __instance.attacker != body.gameObject) return;
            if (profile.Index == 0) __instance.procCoefficient = Config.Get<float>(profile.Skill.Proc);
            if (profile.Index == 3)
            {
                if (B(profile, "Fix Hidden Attack Proc Coefficient")) __instance.procCoefficient = 0;
                hitResults = hitResults ?? new List<HurtBox>();
                runtime.GetOrCreateValue(activeState).DashHits = 0;
            }
        }

        /// <summary>
        /// Tag added to spawned spike, stake and lightning projectiles, holding their profile and
        /// the owner's position at spawn; BeforeDamage reads it for distance falloff.
        /// </summary>
        private class Shot : MonoBehaviour
        {
            public Profile Profile;
            public Vector3 Origin;
            public bool Lightning;
        }

        /// <summary>
        /// After a successful dash overlap, records the number of distinct health components hit,
        /// at least 1; BeforeBlast multiplies the explosion damage by this count.
        /// </summary>
        private static void AfterOverlap(OverlapAttack __instance, List<HurtBox> hitResults, bool __result)
        {
            var profile = ForState(activeState);
            var body = Body(activeState);
            if (profile?.Index == 3 && IsFalseSon(body) && __instance.attacker == body.gameObject && __result)
            {
                runtime.GetOrCreateValue(activeState).DashHits = Math.Max(1,
                    (hitResults ?? new List<HurtBox>()).Where(h => h && h.healthComponent)
                    .Select(h => h.healthComponent).Distinct().Count());
            }
        }

        /// <summary>
        /// Sets club and dash blast values. The dash deals body damage × setting × hits: 12 damage
        /// at 300% against 3 enemies gives 108.
        /// </summary>
        private static void BeforeBlast(RoR2.BlastAttack __instance)
        {
            var profile = ForState(activeState);
            var body = Body(activeState);
            if (profile == null || !IsFalseSon(body) || __instance.attacker != body.gameObject) return;
            if (profile.Index == 0)
            {
                // With the falling slam proc setting on, the proc is chosen per blast by comparing
                // air time with the bonus threshold; with it off, the ground slam keeps what its
                // state computed.
                if (activeState.GetType().Name == "ClubGroundSlam" && B(profile, "Fix Falling Slam Proc Coefficient Bug"))
                {
                    float fall = Number(activeState, "timeInAir");
                    __instance.procCoefficient = fall >= Number(activeState, "airTimeUntilBonusProcCoefficientApplied")
                        ? F(profile, "Falling Slam Proc Coefficient") : Config.Get<float>(profile.Skill.Proc);
                }
                else if (activeState.GetType().Name != "ClubGroundSlam") __instance.procCoefficient = Config.Get<float>(profile.Skill.Proc);
            }
            if (profile.Index == 3)
            {
                __instance.baseDamage = body.damage * Config.Get<float>(profile.Skill.Damage) / 100 *
                    Math.Max(1, runtime.GetOrCreateValue(activeState).DashHits);
                __instance.procCoefficient = Config.Get<float>(profile.Skill.Proc);
            }
            // Any skill that has an area setting overrides the blast falloff.
            if (profile.Skill.Area != null) __instance.falloffModel = Area(Config.Get<SurvivorSettings.AreaFalloff>(profile.Skill.Area));
        }

        /// <summary>
        /// A projectile matches a prefab by catalog index when the prefab has a valid one, and
        /// otherwise by Unity's clone name, the prefab name plus "(Clone)".
        /// </summary>
        private static bool Matches(GameObject prefabObject, ProjectileController pc)
        {
            if (!prefabObject || !pc) return false;
            var prefabController = prefabObject.GetComponent<ProjectileController>();
            return (prefabController && prefabController.catalogIndex >= 0 && prefabController.catalogIndex == pc.catalogIndex) ||
                   pc.gameObject.name == prefabObject.name + "(Clone)";
        }

        /// <summary>
        /// Overrides the damage of spikes and stakes fired by False Son, matching the prefab
        /// reference exactly. Speed goes through the skill's LaunchSpeed, starting from the
        /// existing override.
        /// </summary>
        private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
            var owner = fireProjectileInfo.owner;
            if (!owner || !IsFalseSon(owner.GetComponent<CharacterBody>())) return;
            var projectile = fireProjectileInfo.projectilePrefab;
            var profile = profiles.Values.FirstOrDefault(v => v.Projectile && v.Projectile == projectile);
            if (profile == null) return;
            fireProjectileInfo.damage = owner.GetComponent<CharacterBody>().damage *
                Config.Get<float>(profile.Skill.Damage) / 100;
            fireProjectileInfo.speedOverride = profile.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
        }

        /// <summary>
        /// Tags spawned projectiles of a loaded skill; lightning strikes are recognised by the
        /// stake profile's lightning prefab. The proc is set on the controller and the overlap
        /// multiplier set to 1, because Bind folded both into one setting.
        /// </summary>
        private static void AfterProjectile(ProjectileController __instance)
        {
            if (!__instance.owner || !IsFalseSon(__instance.owner.GetComponent<CharacterBody>())) return;
            var profile = profiles.Values.FirstOrDefault(v => Matches(v.Projectile, __instance) || Matches(v.Lightning, __instance));
            if (profile == null) return;
            bool lightning = Matches(profile.Lightning, __instance);
            var shot = __instance.GetComponent<Shot>() ?? __instance.gameObject.AddComponent<Shot>();
            shot.Profile = profile;
            shot.Origin = __instance.owner.transform.position;
            shot.Lightning = lightning;
            __instance.procCoefficient = Config.Get<float>(profile.Skill.Proc);
            if (__instance.TryGetComponent(out ProjectileOverlapAttack overlap)) overlap.overlapProcCoefficient = 1;
            if (profile.Index == 2)
            {
                var limit = Component(__instance.gameObject, "RoR2.Projectile.ProjectileOverlapLimitHits");
                // Pierces become hitLimit = pierces + 1, and -1 gives int.MaxValue.
                if (!lightning && limit != null)
                    Write(limit, "hitLimit", I(profile, "Maximum Pierces") < 0 ? int.MaxValue : I(profile, "Maximum Pierces") + 1);
                if (lightning)
                {
                    var damage = __instance.GetComponent<ProjectileDamage>();
                    if (damage) damage.damage = __instance.owner.GetComponent<CharacterBody>().damage *
                        F(profile, "Lightning Strike Damage (%)") / 100;
                    var explosion = __instance.GetComponent<ProjectileImpactExplosion>();
                    if (explosion)
                    {
                        explosion.blastRadius = Config.Get<float>(profile.Skill.Radius);
                        explosion.falloffModel = Area(Config.Get<SurvivorSettings.AreaFalloff>(profile.Skill.Area));
                    }
                }
            }
        }

        /// <summary>
        /// Maps the area setting to the game's blast falloff; the half and quarter options are
        /// passed as raw enum values.
        /// </summary>
        private static RoR2.BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff value)
        {
            switch (value)
            {
            case SurvivorSettings.AreaFalloff.Linear: return RoR2.BlastAttack.FalloffModel.Linear;
            case SurvivorSettings.AreaFalloff.HalfLinear: return (RoR2.BlastAttack.FalloffModel)3;
            case SurvivorSettings.AreaFalloff.QuarterLinear: return (RoR2.BlastAttack.FalloffModel)4;
            case SurvivorSettings.AreaFalloff.SweetSpot: return RoR2.BlastAttack.FalloffModel.SweetSpot;
            default: return RoR2.BlastAttack.FalloffModel.None;
            }
        }

        private static RoR2.BulletAttack.FalloffModel BulletFalloff(SurvivorSettings.BulletFalloff value)
        {
            return value == SurvivorSettings.BulletFalloff.Default ? RoR2.BulletAttack.FalloffModel.DefaultBullet :
                value == SurvivorSettings.BulletFalloff.Buckshot ? RoR2.BulletAttack.FalloffModel.Buckshot :
                RoR2.BulletAttack.FalloffModel.None;
        }

        /// <summary>
        /// Damage multiplier from the distance as a fraction of the radius, clamped to 0..1. At 15m
        /// within a 25m radius (0.6): Linear 0.4, HalfLinear 0.7, QuarterLinear 0.55, SweetSpot
        /// 0.25.
        /// </summary>
        private static float AreaMultiplier(float fraction, SurvivorSettings.AreaFalloff falloff)
        {
            fraction = Mathf.Clamp01(fraction);
            switch (falloff)
            {
            case SurvivorSettings.AreaFalloff.Linear: return 1 - fraction;
            case SurvivorSettings.AreaFalloff.HalfLinear: return 1 - fraction * .5f;
            case SurvivorSettings.AreaFalloff.QuarterLinear: return 1 - fraction * .75f;
            case SurvivorSettings.AreaFalloff.SweetSpot: return fraction <= .5f ? 1 : .25f;
            default: return 1;
            }
        }

        /// <summary>
        /// Teleport hits during the teleport state take the configured proc and an area falloff by
        /// distance from the body to the victim. Projectiles tagged with Shot, other than
        /// lightning, get distance falloff measured from their launch point.
        /// </summary>
        private static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo)
        {
            var profile = ForState(activeState);
            var body = Body(activeState);
            if (profile != null && profile.Index == 4 && IsFalseSon(body) && damageInfo.attacker == body.gameObject)
            {
                damageInfo.procCoefficient = Config.Get<float>(profile.Skill.Proc);
                if (profile.Skill.Area != null)
                    damageInfo.damage *= AreaMultiplier(Vector3.Distance(body.transform.position, __instance.transform.position) /
                        Math.Max(.001f, Config.Get<float>(profile.Skill.Radius)),
                        Config.Get<SurvivorSettings.AreaFalloff>(profile.Skill.Area));
            }
            var shot = damageInfo.inflictor ? damageInfo.inflictor.GetComponent<Shot>() : null;
            if (shot && !shot.Lightning && shot.Profile.Skill.Falloff != null)
            {
                float range = Vector3.Distance(shot.Origin, damageInfo.position);
                var model = Config.Get<SurvivorSettings.BulletFalloff>(shot.Profile.Skill.Falloff);
                // Default falloff runs from full damage at 25m to half at 60m, so 42.5m gives
                // 0.75. Buckshot runs from full at 7m to a quarter at 25m, so 16m gives 0.625.
                if (model == SurvivorSettings.BulletFalloff.Default)
                    damageInfo.damage *= Mathf.Lerp(1, .5f, Mathf.InverseLerp(25, 60, range));
                if (model == SurvivorSettings.BulletFalloff.Buckshot)
                    damageInfo.damage *= Mathf.Lerp(1, .25f, Mathf.InverseLerp(7, 25, range));
            }
        }

        /// <summary>
        /// Sets laser and burst bullet damage, proc and falloff; bullets from other skills are left
        /// as they are.
        /// </summary>
        private static void BeforeBullet(BulletAttack __instance)
        {
            var profile = ForState(activeState);
            var body = Body(activeState);
            if (profile == null || !IsFalseSon(body) || __instance.owner != body.gameObject) return;
            if (profile.Index == 5)
            {
                // Charge below 0.175 counts as minimum. A charge of 0.5875 maps to 0.5, halfway
                // from 30% to 175%, which is 102.5% per tick.
                float charge = Mathf.InverseLerp(.175f, 1, Number(activeState, "charge", 1));
                __instance.damage = body.damage * Mathf.Lerp(F(profile, "Minimum Damage (%)"),
                    Config.Get<float>(profile.Skill.Damage), charge) / 100;
            }
            else if (profile.Index == 6) __instance.damage = body.damage * Config.Get<float>(profile.Skill.Damage) / 100;
            else return;
            __instance.procCoefficient = Config.Get<float>(profile.Skill.Proc);
            __instance.falloffModel = BulletFalloff(Config.Get<SurvivorSettings.BulletFalloff>(profile.Skill.Falloff));
        }

        #endregion

        #region Skills

        /// <summary>
        /// Saved stock cost, restored after OnExecute.
        /// </summary>
        private class Payment { public int Cost; }

        /// <summary>
        /// For consume-all skills, the definition's cost is set to the slot's whole stock for this
        /// one execution. The definition is shared by every user of the skill, so AfterPayment must
        /// restore it.
        /// </summary>
        private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out Payment __state)
        {
            __state = null;
            if (IsFalseSon(skillSlot.characterBody) && definitions.TryGetValue(__instance, out Profile p) && p.Skill.ConsumeAll)
            {
                __state = new Payment { Cost = __instance.stockToConsume };
                __instance.stockToConsume = skillSlot.stock;
            }
        }

        /// <summary>
        /// Runs as a finalizer, so the cost is restored even if OnExecute threw.
        /// </summary>
        private static Exception AfterPayment(SkillDef __instance, Payment __state, Exception __exception)
        {
            if (__state != null) __instance.stockToConsume = __state.Cost;
            return __exception;
        }

        /// <summary>
        /// Recharge-all skills refill their full maximum in one recharge.
        /// </summary>
        private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result)
        {
            if (IsFalseSon(skillSlot.characterBody) && definitions.TryGetValue(__instance, out Profile p) && p.Skill.RechargeAll)
                __result = skillSlot.maxStock;
        }

        /// <summary>
        /// Require-all skills cannot run until the slot is full.
        /// </summary>
        private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
        {
            if (IsFalseSon(skillSlot.characterBody) && definitions.TryGetValue(__instance, out Profile p) &&
                p.Skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false;
        }

        /// <summary>
        /// Freezes the cooldown while any state machine on the body is running a state of this
        /// skill, so the cooldown starts after the skill ends.
        /// </summary>
        private static void BeforeSkillTick(SkillDef __instance, GenericSkill skillSlot, ref float deltaTime)
        {
            if (IsFalseSon(skillSlot.characterBody) && definitions.TryGetValue(__instance, out Profile p) &&
                p.Skill.CooldownAfterDuration &&
                skillSlot.characterBody.GetComponents<EntityStateMachine>().Any(m => ForState(m.state) == p)) deltaTime = 0;
        }

        #endregion

        #region Text

        private static string Percent(float value) => SurvivorSettings.Number(value) + "%";
        private static string Damage(float value) => SurvivorSettings.Damage(Percent(value) + " damage");
        private static string Utility(float value) => SurvivorSettings.Utility(Percent(value));

        /// <summary>
        /// Mentions shield only when Growth changes are enabled and shield counts toward Growth.
        /// </summary>
        private static string PassiveDescription()
        {
            return "<style=cIsUtility>Growth</style> grants additional Lunar Spikes from bonus health" +
                (generalEnabled.Value && Config.Get<bool>(shieldGrowth) ? " and shield" : "") + ". " +
                PassiveBonuses("Unused") + " " + PassiveBonuses("Used");
        }

        /// <summary>
        /// Lists the non-zero bonuses for one spike kind, adding a percent sign for percent keys.
        /// With the defaults, unused spikes read "Each unused Lunar Spike grants 5% attack speed,
        /// 2.5 armour."
        /// </summary>
        private static string PassiveBonuses(string stock)
        {
            var parts = new List<string>();
            foreach (var key in new[] { "Attack Speed (%)", "Armour", "Movement Speed (%)", "Health Regeneration" })
            {
                float value = Config.Get<float>(passive[stock + " Lunar Spike " + key]);
                if (value == 0) continue;
                parts.Add((key.EndsWith("(%)", StringComparison.Ordinal) ? Utility(value) : SurvivorSettings.Utility(SurvivorSettings.Number(value))) +
                    " " + key.Replace(" (%)", "").ToLowerInvariant());
            }
            return "Each " + stock.ToLowerInvariant() + " Lunar Spike grants " +
                (parts.Count == 0 ? "no stat bonuses" : string.Join(", ", parts)) + ".";
        }

        /// <summary>
        /// Skills whose text mentions Growth: spikes, stakes, teleport, laser and burst.
        /// </summary>
        private static bool HasGrowth(Profile p) =>
            p.Index == 1 || p.Index == 2 || p.Index == 4 || p.Index == 5 || p.Index == 6;

        /// <summary>
        /// Builds the per-skill Growth keyword text, with the threshold and shield notes added when
        /// Growth changes are enabled.
        /// </summary>
        private static string GrowthDescription(Profile p)
        {
            string effect = "";
            switch (p.Index)
            {
            case 1: effect = "Each Growth level grants an additional Lunar Spike stock."; break;
            case 2: effect = "Every " + I(p, "Counts As Lunar Spikes") + " Growth levels grant an additional Lunar Stake stock. Each stake counts as " + I(p, "Counts As Lunar Spikes") + " Lunar Spikes for Lunar Tampering."; break;
            case 4: effect = "Each Growth level extends Energized Core by " + SurvivorSettings.Number(F(p, "Growth Extra Duration")) + " seconds."; break;
            case 5: effect = "The first Growth level extends the laser by " + SurvivorSettings.Number(F(p, "Growth Duration Increase")) + " seconds. Further levels give smaller duration increases."; break;
            case 6: effect = "Gain " + SurvivorSettings.Number(F(p, "Growth Stock Gain")) + " Laser Burst stocks per Growth level, rounded down."; break;
            }
            if (generalEnabled.Value)
                effect += " Growth begins at " + SurvivorSettings.Number(Config.Get<float>(growthRate)) +
                    " bonus health, with increasing thresholds." +
                    (Config.Get<bool>(shieldGrowth) ? " Maximum shield contributes at " + SurvivorSettings.Number(Config.Get<float>(shieldEfficiency)) + "% effectiveness." : "");
            return "<style=cKeywordName>Growth</style><style=cSub>" + effect + "</style>";
        }

        /// <summary>
        /// Uses 10, 20 and 5 when an entry is not bound. The refresh sentence is shown unless the
        /// refresh entry exists and is off.
        /// </summary>
        private static string RuinDescription()
        {
            return "<style=cKeywordName>Lunar Ruin</style><style=cSub>Increase damage taken by " +
                SurvivorSettings.Number(ruinDamage is null ? 10 : Config.Get<float>(ruinDamage)) + "% per stack and reduce healing by " +
                SurvivorSettings.Number(ruinHealing is null ? 20 : Config.Get<float>(ruinHealing)) + "% for " +
                SurvivorSettings.Number(ruinDuration is null ? 5 : Config.Get<float>(ruinDuration)) + " seconds." +
                (ruinRefresh is { } refresh && !Config.Get<bool>(refresh) ? "" : " New stacks refresh existing stacks.") + "</style>";
        }

        /// <summary>
        /// Builds the skill description from its current settings, prefixed with the skill's agile
        /// text and a Growth mention where relevant.
        /// </summary>
        private static string Description(Profile p)
        {
            string agile = p.Skill.AgileText + (HasGrowth(p) ? "<style=cIsUtility>Growth</style>. " : "");
            float damage = Config.Get<float>(p.Skill.Damage);
            switch (p.Index)
            {
            case 0: return agile + "Swing your club for " + Damage(damage) + ". Charge a slam for up to " + Damage(F(p, "Charged Slam Damage (%)")) + ". Slamming while airborne crashes into the ground, increasing the blast radius.";
            case 1: return agile + "Fire a Lunar Spike for " + Damage(damage) + " and inflict <style=cIsUtility>Lunar Ruin</style>.";
            case 2: return agile + "Fire a piercing Lunar Stake for " + Damage(damage) + " and inflict <style=cIsUtility>Lunar Ruin</style>. Struck enemies call down lightning for " + Damage(F(p, "Lightning Strike Damage (%)")) + ".";
            case 3: return agile + "Dash forward, becoming <style=cIsUtility>invincible</style>. Hitting enemies creates an explosion for " + Damage(damage) + " per enemy hit.";
            case 4: return agile + "Teleport to your target location, dealing " + Damage(damage) + " and pulling nearby enemies inward. Gain <style=cIsUtility>Energized Core</style>.";
            case 5: return agile + "Charge a piercing laser for " + SurvivorSettings.DamageText(F(p, "Minimum Damage (%)"), Config.Get<float>(p.Skill.Interval), true) + ", increasing to " + SurvivorSettings.DamageText(damage, Config.Get<float>(p.Skill.Interval), true) + ". " + RefillDescription(p);
            default: return agile + "Fire a piercing laser blast for " + Damage(damage) + ". " + RefillDescription(p);
            }
        }

        /// <summary>
        /// A missing refill value reads as "0"; text ending in % is described as a share of maximum
        /// stocks.
        /// </summary>
        private static string RefillDescription(Profile p)
        {
            string text = Config.Get<string>(p.Refill)?.Trim() ?? "0";
            return string.Equals(text, "All", StringComparison.OrdinalIgnoreCase)
                ? "Restore all Lunar Spike or Lunar Stake stocks."
                : "Restore " + SurvivorSettings.Utility(text) + (text.EndsWith("%", StringComparison.Ordinal)
                    ? " of maximum Lunar Spike or Lunar Stake stocks." : " Lunar Spike or Lunar Stake stocks.");
        }

        /// <summary>
        /// Extra stat lines for the skill-stats display, one line per bound setting.
        /// </summary>
        private static string Extra(Profile p)
        {
            string text = "";
            if (p.Skill.ProjectileSpeed != null) text += "\nProjectile Speed: " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.Get<float>(p.Skill.ProjectileSpeed)) + "m/s");
            if (p.Skill.Radius != null) text += "\nRadius: " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.Get<float>(p.Skill.Radius)) + "m");
            if (p.Skill.Duration != null) text += "\nDuration: " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.Get<float>(p.Skill.Duration)) + "s");
            if (p.Index == 0) text += "\nSlam Charge Time: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Charged Slam Charge Time")) + "s") + "\nFalling Slam Proc Coefficient: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Falling Slam Proc Coefficient")));
            if (p.Index == 2) text += "\nCounts As Lunar Spikes: " + SurvivorSettings.Utility(I(p, "Counts As Lunar Spikes").ToString()) + "\nPierces: " + SurvivorSettings.Utility(I(p, "Maximum Pierces") < 0 ? "Unlimited" : I(p, "Maximum Pierces").ToString());
            if (p.Index == 4) text += "\nBase Teleport Range: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Base Teleport Range")) + "m") + "\nPull Radius: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Pull Radius")) + "m");
            if (p.Index == 5) text += "\nCharge Time: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Laser Charge Time")) + "s") + "\nFirst Growth Duration Bonus: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Growth Duration Increase")) + "s");
            if (p.Index == 6) text += "\nExtra Stocks Per Growth: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Growth Stock Gain")));
            return text;
        }

        #endregion
    }
}
