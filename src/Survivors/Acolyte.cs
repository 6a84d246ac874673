/*
 * Reworks one survivor's skills, passives and stats by binding config entries once the game has
 * loaded, then hooking game methods so that those entries replace native values at run time. Load
 * finds the body prefab and each skill definition and builds a Profile with its own Settings for
 * every enabled skill. Install then patches the methods, and Apply pushes definitions and tooltip
 * text; Apply runs again whenever the effective settings change. While a hooked entity-state
 * method runs, the thread-static `active` field and a Scope of saved statics let the projectile,
 * overlap and blast hooks find the firing profile and restore values afterwards. Per-object data
 * lives in ConditionalWeakTables keyed by bodies and dot controllers, and game members are mostly
 * reached through reflection helpers that return null or do nothing when a member is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;
namespace Tweaks.Survivors
{
    /// <summary>
    /// Everything here is static, so one set of settings, hooks and lookup tables is shared by
    /// every Acolyte body in the process.
    /// </summary>
    static class Acolyte
    {
        /// <summary>
        /// Section prefix for skill and passive settings; each skill section is this root plus " -
        /// " and the entry from Names.
        /// </summary>
        const string Root = "Survivors - 20 Acolyte";
        /// <summary>
        /// Section for base stat settings, kept apart from the skill sections so stat changes have
        /// their own startup switch.
        /// </summary>
        const string StatsRoot = "Survivor-Stats - 20 Acolyte";
        /// <summary>
        /// A position in this array is the skill index used everywhere else: ForType maps states to
        /// it, profiles is keyed by it, and Bind, BeforeState and Description branch on it (0 Blade
        /// Slice through 12 Anima Echo).
        /// </summary>
        static readonly string[] Names = {
            "Blade Slice", "Torrential Slash", "Bola Throw", "Soul Jar", "Harrowing Chains", "Blade Sling",
            "Javelin", "Blade Dash", "Soul Storm", "Sacrifice", "Banish", "Dark Summons", "Anima Echo"
        };
        /// <summary>
        /// Parallel to Names: entry i is the full type name of the activation state for skill i,
        /// resolved with GameType and used to find the matching SkillDef in Load.
        /// </summary>
        static readonly string[] StateNames = {
            "EntityStates.Acolyte.Weapon.BladeCombo", "EntityStates.LilReaper.SlashStorm", "EntityStates.Acolyte.BolaWhip",
            "EntityStates.Acolyte.AimSoulJar", "EntityStates.LilReaper.Weapon.ChainStorm", "EntityStates.Acolyte.BladeSling",
            "EntityStates.Acolyte.ThrowJavelin", "EntityStates.Acolyte.BladeDash", "EntityStates.LilReaper.Weapon.AimSoulStorm",
            "EntityStates.Acolyte.Weapon.AimSacrifice", "EntityStates.LilReaper.EnterBanish", "EntityStates.Acolyte.EnterBodySwap",
            "EntityStates.Acolyte.EnterTransformBackpack"
        };
        /// <summary>
        /// Startup switches, read once in Init and Load; changing them only takes effect after a
        /// restart.
        /// </summary>
        static ConfigEntry<bool> enabled, statsEnabled, generalEnabled, graceEnabled, favourEnabled;
        /// <summary>
        /// One switch per entry in Names (13 of them), filled in the loop in Init and checked again
        /// in Load before each profile is built.
        /// </summary>
        static readonly ConfigEntry<bool>[] switches = new ConfigEntry<bool>[13];
        /// <summary>
        /// Stay null when their group switch is off, and Install and the hook bodies test for null
        /// before touching them, so a disabled group is never patched.
        /// </summary>
        static Settings general, grace, favour;
        static int passiveDescriptions;
        /// <summary>
        /// Template body from the catalog; IsAcolyte compares a body's bodyIndex against it, so
        /// every live body of that type counts.
        /// </summary>
        static CharacterBody prefab;
        /// <summary>
        /// Null unless stat changes are enabled; BeforeStats returns early when it is null, which
        /// skips both normal and dark-form stats.
        /// </summary>
        static SurvivorSettings.Stats stats;
        /// <summary>
        /// Keyed by the CharacterBody field name, such as "baseMaxHealth" or "levelArmor", so
        /// BeforeStats can Write each value straight onto the body while it is in dark form.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<float>> darkStats = new Dictionary<string, ConfigEntry<float>>();
        /// <summary>
        /// Keyed by skill index; an index is missing when its switch is off or its loading threw,
        /// and every lookup treats a missing index as "leave native behaviour".
        /// </summary>
        static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
        /// <summary>
        /// Many state types share base classes, so the same inherited method can be found more than
        /// once; adding to this set first prevents a second Harmony patch on it.
        /// </summary>
        static readonly HashSet<MethodBase> hooked = new HashSet<MethodBase>();
        /// <summary>
        /// Holds the IL hooks that Install creates for health decay, Grace and execution.
        /// </summary>
        static readonly List<ILHook> ilHooks = new List<ILHook>();
        /// <summary>
        /// Each entry is the passive's Skill wrapper, its Settings and a variant tag, "GRACE" or
        /// "FAVOUR", which Apply passes on to RecoveryKeyword.
        /// </summary>
        static readonly List<Tuple<SurvivorSettings.Skill, Settings, string>> recoveryPassives = new List<Tuple<SurvivorSettings.Skill, Settings, string>>();
        /// <summary>
        /// Caches a definition's original recoverable-health tooltip the first time RecoveryKeyword
        /// runs. After that run the native tokens are stripped, so later Apply runs could not read
        /// the text again.
        /// </summary>
        static readonly Dictionary<SkillDef, string> nativeRecoveryTooltips = new Dictionary<SkillDef, string>();
        static Harmony harmony;
        static ItemIndex graceItem, favourItem;
        static BuffDef recoverBuff, attackBuff, hauntBuff;
        /// <summary>
        /// The state whose hooked method is running on this thread; BeforeProjectile, BeforeOverlap
        /// and BeforeBlast use it to know which skill is firing. EndState restores the previous
        /// value, so nested hooked calls unwind correctly.
        /// </summary>
        [ThreadStatic] static EntityState active;
        /// <summary>
        /// Context flags set by a prefix and reset by a finalizer around a single game call. A hook
        /// deeper in the same call can then tell regeneration stacks from heal stacks, or a kill
        /// reward from normal soul gain.
        /// </summary>
        [ThreadStatic] static bool convertingRegen, awardingKill;
        /// <summary>
        /// Live area projectiles per owner body, used to cap instances; entries vanish with the
        /// body, so no cleanup is needed.
        /// </summary>
        static readonly ConditionalWeakTable<CharacterBody, ProjectileList> areas = new ConditionalWeakTable<CharacterBody, ProjectileList>();
        /// <summary>
        /// Haunt stacks that this code damages itself, per dot controller; only filled for stacks
        /// applied by an Acolyte.
        /// </summary>
        static readonly ConditionalWeakTable<DotController, HauntData> haunts = new ConditionalWeakTable<DotController, HauntData>();
        /// <summary>
        /// Per-body values that one hook writes and a later hook reads, such as damage before the
        /// echo bonus and whether decay suppression must be undone.
        /// </summary>
        static readonly ConditionalWeakTable<CharacterBody, BodyData> bodyData = new ConditionalWeakTable<CharacterBody, BodyData>();
        sealed class Settings
        {
            /// <summary>
            /// Styled phrase reused in generated descriptions; RecoveryLabel replaces it with the
            /// style found in the game's own text, falling back to cIsHealing.
            /// </summary>
            internal string Section, RecoveryWord = "<style=cIsHealing>recoverable health</style>";
            internal readonly Dictionary<string, ConfigEntry<float>> F = new Dictionary<string, ConfigEntry<float>>();
            internal readonly Dictionary<string, ConfigEntry<int>> I = new Dictionary<string, ConfigEntry<int>>();
            internal readonly Dictionary<string, ConfigEntry<bool>> B = new Dictionary<string, ConfigEntry<bool>>();
        }
        /// <summary>
        /// Everything known about one loaded skill: its index, settings wrapper, extra options,
        /// original description and the projectile prefabs used to recognise its spawned
        /// projectiles.
        /// </summary>
        sealed class Profile
        {
            internal int Index;
            internal SurvivorSettings.Skill Skill;
            internal Settings Options;
            internal string Text;
            /// <summary>
            /// Native damage as a percentage, e.g. a state damageCoefficient of 2.5 is stored as
            /// 250.
            /// </summary>
            internal float NativeDamage;
            /// <summary>
            /// Prefabs compared by name in BeforeProjectileStart; EmpoweredProjectile is only set
            /// for Soul Storm, whose reactivation spawns a different prefab.
            /// </summary>
            internal GameObject Projectile, EmpoweredProjectile;
            /// <summary>
            /// Extra definitions that ForDefinition also maps to this profile, besides
            /// Skill.Definition.
            /// </summary>
            internal readonly List<SkillDef> Aliases = new List<SkillDef>();
        }
        /// <summary>
        /// Previous restores `active` when the hooked method ends. Saved keeps only the original
        /// values of static fields, because instance fields belong to the state object itself.
        /// </summary>
        sealed class Scope { internal EntityState Previous; internal readonly List<Tuple<FieldInfo, object>> Saved = new List<Tuple<FieldInfo, object>>(); }
        sealed class ProjectileList { internal readonly List<RoR2.Projectile.ProjectileController> Values = new List<RoR2.Projectile.ProjectileController>(); }
        /// <summary>
        /// Added to area projectiles on the server. Index records which skill spawned the
        /// projectile, and Registered makes sure it is added to the cap list only once, since
        /// BeforeProjectileStart can run twice for one projectile.
        /// </summary>
        sealed class AreaMarker : MonoBehaviour { internal int Index; internal bool Registered; }
        /// <summary>
        /// Original stockToConsume and requiredStock of a shared SkillDef, put back by EndPayment
        /// after OnExecute.
        /// </summary>
        sealed class Payment { internal SkillDef Def; internal int Consume, Required; }
        /// <summary>
        /// DamageWithoutEcho is the body damage before the echo bonus. The two sprint fields let
        /// AfterStats spot and undo a multiplier that still carries the last echo bonus.
        /// DecaySuppressed means AfterSwap lowered the depletion counter and BeforeUnswap owes it
        /// back.
        /// </summary>
        sealed class BodyData { internal float DamageWithoutEcho, SprintWithoutEcho, SprintWithEcho; internal bool DecaySuppressed; }
        /// <summary>
        /// Stack is the game's own dot stack object, compared by reference. Timer is the time built
        /// up towards the next damage tick.
        /// </summary>
        sealed class HauntTick { internal CharacterBody Attacker; internal object Stack; internal float Timer; }
        sealed class HauntData { internal readonly List<HauntTick> Ticks = new List<HauntTick>(); }
        sealed class HauntApplication { internal CharacterBody Attacker; }
        /// <summary>
        /// Stacks taken out of the dot list for the length of one EvaluateDotStacksForType call.
        /// </summary>
        sealed class HauntEvaluation { internal readonly List<object> Hidden = new List<object>(); }
        /// <summary>
        /// Looks the type up in the game assembly by full name and returns null when it is not
        /// there.
        /// </summary>
        static Type GameType(string name) => typeof(EntityState).Assembly.GetType(name);
        /// <summary>
        /// Builds a throwaway instance of a state so that its default field values can be read as
        /// native values; null when the type is missing.
        /// </summary>
        static object Sample(string name) { var type = GameType(name); return type == null ? null : EntityStateCatalog.InstantiateState(type); }
        /// <summary>
        /// Reads a field or property and converts it to float; a null object, missing member or
        /// non-numeric value gives the fallback. E.g. N(null, "damageCoefficient", 1) returns 1.
        /// </summary>
        static float N(object obj, string key, float fallback = 0) => Read(obj, key) is IConvertible number ? number.ToSingle(CultureInfo.InvariantCulture) : fallback;
        /// <summary>
        /// Accepts either a GameObject or any object that exposes a gameObject member, such as a
        /// component.
        /// </summary>
        static GameObject Asset(object obj) => obj as GameObject ?? Read(obj, "gameObject") as GameObject;
        /// <summary>
        /// Returns null both for a missing body and for a type name the game assembly lacks.
        /// </summary>
        static Component Controller(CharacterBody body, string name) { var type = body ? GameType(name) : null; return type == null ? null : body.GetComponent(type); }
        static Component Form(CharacterBody body) => Controller(body, "RoR2.AcolyteFormController");
        static bool IsAcolyte(CharacterBody body) => body && prefab && body.bodyIndex == prefab.bodyIndex;
        /// <summary>
        /// True only when the form controller exists and its isReaperForm member reads as true; any
        /// missing piece gives false.
        /// </summary>
        static bool IsDark(CharacterBody body) { var form = Form(body); return form != null && Read(form, "isReaperForm") is bool value && value; }
        static bool IsEcho(CharacterBody body) { var form = Form(body); return form != null && Read(form, "isEchoForm") is bool value && value; }
        static bool Has(CharacterBody body, ItemIndex item) => body && body.inventory && item != ItemIndex.None && body.inventory.GetItemCountEffective(item) > 0;
        /// <summary>
        /// Finds the body a state acts for. A state on an Acolyte body gives that body; otherwise
        /// the owner comes from a tether controller's ownerRoot or else from a projectile
        /// controller, so tether and bola states count as Acolyte skills. Without an owner the
        /// state's own body is returned, which may be null or another survivor.
        /// </summary>
        static CharacterBody Body(EntityState state)
        {
            if (state?.outer == null) return null;
            var direct = state.outer.GetComponent<CharacterBody>();
            if (IsAcolyte(direct)) return direct;
            var tether = state.outer.GetComponent(GameType("RoR2.ReaperTetherController"));
            var owner = Read(tether, "ownerRoot") as GameObject;
            var projectile = state.outer.GetComponent<RoR2.Projectile.ProjectileController>();
            if (!owner && projectile) owner = projectile.owner;
            return owner ? owner.GetComponent<CharacterBody>() : direct;
        }
        /// <summary>
        /// Null unless the state resolves to an Acolyte body, so other characters running the same
        /// shared state types keep native values.
        /// </summary>
        static Profile ForState(EntityState state) => state == null || !IsAcolyte(Body(state)) ? null : ForType(state.GetType());
        /// <summary>
        /// Maps a state type to a skill index: an exact activation-state match comes first, then
        /// name and namespace rules for sub-states. The order of the rules matters, since
        /// BackpackWeapon namespaces also contain "Acolyte". E.g. a type named ReaperActivate in
        /// Acolyte.Backpack maps to 11, other types there map to 12, and a Blade type in
        /// Acolyte.Weapon maps to 0. An unmapped type (-1) or an index with no profile gives null.
        /// </summary>
        static Profile ForType(Type type)
        {
            foreach (var profile in profiles.Values) if (profile.Skill.StateType == type) return profile;
            var name = type.Name;
            var ns = type.Namespace ?? "";
            int index = ns.Contains("BackpackWeapon") ? 12
                : ns.Contains("Acolyte.Backpack") ? name == "ReaperActivate" ? 11 : 12
                : ns.Contains("Acolyte.Weapon") && name.Contains("Blade") ? 0
                : ns.Contains("Acolyte") && (name == "BladeCatch" || name == "JavelinCatch" || name == "JavelinDash") ? 7
                : name == "SoulStorm" || name == "ReactivateSoulStorm" || name == "SoulStormDash" || name == "SoulStormDashArrival" ? 8
                : name == "Sacrifice" || ns.Contains("Acolyte.Sacrifice") ? 9
                : name == "TransformBackpack" ? 12
                : ns.Contains("ReaperTetherController") || type.DeclaringType?.Name == "ReaperTetherController" ? 4
                : type.DeclaringType?.Name == "BolaProjectileController" ? 2 : -1;
            return profiles.TryGetValue(index, out var found) ? found : null;
        }
        /// <summary>
        /// Reads through ConfigManager.Get, the value currently in effect, rather than the entry's
        /// raw Value.
        /// </summary>
        static float F(Settings s, string key) => Config.ConfigManager.Get(s.F[key]);
        static int I(Settings s, string key) => Config.ConfigManager.Get(s.I[key]);
        static bool B(Settings s, string key) => Config.ConfigManager.Get(s.B[key]);
        /// <summary>
        /// Binds through SurvivorSettings under the section of s and stores the entry under the
        /// same key, which is the key later passed to F.
        /// </summary>
        static void Float(Settings s, string key, float value, float native, string text, float minimum = 0) => s.F[key] = SurvivorSettings.Float(s.Section, key, value, native, text, minimum);
        static void Int(Settings s, string key, int value, int native, string text, int minimum = 0) => s.I[key] = SurvivorSettings.Int(s.Section, key, value, native, text, minimum);
        static void Bool(Settings s, string key, bool value, bool native, string text) => s.B[key] = SurvivorSettings.Bool(s.Section, key, value, native, text);
        /// <summary>
        /// Only binds the startup switches; the real setup waits in Load until the game finishes
        /// loading, and is never scheduled when the master switch is off.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();
            enabled = Config.ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Acolyte changes. Restart to apply. Vanilla: False.");
            statsEnabled = Config.ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Acolyte stat changes. Restart to apply. Vanilla: False.");
            generalEnabled = Config.ConfigManager.BindStartupBool(Root + " - Recoverable Health", "Changes Enabled", true, "Enable recoverable health changes. Restart to apply. Vanilla: False.");
            graceEnabled = Config.ConfigManager.BindStartupBool(Root + " - Nkuhanas Grace", "Changes Enabled", true, "Enable N'kuhana's Grace changes. Restart to apply. Vanilla: False.");
            favourEnabled = Config.ConfigManager.BindStartupBool(Root + " - Nkuhanas Favour", "Changes Enabled", true, "Enable N'kuhana's Favour changes. Restart to apply. Vanilla: False.");
            for (int i = 0; i < Names.Length; i++) switches[i] = Config.ConfigManager.BindStartupBool(Root + " - " + Names[i], "Changes Enabled", true, "Enable " + Names[i] + " changes. Restart to apply. Vanilla: False.");
            if (enabled.Value) RoR2Application.onLoad += Load;
        }
        /// <summary>
        /// Reduces a localized name to lowercase letters and digits, so "N'kuhana's Grace" becomes
        /// "nkuhanasgrace", which can be compared against the titles built from Names.
        /// </summary>
        static string Title(string token) => Regex.Replace(Language.GetString(token), "[^A-Za-z0-9]", "").ToLowerInvariant();
        /// <summary>
        /// Builds the settings, installs hooks and applies them once. Any exception outside the
        /// per-skill loop stops the rest and is only logged, so the game keeps its native
        /// behaviour.
        /// </summary>
        static void Load()
        {
            try
            {
                // Without the body prefab IsAcolyte could never match, so the throw abandons setup
                // before anything is patched.
                prefab = BodyCatalog.FindBodyPrefab("AcolyteBody")?.GetComponent<CharacterBody>();
                if (!prefab) throw new InvalidOperationException("Acolyte body was not found.");
                harmony = new Harmony("quameTia.sybeVia.Survivors.Acolyte");
                graceItem = ItemCatalog.FindItemIndex("StealBackHealth");
                favourItem = ItemCatalog.FindItemIndex("ConvertHealingToAttackSpeed");
                recoverBuff = FindBuff("AcoStealBackHealthBuff");
                attackBuff = FindBuff("AcoAttackSpeed");
                hauntBuff = FindBuff("Haunted");
                // Dark-form stats are bound together with normal stats, under the same switch.
                if (statsEnabled.Value)
                {
                    stats = new SurvivorSettings.Stats(StatsRoot, prefab);
                    BindDarkStats();
                }
                if (generalEnabled.Value)
                {
                    general = new Settings { Section = Root + " - Recoverable Health" };
                    Float(general, "Decay Per Second (%)", 1, 1, "Maximum health lost from recoverable health each second.");
                    Bool(general, "Allow Healing From Other Sources", false, false, "Allow normal healing to restore recoverable health.");
                }
                if (graceEnabled.Value) grace = BindPassive(false);
                if (favourEnabled.Value) favour = BindPassive(true);
                // Skill definitions that have an activation state, taken once and searched for
                // each skill.
                var allSkills = SkillCatalog.allSkillDefs.Where(d => d && d.activationState.stateType != null).ToArray();
                // Each skill has its own try, so one that fails to resolve is logged and skipped
                // while the others still load.
                foreach (var i in Enumerable.Range(0, Names.Length))
                {
                    if (!switches[i].Value) continue;
                    try
                    {
                        var type = GameType(StateNames[i]);
                        var title = Regex.Replace(Names[i], "[^A-Za-z0-9]", "").ToLowerInvariant();
                        // Several definitions can share an activation state, so the one whose
                        // localized name matches the skill name is preferred, and any definition
                        // with that state is the fallback.
                        var def = allSkills.FirstOrDefault(d => d.activationState.stateType == type && Title(d.skillNameToken) == title) ?? allSkills.FirstOrDefault(d => d.activationState.stateType == type);
                        // Blade Dash (index 7) may have no definition of its own, so one is
                        // created with the dash state and given a name token, which lets it carry
                        // settings and description text.
                        if (!def && i == 7)
                        {
                            def = ScriptableObject.CreateInstance<SkillDef>();
                            def.activationState = new SerializableEntityStateType(type);
                            def.skillNameToken = "MELREVEX_ACOLYTE_BLADE_DASH_NAME";
                            def.skillDescriptionToken = "MELREVEX_ACOLYTE_BLADE_DASH_DESCRIPTION";
                            SurvivorSettings.SetText(def.skillNameToken, () => "Blade Dash");
                        }
                        if (!def) throw new InvalidOperationException("Skill definition was not found: " + StateNames[i]);
                        // The section name and the switch come from the same index, so the
                        // settings of profile i land under the Names[i] section.
                        var profile = new Profile { Index = i, Skill = new SurvivorSettings.Skill("Survivors - 20 Acolyte - " + Names[i], def, type, switches[i]), Text = Language.GetString(def.skillDescriptionToken), Options = new Settings { Section = Root + " - " + Names[i] } };
                        // Reads the recovery phrase's style from the native description before it
                        // gets replaced.
                        profile.Options.RecoveryWord = RecoveryLabel(profile.Text);
                        Bind(profile);
                        // Marked loaded only after Bind finishes, so a skill that throws during
                        // binding is not marked loaded.
                        profile.Skill.Loaded = true;
                        profiles[i] = profile;
                        // The description is a callback, so it reflects current settings each time
                        // the text is requested.
                        SurvivorSettings.SetDescription(profile.Skill, def.skillDescriptionToken, () => Description(profile));
                        // When the skill has no proc setting, 1 is reported as its proc
                        // coefficient.
                        LookingGlassSkillStats.Register(def, () => Extra(profile), () => profile.Skill.Proc == null ? 1 : Config.ConfigManager.Get(profile.Skill.Proc));
                    }
                    catch (Exception error) { Log.Warning("Acolyte " + Names[i] + " changes could not be loaded: " + error); }
                }
                // Install must come first: Apply relies on the profiles that are already bound,
                // and the hooks then read those settings on every call.
                Install();
                Apply();
                Config.ConfigManager.EffectiveSettingsChanged += Apply;
            }
            catch (Exception error) { Log.Warning("Acolyte changes could not be loaded: " + error); }
        }
        static BuffDef FindBuff(string name) => BuffCatalog.buffDefs.FirstOrDefault(b => b && b.name == name);
        /// <summary>
        /// Binds one passive's settings and registers its tooltips. Favour defaults the
        /// damage-taken and attack-speed features to 0, which turns them off, while Grace keeps 40%
        /// and 1% as native.
        /// </summary>
        static Settings BindPassive(bool isFavour)
        {
            var s = new Settings { Section = Root + (isFavour ? " - Nkuhanas Favour" : " - Nkuhanas Grace") };
            Float(s, "Damage Taken Added To Recoverable Health (%)", isFavour ? 0 : 40, isFavour ? 0 : 40, "Damage taken added to recoverable health.");
            Float(s, "Attack Speed Per Recoverable Health (%)", isFavour ? 0 : 1, isFavour ? 0 : 1, "Attack speed gained per 1% of maximum health held as recoverable health.");
            // Favour records a native value of 20 here, which AfterStats subtracts back out, so
            // the number stands for Favour's total armour rather than an extra.
            Float(s, "Armour Increase", 0, isFavour ? 20 : 0, "Additional armour while using this passive.", -10000);
            if (!isFavour) Float(s, "Damage To Healing (%)", 6.5f, 6.5f, "Skill damage converted into healing from stored recoverable health, scaled by proc coefficient. Requires and consumes that reserve; cannot heal more than the stored amount. Does not grant lifesteal.");
            else
            {
                Int(s, "Flat Attack Speed Stacks From Healing", 1, 1, "Extra attack speed stacks granted by each heal.");
                Float(s, "Stacks Per 1% Maximum Health Healed", 1.5f, 1.5f, "Attack speed stacks gained per 1% of maximum health healed, before diminishing returns.");
                Float(s, "Health Regen To Permanent Stacks", 2.5f, 2.5f, "Health regeneration multiplier used to calculate permanent stacks, before diminishing returns.");
            }
            // Matches passives by localized title, accepting both the "favour" and "favor"
            // spellings; every matching definition gets the same Settings object.
            var definitions = SkillCatalog.allSkillDefs.Where(d => d && (isFavour ? Title(d.skillNameToken).Contains("nkuhanasfavour") || Title(d.skillNameToken).Contains("nkuhanasfavor") : Title(d.skillNameToken).Contains("nkuhanasgrace"))).ToArray();
            if (definitions.Length == 0) Log.Warning("Acolyte: could not find the " + (isFavour ? "Favour" : "Grace") + " passive description.");
            foreach (var definition in definitions)
            {
                // Overwritten for each matching definition, so the last one's style is kept.
                s.RecoveryWord = RecoveryLabel(Language.GetString(definition.skillDescriptionToken));
                // Passives may have no activation state, so Idle fills in a type for the Skill
                // wrapper.
                var skill = new SurvivorSettings.Skill(s.Section, definition, definition.activationState.stateType ?? typeof(Idle), isFavour ? favourEnabled : graceEnabled);
                SurvivorSettings.SetDescription(skill, definition.skillDescriptionToken, () => PassiveDescription(s, isFavour));
                ++passiveDescriptions;
                recoveryPassives.Add(Tuple.Create(skill, s, isFavour ? "FAVOUR" : "GRACE"));
                LookingGlassSkillStats.Register(definition, () => isFavour ? "\nBase Stacks Per Heal: " + SurvivorSettings.Utility(I(s, "Flat Attack Speed Stacks From Healing").ToString()) + "\nStacks Per 1% Healed: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(s, "Stacks Per 1% Maximum Health Healed"))) + "\nRegen Conversion: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(s, "Health Regen To Permanent Stacks")) + "x") : RecoveryExtra(s, false));
            }
            return s;
        }
        /// <summary>
        /// Binds 20 dark-form stats: each of the 10 pairs gets a base and a per-level entry. Values
        /// come from the body swap controller when it has the field, otherwise from the prefab.
        /// Armour may go to -10000 and the others not below 0.
        /// </summary>
        static void BindDarkStats()
        {
            var controller = Controller(prefab, "RoR2.AcolyteBodySwapController");
            string[,] pairs = {
                {"MaxHealth","Health"},{"MaxShield","Shield"},{"Regen","Health Regen"},{"Damage","Damage"},{"Armor","Armour"},
                {"MoveSpeed","Move Speed"},{"AttackSpeed","Attack Speed"},{"Crit","Critical Chance"},{"JumpPower","Jump Power"},{"Acceleration","Acceleration"}
            };
            foreach (var prefix in new[] { "base", "level" })
                for (int i = 0; i < pairs.GetLength(0); i++)
                {
                    var key = prefix + pairs[i, 0];
                    var value = N(controller, key, N(prefab, key));
                    darkStats[key] = SurvivorSettings.Float("Survivor-Stats - 20 Acolyte - Anima Harvester", pairs[i, 1] + (prefix == "base" ? "" : " Per Level"), value, value, "Anima Harvester " + pairs[i, 1].ToLowerInvariant() + (prefix == "base" ? "." : " gained per level."), key.EndsWith("Armor") ? -10000 : 0);
                }
        }
        /// <summary>
        /// Binds every setting for one skill, with branches by index. The defaults passed in are
        /// the changed values and the native values come from sampled states or prefabs, so each
        /// entry can report its vanilla value.
        /// </summary>
        static void Bind(Profile p)
        {
            int i = p.Index; var skill = p.Skill; var o = p.Options;
            // Projectile skills resolve their prefab early; the speed block below reads it again.
            if (i == 1 || i == 2 || i == 3 || i == 5 || i == 6) p.Projectile = Asset(Read(skill.Sample, "projectilePrefab"));
            // Only Blade Slice (0) and Soul Jar (3) pass overrides to the shared binder; every
            // other skill passes null for both.
            skill.Bind(i == 3 ? 5f : i == 0 ? 8f : (float?)null, i == 0 ? 3 : (int?)null);
            // Some skills deal damage in a later state than their activation state (Blade Dash on
            // catch, Sacrifice, Soul Storm), so native damage is sampled from that state.
            object typed = i == 7 ? Sample("EntityStates.Acolyte.BladeCatch") : i == 9 ? Sample("EntityStates.Acolyte.Weapon.Sacrifice") : i == 8 ? Sample("EntityStates.LilReaper.Weapon.SoulStorm") : skill.Sample;
            p.NativeDamage = N(typed, "damageCoefficient", 1) * 100;
            // Skills 0 to 9 except Harrowing Chains get a damage entry; the second argument is the
            // changed default, and null keeps native. Chains binds its own fixed 250% entry below.
            if (i < 10 && i != 4)
                skill.BindDamage(p.NativeDamage, i == 2 ? 100f : i == 3 ? 200f : i == 5 ? 40f : i == 6 || i == 7 ? 400f : i == 8 ? 100f : (float?)null, i == 0 ? 1 : N(typed, "procCoefficient", 1), i == 5 || i == 8);
            if (i == 0)
            {
                // Quickstrike runs in its own state, so its native damage and proc are sampled
                // from it.
                var third = Sample("EntityStates.Acolyte.Weapon.BladeSprintStrike");
                Float(o, "Third Slash Damage (%)", N(skill.Sample, "comboFinisherDamageCoefficient", 1.5f) * 100, N(skill.Sample, "comboFinisherDamageCoefficient", 1.5f) * 100, "Damage dealt by the third slash.");
                Float(o, "Quickstrike Damage (%)", 200, N(third, "damageCoefficient", 2) * 100, "Damage per Quickstrike hit.");
                Float(o, "Quickstrike Proc Coefficient", 0.7f, N(third, "procCoefficient", 0.7f), "Proc coefficient per Quickstrike hit.");
            }
            if (i == 1) Float(o, "Execution Threshold (%)", 25, 25, "Execute enemies below this percentage of health.");
            if (i == 2)
            {
                var projectileController = p.Projectile ? p.Projectile.GetComponent(GameType("RoR2.Projectile.BolaProjectileController")) : null;
                var soul = Asset(Read(projectileController, "soulPrefab"));
                var extracted = soul ? soul.GetComponent(GameType("RoR2.AcolyteExtractedSoulController")) : null;
                Int(o, "Maximum Targets", 5, (int)N(Sample("RoR2.Projectile.BolaProjectileController+GatherState"), "maxTargets", 5), "Maximum enemies gathered by a bola.");
                Float(o, "Extracted Soul HP (%)", 30, 30, "Extracted soul health as a percentage of the original body's maximum health.");
                Float(o, "Extracted Soul Damage (%)", 200, N(extracted, "returnDamageCoefficient", 0.5f) * 100, "Damage returned to the original body as a percentage of damage dealt to its soul.");
                Float(o, "Soul Extraction Duration", 12, N(extracted, "soulDuration", 3), "Seconds an extracted soul remains separated.");
                Float(o, "Soul Damage Proc Coefficient Modifier", 1, N(extracted, "returnProcCoefficient", .5f), "Proc coefficient multiplier for damage returned through a soul.");
            }
            // Binds projectile speed wherever a prefab was found; only Javelin (6) changes the
            // default, to 120 m/s.
            if (i == 2 || i == 3 || i == 5 || i == 6 || i == 1)
            {
                p.Projectile = Asset(Read(skill.Sample, "projectilePrefab"));
                if (!p.Projectile && i == 3) p.Projectile = Asset(Read(skill.Sample, "projectilePrefab"));
                if (p.Projectile) BindSpeed(skill, p.Projectile, i == 6 ? 120f : (float?)null);
            }
            // Soul Jar's Haunt and Wight options. Haunt moves from 16.66% every .333 s to 25%
            // every .5 s, and the interval has a minimum of .001 because BeforeHauntTick removes
            // one interval from its timer per damage tick.
            if (i == 3) { Float(o, "Haunt Duration", 8, 8, "Haunt duration in seconds."); Float(o, "Haunt Damage (%)", 25, 16.66f, "Damage per Haunt tick as a percentage of base damage."); Float(o, "Haunt Damage Interval", .5f, .333f, "Seconds between Haunt damage ticks.", .001f); Bool(o, "Haunt Can Be Lethal", false, false, "Allow Haunt damage to kill enemies."); Float(o, "Wight Seeking Range", 128, 40, "Maximum distance Wights can seek a target, in metres."); Float(o, "Wight Damage (%)", 50, 100, "Wight damage as a percentage of base damage."); Bool(o, "Wight Can Be Lethal", false, false, "Allow Wights to kill enemies."); }
            // Chains get a fixed 250% impact entry, and that same entry is stored under "Impact
            // Damage (%)" so BeforeState and Description can read it with F.
            if (i == 4)
            {
                Int(o, "Chains Released", 5, (int)N(skill.Sample, "maxChains", 5), "Maximum chains released per cast.");
                skill.BindDamage(250, 250, 1, false);
                o.F["Impact Damage (%)"] = skill.Damage;
            }
            // Blade Sling: the lifetime defaults to the prefab's own lifetime, with -1 when none
            // is found. BeforeProjectileStart turns any negative lifetime into infinity, and a cap
            // of -1 means no limit.
            if (i == 5) { skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", .2f, .2f, "Seconds between blade damage hits.", .001f); Bool(o, "Stun On Hit", true, false, "Stun enemies damaged by the spinning blade."); var life = N(projectileLifetime(p.Projectile), "lifetime", -1); Float(o, "AOE Duration", life, life, "Blade lifetime in seconds. -1 lasts until the blade is caught or removed.", -1); Int(o, "Maximum AOE Instances", -1, -1, "Maximum active blades per player. Remove the oldest when exceeded. -1 for unlimited.", -1); }
            // For Soul Storm the projectile comes from the storm state, not the activation state,
            // so its prefab and speed are bound here. Javelin reads its native radius from the
            // impact explosion, and Soul Storm from the state's blastRadius.
            if (i == 6 || i == 8)
            {
                var projectile = i == 8 ? Asset(Read(typed, "projectilePrefab")) : p.Projectile;
                if (i == 8) { p.Projectile = projectile; if (projectile) BindSpeed(skill, projectile); }
                var impact = projectile ? projectile.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>() : null;
                var native = i == 6 ? N(impact, "blastRadius", 11) : N(typed, "blastRadius", 10);
                skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", i == 6 ? 11 : native, native, "Explosion radius in metres.", 0);
                skill.Area = Config.ConfigManager.Bind(skill.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None, "Damage falloff from the centre. Vanilla: None.");
            }
            // Soul Storm's cast, reactivation and empowered storm settings. The empowered prefab
            // is sampled from the reactivation state so BeforeProjectileStart can tell the two
            // storms apart. Duration defaults to the prefab's lifetime, or 6 when none is found.
            if (i == 8) { Float(o, "Cast Damage (%)", 200, N(typed, "damageCoefficient", 2) * 100, "Damage dealt when the storm is cast."); skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", .3333f, .3333f, "Seconds between storm damage ticks.", .001f); Float(o, "Reactivation Blast Damage (%)", 300, N(Sample("EntityStates.LilReaper.Weapon.ReactivateSoulStorm"), "damageCoefficient", 3) * 100, "Damage dealt when the storm is reactivated."); Float(o, "Empowered Storm Damage (%)", 200, 200, "Damage per empowered storm tick."); Float(o, "Empowered Storm Interval", .1667f, .1667f, "Seconds between empowered storm damage ticks.", .001f); Float(o, "Empowered Storm Duration", 3.2f, 3.2f, "Empowered storm duration in seconds.", .001f); p.EmpoweredProjectile = Asset(Read(Sample("EntityStates.LilReaper.Weapon.ReactivateSoulStorm"), "projectilePrefab")); Int(o, "Maximum AOE Instances", -1, -1, "Maximum active storms per player. Remove the oldest when exceeded. -1 for unlimited.", -1); Float(o, "AOE Duration", N(projectileLifetime(p.Projectile), "lifetime", 6), N(projectileLifetime(p.Projectile), "lifetime", 6), "Storm duration in seconds.", .001f); }
            // The Litany threshold has a minimum of 1, since BeforeForm writes it into the form
            // controller's maximum.
            if (i == 9) { Int(o, "Convictions Gained", 2, (int)N(typed, "soulValue", 2), "Convictions gained when Sacrifice hits."); Int(o, "Extra Conviction On Kill", 1, 1, "Additional Convictions gained when Sacrifice kills its target."); Int(o, "Litany Threshold", 7, 7, "Convictions needed to unlock a Litany.", 1); }
            // Dark Summons and Anima Echo each get a healing rate and a conviction drain rate.
            // BeforeState multiplies the drain rate by the conviction maximum to get the Litany
            // duration.
            if (i == 11 || i == 12) { Float(o, "Damage To Healing (%)", i == 11 ? 38.5f : 15, i == 11 ? 38.5f : 25, "Damage returned as recoverable health healing during this Litany."); Float(o, "Seconds Per Conviction Lost", i == 11 ? 1.29f : 2, i == 11 ? 1.29f : 2, "Seconds between losing Convictions during this Litany.", .001f); }
            if (i == 11) Bool(o, "Pause Recoverable Health Decay", true, true, "Pause recoverable health decay during Dark Summons.");
            // Anima Echo: the echo slash states are sampled for native damage and proc, and the
            // personal stat bonuses all default to 0 apart from armour and damage.
            if (i == 12)
            {
                var native = Sample("EntityStates.Acolyte.BackpackWeapon.BackBladeCombo");
                skill.Proc = SurvivorSettings.Float(skill.Section, "Proc Coefficient", N(native, "procCoefficient", 1), N(native, "procCoefficient", 1), "Proc coefficient of echo attacks.");
                Float(o, "Echo Slash Damage (%)", 150, N(native, "damageCoefficient", 1.5f) * 100, "Damage dealt by each echo slash.");
                Float(o, "Echo Third Slash Damage (%)", 150, N(native, "comboFinisherDamageCoefficient", 1.5f) * 100, "Damage dealt by the echo's third slash.");
                Float(o, "Echo Quickstrike Damage Per Hit (%)", 200, N(Sample("EntityStates.Acolyte.BackpackWeapon.BackBladeSprintStrike"), "damageCoefficient", 2) * 100, "Damage per echo Quickstrike hit.");
                Float(o, "Echo Blade Dash Damage (%)", 400, N(Sample("EntityStates.Acolyte.BackpackWeapon.BackBladeCatch"), "damageCoefficient", 4) * 100, "Damage dealt by an echo Blade Dash.");
                Float(o, "Armour Gained", 20, 0, "Additional armour during Anima Echo.", -10000);
                Float(o, "Damage Gained (%)", 50, 0, "Additional personal damage during Anima Echo. Does not increase echo damage.");
                // Each name makes a "<name> Gained (%)" key, matching the keys AfterStats reads.
                foreach (var n in new[] { "Health", "Shield", "Attack Speed", "Move Speed", "Jump Power", "Acceleration", "Sprint Speed" }) Float(o, n + " Gained (%)", 0, 0, "Additional " + n.ToLowerInvariant() + " during Anima Echo.");
                Float(o, "Health Regen Gained", 0, 0, "Additional health regeneration during Anima Echo.");
                Float(o, "Critical Chance Gained (%)", 0, 0, "Additional critical strike chance during Anima Echo.");
                Int(o, "Extra Jumps", 0, 0, "Additional jumps during Anima Echo.");
                Bool(o, "Refresh Cooldowns On Cast", true, false, "Refresh skill stocks and cooldowns when Anima Echo activates.");
            }
        }
        /// <summary>
        /// The speed may live in desiredForwardSpeed or in maxVelocity, so the first component with
        /// a float of either name is used. A prefab with neither gets no speed setting, and the
        /// hooks then leave speed alone.
        /// </summary>
        static void BindSpeed(SurvivorSettings.Skill s, GameObject projectile, float? changed = null)
        {
            var native = projectile.GetComponents<Component>().FirstOrDefault(c => c && Read(c, "desiredForwardSpeed") is float);
            if (native) { var value = N(native, "desiredForwardSpeed", 0f); s.NativeProjectileSpeed = value; s.ProjectileSpeed = SurvivorSettings.Float(s.Section, "Projectile Speed (m/s)", changed ?? value, value, "Projectile speed in metres per second.", 0); return; }
            var curve = projectile.GetComponents<Component>().FirstOrDefault(c => c && Read(c, "maxVelocity") is float);
            if (curve) { var value = N(curve, "maxVelocity", 0f); s.NativeProjectileSpeed = value; s.ProjectileSpeed = SurvivorSettings.Float(s.Section, "Projectile Speed (m/s)", changed ?? value, value, "Projectile speed in metres per second.", 0); }
        }
        /// <summary>
        /// First component on the object whose type, or a base type, declares a lifetime field;
        /// null for a missing object.
        /// </summary>
        static Component projectileLifetime(GameObject obj) => obj ? obj.GetComponents<Component>().FirstOrDefault(c => c && Field(c.GetType(), "lifetime") != null) : null;
        /// <summary>
        /// Walks up the base types because DeclaredOnly with NonPublic would not see private fields
        /// declared on a base class.
        /// </summary>
        static FieldInfo Field(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null) return field;
            }
            return null;
        }
        /// <summary>
        /// A field takes priority over a property of the same name; static fields are read with a
        /// null target.
        /// </summary>
        static object Read(object obj, string name)
        {
            if (obj == null) return null;
            var field = Field(obj.GetType(), name);
            if (field != null) return field.GetValue(field.IsStatic ? null : obj);
            var property = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return property == null ? null : property.GetValue(obj);
        }
        /// <summary>
        /// Converts the value when its type differs, e.g. a float count written to an int field;
        /// Convert.ChangeType throws for types it cannot convert. Properties are set through their
        /// setter, private ones included, without conversion, and nothing happens when no member
        /// matches.
        /// </summary>
        static void Write(object obj, string name, object value)
        {
            if (obj == null) return;
            var field = Field(obj.GetType(), name);
            if (field != null) field.SetValue(field.IsStatic ? null : obj, field.FieldType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            else { var property = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); property?.GetSetMethod(true)?.Invoke(obj, new[] { value }); }
        }
        /// <summary>
        /// Searches each class up the hierarchy and returns the first method with the name whose
        /// parameter types match args exactly; with args null the first overload found is taken.
        /// </summary>
        static MethodInfo Method(Type type, string name, Type[] args = null)
        {
            for (; type != null; type = type.BaseType)
            {
                var matches = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(m => m.Name == name);
                var method = matches.FirstOrDefault(m => args == null || m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args));
                if (method != null) return method;
            }
            return null;
        }
        /// <summary>
        /// A missing target is logged and skipped, so game changes disable single hooks instead of
        /// all of them.
        /// </summary>
        static void Patch(Type type, string name, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            var original = Method(type, name, args); if (original == null) { Log.Warning("Acolyte hook unavailable: " + type?.FullName + "." + name); return; }
            harmony.Patch(original, prefix == null ? null : new HarmonyMethod(typeof(Acolyte), prefix), postfix == null ? null : new HarmonyMethod(typeof(Acolyte), postfix), null, finalizer == null ? null : new HarmonyMethod(typeof(Acolyte), finalizer));
        }
        /// <summary>
        /// Registers every patch and IL hook, each group only when its settings or profiles exist.
        /// It has to run after the profiles are built, because the hook targets are chosen by which
        /// indices are present.
        /// </summary>
        static void Install()
        {
            Patch(typeof(CharacterBody), "RecalculateStats", "BeforeStats", "AfterStats");
            Patch(typeof(CharacterBody), "FixedUpdate", null, "AfterBodyUpdate");
            if (general != null)
            {
                var decay = Method(typeof(HealthComponent), "ServerFixedUpdate");
                if (decay != null) ilHooks.Add(new ILHook(decay, DecayIL));
                // Only the public three-parameter Heal overload is patched; First throws when none
                // exists, and Load's outer catch then stops the rest of the setup.
                var heal = typeof(HealthComponent).GetMethods(BindingFlags.Instance | BindingFlags.Public).First(m => m.Name == "Heal" && m.GetParameters().Length == 3);
                harmony.Patch(heal, prefix: new HarmonyMethod(typeof(Acolyte), "BeforeHeal"));
            }
            if (grace != null)
            {
                var type = GameType("RoR2.Items.StealBackHealthBehaviour");
                // The same IL rewrite goes into all three item methods, so every place they read
                // the Grace statics gets the Acolyte values.
                foreach (var name in new[] { "OnDamageDealtServer", "OnTakeDamageServer", "FixedUpdate" }) ilHooks.Add(new ILHook(Method(type, name), GraceIL));
            }
            if (favour != null)
            {
                Patch(GameType("RoR2.Items.ConvertHealingToAttackSpeedBehavior"), "GetAttackSpeedBuffCountForHeal", "BeforeHealStacks");
                // The finalizer clears the regen flag even when the game method throws.
                Patch(GameType("RoR2.Items.ConvertHealingToAttackSpeedBehavior"), "RecalculateBaseAttackSpeedBuffCount", "BeforeRegenStacks", null, "EndRegenStacks");
                RoR2.GlobalEventManager.onServerDamageDealt += OnDamageDealt;
            }
            // Form healing and body swap hooks are shared by both Litanies.
            if (profiles.ContainsKey(11) || profiles.ContainsKey(12))
            {
                Patch(GameType("RoR2.AcolyteFormController"), "get_regainPercentOfDealtDamage", null, "AfterFormHealing");
                Patch(GameType("RoR2.AcolyteBodySwapController"), "SwapBodyInternal", null, "AfterSwap");
                Patch(GameType("RoR2.AcolyteBodySwapController"), "UnswapBodyInternal", "BeforeUnswap");
            }
            if (profiles.ContainsKey(9))
            {
                Patch(GameType("RoR2.AcolyteFormController"), "Awake", "BeforeForm");
                Patch(GameType("RoR2.AcolyteFormController"), "AddSouls", "BeforeAddSouls");
                Patch(GameType("RoR2.AcolyteFormController"), "OnKilledOtherServer", "BeforeSoulKill", null, "EndSoulKill");
            }
            // Every concrete non-generic state in the Acolyte and LilReaper namespaces, plus the
            // states nested in the bola and tether controllers.
            var types = typeof(EntityState).Assembly.GetTypes().Where(t => !t.IsAbstract && !t.ContainsGenericParameters && typeof(EntityState).IsAssignableFrom(t) && (t.Namespace?.StartsWith("EntityStates.Acolyte", StringComparison.Ordinal) == true || t.Namespace?.StartsWith("EntityStates.LilReaper", StringComparison.Ordinal) == true || t.DeclaringType?.Name == "BolaProjectileController" || t.DeclaringType?.Name == "ReaperTetherController"));
            foreach (var type in types)
            {
                // Only types that map to a loaded profile get patched.
                if (ForType(type) == null) continue;
                // Patches the listed lifecycle and firing methods down the whole inheritance chain
                // up to EntityState, so inherited implementations are wrapped too. The finalizer
                // restores state even if the game method throws.
                for (var current = type; current != null && current != typeof(EntityState); current = current.BaseType)
                    foreach (var method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == "OnEnter" || m.Name == "OnExit" || m.Name == "FixedUpdate" || m.Name == "Fire" || m.Name == "FireProjectile" || m.Name == "OnProjectileFiredLocal" || m.Name == "ModifyOverlapAttack"))
                        if (!method.ContainsGenericParameters && hooked.Add(method)) harmony.Patch(method, new HarmonyMethod(typeof(Acolyte), "BeforeState"), new HarmonyMethod(typeof(Acolyte), "AfterState"), null, new HarmonyMethod(typeof(Acolyte), "EndState"));
            }
            if (profiles.Count > 0)
            {
                // Stock and payment hooks run for every SkillDef, so each one first checks
                // ForDefinition and IsAcolyte.
                Patch(typeof(SkillDef), "GetRechargeStock", null, "AfterRecharge");
                Patch(typeof(SkillDef), "HasRequiredStockAndDelay", null, "AfterRequired");
                Patch(typeof(SkillDef), "OnExecute", "BeforePayment", null, "EndPayment");
                Patch(typeof(RoR2.Projectile.ProjectileController), "Start", "BeforeProjectileStart");
                // The same postfix also runs after DispatchOnInitialized, so BeforeProjectileStart
                // can run twice on one projectile; AreaMarker.Registered stops it being counted
                // twice.
                var projectileStart = Method(typeof(RoR2.Projectile.ProjectileController), "DispatchOnInitialized");
                if (projectileStart != null) harmony.Patch(projectileStart, postfix: new HarmonyMethod(typeof(Acolyte), "BeforeProjectileStart"));
                Patch(typeof(RoR2.Projectile.ProjectileManager), "FireProjectile", "BeforeProjectile", null, null, new[] { typeof(RoR2.Projectile.FireProjectileInfo) });
                Patch(typeof(OverlapAttack), "Fire", "BeforeOverlap", null, null, new[] { typeof(List<HurtBox>) });
                Patch(typeof(BlastAttack), "Fire", "BeforeBlast", null, null, Type.EmptyTypes);
            }
            if (profiles.ContainsKey(2))
            {
                Patch(GameType("RoR2.AcolyteExtractedSoulController"), "OnOriginBodyChanged", "BeforeSoul");
                Patch(GameType("RoR2.AcolyteExtractedSoulController"), "OnIncomingDamageServer", "BeforeSoul");
                CharacterBody.onBodyStartGlobal += OnBodyStart;
            }
            if (profiles.ContainsKey(3))
            {
                // The AddDot overload with the most parameters is chosen, and BeforeHaunt finds
                // its arguments by type and name, not by position.
                var add = typeof(DotController).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Where(m => m.Name == "AddDot").OrderByDescending(m => m.GetParameters().Length).First();
                harmony.Patch(add, new HarmonyMethod(typeof(Acolyte), "BeforeHaunt"), new HarmonyMethod(typeof(Acolyte), "AfterHaunt"));
                Patch(typeof(DotController), "FixedUpdate", "BeforeHauntTick");
                Patch(typeof(DotController), "EvaluateDotStacksForType", "BeforeHauntEvaluation", "AfterHauntEvaluation", "EndHauntEvaluation");
                Patch(GameType("RoR2.WightLauncher"), "SpawnWightProjectile", "BeforeWight");
            }
            // Execution threshold reads inside TakeDamageProcess are rewritten only when
            // Torrential Slash is loaded.
            if (profiles.ContainsKey(1)) ilHooks.Add(new ILHook(Method(typeof(HealthComponent), "TakeDamageProcess"), ExecuteIL));
        }
        /// <summary>
        /// Linear search over at most 13 profiles; a definition matches by identity or through
        /// Aliases.
        /// </summary>
        static Profile ForDefinition(SkillDef def) => profiles.Values.FirstOrDefault(p => p.Skill.Definition == def || p.Aliases.Contains(def));
        /// <summary>
        /// With RechargeAll, one recharge restores the slot's full maxStock, not one stock.
        /// </summary>
        static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result) { var profile = ForDefinition(__instance); if (profile != null && IsAcolyte(skillSlot.characterBody) && profile.Skill.RechargeAll) __result = skillSlot.maxStock; }
        /// <summary>
        /// With RequireAll, the skill cannot be used until the slot is full, whatever the game
        /// decided.
        /// </summary>
        static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result) { var profile = ForDefinition(__instance); if (profile != null && IsAcolyte(skillSlot.characterBody) && profile.Skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false; }
        /// <summary>
        /// Raises the shared SkillDef's stock fields only for this OnExecute call, e.g. maxStock 3
        /// and stockToConsume 1 gives 3 consumed. The original numbers go into __state so
        /// EndPayment can restore them.
        /// </summary>
        static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out Payment __state)
        {
            __state = null; var profile = ForDefinition(__instance);
            if (profile == null || !IsAcolyte(skillSlot.characterBody) || !profile.Skill.ConsumeAll && !profile.Skill.RequireAll) return;
            __state = new Payment { Def = __instance, Consume = __instance.stockToConsume, Required = __instance.requiredStock };
            if (profile.Skill.ConsumeAll) __instance.stockToConsume = skillSlot.maxStock;
            if (profile.Skill.RequireAll) __instance.requiredStock = skillSlot.maxStock;
        }
        /// <summary>
        /// Runs as a finalizer, so the shared definition is restored even when OnExecute throws.
        /// </summary>
        static Exception EndPayment(Exception __exception, Payment __state)
        {
            if (__state != null) { __state.Def.stockToConsume = __state.Consume; __state.Def.requiredStock = __state.Required; }
            return __exception;
        }
        /// <summary>
        /// Keeps whatever style the game uses around "recoverable health", e.g.
        /// &lt;style=cIsHealth&gt;, and falls back to cIsHealing when the text has none.
        /// </summary>
        static string RecoveryLabel(string original)
        {
            var match = Regex.Match(original ?? "", "<style=(?<style>[^>]+)>recoverable health</style>", RegexOptions.IgnoreCase);
            return "<style=" + (match.Success ? match.Groups["style"].Value : "cIsHealing") + ">recoverable health</style>";
        }
        /// <summary>
        /// Replaces a definition's native recoverable-health keywords with a variant token whose
        /// text is generated. The native tooltip is cached first so it can serve as the template on
        /// every later Apply.
        /// </summary>
        static void RecoveryKeyword(SurvivorSettings.Skill skill, Settings options, string variant)
        {
            var existing = skill.Definition.keywordTokens ?? Array.Empty<string>();
            string native;
            if (!nativeRecoveryTooltips.TryGetValue(skill.Definition, out native))
            {
                // The first recovery keyword whose localized text is not empty; this may be null,
                // in which case RecoveryTooltip uses its built-in text.
                native = existing.Where(IsRecoveryKeyword).Select(Language.GetString).FirstOrDefault(text => !string.IsNullOrEmpty(text));
                nativeRecoveryTooltips[skill.Definition] = native;
            }
            skill.Definition.keywordTokens = existing.Where(token => !IsRecoveryKeyword(token)).ToArray();
            var token = "KEYWORD_MELREVEX_ACOLYTE_RECOVERY_" + variant;
            // Distinct keeps repeated Apply runs from stacking the same token.
            skill.Definition.keywordTokens = skill.Definition.keywordTokens.Concat(new[] { token }).Distinct().ToArray();
            SurvivorSettings.SetText(token, () => RecoveryTooltip(options, variant, nativeRecoveryTooltips[skill.Definition]));
        }
        /// <summary>
        /// A token counts as a recovery keyword when it is one of this code's own tokens, when its
        /// name mentions REGAIN or RECOVERABLE, or when its localized text has a "Recoverable
        /// Health" keyword heading.
        /// </summary>
        static bool IsRecoveryKeyword(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            if (token.StartsWith("KEYWORD_MELREVEX_ACOLYTE_RECOVERY_", StringComparison.Ordinal)) return true;
            if (token.IndexOf("REGAIN", StringComparison.OrdinalIgnoreCase) >= 0 || token.IndexOf("RECOVERABLE", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var text = Language.GetString(token);
            return Regex.IsMatch(text ?? "", "<style=cKeywordName>\\s*Recoverable Health\\s*</style>", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Adapts the native tooltip for each variant: both Litanies drop "with any skill", Anima
        /// Echo always says decay is paused, and Dark Summons says so only when its pause option is
        /// on.
        /// </summary>
        static string RecoveryTooltip(Settings options, string variant, string original)
        {
            bool dark = variant == "DARK_SUMMONS" || variant == "ANIMA_ECHO";
            bool paused = variant == "ANIMA_ECHO" || variant == "DARK_SUMMONS" && B(options, "Pause Recoverable Health Decay");
            var text = original;
            if (string.IsNullOrEmpty(text))
                text = "<style=cKeywordName>Recoverable Health</style><style=cSub>A temporary reserve of health that is converted into healing by dealing damage with any skill. Depletes over time.</style>";
            if (dark) text = text.Replace("by dealing damage with any skill", "by dealing damage");
            if (paused) text = text.Replace("Depletes over time.", "Does not deplete during this Litany.");
            return text;
        }
        /// <summary>
        /// Extra stat lines. The form variant states plain damage, while passives add the proc
        /// scaling and the decay line, which falls back to 1% when the general settings are off.
        /// </summary>
        static string RecoveryExtra(Settings options, bool form)
        {
            var text = "\nRecoverable Health Conversion: <style=cIsHealing>" + SurvivorSettings.Number(F(options, "Damage To Healing (%)")) + "% of " + (form ? "damage dealt" : "skill damage dealt") + "</style>";
            if (!form) text += " × proc coefficient";
            text += " (requires and consumes recoverable health)";
            if (!form) text += "\nRecoverable Health Decay: " + SurvivorSettings.Utility(SurvivorSettings.Number(general == null ? 1 : F(general, "Decay Per Second (%)")) + "% max HP/s");
            return text;
        }
        /// <summary>
        /// Removes every keyword token whose name contains match, case-insensitively, before adding
        /// the generated one, so the native and new versions are not both shown.
        /// </summary>
        static void Keyword(SurvivorSettings.Skill skill, string match, string token, Func<string> description)
        {
            skill.Definition.keywordTokens = (skill.Definition.keywordTokens ?? Array.Empty<string>()).Where(t => t.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0).ToArray();
            skill.SetKeyword(token);
            SurvivorSettings.SetText(token, description);
        }
        /// <summary>
        /// Pushes current settings into definitions and tooltips and marks Acolyte bodies for stat
        /// recalculation. It runs once after Install and again on every settings change, so each
        /// step has to give the same result when repeated.
        /// </summary>
        static void Apply()
        {
            foreach (var p in profiles.Values)
            {
                p.Skill.ApplyDefinition();
                if (p.Index == 11 || p.Index == 12) RecoveryKeyword(p.Skill, p.Options, p.Index == 11 ? "DARK_SUMMONS" : "ANIMA_ECHO");
                if (p.Index == 3)
                {
                    Keyword(p.Skill, "HAUNT", "KEYWORD_MELREVEX_ACOLYTE_HAUNT", () => "<style=cKeywordName>Haunt</style><style=cSub>Deal " + SurvivorSettings.DamageText(F(p.Options, "Haunt Damage (%)"), F(p.Options, "Haunt Damage Interval")) + " for " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p.Options, "Haunt Duration")) + " seconds") + (B(p.Options, "Haunt Can Be Lethal") ? "." : ". Cannot kill.") + "</style>");
                    Keyword(p.Skill, "WIGHT", "KEYWORD_MELREVEX_ACOLYTE_WIGHT", () => "<style=cKeywordName>Wight</style><style=cSub>A seeking spirit that deals " + SurvivorSettings.Damage(SurvivorSettings.Number(F(p.Options, "Wight Damage (%)")) + "% damage") + (B(p.Options, "Wight Can Be Lethal") ? "." : ". Cannot kill.") + "</style>");
                }
                if (p.Index == 0) Keyword(p.Skill, "QUICKSTRIKE", "KEYWORD_MELREVEX_ACOLYTE_QUICKSTRIKE", () => "<style=cKeywordName>Quickstrike</style><style=cSub>While holding Primary, jump or sprint to expend a stock and perform a Quickstrike for " + SurvivorSettings.Damage(SurvivorSettings.Number(F(p.Options, "Quickstrike Damage (%)")) + "% damage per hit") + ".</style>");
            }
            // Grace always gets the recovery keyword; Favour gets it only when one of its
            // recoverable-health features is above 0.
            foreach (var item in recoveryPassives)
                if (item.Item3 == "GRACE" || F(item.Item2, "Damage Taken Added To Recoverable Health (%)") > 0 || F(item.Item2, "Attack Speed Per Recoverable Health (%)") > 0)
                    RecoveryKeyword(item.Item1, item.Item2, item.Item3);
            // Every Blade state's definition copies the primary's stock and recharge, so the combo
            // and Quickstrike definitions share the primary's values.
            if (profiles.TryGetValue(0, out var blade))
                foreach (var definition in SkillCatalog.allSkillDefs.Where(d => d && d.activationState.stateType?.FullName?.StartsWith("EntityStates.Acolyte.Weapon.Blade", StringComparison.Ordinal) == true))
                { definition.baseMaxStock = blade.Skill.Definition.baseMaxStock; definition.baseRechargeInterval = blade.Skill.Definition.baseRechargeInterval; }
            // Stat hooks only run on recalculation, so live bodies are marked dirty to pick up the
            // new values.
            foreach (var body in CharacterBody.readOnlyInstancesList) if (IsAcolyte(body)) body.MarkAllStatsDirty();
        }
        /// <summary>
        /// Writes one named field on a state, converting types as Write does. A static field's old
        /// value is saved in the scope first, because a static change would otherwise stay after
        /// the call; missing fields are skipped.
        /// </summary>
        static void Set(Scope scope, object obj, string key, object value)
        {
            var field = obj == null ? null : Field(obj.GetType(), key); if (field == null) return;
            if (field.IsStatic) scope.Saved.Add(Tuple.Create(field, field.GetValue(null)));
            field.SetValue(field.IsStatic ? null : obj, field.FieldType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Runs before each hooked state method. It records the previous active state and sets
        /// active to this state only when it belongs to a loaded Acolyte skill, then pushes the
        /// configured values into the state's fields. Later writes override earlier ones, e.g.
        /// Quickstrike writes damageCoefficient after the general damage entry.
        /// </summary>
        static void BeforeState(EntityState __instance, MethodBase __originalMethod, out Scope __state)
        {
            // A non-Acolyte state clears active for the length of its call, so projectiles or
            // attacks it fires are not treated as Acolyte skills.
            __state = new Scope { Previous = active }; var profile = ForState(__instance); active = profile == null ? null : __instance; if (profile == null) return;
            var skill = profile.Skill; var o = profile.Options; int i = profile.Index; var type = __instance.GetType().Name;
            if (skill.Damage != null) Set(__state, __instance, "damageCoefficient", Config.ConfigManager.Get(skill.Damage) / 100);
            if (skill.Proc != null) Set(__state, __instance, "procCoefficient", Config.ConfigManager.Get(skill.Proc));
            if (i == 0)
            {
                // Quickstrike runs in SprintStrike or JumpStrike states, told apart by type name.
                bool sprint = type.Contains("SprintStrike") || type.Contains("JumpStrike");
                if (sprint) { Set(__state, __instance, "damageCoefficient", F(o, "Quickstrike Damage (%)") / 100); Set(__state, __instance, "procCoefficient", F(o, "Quickstrike Proc Coefficient")); }
                Set(__state, __instance, "comboFinisherDamageCoefficient", F(o, "Third Slash Damage (%)") / 100);
            }
            if (i == 2) Set(__state, __instance, "maxTargets", I(o, "Maximum Targets"));
            if (i == 4) { Set(__state, __instance, "maxChains", I(o, "Chains Released")); Set(__state, __instance, "damageCoefficient", F(o, "Impact Damage (%)") / 100); }
            if (i == 8)
            {
                bool reactivation = type == "ReactivateSoulStorm";
                Set(__state, __instance, "damageCoefficient", F(o, reactivation ? "Reactivation Blast Damage (%)" : "Cast Damage (%)") / 100);
                Set(__state, __instance, "projectileDamageCoefficient", (reactivation ? F(o, "Empowered Storm Damage (%)") : Config.ConfigManager.Get(skill.Damage)) / 100);
                if (skill.Radius != null) Set(__state, __instance, "blastRadius", Config.ConfigManager.Get(skill.Radius));
            }
            if (i == 9) Set(__state, __instance, "soulValue", I(o, "Convictions Gained"));
            // Echo weapon states pick their damage key by type name: Catch for Blade Dash, Sprint
            // or Jump strike for Quickstrike, otherwise the slash. Other states in the Backpack
            // namespace get a duration of seconds per conviction times the form's maxSoul, e.g.
            // 1.29 × 7 = 9.03 s.
            if ((i == 11 || i == 12) && __instance.GetType().Namespace?.Contains("BackpackWeapon") == true)
            {
                string key = type.Contains("Catch") ? "Echo Blade Dash Damage (%)" : type.Contains("SprintStrike") || type.Contains("JumpStrike") ? "Echo Quickstrike Damage Per Hit (%)" : "Echo Slash Damage (%)";
                Set(__state, __instance, "damageCoefficient", F(o, key) / 100);
                Set(__state, __instance, "comboFinisherDamageCoefficient", F(o, "Echo Third Slash Damage (%)") / 100);
            }
            else if ((i == 11 || i == 12) && __instance.GetType().Namespace == "EntityStates.Acolyte.Backpack")
            { var form = Form(Body(__instance)); Set(__state, __instance, "duration", F(o, "Seconds Per Conviction Lost") * N(form, "maxSoul", 7)); }
        }
        /// <summary>
        /// Acts after OnEnter only. When Anima Echo begins, stats are recalculated and, on the body
        /// with authority, all skill slots can be reset.
        /// </summary>
        static void AfterState(EntityState __instance, MethodBase __originalMethod)
        {
            var profile = ForState(__instance);
            if (profile == null || __originalMethod.Name != "OnEnter") return;
            // The declaring-type check means the OnEnter declared on BackpackActivate itself is
            // used, not a base class's OnEnter patched on the same state.
            if (profile.Index == 12 && __instance.GetType().Name == "BackpackActivate" && __originalMethod.DeclaringType == GameType("EntityStates.Acolyte.Backpack.BackpackActivate"))
            {
                var body = Body(__instance);
                body.MarkAllStatsDirty();
                if (B(profile.Options, "Refresh Cooldowns On Cast") && body.hasEffectiveAuthority) foreach (var skill in body.GetComponents<GenericSkill>()) skill.Reset();
            }
        }
        /// <summary>
        /// Restores the saved statics in reverse order, so when one field was set twice its first
        /// saved value, the original, is the one left. It then puts back the outer active state.
        /// </summary>
        static Exception EndState(Exception __exception, Scope __state)
        { if (__state != null) { for (int i = __state.Saved.Count - 1; i >= 0; --i) __state.Saved[i].Item1.SetValue(null, __state.Saved[i].Item2); active = __state.Previous; } return __exception; }
        /// <summary>
        /// In dark form the configured dark values are written to the body's base and level fields
        /// before the game recalculates; otherwise the shared stat settings apply.
        /// </summary>
        static void BeforeStats(CharacterBody __instance)
        { if (!IsAcolyte(__instance) || stats == null) return; if (IsDark(__instance)) foreach (var item in darkStats) Write(__instance, item.Key, Config.ConfigManager.Get(item.Value)); else stats.Apply(__instance); }
        /// <summary>
        /// Adjusts computed stats after the game's recalculation. Souls extracted by an Acolyte get
        /// their health scaled, while the Acolyte gets passive armour, the echo-free damage and
        /// sprint values, and the Anima Echo bonuses when in echo form.
        /// </summary>
        static void AfterStats(CharacterBody __instance)
        {
            var soul = Controller(__instance, "RoR2.AcolyteExtractedSoulController");
            // Scales relative to 30%, so the default leaves souls alone and 60 doubles their
            // health; this applies to any body whose soul controller is owned by an Acolyte.
            if (soul && profiles.TryGetValue(2, out var bola) && OwnedSoul(soul)) __instance.maxHealth *= F(bola.Options, "Extracted Soul HP (%)") / 30;
            if (!IsAcolyte(__instance)) return;
            if (grace != null && Has(__instance, graceItem)) __instance.armor += F(grace, "Armour Increase");
            // The setting is offset by 20, so 20 leaves armour as the game computed it and the
            // default 0 lowers it by 20.
            if (favour != null && Has(__instance, favourItem)) __instance.armor += F(favour, "Armour Increase") - 20;
            // Saved before the echo multiplier so BeforeOverlap can base echo attack damage on the
            // body's damage without the echo bonus.
            var data = bodyData.GetOrCreateValue(__instance); data.DamageWithoutEcho = __instance.damage;
            // If the multiplier cannot be read, 1.45 is used. A value still holding the echo bonus
            // is put back to the value it had before the bonus.
            var sprint = N(__instance, "sprintingSpeedMultiplier", 1.45f);
            if (data.SprintWithEcho > 0 && sprint == data.SprintWithEcho) { sprint = data.SprintWithoutEcho; Write(__instance, "sprintingSpeedMultiplier", sprint); }
            // Clearing SprintWithEcho means a recalculation outside echo form will not mistake a
            // later multiplier for an echo-boosted one.
            data.SprintWithoutEcho = sprint; data.SprintWithEcho = 0;
            // All bonuses below apply only in echo form and only while Anima Echo is loaded.
            if (!IsEcho(__instance) || !profiles.TryGetValue(12, out var echo)) return;
            var o = echo.Options; __instance.damage *= 1 + F(o, "Damage Gained (%)") / 100; __instance.armor += F(o, "Armour Gained");
            __instance.regen += F(o, "Health Regen Gained"); __instance.crit += F(o, "Critical Chance Gained (%)");
            __instance.maxHealth *= 1 + F(o, "Health Gained (%)") / 100; __instance.maxShield *= 1 + F(o, "Shield Gained (%)") / 100;
            __instance.moveSpeed *= 1 + F(o, "Move Speed Gained (%)") / 100; __instance.attackSpeed *= 1 + F(o, "Attack Speed Gained (%)") / 100;
            __instance.jumpPower *= 1 + F(o, "Jump Power Gained (%)") / 100; __instance.acceleration *= 1 + F(o, "Acceleration Gained (%)") / 100;
            // E.g. a 1.45 multiplier with 20% sprint bonus gives 1.74, which the next
            // recalculation recognises and turns back into 1.45.
            data.SprintWithEcho = sprint * (1 + F(o, "Sprint Speed Gained (%)") / 100);
            Write(__instance, "sprintingSpeedMultiplier", data.SprintWithEcho);
            // Extra jumps are added flat, not as a percentage.
            __instance.maxJumpCount += I(o, "Extra Jumps");
        }
        /// <summary>
        /// Server-side only. With Favour held, the recover buff count is ceil(100 × recoverable
        /// fraction × setting), e.g. 150 recoverable of 500 full health at 1% gives 30 stacks;
        /// Favour's default of 0 sets the count to 0.
        /// </summary>
        static void AfterBodyUpdate(CharacterBody __instance)
        {
            if (!IsAcolyte(__instance) || !NetworkServer.active) return;
            if (favour != null && Has(__instance, favourItem) && recoverBuff)
            { var fraction = N(__instance.healthComponent, "regainableHealth", 0) / Mathf.Max(1, __instance.healthComponent.fullHealth); __instance.SetBuffCount(recoverBuff.buffIndex, Mathf.CeilToInt(100 * fraction * F(favour, "Attack Speed Per Recoverable Health (%)"))); }
        }
        /// <summary>
        /// Called from the IL hook in place of the game's static decay rate; bodies that are not
        /// Acolytes keep the original value.
        /// </summary>
        static float DecayRate(float original, HealthComponent health) => IsAcolyte(health.body) ? F(general, "Decay Per Second (%)") : original;
        /// <summary>
        /// Percent settings become fractions, e.g. 6.5 becomes .065, to match the static field they
        /// replace; the attack speed value below is passed through unscaled.
        /// </summary>
        static float GraceDamageHeal(float original, Component component) => IsAcolyte(component.GetComponent<CharacterBody>()) ? F(grace, "Damage To Healing (%)") / 100 : original;
        static float GraceDamageTaken(float original, Component component) => IsAcolyte(component.GetComponent<CharacterBody>()) ? F(grace, "Damage Taken Added To Recoverable Health (%)") / 100 : original;
        static float GraceAttackSpeed(float original, Component component) => IsAcolyte(component.GetComponent<CharacterBody>()) ? F(grace, "Attack Speed Per Recoverable Health (%)") : original;
        /// <summary>
        /// Only Acolyte damage flagged ExecuteLowHealth in its extended damage type, checked by
        /// flag name, gets the configured threshold; e.g. 25 becomes .25. Clamp01 keeps the value
        /// in 0 to 1.
        /// </summary>
        static float ExecuteThreshold(float original, DamageInfo info) => !info.attacker || !IsAcolyte(info.attacker.GetComponent<CharacterBody>()) || !info.damageType.damageTypeExtended.ToString().Split(',').Any(t => t.Trim() == "ExecuteLowHealth") ? original : Mathf.Clamp01(F(profiles[1].Options, "Execution Threshold (%)") / 100);
        /// <summary>
        /// Inserts a call right after the static decay rate is loaded, passing the health
        /// component, so the loaded value is swapped before it is used. If the load is not found it
        /// throws, so the hook is not created and Load's catch logs the failure.
        /// </summary>
        static void DecayIL(ILContext il) { var c = new ILCursor(il); if (!c.TryGotoNext(MoveType.After, x => x.MatchLdsfld(typeof(HealthComponent).FullName, "regainableHealthPercentReductionPerSecond"))) throw new InvalidOperationException("Acolyte recoverable health decay anchor was not found."); c.Emit(OpCodes.Ldarg_0); c.EmitDelegate<Func<float, HealthComponent, float>>(DecayRate); }
        /// <summary>
        /// Every read of each of the three Grace statics in the method gets its own replacement
        /// call with the behaviour component as context; a method without these reads is left
        /// unchanged.
        /// </summary>
        static void GraceIL(ILContext il) { foreach (var field in new[] { "regainPercentOfDealtDamage", "regainPercentOfReceivedDamage", "attackSpeedIncreasePerPercentRecoverableHealth" }) { var c = new ILCursor(il); while (c.TryGotoNext(MoveType.After, x => x.MatchLdsfld("RoR2.Items.StealBackHealthBehaviour", field))) { c.Emit(OpCodes.Ldarg_0); Func<float, Component, float> fix = field == "regainPercentOfDealtDamage" ? GraceDamageHeal : field == "regainPercentOfReceivedDamage" ? GraceDamageTaken : (Func<float, Component, float>)GraceAttackSpeed; c.EmitDelegate(fix); } } }
        /// <summary>
        /// When other healing is allowed and the Acolyte holds Grace or Favour, the heal gets the
        /// BypassConvertHealing proc flag, if the game defines it, so that heal is not converted.
        /// With the option off, heals keep the game's normal handling.
        /// </summary>
        static void BeforeHeal(HealthComponent __instance, ref ProcChainMask procChainMask)
        { if (!IsAcolyte(__instance.body) || !B(general, "Allow Healing From Other Sources")) return; ProcType type; if (Enum.TryParse("BypassConvertHealing", out type) && !procChainMask.HasProc(type) && (Has(__instance.body, graceItem) || Has(__instance.body, favourItem))) procChainMask.AddProc(type); }
        static void BeforeRegenStacks(out bool __state) { __state = convertingRegen; convertingRegen = true; }
        static Exception EndRegenStacks(Exception __exception, bool __state) { convertingRegen = __state; return __exception; }
        /// <summary>
        /// Replaces the game's heal-to-stacks count for Acolytes; returning false skips the
        /// original. Regeneration (convertingRegen) and ordinary heals share the formula, with
        /// diminishing returns from existing attack speed buffs. E.g. a 50 heal on 1000 full health
        /// at 1.5 per 1% gives 7.5, which floors to 7 when existing stacks are low.
        /// </summary>
        static bool BeforeHealStacks(float __0, CharacterBody __1, ref int __result)
        {
            if (!IsAcolyte(__1)) return true;
            // Regen amounts are scaled by setting over 2.5, so the default 2.5 leaves them
            // unchanged.
            float stacks = convertingRegen ? __0 * F(favour, "Health Regen To Permanent Stacks") / 2.5f : __0;
            // Heal as a percentage of full health times stacks per percent; the max with 1 avoids
            // dividing by zero health.
            float per = stacks / Mathf.Max(1, __1.healthComponent.fullHealth) * 100 * F(favour, "Stacks Per 1% Maximum Health Healed");
            float existing = attackBuff ? __1.GetBuffCount(attackBuff) : 0;
            // No reduction until existing stacks plus half the new ones pass 50, then 5% more per
            // stack over it. E.g. 60 existing and 7.5 new gives 1 + 13.75 × .05 = 1.6875, and 7.5
            // / 1.6875 floors to 4.
            float diminish = 1 + Mathf.Max(0, (existing + per / 2 - 50) * .05f);
            float amount = per / diminish;
            // Any heal worth more than one stack before reduction still grants at least one.
            if (amount <= 1 && per > 1) amount = 1;
            __result = stacks <= Mathf.Epsilon ? 0 : Mathf.FloorToInt(amount);
            // Ordinary heals add the flat setting minus one, so the default 1 adds nothing and 3
            // adds two stacks.
            if (!convertingRegen) __result += I(favour, "Flat Attack Speed Stacks From Healing") - 1;
            return false;
        }
        /// <summary>
        /// When a Favour-holding Acolyte, alive and in neither form, takes damage, a share of it
        /// becomes recoverable health through the health component's grant method. E.g. 200 damage
        /// at 40% grants 80; Favour's default of 0 grants nothing.
        /// </summary>
        static void OnDamageDealt(DamageReport report) { var body = report.victimBody; if (!IsAcolyte(body) || !Has(body, favourItem) || !body.healthComponent.alive || IsEcho(body) || IsDark(body)) return; float amount = report.damageDealt * F(favour, "Damage Taken Added To Recoverable Health (%)") / 100; Method(GameType("RoR2.HealthComponent"), "GrantRegainableHealthServer")?.Invoke(body.healthComponent, new object[] { amount }); }
        /// <summary>
        /// Overrides the form's damage-to-healing fraction with the Litany setting for the current
        /// form, dark first, then echo; other bodies are untouched.
        /// </summary>
        static void AfterFormHealing(Component __instance, ref float __result)
        { var body = __instance.GetComponent<CharacterBody>(); if (!IsAcolyte(body)) return; Profile profile; if (IsDark(body) && profiles.TryGetValue(11, out profile)) __result = F(profile.Options, "Damage To Healing (%)") / 100; else if (IsEcho(body) && profiles.TryGetValue(12, out profile)) __result = F(profile.Options, "Damage To Healing (%)") / 100; }
        /// <summary>
        /// When Dark Summons does not pause decay, the swap undoes one step of the
        /// depletion-disabled counter (never below zero) and marks the body so BeforeUnswap adds it
        /// back.
        /// </summary>
        static void AfterSwap(Component __instance)
        { var body = __instance.GetComponent<CharacterBody>(); if (!IsAcolyte(body)) return; Profile profile; if (profiles.TryGetValue(11, out profile) && !B(profile.Options, "Pause Recoverable Health Decay")) { var health = body.healthComponent; Write(health, "regainableHealthDepleteDisabledCounter", Mathf.Max(0, (int)N(health, "regainableHealthDepleteDisabledCounter") - 1)); bodyData.GetOrCreateValue(body).DecaySuppressed = true; } body.MarkAllStatsDirty(); }
        /// <summary>
        /// Restores the counter step only when AfterSwap removed one, so swaps with the pause on
        /// leave the count alone.
        /// </summary>
        static void BeforeUnswap(Component __instance) { var body = __instance.GetComponent<CharacterBody>(); if (!IsAcolyte(body)) return; var data = bodyData.GetOrCreateValue(body); if (data.DecaySuppressed) { Write(body.healthComponent, "regainableHealthDepleteDisabledCounter", (int)N(body.healthComponent, "regainableHealthDepleteDisabledCounter") + 1); data.DecaySuppressed = false; } }
        /// <summary>
        /// Writes the Litany threshold into the form controller's maximum; it runs on Awake and
        /// before every soul gain, so config changes reach existing controllers.
        /// </summary>
        static void BeforeForm(Component __instance) { Profile profile; if (IsAcolyte(__instance.GetComponent<CharacterBody>()) && profiles.TryGetValue(9, out profile)) Write(__instance, "maxSoul", I(profile.Options, "Litany Threshold")); }
        /// <summary>
        /// Inside a kill reward (awardingKill) the soul count is replaced by the extra-on-kill
        /// setting, not added to it.
        /// </summary>
        static void BeforeAddSouls(Component __instance, ref int __0) { if (!IsAcolyte(__instance.GetComponent<CharacterBody>())) return; BeforeForm(__instance); Profile profile; if (awardingKill && profiles.TryGetValue(9, out profile)) __0 = I(profile.Options, "Extra Conviction On Kill"); }
        /// <summary>
        /// Saves the outer flag value so nested or repeated calls restore it properly.
        /// </summary>
        static void BeforeSoulKill(out bool __state) { __state = awardingKill; awardingKill = true; }
        static Exception EndSoulKill(Exception __exception, bool __state) { awardingKill = __state; return __exception; }
        /// <summary>
        /// Settings values with no matching case map to no falloff.
        /// </summary>
        static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff value) => value == SurvivorSettings.AreaFalloff.Linear ? BlastAttack.FalloffModel.Linear : value == SurvivorSettings.AreaFalloff.HalfLinear ? BlastAttack.FalloffModel.HalfLinear : value == SurvivorSettings.AreaFalloff.QuarterLinear ? BlastAttack.FalloffModel.QuarterLinear : value == SurvivorSettings.AreaFalloff.SweetSpot ? BlastAttack.FalloffModel.SweetSpot : BlastAttack.FalloffModel.None;
        /// <summary>
        /// Sets the damage of projectiles fired while an Acolyte skill state is active as body
        /// damage times the configured percentage, e.g. 12 damage at 400% gives 48. Speed and Blade
        /// Sling stun are applied here too.
        /// </summary>
        static void BeforeProjectile(ref RoR2.Projectile.FireProjectileInfo __0)
        {
            var p = ForState(active); if (p == null || p.Skill.Damage == null) return; var body = Body(active); var type = active.GetType().Name;
            float pct = Config.ConfigManager.Get(p.Skill.Damage); if (p.Index == 8) pct = type == "ReactivateSoulStorm" ? F(p.Options, "Empowered Storm Damage (%)") : Config.ConfigManager.Get(p.Skill.Damage);
            __0.damage = body.damage * pct / 100;
            if (p.Skill.ProjectileSpeed != null) __0.speedOverride = p.Skill.LaunchSpeed(__0.speedOverride);
            // Keeps any existing damage type override, using GenericUtility when there is none,
            // and adds a one-second stun.
            if (p.Index == 5 && B(p.Options, "Stun On Hit")) __0.damageTypeOverride = (__0.damageTypeOverride ?? DamageTypeCombo.GenericUtility) | DamageType.Stun1s;
        }
        /// <summary>
        /// Spawned instances carry a "(Clone)" suffix, so it is removed before comparing with the
        /// prefab name.
        /// </summary>
        static bool Same(GameObject instance, GameObject source) => instance && source && instance.name.Replace("(Clone)", "").Trim() == source.name;
        /// <summary>
        /// Adjusts projectiles owned by an Acolyte when they start: proc, speed, blast radius and
        /// falloff, tick rate, lifetime and the instance cap for area skills, and Wight seeking and
        /// damage. It can run twice per projectile, so each write sets a value instead of adding to
        /// one.
        /// </summary>
        static void BeforeProjectileStart(RoR2.Projectile.ProjectileController __instance)
        {
            var body = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null; if (!IsAcolyte(body)) return;
            Profile bola;
            foreach (var p in profiles.Values)
            {
                // A projectile counts when it matches either the normal or the empowered prefab;
                // empowered picks the empowered storm settings below.
                bool empowered = Same(__instance.gameObject, p.EmpoweredProjectile); if (!Same(__instance.gameObject, p.Projectile) && !empowered) continue;
                if (p.Skill.Proc != null) __instance.procCoefficient = Config.ConfigManager.Get(p.Skill.Proc);
                if (p.Skill.ProjectileSpeed != null)
                    foreach (var c in __instance.GetComponents<Component>()) if (c && Read(c, "maxVelocity") is float) Write(c, "maxVelocity", Config.ConfigManager.Get(p.Skill.ProjectileSpeed));
                var explosion = __instance.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();
                if (explosion && p.Skill.Radius != null) { explosion.blastRadius = Config.ConfigManager.Get(p.Skill.Radius); if (p.Skill.Area != null) explosion.falloffModel = Area(Config.ConfigManager.Get(p.Skill.Area)); }
                var overlap = __instance.GetComponentInChildren<RoR2.Projectile.ProjectileOverlapAttack>(); var dot = __instance.GetComponentInChildren<RoR2.Projectile.ProjectileDotZone>();
                // Blade Sling and Soul Storm deal damage in ticks: the interval becomes a
                // frequency, e.g. .2 s gives 5 hits a second. The damage coefficient is forced to
                // 1 so each tick deals the projectile's full damage as set by BeforeProjectile.
                if (p.Index == 5 || p.Index == 8)
                {
                    float interval = empowered ? F(p.Options, "Empowered Storm Interval") : Config.ConfigManager.Get(p.Skill.Interval);
                    if (overlap) { Write(overlap, "fireFrequency", 1 / interval); overlap.resetInterval = interval; Write(overlap, "damageCoefficient", 1); }
                    if (dot) { dot.fireFrequency = 1 / interval; dot.resetFrequency = 1 / interval; Write(dot, "damageCoefficient", 1); }
                    if (p.Index == 5 && B(p.Options, "Stun On Hit"))
                    {
                        var damage = __instance.GetComponent<RoR2.Projectile.ProjectileDamage>(); if (damage) damage.damageType |= DamageType.Stun1s;
                        var attack = Read(overlap, "attack") as OverlapAttack ?? Read(dot, "attack") as OverlapAttack; if (attack != null) attack.damageType |= DamageType.Stun1s;
                    }
                    // A negative duration means the area lasts until caught or removed, so it is
                    // stored as infinity.
                    float life = p.Index == 8 && empowered ? F(p.Options, "Empowered Storm Duration") : F(p.Options, "AOE Duration"); if (life < 0) life = float.PositiveInfinity;
                    var lifetime = projectileLifetime(__instance.gameObject); if (lifetime) Write(lifetime, "lifetime", life);
                    var simple = __instance.GetComponent<RoR2.Projectile.ProjectileSimple>(); if (simple) simple.lifetime = life;
                    // The cap list is kept on the server only, since it destroys networked
                    // objects.
                    if (NetworkServer.active)
                    {
                        var marker = __instance.GetComponent<AreaMarker>(); if (!marker) marker = __instance.gameObject.AddComponent<AreaMarker>();
                        if (!marker.Registered)
                        {
                            // Dead entries are pruned before adding, so destroyed projectiles do
                            // not count towards the cap.
                            marker.Registered = true; marker.Index = p.Index; var list = areas.GetOrCreateValue(body).Values; list.RemoveAll(c => !c); list.Add(__instance);
                            // Counts only this skill's areas for this owner, in spawn order, and
                            // destroys the oldest until the count fits. E.g. a cap of 2 with three
                            // active storms removes the first. A negative cap skips this.
                            int max = I(p.Options, "Maximum AOE Instances"); if (max >= 0) { var existing = list.Where(c => c && c.GetComponent<AreaMarker>()?.Index == p.Index).ToList(); while (existing.Count > max) { var oldest = existing[0]; existing.RemoveAt(0); list.Remove(oldest); if (oldest) NetworkServer.Destroy(oldest.gameObject); } }
                        }
                    }
                }
            }
            // The index-3 profile; any Acolyte projectile that has a Wight target finder gets its
            // seek range, damage and lethality.
            if (profiles.TryGetValue(3, out bola))
            {
                var finder = __instance.GetComponent(GameType("RoR2.Projectile.ProjectileWightSphereTargetFinder"));
                if (finder)
                {
                    Write(finder, "lookRange", F(bola.Options, "Wight Seeking Range")); var seek = __instance.GetComponent(GameType("RoR2.Projectile.SoulSearchController")); if (seek) Write(seek, "maxSeekDistance", F(bola.Options, "Wight Seeking Range"));
                    var damage = __instance.GetComponent<RoR2.Projectile.ProjectileDamage>();
                    // NonLethal is cleared or set to match the lethality setting, so either choice
                    // overrides the prefab's flags.
                    if (damage) { damage.damage = body.damage * F(bola.Options, "Wight Damage (%)") / 100; if (B(bola.Options, "Wight Can Be Lethal")) damage.damageType &= ~DamageType.NonLethal; else damage.damageType |= DamageType.NonLethal; }
                }
            }
        }
        /// <summary>
        /// Rewrites melee hits while an Acolyte state is active: blade combo and Quickstrike, Blade
        /// Dash, and echo slashes, each with its own damage percentage and proc.
        /// </summary>
        static void BeforeOverlap(OverlapAttack __instance)
        {
            var p = ForState(active); if (p == null) return; var body = Body(active); var type = active.GetType().Name;
            if (p.Index == 0)
            {
                bool sprint = type.Contains("SprintStrike") || type.Contains("JumpStrike");
                // A step of 2 uses the third slash damage, Quickstrike states use their own value,
                // and other steps use the main damage entry.
                __instance.damage = body.damage * (sprint ? F(p.Options, "Quickstrike Damage (%)") : (int)N(active, "step") == 2 ? F(p.Options, "Third Slash Damage (%)") : Config.ConfigManager.Get(p.Skill.Damage)) / 100;
                __instance.procCoefficient = sprint ? F(p.Options, "Quickstrike Proc Coefficient") : Config.ConfigManager.Get(p.Skill.Proc);
            }
            else if (p.Index == 7) { __instance.damage = body.damage * Config.ConfigManager.Get(p.Skill.Damage) / 100; __instance.procCoefficient = Config.ConfigManager.Get(p.Skill.Proc); }
            else if (p.Index == 12 && active.GetType().Namespace?.Contains("BackpackWeapon") == true)
            {
                float ratio = 1 + F(p.Options, "Damage Gained (%)") / 100;
                // Echo damage uses body damage without the echo bonus. When AfterStats has stored
                // none, the bonus is divided out, e.g. 15 damage with 50% gained gives 10.
                float original = bodyData.TryGetValue(body, out var data) && data.DamageWithoutEcho > 0 ? data.DamageWithoutEcho : body.damage / ratio;
                string key = type.Contains("Catch") ? "Echo Blade Dash Damage (%)" : type.Contains("SprintStrike") || type.Contains("JumpStrike") ? "Echo Quickstrike Damage Per Hit (%)" : (int)N(active, "step") == 2 ? "Echo Third Slash Damage (%)" : "Echo Slash Damage (%)";
                __instance.damage = original * F(p.Options, key) / 100; __instance.procCoefficient = Config.ConfigManager.Get(p.Skill.Proc);
            }
        }
        /// <summary>
        /// Blast attacks from an active Acolyte skill get proc and falloff from the settings; Soul
        /// Storm also gets the cast or reactivation damage and the configured radius.
        /// </summary>
        static void BeforeBlast(BlastAttack __instance)
        {
            var p = ForState(active); if (p == null) return;
            if (p.Skill.Proc != null) __instance.procCoefficient = Config.ConfigManager.Get(p.Skill.Proc);
            if (p.Skill.Area != null) __instance.falloffModel = Area(Config.ConfigManager.Get(p.Skill.Area));
            if (p.Index == 8) { __instance.baseDamage = Body(active).damage * F(p.Options, active.GetType().Name == "ReactivateSoulStorm" ? "Reactivation Blast Damage (%)" : "Cast Damage (%)") / 100; __instance.radius = Config.ConfigManager.Get(p.Skill.Radius); }
        }
        /// <summary>
        /// A soul counts as owned when its ExtractedSoulController's GenericOwnership points at an
        /// Acolyte body.
        /// </summary>
        static bool OwnedSoul(Component soul) { var extracted = soul.GetComponent(GameType("RoR2.ExtractedSoulController")); var ownership = extracted ? extracted.GetComponent<RoR2.GenericOwnership>() : null; return ownership && ownership.ownerObject && IsAcolyte(ownership.ownerObject.GetComponent<CharacterBody>()); }
        /// <summary>
        /// Pushes the bola's soul options into the controller, with percentages as fractions, e.g.
        /// 30% health becomes .3 and 200% return damage becomes 2.
        /// </summary>
        static void BeforeSoul(Component __instance) { Profile p; if (!profiles.TryGetValue(2, out p)) return; Write(__instance, "soulDuration", F(p.Options, "Soul Extraction Duration")); Write(__instance, "healthFractionFromOrigin", F(p.Options, "Extracted Soul HP (%)") / 100); Write(__instance, "returnDamageCoefficient", F(p.Options, "Extracted Soul Damage (%)") / 100); Write(__instance, "returnProcCoefficient", F(p.Options, "Soul Damage Proc Coefficient Modifier")); }
        /// <summary>
        /// Applies the soul settings to newly started soul bodies and recalculates so the health
        /// scaling in AfterStats takes effect. The server then fills health to the new maximum.
        /// </summary>
        static void OnBodyStart(CharacterBody body)
        { var soul = Controller(body, "RoR2.AcolyteExtractedSoulController"); if (soul && OwnedSoul(soul)) { BeforeSoul(soul); body.RecalculateStats(); if (NetworkServer.active) body.healthComponent.Networkhealth = body.maxHealth; } }
        /// <summary>
        /// Sets the Wight launcher's damage coefficient for Acolyte owners only.
        /// </summary>
        static void BeforeWight(Component __instance)
        { var owner = Read(__instance, "owner") as GameObject; Profile p; if (owner && IsAcolyte(owner.GetComponent<CharacterBody>()) && profiles.TryGetValue(3, out p)) Write(__instance, "damageCoefficient", F(p.Options, "Wight Damage (%)") / 100); }
        static IList DotStacks(DotController controller) => Read(controller, "dotStackList") as IList;
        /// <summary>
        /// Catches Haunt applied by an Acolyte and replaces its duration with the configured one.
        /// Parameter positions are found by type and name because the overload is chosen by length.
        /// __state marks the call for AfterHaunt; any other dot gives null and is skipped.
        /// </summary>
        static void BeforeHaunt(DotController __instance, object[] __args, MethodBase __originalMethod, out HauntApplication __state)
        {
            __state = null; var parameters = __originalMethod.GetParameters();
            int dot = Array.FindIndex(parameters, p => p.ParameterType == typeof(DotController.DotIndex)), attacker = Array.FindIndex(parameters, p => p.Name == "attackerObject"), duration = Array.FindIndex(parameters, p => p.Name == "duration");
            if (dot < 0 || attacker < 0 || duration < 0 || __args[dot].ToString() != "Haunt" || !(__args[attacker] as GameObject) || !profiles.TryGetValue(3, out var p)) return;
            var original = __args[attacker] as GameObject; var attackerBody = original.GetComponent<CharacterBody>();
            if (!IsAcolyte(attackerBody)) return;
            __args[duration] = F(p.Options, "Haunt Duration"); __state = new HauntApplication { Attacker = attackerBody };
        }
        /// <summary>
        /// Drops tracked ticks whose stacks are gone, then starts tracking each Haunt stack from
        /// this attacker that is not tracked yet, matched by reference.
        /// </summary>
        static void AfterHaunt(DotController __instance, HauntApplication __state)
        {
            if (__state == null) return; var stacks = DotStacks(__instance); if (stacks == null) return;
            var data = haunts.GetOrCreateValue(__instance); data.Ticks.RemoveAll(t => !stacks.Contains(t.Stack));
            foreach (var stack in stacks) if (Read(stack, "dotIndex")?.ToString() == "Haunt" && ReferenceEquals(Read(stack, "attackerObject") as GameObject, __state.Attacker.gameObject) && !data.Ticks.Any(t => t.Stack == stack)) data.Ticks.Add(new HauntTick { Stack = stack, Attacker = __state.Attacker });
        }
        /// <summary>
        /// Runs tracked Haunt stacks on the server in place of the game's evaluation. Each update
        /// lowers the stack's timer and adds the frame time, then deals one hit per full interval,
        /// at attacker damage × percentage and proc 0. E.g. 20 damage at 25% deals 5 per hit.
        /// </summary>
        static void BeforeHauntTick(DotController __instance)
        {
            HauntData data; Profile p; if (!NetworkServer.active || !haunts.TryGetValue(__instance, out data) || !profiles.TryGetValue(3, out p)) return;
            var stacks = DotStacks(__instance); if (stacks == null) return; var victim = Read(__instance, "victimObject") as GameObject; var health = victim ? victim.GetComponent<HealthComponent>() : null; if (health == null || !health.alive) return;
            for (int i = data.Ticks.Count - 1; i >= 0; --i)
            {
                var tick = data.Ticks[i];
                if (!stacks.Contains(tick.Stack)) { data.Ticks.RemoveAt(i); continue; }
                // The stack's own timer is counted down here as well, since this loop decides when
                // the stack expires.
                var remaining = N(tick.Stack, "timer") - Time.fixedDeltaTime; Write(tick.Stack, "timer", remaining); tick.Timer += Time.fixedDeltaTime;
                float interval = F(p.Options, "Haunt Damage Interval");
                // The while loop deals several hits in one update when the interval is shorter
                // than the frame step, and stops once the victim dies.
                while (tick.Timer >= interval && health.alive)
                { tick.Timer -= interval; if (tick.Attacker) health.TakeDamage(new DamageInfo { attacker = tick.Attacker.gameObject, inflictor = tick.Attacker.gameObject, damage = tick.Attacker.damage * F(p.Options, "Haunt Damage (%)") / 100, procCoefficient = 0, damageType = (DamageTypeCombo)(B(p.Options, "Haunt Can Be Lethal") ? DamageType.Generic : DamageType.NonLethal), position = health.body.corePosition, damageColorIndex = DamageColorIndex.Void, dotIndex = (DotController.DotIndex)Enum.Parse(typeof(DotController.DotIndex), "Haunt") }); }
                // The stack is removed by its current index, looked up again because earlier
                // removals shift positions.
                if (remaining <= 0 && stacks.Contains(tick.Stack)) Method(typeof(DotController), "RemoveDotStackAtServer").Invoke(__instance, new object[] { stacks.IndexOf(tick.Stack) });
            }
        }
        /// <summary>
        /// Takes tracked Haunt stacks out of the dot list for the length of the game's evaluation,
        /// so the evaluation runs without them.
        /// </summary>
        static void BeforeHauntEvaluation(DotController __instance, DotController.DotIndex dotIndex, out HauntEvaluation __state)
        { __state = null; HauntData data; var stacks = DotStacks(__instance); if (dotIndex.ToString() != "Haunt" || stacks == null || !haunts.TryGetValue(__instance, out data)) return; __state = new HauntEvaluation(); foreach (var tick in data.Ticks) if (stacks.Contains(tick.Stack)) { __state.Hidden.Add(tick.Stack); stacks.Remove(tick.Stack); } }
        static void RestoreHauntEvaluation(DotController controller, HauntEvaluation state)
        { if (state == null) return; var stacks = DotStacks(controller); if (stacks != null) foreach (var stack in state.Hidden) if (!stacks.Contains(stack)) stacks.Add(stack); state.Hidden.Clear(); }
        /// <summary>
        /// The hidden stacks are still active, so their count is added back before the list is
        /// restored.
        /// </summary>
        static void AfterHauntEvaluation(DotController __instance, HauntEvaluation __state, ref int remainingActive)
        { if (__state != null) remainingActive += __state.Hidden.Count; RestoreHauntEvaluation(__instance, __state); }
        /// <summary>
        /// Restores the list if the evaluation throws; when the postfix already ran, Hidden is
        /// empty and this does nothing.
        /// </summary>
        static Exception EndHauntEvaluation(DotController __instance, HauntEvaluation __state, Exception __exception)
        { RestoreHauntEvaluation(__instance, __state); return __exception; }
        /// <summary>
        /// Rewrites every read of the low-health fraction in the damage method, passing the
        /// DamageInfo argument, and throws when none is found so a failed rewrite is logged instead
        /// of partly applied.
        /// </summary>
        static void ExecuteIL(ILContext il) { var c = new ILCursor(il); int count = 0; while (c.TryGotoNext(MoveType.After, x => x.MatchLdsfld(typeof(HealthComponent).FullName, "lowHealthFraction"))) { c.Emit(OpCodes.Ldarg_1); c.EmitDelegate<Func<float, DamageInfo, float>>(ExecuteThreshold); ++count; } if (count == 0) throw new InvalidOperationException("Acolyte execution threshold anchors were not found."); }
        /// <summary>
        /// Builds passive text from current settings. Favour describes stacks from heals and
        /// regeneration, Grace describes conversion and damage-to-healing, and both list damage
        /// stored, attack speed and armour when those are not zero.
        /// </summary>
        static string PassiveDescription(Settings s, bool favourPassive)
        {
            string text;
            if (favourPassive)
            {
                text = "Ordinary healing grants " + SurvivorSettings.Damage("temporary attack speed") + " instead of restoring HP. ";
                int flat = I(s, "Flat Attack Speed Stacks From Healing"); float percent = F(s, "Stacks Per 1% Maximum Health Healed");
                if (flat > 0 || percent > 0)
                {
                    text += "Each heal grants ";
                    if (flat > 0) text += SurvivorSettings.Damage(flat + "% attack speed");
                    if (flat > 0 && percent > 0) text += ", plus ";
                    if (percent > 0) text += SurvivorSettings.Damage(SurvivorSettings.Number(percent) + "% attack speed") + " per " + SurvivorSettings.Utility("1% of maximum health") + " it would restore, with diminishing returns";
                    text += ". ";
                }
                text += "Regeneration grants " + SurvivorSettings.Damage("persistent attack speed") + " instead of restoring HP.";
            }
            else text = general != null && B(general, "Allow Healing From Other Sources") ? "Healing and regeneration can restore " + s.RecoveryWord + "." : "Convert healing and regeneration into " + s.RecoveryWord + ".";
            if (!favourPassive) text += " Skill damage converts this reserve into healing, up to <style=cIsHealing>" + SurvivorSettings.Number(F(s, "Damage To Healing (%)")) + "% of damage dealt</style>, limited by the amount stored.";
            if (F(s, "Damage Taken Added To Recoverable Health (%)") > 0) text += " Store " + SurvivorSettings.Utility(SurvivorSettings.Number(F(s, "Damage Taken Added To Recoverable Health (%)")) + "% of damage taken") + " as " + s.RecoveryWord + ".";
            if (F(s, "Attack Speed Per Recoverable Health (%)") > 0) text += " Gain " + SurvivorSettings.Damage(SurvivorSettings.Number(F(s, "Attack Speed Per Recoverable Health (%)")) + "% attack speed") + " for each " + SurvivorSettings.Utility("1% of maximum health") + " held as " + s.RecoveryWord + ".";
            if (F(s, "Armour Increase") != 0) text += " Gain " + SurvivorSettings.Utility(SurvivorSettings.Number(F(s, "Armour Increase")) + " armour") + ".";
            return text;
        }
        /// <summary>
        /// Builds a skill's description from current settings, one sentence per index. Index 10 and
        /// any unmatched index reuse the original text with the Agile tag removed, since AgileText
        /// is prefixed to every description.
        /// </summary>
        static string Description(Profile p)
        {
            var skill = p.Skill;
            var o = p.Options;
            string damage = skill.Damage == null ? "" : SurvivorSettings.Damage(SurvivorSettings.Number(Config.ConfigManager.Get(skill.Damage)) + "% damage");
            var text = p.Index == 0 ? "Slash in a three-hit combo for " + damage + ". <style=cIsUtility>Quickstrike</style> while sprinting or jumping for " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Quickstrike Damage (%)")) + "% damage per hit") + "."
                : p.Index == 1 ? "Unleash torrents of slashes for " + damage + ", <style=cIsDamage>executing</style> enemies below " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Execution Threshold (%)")) + "% health") + "."
                : p.Index == 2 ? "Throw a <style=cIsDamage>stunning</style> bola for " + damage + ", gathering up to " + SurvivorSettings.Utility(I(o, "Maximum Targets") + " enemies") + " and extracting their souls. Damage dealt to a soul is returned to its body for " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Extracted Soul Damage (%)")) + "% damage") + "."
                : p.Index == 3 ? "Throw a soul jar for " + damage + ", inflicting <style=cIsDamage>Haunt</style>. Release <style=cIsDamage>Wights</style> to seek nearby enemies."
                : p.Index == 4 ? "Release up to " + SurvivorSettings.Utility(I(o, "Chains Released") + " chains") + ", pulling enemies and striking for " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Impact Damage (%)")) + "% damage") + "."
                : p.Index == 5 ? "Sling a spinning blade, dealing " + SurvivorSettings.DamageText(Config.ConfigManager.Get(skill.Damage), Config.ConfigManager.Get(skill.Interval)) + (B(o, "Stun On Hit") ? " and <style=cIsDamage>stunning</style> enemies hit" : "") + ". Reactivate to <style=cIsUtility>Blade Dash</style>, striking for " + SurvivorSettings.Damage(DashDamage() + "% damage") + "."
                : p.Index == 6 ? "Throw an explosive javelin for " + damage + ". Reactivate to <style=cIsUtility>Blade Dash</style>, striking for " + SurvivorSettings.Damage(DashDamage() + "% damage") + "."
                : p.Index == 7 ? "Dash to your thrown blade or javelin, striking enemies for " + damage + "."
                : p.Index == 8 ? "Call a soul storm, striking for " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Cast Damage (%)")) + "% damage") + " and dealing " + SurvivorSettings.DamageText(Config.ConfigManager.Get(skill.Damage), Config.ConfigManager.Get(skill.Interval)) + ". Reactivate for a " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Reactivation Blast Damage (%)")) + "% damage") + " blast and an empowered storm dealing " + SurvivorSettings.DamageText(F(o, "Empowered Storm Damage (%)"), F(o, "Empowered Storm Interval")) + "."
                : p.Index == 9 ? "Sacrifice an enemy for " + damage + ", gaining " + SurvivorSettings.Utility(I(o, "Convictions Gained") + " Convictions") + " and " + SurvivorSettings.Utility(I(o, "Extra Conviction On Kill") + " extra on kill") + ". At " + SurvivorSettings.Utility(I(o, "Litany Threshold") + " Convictions") + ", unleash your <style=cIsHealth>Litany</style>."
                : p.Index == 11 ? "Become the <style=cIsUtility>Anima Harvester</style>. Your health cannot fall below " + SurvivorSettings.Utility("1 HP") + "."
                : p.Index == 12 ? "Summon an <style=cIsUtility>Anima Echo</style> to repeat your blade attacks. Gain " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Damage Gained (%)")) + "% damage") + " and " + SurvivorSettings.Utility(SurvivorSettings.Number(F(o, "Armour Gained")) + " armour") + "."
                : Regex.Replace(p.Text, "(?:<style=cIsUtility>)?Agile\\.(?:</style>)?\\s*", "", RegexOptions.IgnoreCase);
            return skill.AgileText + text;
        }
        /// <summary>
        /// Blade Sling and Javelin quote the Blade Dash damage from its profile, or 300 when Blade
        /// Dash is not loaded.
        /// </summary>
        static string DashDamage() => profiles.TryGetValue(7, out var p) ? SurvivorSettings.Number(Config.ConfigManager.Get(p.Skill.Damage)) : "300";
        /// <summary>
        /// Extra stat lines shown beside a skill, added only for the settings that skill actually
        /// has.
        /// </summary>
        static string Extra(Profile p)
        {
            string text = "";
            var skill = p.Skill; var o = p.Options;
            if (skill.Radius != null) text += "\nRadius: " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.ConfigManager.Get(skill.Radius)) + "m");
            if (skill.ProjectileSpeed != null) text += "\nProjectile Speed: " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.ConfigManager.Get(skill.ProjectileSpeed)) + "m/s");
            if (p.Index == 2) text += "\nSoul Health: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(o, "Extracted Soul HP (%)")) + "%") + "\nSoul Duration: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(o, "Soul Extraction Duration")) + "s");
            if (p.Index == 8) text += "\nEmpowered Duration: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(o, "Empowered Storm Duration")) + "s");
            if (p.Index == 11 || p.Index == 12) text += "\nConviction Loss: " + SurvivorSettings.Utility("1 every " + SurvivorSettings.Number(F(o, "Seconds Per Conviction Lost")) + "s") + RecoveryExtra(o, true);
            if (p.Index == 12) text += "\nEcho Slash: " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Echo Slash Damage (%)")) + "%") + "\nEcho Third Slash: " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Echo Third Slash Damage (%)")) + "%") + "\nEcho Quickstrike: " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Echo Quickstrike Damage Per Hit (%)")) + "% per hit") + "\nEcho Blade Dash: " + SurvivorSettings.Damage(SurvivorSettings.Number(F(o, "Echo Blade Dash Damage (%)")) + "%");
            return text;
        }
    }
}
