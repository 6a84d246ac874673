/*
 * Changes the Enforcer survivor's skills, passive and stats from config entries by patching game
 * methods with Harmony at runtime. Init binds the restart-only switches. Load runs once the game
 * has loaded: for each enabled skill it finds the skill definition, builds a Profile and binds
 * settings whose vanilla values are read by reflection from sample entity states and projectile
 * prefabs. Install then hooks the Enforcer's entity-state methods with BeforeState and EndState.
 * These write configured values into each state and record it in the thread-static `active`, so
 * the BulletAttack, BlastAttack and projectile prefixes can tell which skill is firing. Static
 * fields changed during a hook are restored when it ends, and Apply re-runs on every settings
 * change to refresh skill definitions and keywords.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Survivors
{
    /// <summary>
    /// Every member is static. Profiles, patched methods and taunt records are shared by all
    /// Enforcer bodies in the game.
    /// </summary>
    internal static class Enforcer
    {
        private const string Root = "Survivors - 19 Enforcer";
        private const string StatsRoot = "Survivor-Stats - 19 Enforcer";
        /// <summary>
        /// Position in this array is the profile index used everywhere else: 0 Trenchbroom through
        /// 7 Crash Point. StateNames[i] and switches[i] must keep the same order.
        /// </summary>
        private static readonly string[] Names = { "Trenchbroom", "Shrapnel Grenade", "Steel Protection", "Surge Protection", "Shield Tackle", "Ripcord", "Rally Point", "Crash Point" };
        /// <summary>
        /// Activation state names, used only when no skill definition's localized name matches the
        /// entry at the same position in Names.
        /// </summary>
        private static readonly string[] StateNames = { "FireRiotShotgun", "FireClusterGrenade", "ProtectAndServeActivate", "KineticCharge2Activate", "ShieldDashPrepChargeLight", "FireStunNet", "CrowdControlLeap", "ShieldLeap" };
        /// <summary>
        /// These are read once at startup; changing them takes effect only after a restart.
        /// </summary>
        private static ConfigEntry<bool> enabled, statsEnabled, passiveEnabled;
        private static readonly ConfigEntry<bool>[] switches = new ConfigEntry<bool>[8];
        /// <summary>
        /// These are bound only by BindPassive and stay null when the passive switch is off. In
        /// that case the Big Man and fall-damage hooks are never installed.
        /// </summary>
        private static ConfigEntry<float> minDamage, maxDamage, minRadius, maxRadius, fallResistance, passiveProc;
        private static ConfigEntry<SurvivorSettings.AreaFalloff> passiveFalloff;
        /// <summary>
        /// Used only for its bodyIndex. IsEnforcer compares live bodies against it, so every
        /// spawned Enforcer counts, not just this prefab object.
        /// </summary>
        private static CharacterBody prefab;
        /// <summary>
        /// Null unless stat changes are enabled, which is why BeforeStats calls it through the
        /// null-conditional operator.
        /// </summary>
        private static SurvivorSettings.Stats stats;
        private static Harmony harmony;
        /// <summary>
        /// The Enforcer entity state whose hooked method is running on this thread, or null.
        /// BeforeState sets it and EndState restores the previous value, so nested hooks unwind
        /// correctly. Bullet, blast and projectile prefixes read it to find the firing skill's
        /// profile.
        /// </summary>
        [ThreadStatic] private static EntityStates.EntityState active;
        /// <summary>
        /// Holds profiles keyed by their index in Names. A skill that failed to load or is switched
        /// off has no entry, so ContainsKey(i) is the test for whether skill i is being changed.
        /// </summary>
        private static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
        /// <summary>
        /// Several state types share base-class methods. This set stops Install from patching the
        /// same method more than once.
        /// </summary>
        private static readonly HashSet<MethodBase> patched = new HashSet<MethodBase>();
        /// <summary>
        /// Maps each AI that was taunted with the fix enabled to its taunt record. The weak table
        /// lets destroyed AI objects be collected without manual cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<RoR2.CharacterAI.BaseAI, Taunt> taunts = new ConditionalWeakTable<RoR2.CharacterAI.BaseAI, Taunt>();

        private sealed class Profile
        {
            internal int Index;
            internal SurvivorSettings.Skill Skill;
            /// <summary>
            /// Only skills 0 and 1 have one. These are the defensive-stance variant definitions,
            /// found in the full skill catalog rather than in the body's skill families.
            /// </summary>
            internal SkillDef Stance;
            /// <summary>
            /// A throwaway instance of the stance state, used only to read its native field values
            /// while binding.
            /// </summary>
            internal object StanceSample;
            internal string Text;
            /// <summary>
            /// The vanilla damage coefficient as a percentage, e.g. 2.5 becomes 250. Description
            /// uses it to find and replace the number in the original text.
            /// </summary>
            internal float NativeDamage;
            internal GameObject Projectile, StanceProjectile, StanceChild;
            internal ConfigEntry<SurvivorSettings.AreaFalloff> StanceArea;
            internal readonly Dictionary<string, ConfigEntry<float>> Floats = new Dictionary<string, ConfigEntry<float>>();
            internal readonly Dictionary<string, ConfigEntry<int>> Ints = new Dictionary<string, ConfigEntry<int>>();
            internal readonly Dictionary<string, ConfigEntry<bool>> Bools = new Dictionary<string, ConfigEntry<bool>>();
        }

        /// <summary>
        /// Carries data from BeforeState to EndState for one hooked call. Saved lists only static
        /// fields, because instance fields belong to the state object being configured.
        /// </summary>
        private sealed class Scope
        {
            internal EntityStates.EntityState Previous;
            internal readonly List<Tuple<FieldInfo, object>> Saved = new List<Tuple<FieldInfo, object>>();
        }

        private sealed class Taunt
        {
            internal GameObject Target;
            /// <summary>
            /// An absolute time on the Time.fixedTime clock, not a duration.
            /// </summary>
            internal float Until;
        }

        private sealed class ContextScope
        {
            internal object Context;
            /// <summary>
            /// The value of hasTauntedDebuff before BeforeAIContext cleared it.
            /// </summary>
            internal bool Previous;
        }

        /// <summary>
        /// Remembers the original inflictor so EndTauntDamage can put it back after SetStateOnHurt
        /// has run.
        /// </summary>
        private sealed class TauntDamageScope
        {
            internal DamageInfo Info;
            internal GameObject Inflictor;
        }

        /// <summary>
        /// Added to a Rally Point beacon whose duration was changed. While the zone charges, it
        /// keeps the beacon's animators looping in Idle. Once charge reaches max it cross-fades
        /// them into Deactivate and then disables itself.
        /// </summary>
        private sealed class RallyPointAnimation : MonoBehaviour
        {
            /// <summary>
            /// Full-path hashes, matched against AnimatorStateInfo.fullPathHash on layer 0.
            /// </summary>
            private static readonly int Idle = Animator.StringToHash("Base Layer.idle");

            private const float TransitionDuration = 0.25f;
            private static readonly int Deactivate = Animator.StringToHash("Base Layer.Deactivate");
            private HoldoutZoneController zone;
            private Animator[] animators;

            /// <summary>
            /// nativeDuration is the beacon's charge duration before BeforeBeacon replaced it. It
            /// is needed to work out how long each DestroyOnTimer originally outlived the charge.
            /// </summary>
            internal void Initialize(HoldoutZoneController holdout, float nativeDuration)
            {
                zone = holdout;
                // Only animators that are active, have a controller, and contain both the Idle and
                // Deactivate states on layer 0 are driven.
                animators = zone.GetComponentsInChildren<Animator>()
                    .Where(animator => animator.isActiveAndEnabled && animator.runtimeAnimatorController &&
                        animator.HasState(0, Idle) && animator.HasState(0, Deactivate))
                    .ToArray();
                // The longest clip among the kept animators plus the cross-fade time gives the
                // time the Deactivate animation needs. If no animators are kept, this is 0.
                float animationLength = animators.SelectMany(animator => animator.runtimeAnimatorController.animationClips)
                    .Where(clip => clip).Select(clip => clip.length + TransitionDuration).DefaultIfEmpty(0f).Max();
                // Inactive children are included so timers on disabled objects are extended as
                // well.
                DestroyOnTimer[] timers = zone.GetComponentsInChildren<DestroyOnTimer>(true);
                for (int i = 0; i < timers.Length; i++)
                {
                    DestroyOnTimer timer = timers[i];
                    // Only timers on the zone root, or on an object that contains a driven
                    // animator, are changed. IsChildOf is also true for the object itself. Other
                    // timers keep their own lifetimes.
                    if (timer.transform != zone.transform &&
                        !animators.Any(animator => animator.transform.IsChildOf(timer.transform)))
                    {
                        continue;
                    }
                    // The time this timer outlasted the native charge. For example, timer 35,
                    // native 30, new charge 20, longest clip 2: latch is 5 and animationLength is
                    // 2.25, so the new duration is 20 + 5 = 25.
                    float latch = timer.duration - nativeDuration;
                    timer.duration = zone.baseChargeDuration + Mathf.Max(animationLength, latch);
                }
                // With no animator to drive, LateUpdate is never needed.
                enabled = animators.Length != 0;
            }

            /// <summary>
            /// Runs after the animators have updated this frame, so the states it forces override
            /// whatever the controllers chose.
            /// </summary>
            private void LateUpdate()
            {
                // The beacon has been destroyed.
                if (!zone)
                {
                    enabled = false;
                    return;
                }
                bool charged = zone.charge >= zone.maxCharge;
                foreach (Animator animator in animators)
                {
                    if (!animator || !animator.isActiveAndEnabled)
                    {
                        continue;
                    }
                    AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                    // True if the animator is already in Deactivate or cross-fading into it.
                    // Otherwise the cross-fade would be restarted every frame.
                    bool deactivating = state.fullPathHash == Deactivate ||
                        animator.IsInTransition(0) &&
                        animator.GetNextAnimatorStateInfo(0).fullPathHash == Deactivate;
                    if (charged)
                    {
                        if (!deactivating) animator.CrossFadeInFixedTime(Deactivate, TransitionDuration, 0);
                    }
                    else if (deactivating || state.fullPathHash == Idle && state.normalizedTime >= 1f)
                    {
                        animator.Play(Idle, 0, deactivating ? 0f :
                            Mathf.Repeat(state.normalizedTime, 1f));
                        // A zero-length update applies the forced state at once instead of on the
                        // next frame.
                        animator.Update(0f);
                    }
                }
                // After deactivation starts, the animators are left alone to play it out.
                if (charged) enabled = false;
            }
        }

        /// <summary>
        /// Looks up a type by full name in the game assembly. It returns null when the type does
        /// not exist there, and callers check for that.
        /// </summary>
        private static Type GameType(string name) => typeof(EntityStates.EntityState).Assembly.GetType(name);
        private static Type State(string name) => GameType("EntityStates.Enforcer." + name);

        /// <summary>
        /// Walks from the given type up through its base types, because DeclaredOnly lookups do not
        /// return private fields declared on a base class. The most derived declaration wins.
        /// </summary>
        private static FieldInfo Field(Type type, string name)
        {
            while (type != null)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null) return field;
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Tries a field first, then an instance property. Returns null if obj is null or neither
        /// member exists.
        /// </summary>
        private static object Read(object obj, string name)
        {
            if (obj == null) return null;
            FieldInfo field = Field(obj.GetType(), name);
            if (field != null) return field.GetValue(field.IsStatic ? null : obj);
            return obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(obj, null);
        }

        /// <summary>
        /// A value of another type is converted with Convert.ChangeType before a field is set, e.g.
        /// an int config value written to a float field. Properties are set through any setter,
        /// including a private one, without conversion. A missing member is ignored.
        /// </summary>
        private static void Write(object obj, string name, object value)
        {
            if (obj == null) return;
            FieldInfo field = Field(obj.GetType(), name);
            if (field != null) field.SetValue(field.IsStatic ? null : obj, field.FieldType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            else obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetSetMethod(true)?.Invoke(obj, new object[] { value });
        }

        /// <summary>
        /// A missing member, or a value that is not IConvertible, gives the fallback. Booleans
        /// convert too, true becoming 1.
        /// </summary>
        private static float N(object obj, string name, float fallback = 0f) => Read(obj, name) is IConvertible value ? value.ToSingle(CultureInfo.InvariantCulture) : fallback;
        /// <summary>
        /// Creates a fresh instance of the named Enforcer state only to read its default field
        /// values. Returns null if the type is absent.
        /// </summary>
        private static object Sample(string name) { Type t = State(name); return t == null ? null : EntityStateCatalog.InstantiateState(t); }
        /// <summary>
        /// Accepts either a GameObject or a component, reading the component's gameObject property.
        /// </summary>
        private static GameObject Asset(object obj) => obj as GameObject ?? Read(obj, "gameObject") as GameObject;
        private static CharacterBody Body(EntityStates.EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        private static bool IsEnforcer(CharacterBody body) => body && prefab && body.bodyIndex == prefab.bodyIndex;
        /// <summary>
        /// These read the effective value through ConfigManager.Get rather than the entry's raw
        /// Value.
        /// </summary>
        private static float F(Profile p, string key) => Config.ConfigManager.Get(p.Floats[key]);
        private static int I(Profile p, string key) => Config.ConfigManager.Get(p.Ints[key]);
        private static bool B(Profile p, string key) => Config.ConfigManager.Get(p.Bools[key]);

        private static void Float(Profile p, string key, float value, float vanilla, string text, float minimum = 0f) => p.Floats[key] = SurvivorSettings.Float(p.Skill.Section, key, value, vanilla, text, minimum);
        private static void Int(Profile p, string key, int value, int vanilla, string text) => p.Ints[key] = SurvivorSettings.Int(p.Skill.Section, key, value, vanilla, text);
        private static void Bool(Profile p, string key, bool value, bool vanilla, string text) => p.Bools[key] = SurvivorSettings.Bool(p.Skill.Section, key, value, vanilla, text);
        /// <summary>
        /// Finds the profile that governs a state, or null. For non-Enforcer bodies, only states
        /// whose names start with VehicleShieldDash are matched, and only when the vehicle seat
        /// carries an Enforcer; they use the Shield Tackle profile. For Enforcer bodies, an exact
        /// activation-state match is tried first. After that, names are mapped to an index by the
        /// same substrings Install uses, e.g. FireRiotShotgunShielded contains RiotShotgun and maps
        /// to 0. An index with no loaded profile gives null.
        /// </summary>
        private static Profile ProfileFor(EntityStates.EntityState state)
        {
            if (state == null) return null;
            CharacterBody body = Body(state);
            if (!IsEnforcer(body))
            {
                string stateName = state.GetType().Name;
                if (stateName.StartsWith("VehicleShieldDash", StringComparison.Ordinal))
                {
                    VehicleSeat seat = state.outer ? state.outer.GetComponent<VehicleSeat>() : null;
                    if (seat && IsEnforcer(seat.currentPassengerBody) && profiles.TryGetValue(4, out Profile enforcer))
                    {
                        return enforcer;
                    }
                }
                return null;
            }
            foreach (Profile candidate in profiles.Values)
            {
                if (candidate.Skill.StateType == state.GetType()) return candidate;
            }
            string name = state.GetType().Name;
            // The order of these tests matters. The first matching substring decides the index,
            // and -1 is never a key.
            int index = name.Contains("RiotShotgun") ? 0 : name.Contains("ClusterGrenade") ? 1 :
                name.Contains("ProtectAndServe") ? 2 : name.StartsWith("KineticCharge", StringComparison.Ordinal) ? 3 :
                name.Contains("ShieldDash") ? 4 : name.Contains("StunNet") ? 5 : name.Contains("CrowdControl") ? 6 :
                name == "ShieldSlam" || name == "ShieldSlamImpact" ? 7 : -1;
            return profiles.TryGetValue(index, out Profile profile) ? profile : null;
        }

        /// <summary>
        /// Only the switches are bound here. The rest waits for RoR2Application.onLoad, because
        /// Load needs the body, skill and language catalogs filled in.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();
            enabled = Config.ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Enforcer changes. Restart to apply. Vanilla: False.");
            statsEnabled = Config.ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Enforcer stat changes. Restart to apply. Vanilla: False.");
            passiveEnabled = Config.ConfigManager.BindStartupBool(Root + " - Big Man", "Changes Enabled", true, "Enable Big Man changes. Restart to apply. Vanilla: False.");
            for (int i = 0; i < Names.Length; i++) switches[i] = Config.ConfigManager.BindStartupBool(Root + " - " + Names[i], "Changes Enabled", true, "Enable " + Names[i] + " changes. Restart to apply. Vanilla: False.");
            if (enabled.Value) RoR2Application.onLoad += Load;
        }

        /// <summary>
        /// Reduces the localized skill name to lowercase letters and digits, e.g. "Shield Tackle"
        /// becomes "shieldtackle", so it can be compared with the same reduction of a Names entry.
        /// </summary>
        private static string Title(SkillDef def) => Regex.Replace(Language.GetString(def.skillNameToken), "[^A-Za-z0-9]", "").ToLowerInvariant();

        /// <summary>
        /// A failure before the loop, such as a missing body, abandons all Enforcer changes. A
        /// failure inside the loop skips only that skill. Install and Apply run after the loop, so
        /// they see only profiles that bound without error.
        /// </summary>
        private static void Load()
        {
            try
            {
                prefab = BodyCatalog.FindBodyPrefab("EnforcerBody")?.GetComponent<CharacterBody>();
                if (!prefab) prefab = BodyCatalog.FindBodyPrefab("Enforcer2Body")?.GetComponent<CharacterBody>();
                if (!prefab) throw new InvalidOperationException("Enforcer body was not found.");
                harmony = new Harmony("quameTia.sybeVia.Survivors.Enforcer");
                if (statsEnabled.Value)
                {
                    stats = new SurvivorSettings.Stats(StatsRoot, prefab);
                    // Prefix on RecalculateStats so the stat settings are in place before the game
                    // computes the body's stats.
                    Patch(typeof(CharacterBody), "RecalculateStats", "BeforeStats");
                }
                // Every skill variant offered in any of the body's skill families, with duplicates
                // removed.
                SkillDef[] defs = prefab.GetComponents<GenericSkill>()
                    .Where(g => g.skillFamily)
                    .SelectMany(g => g.skillFamily.variants.Select(v => v.skillDef))
                    .Where(d => d).Distinct().ToArray();
                // The full catalog is needed because the defensive-stance definitions are not
                // variants in the body's families.
                SkillDef[] all = SkillCatalog.allSkillDefs.ToArray();
                if (passiveEnabled.Value) BindPassive();
                for (int i = 0; i < Names.Length; i++)
                {
                    if (!switches[i].Value) continue;
                    try
                    {
                        string title = Regex.Replace(Names[i], "[^A-Za-z0-9]", "").ToLowerInvariant();
                        // A match on the localized name is preferred. The activation state type is
                        // the fallback.
                        SkillDef skill = defs.FirstOrDefault(d => Title(d) == title) ??
                            defs.FirstOrDefault(d => d.activationState.stateType == State(StateNames[i]));
                        if (!skill || skill.activationState.stateType == null) throw new InvalidOperationException("Skill definition was not found.");
                        Profile p = new Profile
                        {
                            Index = i, Text = Language.GetString(skill.skillDescriptionToken),
                            Skill = new SurvivorSettings.Skill(Root + " - " + Names[i], skill, skill.activationState.stateType, switches[i])
                        };
                        // Only the two primary skills have defensive-stance versions. If a stance
                        // is missing, the whole skill is skipped.
                        if (i < 2)
                        {
                            Type shielded = State(i == 0 ? "FireRiotShotgunShielded" : "FireClusterGrenadeShield");
                            p.Stance = all.FirstOrDefault(d => d && d.activationState.stateType == shielded);
                            if (!p.Stance) throw new InvalidOperationException("Defensive stance skill was not found.");
                            p.StanceSample = EntityStateCatalog.InstantiateState(shielded);
                        }
                        Bind(p);
                        // The profile is stored only after Bind succeeds, so a half-bound profile
                        // never reaches the hooks.
                        p.Skill.Loaded = true;
                        profiles[i] = p;
                        SurvivorSettings.SetDescription(p.Skill, skill.skillDescriptionToken, () => Description(p));
                        LookingGlassSkillStats.Register(skill, () => Extra(p), () => p.Skill.Proc == null ? 1f : Config.ConfigManager.Get(p.Skill.Proc));
                        // The stance gets its own name and description tokens. Its current
                        // localized name is captured first and served under the new name token,
                        // and its description is generated from the same profile settings.
                        if (p.Stance)
                        {
                            string token = "MELREVEX_ENFORCER_" + i + "_DEFENSIVE_DESCRIPTION";
                            p.Stance.skillDescriptionToken = token;
                            string stanceName = Language.GetString(p.Stance.skillNameToken);
                            p.Stance.skillNameToken = "MELREVEX_ENFORCER_" + i + "_DEFENSIVE_NAME";
                            SurvivorSettings.SetText(p.Stance.skillNameToken, () => stanceName);
                            SurvivorSettings.Skill stance = new SurvivorSettings.Skill(p.Skill.Section, p.Stance, p.Stance.activationState.stateType, switches[i]);
                            SurvivorSettings.SetDescription(stance, token, () => StanceDescription(p));
                            LookingGlassSkillStats.Register(p.Stance, () => Extra(p), () => F(p, "Defensive Stance Proc Coefficient"));
                        }
                    }
                    catch (Exception exception) { RaldaLio.Log.Warning("Enforcer " + Names[i] + " changes could not be loaded: " + exception); }
                }
                // Hooks are installed once. Apply runs now and again on every change to the
                // effective settings.
                Install();
                Apply();
                Config.ConfigManager.EffectiveSettingsChanged += Apply;
            }
            catch (Exception exception) { RaldaLio.Log.Warning("Enforcer changes could not be loaded: " + exception); }
        }

        /// <summary>
        /// Binds the Big Man passive settings, rewrites its description, and hooks the passive
        /// controller and fall damage.
        /// </summary>
        private static void BindPassive()
        {
            string section = Root + " - Big Man";
            minDamage = SurvivorSettings.Float(section, "Minimum Damage (%)", 400f, 400f, "Minimum landing damage as a percentage of base damage.");
            maxDamage = SurvivorSettings.Float(section, "Maximum Damage (%)", 3000f, 3000f, "Landing damage at a falling speed of 1000 metres per second.");
            minRadius = SurvivorSettings.Float(section, "Minimum Radius", 6f, 6f, "Minimum landing blast radius in metres.");
            maxRadius = SurvivorSettings.Float(section, "Maximum Radius", 40f, 40f, "Maximum landing blast radius in metres.");
            fallResistance = SurvivorSettings.Float(section, "Fall Damage Resistance (%)", 0f, 0f, "Reduction to fall damage taken.");
            passiveProc = SurvivorSettings.Float(section, "Proc Coefficient", 1f, 1f, "Proc coefficient of the landing blast.");
            passiveFalloff = Config.ConfigManager.Bind(section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None, "Damage falloff from the centre of the blast. Vanilla: None.");
            SkillLocator locator = prefab.GetComponent<SkillLocator>();
            // The description quotes the minimum and maximum damage. The fall-damage sentence
            // appears only when resistance is above 0 and is shown capped at 100%.
            if (locator && locator.passiveSkill.enabled) SurvivorSettings.SetText(locator.passiveSkill.skillDescriptionToken, () => "<style=cIsUtility>Massive.</style> Reduce incoming knockback. Falling onto enemies <style=cIsDamage>stuns</style> and deals " + SurvivorSettings.Damage(SurvivorSettings.Number(Config.ConfigManager.Get(minDamage)) + "%–" + SurvivorSettings.Number(Config.ConfigManager.Get(maxDamage)) + "% damage") + "." + (Config.ConfigManager.Get(fallResistance) > 0f ? " Take " + SurvivorSettings.Utility(SurvivorSettings.Number(Mathf.Min(100f, Config.ConfigManager.Get(fallResistance))) + "% less fall damage") + "." : ""));
            // Both methods get the same prefix, so the values are written before setup and again
            // before each landing blast.
            Patch(GameType("RoR2.Items.BigmanController"), "Start", "BeforeBigMan");
            Patch(GameType("RoR2.Items.BigmanController"), "TryTriggerLandingBlast", "BeforeBigMan");
            Patch(typeof(HealthComponent), "TakeDamageProcess", "BeforeFallDamage");
        }

        /// <summary>
        /// Binds the settings for one skill. Vanilla values are read from the state or prefab that
        /// actually deals the damage, which differs from the activation state for several skills.
        /// Each skill's keys must match the names that BeforeState, the attack hooks and the
        /// descriptions later read.
        /// </summary>
        private static void Bind(Profile p)
        {
            SurvivorSettings.Skill s = p.Skill;
            // The Rally Point profile passes 45 to the shared binder. All other skills pass null.
            s.Bind(p.Index == 6 ? 45f : (float?)null);
            // The damage-dealing state for each skill, e.g. the deactivate state for index 2 and
            // the ground-slam state for index 6. Other skills use the activation sample.
            object original = p.Index == 2 ? Sample("ProtectAndServeDeactivate") : p.Index == 3 ? Sample("KineticChargeExplode") :
                p.Index == 4 ? Sample("ProxyShieldDashLight") : p.Index == 6 ? Sample("CrowdControlSlamGround") :
                p.Index == 7 ? Sample("ShieldSlamImpact") : s.Sample;
            if (p.Index == 1 || p.Index == 5) p.Projectile = Asset(Read(s.Sample, "projectilePrefab"));
            // A projectile skill takes its vanilla proc from the projectile controller. The others
            // read it from the damage state; Rally Point uses the blast field names.
            float proc = p.Projectile ? N(p.Projectile.GetComponent<RoR2.Projectile.ProjectileController>(), "procCoefficient", 1f) : N(original, p.Index == 6 ? "blastProcCoefficient" : "procCoefficient", 1f);
            p.NativeDamage = N(original, p.Index == 6 ? "blastDamageCoefficient" : "damageCoefficient", 1f) * 100f;
            // Trenchbroom binds damage and proc per pellet and uses bullet falloff instead of the
            // shared BindDamage.
            if (p.Index == 0)
            {
                s.Damage = SurvivorSettings.Float(s.Section, "Damage (%)", p.NativeDamage, p.NativeDamage, "Damage per pellet as a percentage of base damage.");
                float nativeProc = N(original, "procCoefficient", 1f);
                s.Proc = SurvivorSettings.Float(s.Section, "Proc Coefficient", nativeProc, nativeProc, "Proc coefficient per pellet.");
                s.Falloff = Config.ConfigManager.Bind(s.Section, "Damage Falloff", SurvivorSettings.BulletFalloff.Default, "Damage falloff over distance. Vanilla: Default.");
            }
            else s.BindDamage(p.NativeDamage, p.Index == 7 ? (float?)700f : p.Index == 4 ? (float?)150f : p.Index == 3 ? (float?)250f : null, proc);

            if (p.Index < 2)
            {
                // The vanilla Tracer value is whether the activation state can be empowered.
                bool nativeTracer = Read(s.Sample, "canBeEmpowered") is bool value && value;
                Bool(p, "Tracer", true, nativeTracer, "Reloading to full loads the final shot with a guaranteed critical strike.");
                Float(p, "Defensive Stance Damage (%)", p.Index == 0 ? 70f : 300f, N(p.StanceSample, "damageCoefficient", 1f) * 100f, "Damage per shot or pellet while in defensive stance.");
                Float(p, "Defensive Stance Proc Coefficient", 0.7f, N(p.StanceSample, "procCoefficient", 1f), "Proc coefficient while in defensive stance.");
                Int(p, "Defensive Stance Stocks", p.Index == 0 ? 9 : 5, p.Stance.baseMaxStock, "Maximum shells while in defensive stance.");
                if (p.Index == 0)
                {
                    Int(p, "Pellets", (int)N(s.Sample, "bulletCount", 1f), (int)N(s.Sample, "bulletCount", 1f), "Pellets fired per shot.");
                    Int(p, "Defensive Stance Pellets", 6, (int)N(p.StanceSample, "bulletCount", 1f), "Pellets fired per shot while in defensive stance.");
                }
                else
                {
                    // Both grenade prefabs are required. Their names identify spawned grenades in
                    // BeforeProjectileStart.
                    p.Projectile = Asset(Read(s.Sample, "projectilePrefab"));
                    p.StanceProjectile = Asset(Read(p.StanceSample, "projectilePrefab"));
                    if (!p.Projectile || !p.StanceProjectile) throw new InvalidOperationException("Grenade projectile was not found.");
                    s.BindProjectileSpeed(p.Projectile);
                    RoR2.Projectile.ProjectileImpactExplosion explosion = p.Projectile.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();
                    RoR2.Projectile.ProjectileImpactExplosion stanceExplosion = p.StanceProjectile.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();
                    if (!explosion || !stanceExplosion) throw new InvalidOperationException("Grenade explosion settings were not found.");
                    Int(p, "Bomblets", (int)N(explosion, "childrenCount", 0f), (int)N(explosion, "childrenCount", 0f), "Bomblets released by each grenade.");
                    Int(p, "Defensive Stance Bomblets", 3, (int)N(stanceExplosion, "childrenCount", 0f), "Bomblets released while in defensive stance.");
                    // The stance bomblet prefab is needed so its spawned copies can be told apart
                    // from the stance grenade itself.
                    p.StanceChild = Asset(Read(stanceExplosion, "childrenProjectilePrefab"));
                    RoR2.Projectile.ProjectileImpactExplosion child = p.StanceChild ? p.StanceChild.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>() : null;
                    if (!child) throw new InvalidOperationException("Defensive grenade bomblet was not found.");
                    Float(p, "Defensive Stance AOE Radius", N(child, "blastRadius", 0f), N(child, "blastRadius", 0f), "Bomblet explosion radius in metres while in defensive stance.");
                    // Converts between the two falloff enums by name. A name with no counterpart
                    // becomes None.
                    if (!Enum.TryParse(child.falloffModel.ToString(), out SurvivorSettings.AreaFalloff stanceFalloff))
                        stanceFalloff = SurvivorSettings.AreaFalloff.None;
                    p.StanceArea = Config.ConfigManager.Bind(s.Section, "Defensive Stance AOE Damage Falloff", stanceFalloff, "Bomblet damage falloff while in defensive stance. Vanilla: " + stanceFalloff + ".");
                    BindArea(s, N(explosion, "blastRadius", 0f),
                        nativeFalloff: explosion.falloffModel);
                }
            }
            if (p.Index == 2)
            {
                object deactivate = Sample("ProtectAndServeDeactivate");
                Float(p, "Parry Damage Multiplier", 6f, N(deactivate, "deflectDamageMultiplier", 1f), "Damage multiplier for reflected attacks.");
                // Stored as the percentage of normal speed kept while shielded. BeforeState
                // converts it back to a penalty, e.g. 32% becomes 0.68.
                Float(p, "Move Speed (%)", 32f, (1f - N(s.Sample, "walkSpeedPenalty")) * 100f, "Movement speed while in defensive stance.");
            }
            if (p.Index == 3)
            {
                // The vanilla barrier rate is read from the survivor controller on the prefab. It
                // is null if that component is missing, in which case N returns 0.
                Component controller = prefab.GetComponent(GameType("RoR2.EnforcerSurvivorController"));
                Float(p, "Barrier Gained From Block (%)", 50f, N(controller, "kineticChargeBarrierConversionRate") * 100f, "Blocked damage converted into barrier.");
                Float(p, "Move Speed (%)", 20f, (1f - N(s.Sample, "walkSpeedPenalty")) * 100f, "Movement speed while shielding.");
                // The vanilla duration comes from durationLimit, falling back to the active shield
                // state's duration.
                s.Duration = SurvivorSettings.Float(s.Section, "Duration", 8f, N(s.Sample, "durationLimit", N(Sample("KineticChargeShieldActive"), "duration")), "Maximum shield duration in seconds.", 0.001f);
                Float(p, "Damage Per Barrier And Shield", 2f, N(original, "damageGrowth", 1f), "Flat damage added per point of barrier and shield consumed.");
                BindArea(s, N(original, "radius"), 20f, RoR2.BlastAttack.FalloffModel.None);
                Float(p, "Extra Radius Per 50 Barrier And Shield", 5f, N(original, "radiusGrowth"), "Extra explosion radius per 50 barrier and shield consumed.");
                // The minimum of -1 allows the "unlimited" value, which BeforeState turns into
                // positive infinity.
                Float(p, "Maximum Radius", 100f, N(original, "maxRadius"), "Maximum explosion radius in metres. -1 for unlimited.", -1f);
            }
            if (p.Index == 4)
            {
                Float(p, "Enemy Hit Cooldown", 0.25f, N(Sample("VehicleShieldDashLight"), "repeatMeleeInterval", 0.25f), "Seconds before the same enemy can be hit again.", 0.001f);
                Float(p, "Movement Speed Distance Effectiveness (%)", 45f, N(original, "normalizedBoostFromSpeedItems", .45f) * 100f, "How much movement speed bonuses and penalties affect tackle distance.");
                float duration = N(s.Sample, "baseDuration", 1f);
                s.Duration = SurvivorSettings.Float(s.Section, "Duration", duration, duration, "Base tackle charge duration in seconds.", 0.001f);
            }
            if (p.Index == 5)
            {
                // Without a projectile prefab, no speed or radius settings are bound. BeforeBlast
                // and BeforeProjectile then leave those values alone.
                p.Projectile = Asset(Read(s.Sample, "projectilePrefab"));
                if (p.Projectile)
                {
                    s.BindProjectileSpeed(p.Projectile);
                    BindArea(s, N(p.Projectile.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>(), "blastRadius"));
                }
                Float(p, "Taunt Duration", 4f, 1f, "Seconds enemies remain taunted.");
                Bool(p, "Fix Taunt", true, false, "Taunted enemies target you and use their normal pathfinding.");
            }
            if (p.Index == 6)
            {
                // The beacon prefab comes from the ground-slam state. Its duration and radius
                // vanilla values come from the beacon's HoldoutZoneController.
                p.Projectile = Asset(Read(original, "supportBeaconPrefab"));
                Component beacon = p.Projectile ? p.Projectile.GetComponent(GameType("RoR2.SupportBeaconController")) : null;
                if (!beacon) throw new InvalidOperationException("Rally Point beacon was not found.");
                HoldoutZoneController holdout = p.Projectile.GetComponent<HoldoutZoneController>();
                s.Duration = SurvivorSettings.Float(s.Section, "Duration", 30f, holdout.baseChargeDuration, "Beacon duration in seconds.", 0.001f);
                s.Radius = SurvivorSettings.Float(s.Section, "AOE Radius", 40f, holdout.baseRadius, "Beacon radius in metres.");
                s.Area = Config.ConfigManager.Bind(s.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None, "Damage falloff from the centre of the landing blast. Vanilla: None.");
                Float(p, "Barrier On Place (%)", 20f, N(beacon, "initialBarrierAmount") * 100f, "Barrier granted to allies on placement, based on your maximum health.");
                Float(p, "Barrier On Kill (%)", 10f, N(beacon, "barrierOnKillAmount") * 100f, "Barrier granted to allies on kills in the beacon, based on your maximum health.");
            }
            if (p.Index == 7)
            {
                // The vanilla hover time is the base leap duration plus the extra time allowed
                // while the button is held.
                Float(p, "Hover Duration", 1f, N(s.Sample, "baseDuration") + N(s.Sample, "extraDurationFromButtonHeld"), "Maximum aiming time before diving, in seconds.", 0.001f);
                Float(p, "During Dive Damage (%)", 100f, N(Sample("ShieldSlam"), "divingDamageCoefficient", 1f) * 100f, "Damage dealt to enemies hit during the dive.");
                BindArea(s, N(original, "slamRadius"), 15f, RoR2.BlastAttack.FalloffModel.None);
                Bool(p, "Fix Landing Damage Category", true, false, "Count landing damage as special skill damage.");
            }
        }

        /// <summary>
        /// `changed`, when given, replaces only the default. The vanilla value shown stays the
        /// native radius.
        /// </summary>
        private static void BindArea(SurvivorSettings.Skill s, float native, float? changed = null, RoR2.BlastAttack.FalloffModel nativeFalloff = RoR2.BlastAttack.FalloffModel.None)
        {
            s.Radius = SurvivorSettings.Float(s.Section, "AOE Radius", changed ?? native, native, "Explosion radius in metres.");
            if (!Enum.TryParse(nativeFalloff.ToString(), out SurvivorSettings.AreaFalloff falloff))
                falloff = SurvivorSettings.AreaFalloff.None;
            s.Area = Config.ConfigManager.Bind(s.Section, "AOE Damage Falloff", falloff, "Damage falloff from the centre of the explosion. Vanilla: " + falloff + ".");
        }

        /// <summary>
        /// Returns the first method with this name, matching exact parameter types when args is
        /// given. It walks up the base types, and returns null if none is found.
        /// </summary>
        private static MethodInfo Method(Type type, string name, Type[] args = null)
        {
            while (type != null)
            {
                MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name && (args == null || m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args)));
                if (method != null) return method;
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// A missing target is logged and skipped, so one absent game method does not stop the
        /// other hooks from being installed.
        /// </summary>
        private static void Patch(Type type, string name, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            MethodInfo target = Method(type, name, args);
            if (target == null) { RaldaLio.Log.Warning("Enforcer hook unavailable: " + type?.FullName + "." + name); return; }
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(Enforcer), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Enforcer), postfix),
                null, finalizer == null ? null : new HarmonyMethod(typeof(Enforcer), finalizer));
        }

        /// <summary>
        /// Each lifecycle method of every concrete state type in the EntityStates.Enforcer
        /// namespace that belongs to a loaded skill gets BeforeState as prefix and EndState as
        /// finalizer. This includes methods on its base types up to, but not including,
        /// EntityState.
        /// </summary>
        private static void Install()
        {
            // Nothing is hooked when no skill loaded. Stats and passive hooks were installed
            // earlier in Load.
            if (profiles.Count == 0) return;
            if (profiles.ContainsKey(0) || profiles.ContainsKey(1)) Patch(GameType("RoR2.EnforcerEmpoweredShotController"), "ConsumeEmpoweredAuthority", "BeforeConsumeTracer");
            foreach (Type type in typeof(EntityStates.EntityState).Assembly.GetTypes().Where(t => t.Namespace == "EntityStates.Enforcer" && !t.IsAbstract && !t.ContainsGenericParameters && typeof(EntityStates.EntityState).IsAssignableFrom(t)))
            {
                string name = type.Name;
                // Uses the same name rules as ProfileFor, except Crash Point matches any name
                // starting with ShieldSlam.
                bool match = profiles.Values.Any(p => p.Skill.StateType == type) ||
                    profiles.ContainsKey(0) && name.Contains("RiotShotgun") ||
                    profiles.ContainsKey(1) && name.Contains("ClusterGrenade") ||
                    profiles.ContainsKey(2) && name.Contains("ProtectAndServe") ||
                    profiles.ContainsKey(3) && name.StartsWith("KineticCharge", StringComparison.Ordinal) ||
                    profiles.ContainsKey(4) && name.Contains("ShieldDash") ||
                    profiles.ContainsKey(5) && name.Contains("StunNet") ||
                    profiles.ContainsKey(6) && name.Contains("CrowdControl") ||
                    profiles.ContainsKey(7) && name.StartsWith("ShieldSlam", StringComparison.Ordinal);
                if (!match) continue;
                for (Type current = type; current != null && current != typeof(EntityStates.EntityState); current = current.BaseType)
                    foreach (MethodInfo hook in current.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => m.Name == "OnEnter" || m.Name == "FixedUpdate" || m.Name == "FireBullet" || m.Name == "FireProjectile" || m.Name == "Detonate" || m.Name == "OnActiveEnter" || m.Name == "OnActiveFixedUpdate" || m.Name == "InitializeStateServer"))
                        if (!hook.ContainsGenericParameters && patched.Add(hook))
                            harmony.Patch(hook, new HarmonyMethod(typeof(Enforcer), "BeforeState"), null, null,
                                new HarmonyMethod(typeof(Enforcer), "EndState"));
            }
            // Type.EmptyTypes selects the parameterless Fire overloads.
            Patch(typeof(RoR2.BlastAttack), "Fire", "BeforeBlast", null, null, Type.EmptyTypes);
            Patch(typeof(RoR2.BulletAttack), "Fire", "BeforeBullet", null, null, Type.EmptyTypes);
            Patch(typeof(RoR2.Projectile.ProjectileManager), "FireProjectile", "BeforeProjectile", null, null, new[] { typeof(RoR2.Projectile.FireProjectileInfo) });
            Patch(typeof(RoR2.Projectile.ProjectileController), "Start", "BeforeProjectileStart");
            // The same method is also a postfix on DispatchOnInitialized. It applies the settings
            // again after initialization, writing the same values.
            MethodInfo dispatch = Method(typeof(RoR2.Projectile.ProjectileController), "DispatchOnInitialized");
            if (dispatch != null) harmony.Patch(dispatch, null, new HarmonyMethod(typeof(Enforcer), "BeforeProjectileStart"));
            if (profiles.ContainsKey(3)) Patch(GameType("RoR2.EnforcerSurvivorController"), "OnIncomingDamageServerKinetic", "BeforeKineticBlock");
            // Taunt hooks are installed only when Ripcord loaded. UpdateTargets takes a postfix so
            // the taunt target overrides whatever target the AI just picked.
            if (profiles.ContainsKey(5))
            {
                Patch(typeof(SetStateOnHurt), "OnTakeDamageServer", "BeforeTauntDamage", null, "EndTauntDamage");
                Patch(GameType("EntityStates.TauntState"), "OnEnter", "BeforeTaunt", "AfterTaunt");
                Patch(typeof(RoR2.CharacterAI.BaseAI), "EvaluateSkillDrivers", "BeforeAITarget");
                Patch(typeof(RoR2.CharacterAI.BaseAI), "UpdateBodyInputs", "BeforeAITarget");
                Patch(typeof(RoR2.CharacterAI.BaseAI), "UpdateTargets", null, "BeforeAITarget");
                Type context = typeof(RoR2.CharacterAI.BaseAI).GetNestedType("SkillDriverEvaluationContext");
                // The evaluation context is a nested game type, so it is looked up by name.
                // Without it, this hook is skipped.
                if (context != null) Patch(typeof(RoR2.CharacterAI.BaseAI), "EvaluateSingleSkillDriver", "BeforeAIContext", null, "EndAIContext", new[] { typeof(RoR2.CharacterAI.AISkillDriver), context });
            }
            if (profiles.ContainsKey(6)) Patch(GameType("RoR2.SupportBeaconController"), "Start", "BeforeBeacon");
        }

        /// <summary>
        /// Pushes the current settings into the skill definitions. It is called after Install and
        /// whenever the effective settings change.
        /// </summary>
        private static void Apply()
        {
            foreach (Profile p in profiles.Values)
            {
                p.Skill.ApplyDefinition();
                if (p.Index < 2)
                {
                    // Removes every keyword token containing TRACER, case-insensitively, so only
                    // the keyword added next remains and only when Tracer is on.
                    p.Skill.Definition.keywordTokens = (p.Skill.Definition.keywordTokens ?? Array.Empty<string>()).Where(t => t.IndexOf("TRACER", StringComparison.OrdinalIgnoreCase) < 0).ToArray();
                    p.Skill.SetKeyword("KEYWORD_MELREVEX_ENFORCER_TRACER", B(p, "Tracer"));
                }
                if (p.Stance) p.Stance.baseMaxStock = I(p, "Defensive Stance Stocks");
            }
            if (profiles.ContainsKey(0) || profiles.ContainsKey(1)) SurvivorSettings.SetText("KEYWORD_MELREVEX_ENFORCER_TRACER", () => "<style=cKeywordName>Tracer</style><style=cSub>Reloading to full loads the final shot with a guaranteed <style=cIsDamage>Critical Strike</style>.</style>");
        }
        /// <summary>
        /// Prefix on RecalculateStats. It applies the stat settings only to Enforcer bodies.
        /// </summary>
        private static void BeforeStats(CharacterBody __instance) { if (IsEnforcer(__instance)) stats?.Apply(__instance); }
        /// <summary>
        /// Writes one field on the state being configured. A static field's old value is saved
        /// first so EndState can restore it. A missing field is ignored, so setting names that a
        /// given state type lacks have no effect.
        /// </summary>
        private static void Set(Scope scope, object obj, string name, object value)
        {
            FieldInfo field = obj == null ? null : Field(obj.GetType(), name);
            if (field == null) return;
            if (field.IsStatic) scope.Saved.Add(Tuple.Create(field, field.GetValue(null)));
            field.SetValue(field.IsStatic ? null : obj, field.FieldType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Defensive-stance states are recognized by name: any name containing Shielded, plus the
        /// stance cluster grenade.
        /// </summary>
        private static bool Shielded(EntityStates.EntityState state) => state.GetType().Name.Contains("Shielded") || state.GetType().Name == "FireClusterGrenadeShield";
        /// <summary>
        /// Harmony prefix for the hooked state methods. `active` is set to this state only when it
        /// has a profile. Otherwise it is cleared for the length of the call, so attacks fired
        /// there are not credited to an Enforcer skill. Writes run from general to specific: the
        /// stance damage and proc overwrite the general ones, and both saved entries stay in Scope.
        /// </summary>
        private static void BeforeState(EntityStates.EntityState __instance, out Scope __state)
        {
            __state = new Scope { Previous = active };
            Profile p = ProfileFor(__instance);
            active = p == null ? null : __instance;
            if (p == null) return;
            SurvivorSettings.Skill s = p.Skill;
            int index = p.Index;
            string type = __instance.GetType().Name;
            if (s.Damage != null) Set(__state, __instance, "damageCoefficient", Config.ConfigManager.Get(s.Damage) / 100f);
            if (s.Proc != null) Set(__state, __instance, "procCoefficient", Config.ConfigManager.Get(s.Proc));
            if (index < 2 && Shielded(__instance))
            {
                Set(__state, __instance, "damageCoefficient", F(p, "Defensive Stance Damage (%)") / 100f);
                Set(__state, __instance, "procCoefficient", F(p, "Defensive Stance Proc Coefficient"));
            }
            // The pellet count follows the stance: Defensive Stance Pellets when shielded, Pellets
            // otherwise.
            if (index == 0) Set(__state, __instance, "bulletCount", I(p, Shielded(__instance) ? "Defensive Stance Pellets" : "Pellets"));
            if (index < 2) Set(__state, __instance, "canBeEmpowered", B(p, "Tracer"));
            if (index == 2)
            {
                Set(__state, __instance, "walkSpeedPenalty", 1f - F(p, "Move Speed (%)") / 100f);
                Set(__state, __instance, "deflectDamageMultiplier", F(p, "Parry Damage Multiplier"));
            }
            if (index == 3)
            {
                Set(__state, __instance, "walkSpeedPenalty", 1f - F(p, "Move Speed (%)") / 100f);
                // Both field names are set because the activation state and the active shield
                // state may use different ones. Set ignores whichever is missing.
                Set(__state, __instance, "durationLimit", Config.ConfigManager.Get(s.Duration));
                Set(__state, __instance, "duration", Config.ConfigManager.Get(s.Duration));
                if (type == "KineticChargeExplode")
                {
                    Set(__state, __instance, "damageGrowth", F(p, "Damage Per Barrier And Shield"));
                    Set(__state, __instance, "radius", Config.ConfigManager.Get(s.Radius));
                    Set(__state, __instance, "radiusGrowth", F(p, "Extra Radius Per 50 Barrier And Shield"));
                    // A negative setting means unlimited.
                    float cap = F(p, "Maximum Radius"); Set(__state, __instance, "maxRadius", cap < 0f ? float.PositiveInfinity : cap);
                }
            }
            if (index == 4)
            {
                Set(__state, __instance, "normalizedBoostFromSpeedItems", F(p, "Movement Speed Distance Effectiveness (%)") / 100f);
                Set(__state, __instance, "repeatMeleeInterval", F(p, "Enemy Hit Cooldown"));
                Set(__state, __instance, "baseDuration", Config.ConfigManager.Get(s.Duration));
            }
            // Only the ground slam carries the beacon's blast damage and proc.
            if (index == 6 && type == "CrowdControlSlamGround")
            {
                Set(__state, __instance, "blastDamageCoefficient", Config.ConfigManager.Get(s.Damage) / 100f);
                Set(__state, __instance, "blastProcCoefficient", Config.ConfigManager.Get(s.Proc));
            }
            if (index == 7)
            {
                if (type == "ShieldLeap")
                {
                    float hover = F(p, "Hover Duration");
                    // Example: attack speed 2 and coefficient 0.3 give speed 1.3. With hover 1 and
                    // base 0.8, duration is min(0.8, 1.3) = 0.8. Extra button-held time is max(0,
                    // 1 - 0.8 / 1.3), about 0.385.
                    float speed = 1f + (Body(__instance).attackSpeed - 1f) * N(__instance, "attackSpeedScalingCoefficient", .3f);
                    float duration = Mathf.Min(N(__instance, "baseDuration", .8f), hover * Mathf.Max(.001f, speed));
                    Set(__state, __instance, "baseDuration", duration);
                    Set(__state, __instance, "baseMinimumDuration", Mathf.Min(N(__instance, "baseMinimumDuration", .6f), duration));
                    Set(__state, __instance, "extraDurationFromButtonHeld", Mathf.Max(0f, hover - duration / Mathf.Max(.001f, speed)));
                    Set(__state, __instance, "indicatorRadius", Config.ConfigManager.Get(s.Radius));
                }
                Set(__state, __instance, "divingDamageCoefficient", F(p, "During Dive Damage (%)") / 100f);
                Set(__state, __instance, "slamRadius", Config.ConfigManager.Get(s.Radius));
            }
        }
        /// <summary>
        /// Harmony finalizer. Saved static values are restored newest first, so a field set twice
        /// ends with its oldest value, the one from before the prefix. The exception is returned
        /// unchanged, so it still propagates.
        /// </summary>
        private static Exception EndState(Exception __exception, Scope __state)
        {
            if (__state != null)
            {
                for (int i = __state.Saved.Count - 1; i >= 0; i--) __state.Saved[i].Item1.SetValue(null, __state.Saved[i].Item2);
                active = __state.Previous;
            }
            return __exception;
        }
        /// <summary>
        /// Maps by member name. None and any unmatched value give no falloff.
        /// </summary>
        private static RoR2.BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff falloff)
        {
            switch (falloff)
            {
                case SurvivorSettings.AreaFalloff.Linear: return RoR2.BlastAttack.FalloffModel.Linear;
                case SurvivorSettings.AreaFalloff.SweetSpot: return RoR2.BlastAttack.FalloffModel.SweetSpot;
                case SurvivorSettings.AreaFalloff.HalfLinear: return RoR2.BlastAttack.FalloffModel.HalfLinear;
                case SurvivorSettings.AreaFalloff.QuarterLinear: return RoR2.BlastAttack.FalloffModel.QuarterLinear;
                default: return RoR2.BlastAttack.FalloffModel.None;
            }
        }
        /// <summary>
        /// Only Trenchbroom bullets are changed. Damage is recomputed from the body's damage stat,
        /// e.g. 12 × 70 / 100 = 8.4 per pellet.
        /// </summary>
        private static void BeforeBullet(RoR2.BulletAttack __instance)
        {
            Profile p = ProfileFor(active);
            if (p == null || p.Index != 0) return;
            bool shielded = Shielded(active);
            __instance.damage = Body(active).damage * (shielded ? F(p, "Defensive Stance Damage (%)") : Config.ConfigManager.Get(p.Skill.Damage)) / 100f;
            __instance.procCoefficient = shielded ? F(p, "Defensive Stance Proc Coefficient") : Config.ConfigManager.Get(p.Skill.Proc);
            __instance.bulletCount = (uint)I(p, shielded ? "Defensive Stance Pellets" : "Pellets");
            // None and Buckshot map directly. Default means the game's own model for the stance,
            // RiotShotgun when shielded and Slug otherwise, looked up by name.
            __instance.falloffModel = Config.ConfigManager.Get(p.Skill.Falloff) == SurvivorSettings.BulletFalloff.None ? RoR2.BulletAttack.FalloffModel.None :
                Config.ConfigManager.Get(p.Skill.Falloff) == SurvivorSettings.BulletFalloff.Buckshot ? RoR2.BulletAttack.FalloffModel.Buckshot :
                shielded ? (RoR2.BulletAttack.FalloffModel)Enum.Parse(typeof(RoR2.BulletAttack.FalloffModel), "RiotShotgun") : (RoR2.BulletAttack.FalloffModel)Enum.Parse(typeof(RoR2.BulletAttack.FalloffModel), "Slug");
        }
        /// <summary>
        /// Only profiles with a damage setting are affected. Proc and falloff apply to every such
        /// blast. Only Crash Point also gets damage, radius and damage source, and only Ripcord
        /// gets its radius.
        /// </summary>
        private static void BeforeBlast(RoR2.BlastAttack __instance)
        {
            Profile p = ProfileFor(active);
            if (p == null || p.Skill.Damage == null) return;
            SurvivorSettings.Skill s = p.Skill;
            if (s.Proc != null) __instance.procCoefficient = Config.ConfigManager.Get(s.Proc);
            if (s.Area != null) __instance.falloffModel = Area(Config.ConfigManager.Get(s.Area));
            if (p.Index == 7)
            {
                __instance.baseDamage = Body(active).damage * Config.ConfigManager.Get(s.Damage) / 100f;
                __instance.radius = Config.ConfigManager.Get(s.Radius);
                if (B(p, "Fix Landing Damage Category")) __instance.damageType.damageSource = DamageSource.Special;
            }
            if (p.Index == 5 && s.Radius != null) __instance.radius = Config.ConfigManager.Get(s.Radius);
        }
        private static void BeforeProjectile(ref RoR2.Projectile.FireProjectileInfo __0)
        {
            Profile p = ProfileFor(active);
            // Only Shrapnel Grenade and Ripcord projectiles are changed. Damage comes from the
            // stance setting when the grenade is fired in defensive stance.
            if (p == null || p.Projectile == null || p.Index == 6 || p.Index != 1 && p.Index != 5) return;
            __0.damage = Body(active).damage * (p.Index == 1 && Shielded(active) ? F(p, "Defensive Stance Damage (%)") : Config.ConfigManager.Get(p.Skill.Damage)) / 100f;
            // Speed is changed only if a projectile speed setting was bound. LaunchSpeed receives
            // the speed override already on the launch data.
            if (p.Skill.ProjectileSpeed != null) __0.speedOverride = p.Skill.LaunchSpeed(__0.speedOverride);
        }

        /// <summary>
        /// A spawned copy is named after its prefab with "(Clone)" appended. Removing that suffix
        /// lets it be compared with the prefab name.
        /// </summary>
        private static bool SameProjectile(GameObject instance, GameObject source) => instance && source && instance.name.Replace("(Clone)", "").Trim() == source.name;

        /// <summary>
        /// Runs when a projectile starts or finishes initializing. It is identified by an Enforcer
        /// owner and by name against the prefabs recorded in Bind. Stance bomblets are treated as
        /// stance projectiles for proc.
        /// </summary>
        private static void BeforeProjectileStart(RoR2.Projectile.ProjectileController __instance)
        {
            CharacterBody body = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
            if (!IsEnforcer(body)) return;
            foreach (Profile p in profiles.Values.Where(p => p.Index == 1 || p.Index == 5))
            {
                bool child = p.Index == 1 && SameProjectile(__instance.gameObject, p.StanceChild);
                bool stance = p.Index == 1 && (child || SameProjectile(__instance.gameObject, p.StanceProjectile));
                bool native = SameProjectile(__instance.gameObject, p.Projectile);
                if (!stance && !native) continue;
                __instance.procCoefficient = stance ? F(p, "Defensive Stance Proc Coefficient") : Config.ConfigManager.Get(p.Skill.Proc);
                RoR2.Projectile.ProjectileImpactExplosion explosion = __instance.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();
                if (explosion)
                {
                    // Grenades, not their bomblets, get the configured bomblet count. The stance
                    // grenade also gets a children damage coefficient of 1.
                    if (p.Index == 1 && !child)
                    {
                        Write(explosion, "childrenCount", I(p, stance ? "Defensive Stance Bomblets" : "Bomblets"));
                        if (stance) Write(explosion, "childrenDamageCoefficient", 1f);
                    }
                    if (child)
                    {
                        Write(explosion, "blastRadius", F(p, "Defensive Stance AOE Radius"));
                        Write(explosion, "falloffModel", Area(Config.ConfigManager.Get(p.StanceArea)));
                    }
                    else if (native)
                    {
                        if (p.Skill.Radius != null) Write(explosion, "blastRadius", Config.ConfigManager.Get(p.Skill.Radius));
                        if (p.Skill.Area != null) Write(explosion, "falloffModel", Area(Config.ConfigManager.Get(p.Skill.Area)));
                    }
                }
            }
        }

        /// <summary>
        /// Prefix on the empowered-shot controller. While Shrapnel Grenade has Tracer on and its
        /// slot still has stock, the original method is skipped and reports false. The empowerment
        /// is therefore not used up until a shot fires with no stock left. Trenchbroom falls
        /// through to the original method.
        /// </summary>
        private static bool BeforeConsumeTracer(ref bool __result)
        {
            Profile p = ProfileFor(active);
            if (p == null || p.Index != 1 || !B(p, "Tracer")) return true;
            GenericSkill skill = Read(active, "activatorSkillSlot") as GenericSkill;
            if (!skill || skill.stock == 0) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Writes the conversion rate before each blocked hit is handled, e.g. 50% becomes 0.5.
        /// </summary>
        private static void BeforeKineticBlock(Component __instance) { if (IsEnforcer(__instance.GetComponent<CharacterBody>()) && profiles.TryGetValue(3, out Profile p)) Write(__instance, "kineticChargeBarrierConversionRate", F(p, "Barrier Gained From Block (%)") / 100f); }
        /// <summary>
        /// Prefix on the passive controller. It converts the damage percentages to coefficients and
        /// copies radii and proc for Enforcer bodies. The falloff field is set only if it exists.
        /// </summary>
        private static void BeforeBigMan(Component __instance)
        {
            if (!IsEnforcer(__instance.GetComponent<CharacterBody>())) return;
            Write(__instance, "damageCoefficientMin", Config.ConfigManager.Get(minDamage) / 100f);
            Write(__instance, "damageCoefficientMax", Config.ConfigManager.Get(maxDamage) / 100f);
            Write(__instance, "craterSizeRangeMin", Config.ConfigManager.Get(minRadius));
            Write(__instance, "craterSizeRangeMax", Config.ConfigManager.Get(maxRadius));
            Write(__instance, "craterBlastProcCoefficient", Config.ConfigManager.Get(passiveProc));
            FieldInfo falloff = Field(__instance.GetType(), "overrideFalloff");
            if (falloff != null) falloff.SetValue(__instance, Area(Config.ConfigManager.Get(passiveFalloff)));
        }
        /// <summary>
        /// Scales fall damage before it is processed. Clamp01 limits the factor, so 25% gives
        /// ×0.75, values of 100 or more remove it, and negative values leave it unchanged.
        /// </summary>
        private static void BeforeFallDamage(HealthComponent __instance, DamageInfo __0)
        {
            if (IsEnforcer(__instance.body) && (DamageType)(__0.damageType & (DamageTypeCombo)DamageType.FallDamage) != 0)
                __0.damage *= 1f - Mathf.Clamp01(Config.ConfigManager.Get(fallResistance) / 100f);
        }

        /// <summary>
        /// Returns the configured beacon radius, or the caller's fallback when Rally Point did not
        /// load.
        /// </summary>
        internal static float RallyPointRadius(float fallback) => profiles.TryGetValue(6, out Profile p) ? Config.ConfigManager.Get(p.Skill.Radius) : fallback;
        /// <summary>
        /// Prefix on the beacon's Start, for beacons owned by an Enforcer. The native charge
        /// duration is captured before it is overwritten, so RallyPointAnimation can work out how
        /// long the beacon's timers must last.
        /// </summary>
        private static void BeforeBeacon(Component __instance)
        {
            GenericOwnership ownership = __instance.GetComponent<GenericOwnership>();
            if (!ownership || !ownership.ownerObject || !IsEnforcer(ownership.ownerObject.GetComponent<CharacterBody>()) || !profiles.TryGetValue(6, out Profile p)) return;
            Write(__instance, "initialBarrierAmount", F(p, "Barrier On Place (%)") / 100f);
            Write(__instance, "barrierOnKillAmount", F(p, "Barrier On Kill (%)") / 100f);
            HoldoutZoneController holdout = __instance.GetComponent<HoldoutZoneController>();
            if (!holdout) return;
            float nativeDuration = holdout.baseChargeDuration;
            holdout.baseRadius = Config.ConfigManager.Get(p.Skill.Radius);
            holdout.baseChargeDuration = Config.ConfigManager.Get(p.Skill.Duration);
            holdout.gameObject.AddComponent<RallyPointAnimation>().Initialize(holdout, nativeDuration);
        }

        /// <summary>
        /// Checks the extended damage-type flags by the name Taunt, splitting the flags string on
        /// commas.
        /// </summary>
        private static bool IsTaunt(DamageInfo info) => info != null && info.damageType.damageTypeExtended.ToString().Split(',').Any(s => s.Trim() == "Taunt");
        /// <summary>
        /// With Fix Taunt on, the attacking Enforcer stands in as the inflictor while
        /// SetStateOnHurt handles a taunt hit, instead of the projectile. The finalizer puts the
        /// original back.
        /// </summary>
        private static void BeforeTauntDamage(DamageReport __0, out TauntDamageScope __state)
        {
            __state = null;
            if (!profiles.TryGetValue(5, out Profile p) || !B(p, "Fix Taunt") || !IsEnforcer(__0.attackerBody) || !IsTaunt(__0.damageInfo)) return;
            __state = new TauntDamageScope { Info = __0.damageInfo, Inflictor = __0.damageInfo.inflictor };
            __0.damageInfo.inflictor = __0.attacker;
        }
        private static Exception EndTauntDamage(Exception __exception, TauntDamageScope __state)
        {
            if (__state != null) __state.Info.inflictor = __state.Inflictor;
            return __exception;
        }
        /// <summary>
        /// The taunt target may be a projectile or a body. Either way its owning body is resolved,
        /// and the duration is written before OnEnter reads it.
        /// </summary>
        private static void BeforeTaunt(EntityStates.EntityState __instance)
        {
            GameObject target = Read(__instance, "tauntTarget") as GameObject;
            GameObject owner = (target && target.GetComponent<RoR2.Projectile.ProjectileController>()) ? target.GetComponent<RoR2.Projectile.ProjectileController>().owner : target;
            if (owner && IsEnforcer(owner.GetComponent<CharacterBody>()) && profiles.TryGetValue(5, out Profile p)) Write(__instance, "tauntDuration", F(p, "Taunt Duration"));
        }
        /// <summary>
        /// Runs only on the server and only when the target is the Enforcer itself, which happens
        /// when the inflictor was swapped. Each AI on the taunted body's master records the taunt
        /// and is pointed at the Enforcer for the taunt duration.
        /// </summary>
        private static void AfterTaunt(EntityStates.EntityState __instance)
        {
            GameObject target = Read(__instance, "tauntTarget") as GameObject; CharacterBody body = Body(__instance);
            if (!target || !IsEnforcer(target.GetComponent<CharacterBody>()) || !body || !body.master || !profiles.TryGetValue(5, out Profile p) || !B(p, "Fix Taunt") || !NetworkServer.active) return;
            foreach (RoR2.CharacterAI.BaseAI ai in body.master.GetComponents<RoR2.CharacterAI.BaseAI>())
            {
                Taunt state = taunts.GetOrCreateValue(ai); state.Target = target; state.Until = Time.fixedTime + F(p, "Taunt Duration");
                ai.currentEnemy.gameObject = target; ai.customTarget.gameObject = target; ai.enemyAttention = F(p, "Taunt Duration");
            }
        }
        /// <summary>
        /// A taunt is active only while its target still exists and the fixed time is before Until.
        /// </summary>
        private static bool ActiveTaunt(RoR2.CharacterAI.BaseAI ai, out Taunt taunt) => taunts.TryGetValue(ai, out taunt) && taunt.Target && Time.fixedTime < taunt.Until;
        /// <summary>
        /// Keeps a taunted AI on its target while the taunt lasts. Attention is raised to at least
        /// the remaining time, e.g. Until 10 at time 7 gives at least 3.
        /// </summary>
        private static void BeforeAITarget(RoR2.CharacterAI.BaseAI __instance)
        {
            if (!ActiveTaunt(__instance, out Taunt taunt)) return;
            __instance.currentEnemy.gameObject = taunt.Target;
            __instance.enemyAttention = Mathf.Max(__instance.enemyAttention, taunt.Until - Time.fixedTime);
        }
        /// <summary>
        /// During one skill-driver evaluation by a taunted AI, the context's taunted-debuff flag is
        /// cleared, so the driver is evaluated as if that debuff were absent. The old value is
        /// saved for the finalizer.
        /// </summary>
        private static void BeforeAIContext(RoR2.CharacterAI.BaseAI __instance, object __1, out ContextScope __state)
        {
            __state = null;
            if (!ActiveTaunt(__instance, out _)) return;
            ContextScope scope = new ContextScope { Context = __1, Previous = Read(__1, "hasTauntedDebuff") is bool value && value };
            __state = scope;
            Write(__1, "hasTauntedDebuff", false);
        }
        private static Exception EndAIContext(Exception __exception, ContextScope __state)
        {
            if (__state != null) Write(__state.Context, "hasTauntedDebuff", __state.Previous);
            return __exception;
        }

        /// <summary>
        /// Builds the stance description from the stance settings. Only Trenchbroom gets the "per
        /// pellet" ending, and only Shrapnel Grenade mentions bomblets.
        /// </summary>
        private static string StanceDescription(Profile p) => p.Skill.AgileText + (p.Index == 0 ? "Fire " + SurvivorSettings.Damage(I(p, "Defensive Stance Pellets") + " pellets") + " for " : "Fire a shrapnel grenade for ") + SurvivorSettings.Damage(SurvivorSettings.Number(F(p, "Defensive Stance Damage (%)")) + "% damage") + (p.Index == 1 ? ", releasing " + SurvivorSettings.Utility(I(p, "Defensive Stance Bomblets") + " bomblets") : " per pellet") + ".";
        /// <summary>
        /// Skills 0, 1, 2, 3 and 7 get fully generated text. The others rewrite the game's original
        /// description: the Agile tag is removed, the vanilla damage percentage is replaced with
        /// the configured one, and the shared Agile prefix is added back.
        /// </summary>
        private static string Description(Profile p)
        {
            SurvivorSettings.Skill s = p.Skill;
            string tracer = p.Index < 2 && B(p, "Tracer") ? "<style=cIsHealing>Tracer.</style> " : "";
            // A single pellet is described as a slug, without "each".
            if (p.Index == 0) return s.AgileText + tracer + "Fire " + (I(p, "Pellets") == 1 ? "a slug" : SurvivorSettings.Damage(I(p, "Pellets") + " pellets")) + " for " + SurvivorSettings.Damage(SurvivorSettings.Number(Config.ConfigManager.Get(s.Damage)) + "% damage") + (I(p, "Pellets") == 1 ? "" : " each") + ". In <style=cIsUtility>Defensive Stance</style>, rapidly fire a <style=cIsUtility>piercing shell</style> for " + SurvivorSettings.Damage(I(p, "Defensive Stance Pellets") + "x" + SurvivorSettings.Number(F(p, "Defensive Stance Damage (%)")) + "% damage") + ".";
            if (p.Index == 1) return s.AgileText + tracer + "Fire an arcing grenade for " + SurvivorSettings.Damage(SurvivorSettings.Number(Config.ConfigManager.Get(s.Damage)) + "% damage") + (I(p, "Bomblets") > 0 ? ", releasing " + SurvivorSettings.Utility(I(p, "Bomblets") + " bomblets") : "") + ". In <style=cIsUtility>Defensive Stance</style>, fire a cluster grenade for " + SurvivorSettings.Damage(I(p, "Defensive Stance Bomblets") + "x" + SurvivorSettings.Number(F(p, "Defensive Stance Damage (%)")) + "% damage") + ".";
            if (p.Index == 2) return s.AgileText + "Take a <style=cIsUtility>Defensive Stance</style>. Reactivate to exit your shield, <style=cIsDamage>knocking away</style>, <style=cIsDamage>stunning</style>, and <style=cIsUtility>parrying</style> enemies for " + SurvivorSettings.Damage(SurvivorSettings.Number(Config.ConfigManager.Get(s.Damage)) + "% damage") + ". Reflect attacks for " + SurvivorSettings.Damage(SurvivorSettings.Number(F(p, "Parry Damage Multiplier")) + "x damage") + ".";
            if (p.Index == 3) return s.AgileText + "Raise your shield for " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.ConfigManager.Get(s.Duration)) + " seconds") + ", converting " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Barrier Gained From Block (%)")) + "% of blocked damage into barrier") + ". Detonate your barrier and shield for " + SurvivorSettings.Damage(SurvivorSettings.Number(Config.ConfigManager.Get(s.Damage)) + "% damage") + " plus " + SurvivorSettings.Damage(SurvivorSettings.Number(F(p, "Damage Per Barrier And Shield")) + " damage per point consumed") + ".";
            if (p.Index == 7) return s.AgileText + "Hover, then dive down, <style=cIsDamage>stunning</style> enemies hit for " + SurvivorSettings.Damage(SurvivorSettings.Number(F(p, "During Dive Damage (%)")) + "% damage") + ". Crash into the ground, <style=cIsDamage>stunning</style> nearby enemies for " + SurvivorSettings.Damage(SurvivorSettings.Number(Config.ConfigManager.Get(s.Damage)) + "% damage") + ".";
            string text = Regex.Replace(p.Text, @"(?:<style=cIsUtility>)?Agile\.(?:</style>)?\s*", "", RegexOptions.IgnoreCase);
            // The lookbehind keeps the vanilla number from matching inside a larger one, e.g. 250%
            // does not match within 1250%.
            text = Regex.Replace(text, @"(?<![\d.])" + Regex.Escape(SurvivorSettings.Number(p.NativeDamage)) + "%", SurvivorSettings.Number(Config.ConfigManager.Get(s.Damage)) + "%");
            // Replaces a number directly before "second" or "seconds", including one wrapped in a
            // closing style tag, with the taunt duration.
            if (p.Index == 5) text = Regex.Replace(text, @"\b\d+(?:\.\d+)?(?=(?:</style>)? seconds?)", SurvivorSettings.Number(F(p, "Taunt Duration")));
            if (p.Index == 6) text += " Grant allies barrier equal to " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Barrier On Place (%)")) + "% of your maximum health") + " on placement and " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Barrier On Kill (%)")) + "% on kills") + ".";
            return s.AgileText + text;
        }
        /// <summary>
        /// Builds the extra lines added to the skill's stats display, one line for each setting the
        /// skill has bound.
        /// </summary>
        private static string Extra(Profile p)
        {
            string text = ""; SurvivorSettings.Skill s = p.Skill;
            if (s.Radius != null) text += "\nRadius: " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.ConfigManager.Get(s.Radius)) + "m");
            if (s.Duration != null) text += "\nDuration: " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.ConfigManager.Get(s.Duration)) + "s");
            if (s.ProjectileSpeed != null) text += "\nProjectile Speed: " + SurvivorSettings.Utility(SurvivorSettings.Number(Config.ConfigManager.Get(s.ProjectileSpeed)) + "m/s");
            if (p.Index < 2) text += "\nDefensive Stance Shells: " + SurvivorSettings.Utility(I(p, "Defensive Stance Stocks").ToString());
            if (p.Index == 2 || p.Index == 3) text += "\nDefensive Movement Speed: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Move Speed (%)")) + "%");
            if (p.Index == 7) text += "\nAiming Time: " + SurvivorSettings.Utility(SurvivorSettings.Number(F(p, "Hover Duration")) + "s");
            return text;
        }
    }
}
