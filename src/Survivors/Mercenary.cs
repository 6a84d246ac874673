/*
 * Retunes the Mercenary survivor at runtime through Harmony patches. On game load it finds each
 * skill definition whose activation state matches one of seven known entity states, binds
 * per-skill config into a Profile, and patches those states along with shared SkillDef, attack,
 * damage, projectile and network methods. State prefixes write configured coefficients into the
 * running state and record it in a thread-static scope, which the overlap and damage hooks read to
 * attribute hits; finalizers then restore it. Weak tables keyed by body, skill slot, victim or orb
 * hold jump, dash, Focused Assault and recent-hit data. Server-side kills reset jumps and skills,
 * and a custom network message mirrors those resets on clients.
 */
using BepInEx.Configuration;
using EntityStates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static Config.ConfigManager;

namespace Tweaks.Survivors
{
    /// <summary>
    /// All state is static. Init binds the startup toggles and schedules Load; Load must run before
    /// any hook or Apply, because those rely on prefabBody, harmony and the profile tables it
    /// fills.
    /// </summary>
    internal static class Mercenary
    {
        /// <summary>
        /// These arrays run in parallel and share one index, 0 to 6, which is also each Profile's
        /// Index. Names gives the config section suffix.
        /// </summary>
        private static readonly string[] Names = { "Laser Sword", "Whirlwind", "Rising Thunder", "Blinding Assault", "Focused Assault", "Eviscerate", "Slicing Winds" };
        /// <summary>
        /// Each entry is compared against every SkillDef's activationState type to find the
        /// definitions that belong to that skill.
        /// </summary>
        private static readonly string[] Activations = { "Weapon.GroundLight2", "WhirlwindEntry", "Uppercut", "PrepAssaulter2", "FocusedAssaultPrep", "EvisDash", "Weapon.ThrowEvisProjectile" };
        /// <summary>
        /// Each entry is the state that actually deals the damage. Where it equals the activation
        /// entry (indexes 0, 2 and 6), only one state is hooked. ForState matches runtime states
        /// against the text after the last dot.
        /// </summary>
        private static readonly string[] Attacks = { "Weapon.GroundLight2", "WhirlwindGround", "Uppercut", "Assaulter2", "FocusedAssaultDash", "Evis", "Weapon.ThrowEvisProjectile" };
        private const string Root = "Survivors - 07 Mercenary", StatsRoot = "Survivor-Stats - 07 Mercenary";
        /// <summary>
        /// Holds only the first profile created for each index. State-based lookups know only an
        /// index, so when several definitions share a state they all use this first profile.
        /// </summary>
        private static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
        /// <summary>
        /// Maps every matched SkillDef, not just the first per index, to its profile. The SkillDef
        /// hooks use it to ignore definitions this class does not handle.
        /// </summary>
        private static readonly Dictionary<SkillDef, Profile> definitions = new Dictionary<SkillDef, Profile>();
        private static readonly List<Profile> allProfiles = new List<Profile>();
        /// <summary>
        /// Each per-skill toggle is read once in Load, so every entry of Names must be bound in
        /// Init before Load runs.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> switches = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Patch may be asked for the same method and hook set more than once, for example through
        /// HookState on related states. Keys already in this set turn a repeat into a no-op.
        /// </summary>
        private static readonly HashSet<string> patched = new HashSet<string>();
        /// <summary>
        /// Entries belonging to a disabled section are never bound and stay null, so code that
        /// reads them sits behind the matching toggle or profile check.
        /// </summary>
        private static ConfigEntry<bool> enabled, statsEnabled, passiveEnabled, exposeEnabled, killsResetJump, recoveryScales, slayer, resetOnKill, eviscerateAllKillsReset;
        private static ConfigEntry<int> extraJumps, extraDashes, maxKillResets, maxWinds;
        private static ConfigEntry<float> exposeReduction, exposeDamage, delayedDamage, delayedProc, windDuration;
        /// <summary>
        /// Stays null unless stat changes are enabled. ApplyBody calls it with ?. and reads
        /// baseJumpCount differently depending on it.
        /// </summary>
        private static SurvivorSettings.Stats stats;
        /// <summary>
        /// Its bodyIndex is how IsMercenary recognises live Mercenary bodies. Until Load assigns
        /// it, IsMercenary returns false for everything.
        /// </summary>
        private static CharacterBody prefabBody;
        /// <summary>
        /// The prefab's jump count is captured before ApplyBody changes it, so later extra-jump
        /// maths always starts from the untouched value.
        /// </summary>
        private static int nativeJumpCount;
        private static Harmony harmony;
        private static Sprite[] dashIcons;
        private static Sprite[] focusIcons;
        /// <summary>
        /// The Mercenary state currently inside a hooked OnEnter, FixedUpdate or OnExit on this
        /// thread. BeforeState saves and replaces it and EndScope puts it back, so nested calls
        /// unwind correctly. BeforeOverlap and BeforeDamage read it to attribute hits.
        /// </summary>
        [ThreadStatic] private static EntityState activeState;
        /// <summary>
        /// The Focused Assault cast whose dash hit or delayed orb arrival is running. Each hook
        /// that sets it also restores the previous value.
        /// </summary>
        [ThreadStatic] private static FocusCast activeFocusHit;
        /// <summary>
        /// The DelayedHitOrb whose OnArrival is running. BeforeDamage uses it to recognise damage
        /// coming from that orb.
        /// </summary>
        [ThreadStatic] private static DelayedHitOrb activeOrb;
        /// <summary>
        /// The sender and the client handler must use this same message type id.
        /// </summary>
        private const short KillMessageId = 186;

        /// <summary>
        /// Resolves a Mercenary state by name from the game assembly. The result is null when the
        /// name is not found, which Load checks for the attack state.
        /// </summary>
        private static Type State(string suffix) => typeof(EntityState).Assembly.GetType("EntityStates.Merc." + suffix);
        private static object Sample(string suffix) => EntityStateCatalog.InstantiateState(State(suffix));
        private static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        private static object Motor(CharacterBody body) => body ? body.characterMotor : null;
        private static bool IsMercenary(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
        /// <summary>
        /// Any value other than a boolean true, including a failed read, counts as not
        /// authoritative.
        /// </summary>
        private static bool Authority(EntityState state) => SurvivorSettings.Read(state, "isAuthority") is bool value && value;

        /// <summary>
        /// Maps a running state object to its profile. Only states in the Merc and Merc.Weapon
        /// namespaces qualify. For example, EntityStates.Merc.Weapon.GroundLight2 has the name
        /// GroundLight2, which matches the suffix of Attacks[0], so the result is index 0. Names
        /// that match nothing give -1, which has no profile.
        /// </summary>
        private static Profile ForState(EntityState state)
        {
            var type = state?.GetType();
            if (type == null || type.Namespace != "EntityStates.Merc" && type.Namespace != "EntityStates.Merc.Weapon") return null;
            var index = type.Name is "WhirlwindAir" or "WhirlwindEntry" ? 1 : Array.FindIndex(Attacks, n => n.Substring(n.LastIndexOf('.') + 1) == type.Name);
            // Activation states that differ from their attack state are absent from Attacks, so
            // they are mapped to their skill index explicitly.
            if (type.Name == "PrepAssaulter2") index = 3;
            if (type.Name == "FocusedAssaultPrep") index = 4;
            if (type.Name == "EvisDash") index = 5;
            return profiles.TryGetValue(index, out var profile) ? profile : null;
        }

        /// <summary>
        /// Looks up the profile of the definition currently equipped in a slot. Any slot other than
        /// Primary, Secondary or Utility is treated as Special. Non-Mercenary bodies and unmatched
        /// definitions give null.
        /// </summary>
        private static Profile Selected(CharacterBody body, SkillSlot slot)
        {
            if (!IsMercenary(body) || !body.skillLocator) return null;
            var skill = slot == SkillSlot.Primary ? body.skillLocator.primary :
                slot == SkillSlot.Secondary ? body.skillLocator.secondary :
                slot == SkillSlot.Utility ? body.skillLocator.utility : body.skillLocator.special;
            return skill && skill.skillDef && definitions.TryGetValue(skill.skillDef, out var profile) ? profile : null;
        }

        /// <summary>
        /// The toggles are startup values. Load is only subscribed when the master toggle is on, so
        /// changing any of them takes effect after a restart.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();
            enabled = BindStartupBool(Root, "Changes Enabled", true, "Enable Mercenary changes. Restart to apply. Vanilla: False.");
            statsEnabled = BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Mercenary stat changes. Restart to apply. Vanilla: False.");
            passiveEnabled = BindStartupBool(Root + " - Cybernetic Enhancements", "Changes Enabled", true, "Enable Cybernetic Enhancements changes. Restart to apply. Vanilla: False.");
            exposeEnabled = BindStartupBool(Root + " - Expose", "Changes Enabled", true, "Enable Expose changes. Restart to apply. Vanilla: False.");
            foreach (var name in Names) switches[name] = BindStartupBool(Root + " - " + name, "Changes Enabled", true, "Enable " + name + " changes. Restart to apply. Vanilla: False.");
            if (enabled.Value) RoR2Application.onLoad += Load;
        }

        /// <summary>
        /// A missing type or method throws MissingMethodException. Load's catch turns that into one
        /// warning and skips every later setup step. Hook names are resolved by name among
        /// Mercenary's own methods, so renaming a hook means updating these strings too.
        /// </summary>
        private static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            var original = type == null ? null : RaldaLio.ReflectionTools.Method(type, method, args);
            if (original == null) throw new MissingMethodException(type?.FullName, method);
            // The key combines the method handle and all three hook names, so the same method may
            // still receive a different hook set.
            if (!patched.Add(original.MethodHandle.Value + ":" + prefix + ":" + postfix + ":" + finalizer)) return;
            harmony.Patch(original, prefix == null ? null : new HarmonyMethod(typeof(Mercenary), prefix), postfix == null ? null : new HarmonyMethod(typeof(Mercenary), postfix),
                finalizer: finalizer == null ? null : new HarmonyMethod(typeof(Mercenary), finalizer));
        }

        /// <summary>
        /// Gives each hooked state call its own Scope. BeforeState is the prefix and EndScope the
        /// finalizer, so restoration also runs when the original throws. AfterEnter is added only
        /// to OnEnter and AfterTick only to FixedUpdate.
        /// </summary>
        private static void HookState(Type type)
        {
            foreach (var name in new[] { "OnEnter", "FixedUpdate", "OnExit" })
            {
                var method = RaldaLio.ReflectionTools.Method(type, name);
                // Methods inherited unchanged from EntityState or BaseState are skipped, so the
                // base implementations that every state shares are never patched.
                if (method == null || method.DeclaringType == typeof(EntityState) || method.DeclaringType.FullName == "EntityStates.BaseState") continue;
                Patch(type, name, "BeforeState", name == "OnEnter" ? "AfterEnter" : name == "FixedUpdate" ? "AfterTick" : null,
                    "EndScope");
            }
        }

        /// <summary>
        /// Order matters here: prefabBody and nativeJumpCount are set first because bindings and
        /// IsMercenary use them, and harmony must exist before any Patch call. An exception stops
        /// the remaining steps, while patches already applied stay in place.
        /// </summary>
        private static void Load()
        {
            try
            {
                prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                nativeJumpCount = prefabBody.baseJumpCount;
                harmony = new Harmony("quameTia.sybeVia.Survivors.Mercenary");
                if (statsEnabled.Value) stats = new SurvivorSettings.Stats(StatsRoot, prefabBody);
                if (passiveEnabled.Value)
                {
                    var section = Root + " - Cybernetic Enhancements";
                    extraJumps = SurvivorSettings.Int(section, "Number Of Extra Jumps", 1, Math.Max(0, nativeJumpCount - 1), "Number of extra jumps granted by Cybernetic Enhancements.");
                    killsResetJump = SurvivorSettings.Bool(section, "Kills Reset Extra Jump", true, false, "Kills restore the extra jumps granted by Cybernetic Enhancements.");
                    // BeforeJump captures the motor's jump count before the jump so AfterJump can
                    // tell a ground jump from an extra one. Landing clears the extra-jump tally.
                    Patch(typeof(GenericCharacterMain), "TryPerformJump", "BeforeJump", "AfterJump");
                    Patch(typeof(CharacterMotor), "OnLanded", postfix: "AfterLanded");
                }
                // Bodies spawned after load get stats and jump changes when they wake. Apply
                // handles bodies that already exist.
                if (stats != null || passiveEnabled.Value) Patch(typeof(CharacterBody), "Awake", postfix: "AfterBodyAwake");
                if (exposeEnabled.Value)
                {
                    var section = Root + " - Expose";
                    exposeReduction = SurvivorSettings.Float(section, "Skill Cooldown Reduction On Hit", 1, 1, "Seconds removed from all skill cooldowns when consuming Expose.");
                    exposeDamage = SurvivorSettings.Float(section, "Damage Bonus (%)", 350, 350, "Extra damage when consuming Expose, as a percentage of base damage.");
                    // Installed directly rather than through Patch, so the dedup set does not
                    // cover this transpiler.
                    harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(HealthComponent), "TakeDamageProcess"), transpiler: new HarmonyMethod(typeof(Mercenary), "ExposeIL"));
                }
                // Collects every distinct skill definition offered by any skill family on the
                // prefab. Slots without a family and null variants are skipped.
                var definitionList = prefabBody.GetComponents<GenericSkill>().Where(s => s.skillFamily).SelectMany(s => s.skillFamily.variants.Select(v => v.skillDef)).Where(d => d).Distinct().ToArray();
                for (var index = 0; index < Names.Length; index++) {
                    if (!switches[Names[index]].Value) continue;
                    var state = State(Attacks[index]);
                    // Matching is by activation state type, so several variants sharing a state
                    // each get their own profile and config section.
                    var matches = definitionList.Where(d => d.activationState.stateType == State(Activations[index])).ToArray();
                    // A missing state or definition skips that skill with a warning instead of
                    // aborting the whole load.
                    if (state == null || matches.Length == 0) { RaldaLio.Log.Warning("Mercenary skill unavailable: " + Names[index]); continue; }
                    foreach (var definition in matches) {
                        var profile = new Profile { Index = index,
                            Skill = new SurvivorSettings.Skill(Root + " - " + Names[index], definition, state, switches[Names[index]]) };
                        Bind(profile);
                        profile.Skill.Loaded = true;
                        // Only the first definition per index becomes the state-level profile,
                        // while every definition is registered for SkillDef lookups.
                        if (!profiles.ContainsKey(index)) profiles[index] = profile;
                        definitions[definition] = profile;
                        allProfiles.Add(profile);
                        // The stat callbacks are closures, so the extra lines and proc value
                        // reflect the current config whenever they are queried.
                        LookingGlassSkillStats.Register(definition, () => Extra(profile), () => Get<float>(profile.Skill.Proc));
                    }
                    HookState(state);
                    // Activation and attack states both need scopes so that activeState and the
                    // cooldown freeze cover the whole skill.
                    if (Activations[index] != Attacks[index]) HookState(State(Activations[index]));
                    // ForState also maps WhirlwindAir to index 1, so the airborne variant gets the
                    // same hooks as the ground attack.
                    if (index == 1) HookState(State("WhirlwindAir"));
                }
                // These shared SkillDef hooks are installed once any profile exists. Each hook
                // filters by the definitions table.
                if (profiles.Count > 0)
                {
                    Patch(typeof(SkillDef), "HasRequiredStockAndDelay", postfix: "AfterRequired");
                    Patch(typeof(SkillDef), "GetRechargeStock", postfix: "AfterRecharge");
                    Patch(typeof(SkillDef), "OnExecute", "BeforePayment", finalizer: "AfterPayment");
                    Patch(typeof(SkillDef), "GetCurrentIcon", postfix: "AfterIcon");
                    Patch(typeof(SkillDef), "OnAssigned", postfix: "AfterAssigned");
                    Patch(typeof(SkillDef), "OnFixedUpdate", "BeforeSkillUpdate");
                    Patch(typeof(OverlapAttack), "Fire", "BeforeOverlap");
                    Patch(typeof(HealthComponent), "TakeDamage", "BeforeDamage");
                }
                if (profiles.ContainsKey(3))
                {
                    var dashType = typeof(SkillDef).Assembly.GetType("RoR2.Skills.MercDashSkillDef");
                    // Blinding Assault's icon set is read from the definition's icons field.
                    // AfterIcon uses it only when it holds at least three sprites.
                    dashIcons = SurvivorSettings.Read(profiles[3].Skill.Definition, "icons") as Sprite[];
                    Patch(dashType, "AddHit", "BeforeDashHit");
                    Patch(dashType, "OnFixedUpdate", null, "AfterDashUpdate");
                    Patch(dashType, "OnAssigned", postfix: "AfterAssigned");
                    Patch(dashType, "GetCurrentIcon", postfix: "AfterIcon");
                }
                if (profiles.ContainsKey(4))
                {
                    var icon = profiles[4].Skill.Definition.icon;
                    // Three sprites are built: the original, a tint with hue .14, and a tint with
                    // hue 0. IconIndex picks among them by resets remaining.
                    focusIcons = new[] { icon, TintIcon(icon, .14f), TintIcon(icon, 0) };
                    // HandleHit, AddOrb and OnArrival form the chain that carries a Focused
                    // Assault cast from the dash hit to its delayed strike.
                    Patch(State("FocusedAssaultDash"), "HandleHit", "BeforeFocusedHit", finalizer: "AfterFocusedHit");
                    Patch(typeof(OrbManager), "AddOrb", "BeforeOrb");
                    Patch(typeof(DelayedHitOrb), "OnArrival", "BeforeOrbArrival", finalizer: "AfterOrbArrival");
                }
                if (profiles.ContainsKey(6))
                {
                    // Only the overload taking FireProjectileInfo is hooked, to set the launch
                    // speed. Both Start and InitializeProjectile reach BeforeProjectileStart, and
                    // its marker check makes the second run a no-op.
                    Patch(typeof(ProjectileManager), "FireProjectile", "BeforeProjectile", args: new[] { typeof(FireProjectileInfo) });
                    Patch(typeof(ProjectileController), "Start", "BeforeProjectileStart");
                    Patch(typeof(ProjectileManager), "InitializeProjectile", postfix: "AfterProjectileInitialized");
                }
                // The list is offset by one from profile indexes: WhirlwindBase is profile 1 and
                // EvisDash is profile 5. For example, list index 2, Assaulter2, belongs to profile
                // 3.
                var movement = new[] { "WhirlwindBase", "Uppercut", "Assaulter2", "FocusedAssaultDash", "EvisDash" };
                for (var index = 0; index < movement.Length; index++)
                {
                    if (!profiles.ContainsKey(index + 1)) continue;
                    // Blinding Assault's and Focused Assault's dash speeds are read in
                    // get_dashVelocity. The other states read movement speed in FixedUpdate.
                    var accessor = index == 2 || index == 3 ? "get_dashVelocity" : "FixedUpdate";
                    harmony.Patch(RaldaLio.ReflectionTools.Method(State(movement[index]), accessor), transpiler: new HarmonyMethod(typeof(Mercenary), "MovementSpeedIL"));
                }
                // Kill handling is needed only for jump refreshes or for the Focused Assault and
                // Eviscerate resets. RegisterClient runs every frame to keep the client handler
                // registered.
                if (passiveEnabled.Value || profiles.ContainsKey(4) || profiles.ContainsKey(5))
                {
                    Patch(typeof(GlobalEventManager), "OnCharacterDeath", postfix: "OnKill");
                    RoR2Application.onUpdate += RegisterClient;
                }
                // Apply re-runs whenever effective settings change, and is called once here for
                // the initial state.
                EffectiveSettingsChanged += Apply;
                Apply();
            }
            catch (Exception exception) { RaldaLio.Log.Warning("Mercenary changes could not be loaded: " + exception); }
        }

        /// <summary>
        /// Holds the per-definition config. The finisher ratio defaults to 1 and is only measured
        /// for Laser Sword.
        /// </summary>
        private sealed class Profile
        {
            internal int Index;
            internal SurvivorSettings.Skill Skill;
            internal GameObject Projectile;
            internal ConfigEntry<bool> ScaleDistance;
            internal ConfigEntry<float> DistanceScale;
            internal ConfigEntry<bool> ReduceMovementScaling;
            internal ConfigEntry<float> MovementScaling;
            internal ConfigEntry<float> DashDistance;
            /// <summary>
            /// The native dash distance in metres. MovementSpeed adds speed for the difference
            /// between this and the configured distance.
            /// </summary>
            internal float VanillaDashDistance;
            internal float NativeFinisherRatio = 1;
        }

        /// <summary>
        /// Previous restores activeState. Fields keeps the original values of static fields written
        /// during this call so that EndScope can put them back.
        /// </summary>
        private sealed class Scope
        {
            internal EntityState Previous;
            internal readonly List<KeyValuePair<FieldInfo, object>> Fields = new List<KeyValuePair<FieldInfo, object>>();
        }

        /// <summary>
        /// Native values are read from the skill's sample state and used as defaults. Focused
        /// Assault and Eviscerate get a default cooldown 2 s above their native recharge, and every
        /// skill except Laser Sword passes true as the third argument.
        /// </summary>
        private static void Bind(Profile profile)
        {
            var skill = profile.Skill;
            var index = profile.Index;
            var sample = skill.Sample;
            skill.Bind(index == 4 || index == 5 ? skill.Definition.baseRechargeInterval + 2 : (float?)null, null,
                index > 0 ? true : (bool?)null);
            // Whirlwind and Rising Thunder keep their coefficient in baseDamageCoefficient and the
            // others in damageCoefficient. The value is stored as a percentage, so a coefficient
            // of 1.3 becomes 130.
            var damage = SurvivorSettings.Value(sample, index is 1 or 2 ? "baseDamageCoefficient" : "damageCoefficient", 1f) * 100;
            var proc = SurvivorSettings.Value(sample, "procCoefficient", 1f);
            if (index == 6)
            {
                profile.Projectile = SurvivorSettings.Read(sample, "projectilePrefab") as GameObject;
                if (!profile.Projectile) throw new MissingMemberException("Slicing Winds projectile unavailable.");
                var overlap = profile.Projectile.GetComponent<ProjectileOverlapAttack>();
                // Slicing Winds' effective proc is the controller's proc times the overlap proc,
                // and its damage includes the overlap coefficient. BeforeProjectileStart later
                // sets both overlap factors to 1, so the configured values are totals. For
                // example, a state coefficient of 1 with an overlap coefficient of 0.5 shows as
                // 50.
                proc = profile.Projectile.GetComponent<ProjectileController>().procCoefficient * (overlap ? overlap.overlapProcCoefficient : 1);
                damage *= overlap ? overlap.damageCoefficient : 1;
                skill.BindProjectileSpeed(profile.Projectile);
                // Damage Interval is only bound when the projectile resets its hits periodically.
                // Its presence then makes the damage text periodic.
                if (overlap && overlap.resetInterval > 0) skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", overlap.resetInterval, overlap.resetInterval, "Seconds between damage ticks.", .001f);
                var simple = profile.Projectile.GetComponent<ProjectileSimple>();
                if (simple)
                {
                    // A value of -1 makes BeforeProjectileStart give the wind an infinite
                    // lifetime.
                    windDuration = SurvivorSettings.Float(skill.Section, "AOE Duration", simple.lifetime, simple.lifetime, "How long each wind lasts, in seconds. -1 lasts until its normal end condition.", -1);
                    maxWinds = SurvivorSettings.Int(skill.Section, "Max Instances Of AOE", -1, -1, "Maximum active winds per player. Recasting at this limit removes the oldest wind. -1 is unlimited.", -1);
                }
            }
            // The final argument marks damage as periodic for Eviscerate, and for Slicing Winds
            // when it has an interval.
            skill.BindDamage(damage, null, proc, index == 5 || index == 6 && skill.Interval != null);
            if (index is >= 1 and <= 5)
            {
                // Eviscerate reads its field named duration, the others baseDuration. Eviscerate's
                // default is 2 s, while the others default to their native value.
                var duration = SurvivorSettings.Value(sample, index == 5 ? "duration" : "baseDuration", 1f);
                skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", index == 5 ? 2 : duration, duration, "Duration in seconds.", .001f);
                profile.ReduceMovementScaling = SurvivorSettings.Bool(skill.Section, "Reduce Movement Speed Scaling", true, false, "Reduce how strongly movement speed affects travel distance.");
                profile.MovementScaling = Config.ConfigManager.Bind<float>(skill.Section, "Movement Speed Scaling (%)", 0f, new ConfigDescription("How strongly movement speed affects travel distance while reduced scaling is enabled. 0 ignores movement speed changes; 100 uses normal scaling. Vanilla: 100.", new AcceptableValueRange<float>(0f, 100f)), false);
            }
            if (index == 0)
            {
                // Keeps the native ratio between finisher and normal hit damage, so scaling the
                // base damage scales the finisher too. For example, native values of 1.3 and 1.69
                // give a ratio of 1.3. The Math.Max guard avoids dividing by zero.
                profile.NativeFinisherRatio = SurvivorSettings.Value(sample, "comboFinisherDamageCoefficient", damage / 100) / Math.Max(.001f, damage / 100);
                recoveryScales = BindBool(skill.Section, "Recovery Window Affected By Attack Speed", false, "Allow attack speed to shorten Laser Sword's recovery window. Disabling this keeps its timing consistent. Vanilla: True.", true);
            }
            if (index is 1 or 2)
            {
                profile.ScaleDistance = SurvivorSettings.Bool(skill.Section, "Increase Distance Travelled With Attack Speed", true, false, "Scale movement speed with attack speed to compensate for faster animations.");
                profile.DistanceScale = SurvivorSettings.Float(skill.Section, "Distance Attack Speed Modifier (%)", 100, 0, "How strongly attack speed increases movement during the skill. 100 fully compensates for the shorter animation.");
            }
            if (index == 3)
            {
                // The vanilla value is maxDashes minus one, or 2 when the field falls back to 3,
                // and it is never below 0.
                extraDashes = SurvivorSettings.Int(skill.Section, "Number Of Times You Can Dash Again", -1, Math.Max(0, (int)SurvivorSettings.Value(skill.Definition, "maxDashes", 3f) - 1), "Additional dashes granted by hitting an enemy. -1 is unlimited.", -1);
                // Vanilla distance is base move speed times speedCoefficient times baseDuration.
                // The default setting adds 1 m to it.
                profile.VanillaDashDistance = prefabBody.baseMoveSpeed * SurvivorSettings.Value(sample, "speedCoefficient", 1f) * SurvivorSettings.Value(sample, "baseDuration", 1f);
                profile.DashDistance = SurvivorSettings.Float(skill.Section, "Dash Distance (m)", profile.VanillaDashDistance + 1, profile.VanillaDashDistance, "Blinding Assault dash distance at vanilla movement and attack speed.");
            }
            if (index == 4)
            {
                slayer = SurvivorSettings.Bool(skill.Section, "Slayer", true, false, "Deal more damage to enemies at low health.");
                resetOnKill = SurvivorSettings.Bool(skill.Section, "Reset On Kill", true, false, "Kills with Focused Assault reset its cooldown. Each use can grant one reset.");
                maxKillResets = SurvivorSettings.Int(skill.Section, "Max Resets On Kill", -1, 0, "Maximum consecutive kill resets before Focused Assault must recharge. -1 is unlimited.", -1);
                delayedDamage = SurvivorSettings.Float(skill.Section, "Delayed Damage (%)", SurvivorSettings.Value(sample, "delayedDamageCoefficient", 0) * 100, SurvivorSettings.Value(sample, "delayedDamageCoefficient", 0) * 100, "Delayed strike damage as a percentage of base damage.");
                delayedProc = SurvivorSettings.Float(skill.Section, "Delayed Proc Coefficient", SurvivorSettings.Value(sample, "delayedProcCoefficient", 1), SurvivorSettings.Value(sample, "delayedProcCoefficient", 1), "Proc coefficient of the delayed strike.");
            }
            if (index == 5)
            {
                eviscerateAllKillsReset = SurvivorSettings.Bool(skill.Section, "Kills Reset Eviscerate", true, false, "Kills with Eviscerate reset its cooldown. Each use can grant one reset. Vanilla: False.");
                // Converts hits per second into seconds per hit. A frequency of 7 gives about
                // 0.143 s, and the guard keeps a zero frequency from dividing by zero.
                var cycle = Math.Max(.001f, SurvivorSettings.Value(sample, "damageFrequency", 7));
                skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", 1 / cycle, 1 / cycle, "Seconds between strikes before attack speed is applied.", .001f);
                skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", SurvivorSettings.Value(sample, "maxRadius", 0), SurvivorSettings.Value(sample, "maxRadius", 0), "Maximum distance at which Eviscerate finds an enemy, in metres.");
            }
        }

        /// <summary>
        /// With stat changes on, stats.Apply has already set baseJumpCount, so that value is the
        /// baseline; otherwise the native count is used. The native extras are subtracted and the
        /// configured extras added, with a minimum of 1. For example, native 2 and configured 3
        /// give 2 + 3 - 1 = 4.
        /// </summary>
        private static void ApplyBody(CharacterBody body)
        {
            stats?.Apply(body);
            if (passiveEnabled.Value)
            {
                var baseline = stats != null ? body.baseJumpCount : nativeJumpCount;
                body.baseJumpCount = Math.Max(1, baseline + Get<int>(extraJumps) - Math.Max(0, nativeJumpCount - 1));
                // Marking stats dirty makes the body recompute jump values from the new
                // baseJumpCount.
                RaldaLio.ReflectionTools.Method(typeof(CharacterBody), "MarkAllStatsDirty")?.Invoke(body, null);
            }
        }

        private static void Apply()
        {
            // The prefab is changed first so that bodies spawned later start from it. Live bodies
            // other than the prefab are updated individually.
            if (prefabBody) ApplyBody(prefabBody);
            foreach (var body in UnityEngine.Object.FindObjectsOfType<CharacterBody>()) if (IsMercenary(body) && body != prefabBody) ApplyBody(body);
            foreach (var profile in allProfiles)
            {
                profile.Skill.ApplyDefinition();
                // Laser Sword, Focused Assault and Slicing Winds show the Expose keyword, Blinding
                // Assault shows Stunning, and Focused Assault shows Slayer only while that setting
                // is on.
                if (profile.Index == 0 || profile.Index == 4 || profile.Index == 6) profile.Skill.SetKeyword("KEYWORD_EXPOSE", true);
                if (profile.Index == 3) profile.Skill.SetKeyword("KEYWORD_STUNNING", true);
                if (profile.Index == 4) profile.Skill.SetKeyword("KEYWORD_SLAYER", Get<bool>(slayer));
                // The description is a closure, so the text follows the current config each time
                // it is built.
                SurvivorSettings.SetDescription(profile.Skill, "MELREVEX_MERCENARY_" + profile.Index + "_DESCRIPTION", () => Description(profile));
            }
            if (passiveEnabled.Value)
            {
                // Reads the passive's description token from the skill locator.
                // MERC_PASSIVE_DESCRIPTION is used when the token cannot be read.
                var token = SurvivorSettings.Read(SurvivorSettings.Read(prefabBody.GetComponent<SkillLocator>(), "passiveSkill"), "skillDescriptionToken") as string;
                // For example, 1 extra jump reads "jump 1 additional time", and the kill clause is
                // appended only when kills restore jumps.
                Func<string> passive = () => "The Mercenary can " + SurvivorSettings.Utility("jump " + Get<int>(extraJumps) + " additional " + (Get<int>(extraJumps) == 1 ? "time" : "times")) + "."
                    + (Get<bool>(killsResetJump) ? " Kills " + SurvivorSettings.Utility("restore these extra jumps") + "." : "");
                SurvivorSettings.SetText(token ?? "MERC_PASSIVE_DESCRIPTION", passive);
            }
            if (exposeEnabled.Value) { Func<string> expose = () => "<style=cKeywordName>Expose</style><style=cSub>Hitting an Exposed enemy reduces all skill cooldowns by " + SurvivorSettings.Utility(SurvivorSettings.Number(Get<float>(exposeReduction)) + "s") + " and deals an additional " + SurvivorSettings.Damage(SurvivorSettings.Number(Get<float>(exposeDamage)) + "% damage") + ".</style>"; SurvivorSettings.SetText("KEYWORD_EXPOSE", expose); }
        }

        private static void AfterBodyAwake(CharacterBody __instance) { if (IsMercenary(__instance)) ApplyBody(__instance); }

        /// <summary>
        /// Builds the skill text from live config. For Blinding Assault, an extra-dash setting of 0
        /// adds no clause, -1 reads "without limit", and 2 reads "up to 2 additional times".
        /// </summary>
        private static string Description(Profile profile)
        {
            var skill = profile.Skill;
            var damage = SurvivorSettings.DamageText(Get<float>(skill.Damage), skill.Interval == null ? 0 : Get<float>(skill.Interval), skill.Periodic);
            string action;
            switch (profile.Index)
            {
                case 0:
                    action = "Slice in front for " + damage + ". Every 3rd hit strikes in a greater area and " + SurvivorSettings.Utility("Exposes") + " enemies.";
                    break;
                case 1:
                    action = "Quickly slice horizontally twice, dealing " + damage + " each.";
                    break;
                case 2:
                    action = "Unleash a rising slash for " + damage + " that sends you airborne.";
                    break;
                case 3:
                    action = SurvivorSettings.Utility("Stunning. ") + "Dash forward, dealing " + damage + "." + (Get<int>(extraDashes) == 0 ? "" : " Hitting an enemy lets you dash again" + (Get<int>(extraDashes) < 0 ? " without limit." : " up to " + SurvivorSettings.Utility(Get<int>(extraDashes) + " additional " + (Get<int>(extraDashes) == 1 ? "time" : "times")) + "."));
                    break;
                case 4:
                    action = (Get<bool>(slayer) ? SurvivorSettings.Damage("Slayer. ") : "") + "Dash forward, striking enemies for " + damage + ". After a short delay, strike again for " + SurvivorSettings.Damage(SurvivorSettings.Number(Get<float>(delayedDamage)) + "% damage") + " and " + SurvivorSettings.Utility("Expose") + " enemies."
                        + (Get<bool>(resetOnKill) && Get<int>(maxKillResets) != 0 ? " Kills " + SurvivorSettings.Utility("reset the cooldown") + (Get<int>(maxKillResets) < 0 ? "." : " up to " + SurvivorSettings.Utility(Get<int>(maxKillResets) + " consecutive " + (Get<int>(maxKillResets) == 1 ? "time" : "times")) + ".") : "");
                    break;
                case 5:
                    action = "Target the nearest enemy, attacking for " + damage + " for " + SurvivorSettings.Utility(SurvivorSettings.Number(Get<float>(skill.Duration)) + " seconds") + ". " + SurvivorSettings.Utility("You cannot be hit for the duration.") + (Get<bool>(eviscerateAllKillsReset) ? " Kills " + SurvivorSettings.Utility("reset the cooldown") + "." : "");
                    break;
                default:
                    action = "Fire a wind of blades that attacks enemies for " + damage + ". The final hit " + SurvivorSettings.Utility("Exposes") + " enemies.";
                    break;
            }
            // AgileText is prepended to every description.
            return skill.AgileText + action;
        }

        /// <summary>
        /// Each present setting adds a line in the form "Key: value". Settings that were never
        /// bound are left out.
        /// </summary>
        private static string Extra(Profile profile)
        {
            var extra = new System.Text.StringBuilder();
            Action<string, string> add = (key, value) => extra.Append("\n").Append(key).Append(": ").Append(SurvivorSettings.Utility(value));
            var skill = profile.Skill;
            if (skill.Interval != null) add("Damage Interval", SurvivorSettings.Number(Get<float>(skill.Interval)) + "s");
            if (skill.ProjectileSpeed != null) add("Projectile Speed", SurvivorSettings.Number(Get<float>(skill.ProjectileSpeed)) + "m/s");
            if (skill.Radius != null) add("AOE Radius", SurvivorSettings.Number(Get<float>(skill.Radius)) + "m");
            if (profile.Index == 4) add("Delayed Proc Coefficient", SurvivorSettings.Number(Get<float>(delayedProc)));
            if (profile.Index == 6 && windDuration != null) add("AOE Duration", Get<float>(windDuration) < 0 ? "Until its end condition" : SurvivorSettings.Number(Get<float>(windDuration)) + "s");
            return extra.ToString();
        }

        /// <summary>
        /// A field the state lacks is skipped, so that state keeps its behaviour. A static field's
        /// old value is saved before writing because it is shared by every instance and must be
        /// restored when the call ends; instance fields simply stay written on their state.
        /// </summary>
        private static void Set(Scope scope, object instance, string name, object value)
        {
            var field = RaldaLio.ReflectionTools.Field(instance.GetType(), name);
            if (field == null) return;
            if (field.IsStatic) scope.Fields.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(null)));
            SurvivorSettings.Write(instance, name, value);
        }

        /// <summary>
        /// Runs before each hooked OnEnter, FixedUpdate and OnExit. A scope is always created and
        /// activeState cleared first, so non-Mercenary states never see an outer state.
        /// Coefficients are rewritten on every call, so config changes reach a running state at its
        /// next tick.
        /// </summary>
        private static void BeforeState(EntityState __instance, out Scope __state)
        {
            __state = new Scope { Previous = activeState };
            activeState = null;
            var profile = ForState(__instance);
            if (profile == null || !IsMercenary(Body(__instance))) return;
            activeState = __instance;
            var skill = profile.Skill;
            var typeName = __instance.GetType().Name;
            // These entry states come before the attack state, which receives the damage, proc and
            // duration writes. Apart from becoming activeState, they only get the index-specific
            // writes below that name them.
            var delayed = typeName == "PrepAssaulter2" || typeName == "FocusedAssaultPrep" || typeName == "WhirlwindEntry" || typeName == "EvisDash";
            if (!delayed)
                Set(__state, __instance, profile.Index is 1 or 2 ? "baseDamageCoefficient" : "damageCoefficient", Get<float>(skill.Damage) / 100);
            if (!delayed) Set(__state, __instance, "procCoefficient", Get<float>(skill.Proc));
            if (!delayed && skill.Duration != null) Set(__state, __instance, profile.Index == 5 ? "duration" : "baseDuration", Get<float>(skill.Duration));
            if (profile.Index == 0)
            {
                // The finisher gets the configured damage times the native ratio. For example,
                // 150% with a ratio of 1.3 writes 1.95.
                Set(__state, __instance, "comboFinisherDamageCoefficient", Get<float>(skill.Damage) / 100 * profile.NativeFinisherRatio);
                // Only the authoritative instance is told to ignore attack speed. AfterEnter then
                // overwrites its recovery window as well.
                if (Authority(__instance) && !Get<bool>(recoveryScales)) SurvivorSettings.Write(__instance, "ignoreAttackSpeed", true);
            }
            if (profile.Index == 4 && typeName == "FocusedAssaultDash")
            {
                Set(__state, __instance, "delayedDamageCoefficient", Get<float>(delayedDamage) / 100);
                Set(__state, __instance, "delayedProcCoefficient", Get<float>(delayedProc));
            }
            // Converts the configured interval back into a frequency: 0.1 s becomes 10 strikes per
            // second.
            if (profile.Index == 5 && typeName == "Evis") { Set(__state, __instance, "damageFrequency", 1 / Get<float>(skill.Interval)); Set(__state, __instance, "maxRadius", Get<float>(skill.Radius)); }
        }

        /// <summary>
        /// Restores static fields newest first, so a field written twice ends at its earliest saved
        /// value. It then restores the previous activeState and returns the exception unchanged, so
        /// a failure still propagates.
        /// </summary>
        private static Exception EndScope(Scope __state, Exception __exception)
        {
            for (var index = __state.Fields.Count - 1; index >= 0; index--) __state.Fields[index].Key.SetValue(null, __state.Fields[index].Value);
            activeState = __state.Previous;
            return __exception;
        }

        /// <summary>
        /// Sets Laser Sword's recovery window to the unscaled base value, using the finisher's
        /// value when step is 2. Entering Focused Assault's prep state starts a new cast for reset
        /// tracking.
        /// </summary>
        private static void AfterEnter(EntityState __instance)
        {
            var profile = ForState(__instance);
            var body = Body(__instance);
            if (profile == null || !IsMercenary(body)) return;
            if (profile.Index == 0 && Authority(__instance) && !Get<bool>(recoveryScales))
                SurvivorSettings.Write(__instance, "durationBeforeInterruptable", SurvivorSettings.Value(__instance, (int)SurvivorSettings.Value(__instance, "step", 0f) == 2 ? "comboFinisherBaseDurationBeforeInterruptable" : "baseDurationBeforeInterruptable", 0f));
            if (profile.Index == 4 && __instance.GetType().Name == "FocusedAssaultPrep") BeginFocusCast(body);
        }

        /// <summary>
        /// Computes 1 + (attackSpeed - 1) × percentage / 100, never below 0. For example, attack
        /// speed 1.5 at 100% gives 1.5, at 50% gives 1.25, and attack speed 1 always gives 1.
        /// </summary>
        private static float TravelMultiplier(float attackSpeed, float percentage) => Math.Max(0, 1 + (attackSpeed - 1) * percentage / 100);

        /// <summary>
        /// Receives the native movement speed from the IL and returns the value the state should
        /// use. For non-Mercenary bodies or unknown states the original passes through.
        /// </summary>
        private static float MovementSpeed(float original, EntityState state)
        {
            var profile = ForState(state);
            var body = Body(state);
            if (!IsMercenary(body) || profile == null) return original;
            var value = original;
            if (profile.ReduceMovementScaling != null && Get<bool>(profile.ReduceMovementScaling))
            {
                // full is the level-based speed without bonuses, times the sprint multiplier while
                // sprinting. Only the bonus above it is scaled: with full 7 and original 10.5, a
                // setting of 0% gives 7 and 50% gives 8.75.
                var full = body.baseMoveSpeed + body.levelMoveSpeed * Math.Max(0, body.level - 1);
                if (body.isSprinting) full *= body.sprintingSpeedMultiplier;
                value = Math.Max(0, full + (original - full) * Get<float>(profile.MovementScaling) / 100);
            }
            // Adds speed so that Blinding Assault covers the configured distance. With 1 m extra,
            // a duration of 0.2 s and speedCoefficient 5, the added speed is 1 / (0.2 × 5) = 1,
            // which travels 1 × 5 × 0.2 = 1 m. The floors keep both divisors above zero.
            if (profile.Index == 3 && profile.DashDistance != null && state.GetType().Name == "Assaulter2")
            {
                var duration = Math.Max(Time.fixedDeltaTime, SurvivorSettings.Value(state, "duration", .1f));
                var speed = Math.Max(.001f, SurvivorSettings.Value(state, "speedCoefficient", 1));
                value += (Get<float>(profile.DashDistance) - profile.VanillaDashDistance) / (duration * speed);
            }
            return value;
        }

        /// <summary>
        /// After every read of moveSpeedStat, whether by field load or getter call, it pushes the
        /// state (argument 0) and calls MovementSpeed, so the value on the stack is replaced by the
        /// adjusted speed. If no read is found, the method is left as it was and a warning is
        /// logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> MovementSpeedIL(IEnumerable<CodeInstruction> instructions)
        {
            var found = false;
            foreach (var code in instructions)
            {
                yield return code;
                if (code.opcode == OpCodes.Ldfld && code.operand is FieldInfo field && field.Name == "moveSpeedStat" || (code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) && code.operand is MethodInfo method && method.Name == "get_moveSpeedStat")
                { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, RaldaLio.ReflectionTools.Method(typeof(Mercenary), "MovementSpeed")); found = true; }
            }
            if (!found) RaldaLio.Log.Warning("Mercenary movement scaling: native movement speed could not be found.");
        }

        /// <summary>
        /// Runs after each FixedUpdate on the authoritative Whirlwind or Rising Thunder state. It
        /// scales horizontal velocity by the attack-speed multiplier, and vertical velocity as well
        /// for Rising Thunder. Hit pause and WhirlwindEntry are left untouched.
        /// </summary>
        private static void AfterTick(EntityState __instance)
        {
            var profile = ForState(__instance);
            var body = Body(__instance);
            if (profile?.ScaleDistance == null || !Get<bool>(profile.ScaleDistance) || !IsMercenary(body) || !Authority(__instance)) return;
            if (SurvivorSettings.Read(__instance, "isInHitPause") is bool paused && paused) return;
            if (__instance.GetType().Name == "WhirlwindEntry") return;
            var motor = Motor(body);
            if (SurvivorSettings.Read(motor, "velocity") is Vector3 velocity)
            {
                var scale = TravelMultiplier(body.attackSpeed, Get<float>(profile.DistanceScale));
                velocity.x *= scale; velocity.z *= scale;
                if (profile.Index == 2) velocity.y *= scale;
                SurvivorSettings.Write(motor, "velocity", velocity);
            }
        }

        /// <summary>
        /// The running state is used for attribution only when it belongs to the same body.
        /// Otherwise the attack's damage source selects the equipped skill, and Special is not
        /// covered. The overlap's proc is then set from config, and Focused Assault with Slayer
        /// gains the low-health bonus.
        /// </summary>
        private static void BeforeOverlap(OverlapAttack __instance)
        {
            var body = __instance.attacker ? __instance.attacker.GetComponent<CharacterBody>() : null;
            if (!IsMercenary(body)) return;
            var profile = ForState(activeState);
            if (Body(activeState) != body) profile = null;
            if (profile == null)
            {
                if (__instance.damageType.damageSource == DamageSource.Primary) profile = Selected(body, SkillSlot.Primary);
                else if (__instance.damageType.damageSource == DamageSource.Secondary) profile = Selected(body, SkillSlot.Secondary);
                else if (__instance.damageType.damageSource == DamageSource.Utility) profile = Selected(body, SkillSlot.Utility);
            }
            if (profile == null) return;
            __instance.procCoefficient = Get<float>(profile.Skill.Proc);
            if (profile.Index == 4 && Get<bool>(slayer)) __instance.damageType.damageType |= DamageType.BonusToLowHealth;
        }

        /// <summary>
        /// Runs before damage is applied. Damage-over-time ticks are ignored. It decides which
        /// Focused Assault cast, if any, caused the hit, records the hit for kill resets, and then
        /// applies distance falloff for profiles that configure it.
        /// </summary>
        private static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo)
        {
            var body = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (!IsMercenary(body) || damageInfo.dotIndex != DotController.DotIndex.None) return;
            // Recognises the delayed strike: the orb currently arriving belongs to this attacker
            // and targets this victim, and the damage has no inflictor, a Utility source and the
            // Expose flag.
            var cast = activeOrb != null && activeOrb.attacker == damageInfo.attacker && activeOrb.target && activeOrb.target.healthComponent == __instance && !damageInfo.inflictor && damageInfo.damageType.damageSource == DamageSource.Utility && (damageInfo.damageType.damageType & DamageType.ApplyMercExpose) != 0 ? activeFocusHit : null;
            var profile = ForState(activeState);
            if (Body(activeState) != body) profile = null;
            // A direct Utility hit whose inflictor is the attacker counts toward the current cast
            // while Focused Assault is equipped.
            if (damageInfo.damageType.damageSource == DamageSource.Utility && damageInfo.inflictor == damageInfo.attacker && Selected(body, SkillSlot.Utility)?.Index == 4) cast = CurrentFocusCast(body);
            if (profile == null && damageInfo.inflictor == damageInfo.attacker)
            {
                if (damageInfo.damageType.damageSource == DamageSource.Primary) profile = Selected(body, SkillSlot.Primary);
                else if (damageInfo.damageType.damageSource == DamageSource.Secondary) profile = Selected(body, SkillSlot.Secondary);
                else if (damageInfo.damageType.damageSource == DamageSource.Utility) profile = Selected(body, SkillSlot.Utility);
            }
            if (cast != null && cast.Slot && cast.Slot.characterBody == body)
            {
                if (Get<bool>(slayer)) damageInfo.damageType.damageType |= DamageType.BonusToLowHealth;
                profile = profiles[4];
            }
            // Zero-damage hits are recorded only when they belong to a cast. A hit counts as
            // Eviscerate only while the Evis state itself is running.
            if (damageInfo.damage > 0 || cast != null) RecordHit(__instance, body, cast, profile != null && profile.Index == 5 && activeState?.GetType().Name == "Evis");
            var marker = damageInfo.inflictor ? damageInfo.inflictor.GetComponent<ProjectileMarker>() : null;
            // A wind marker overrides the profile, so wind damage is measured from the wind's
            // spawn point even after the casting state has ended.
            if (marker) profile = marker.Profile;
            if (profile != null && profile.Skill.Falloff != null)
            {
                var distance = Vector3.Distance(marker ? marker.Origin : body.corePosition, damageInfo.position);
                // Default falloff keeps full damage up to 25 m and half from 60 m; 42.5 m gives
                // 0.5 + 0.5 × 0.5 = 0.75. Buckshot keeps full damage up to 7 m and a quarter from
                // 25 m; 16 m gives 0.25 + 0.5 × 0.75 = 0.625.
                if (Get<SurvivorSettings.BulletFalloff>(profile.Skill.Falloff) == SurvivorSettings.BulletFalloff.Default)
                    damageInfo.damage *= .5f + Mathf.Clamp01(Mathf.InverseLerp(60, 25, distance)) * .5f;
                else if (Get<SurvivorSettings.BulletFalloff>(profile.Skill.Falloff) == SurvivorSettings.BulletFalloff.Buckshot)
                    damageInfo.damage *= .25f + Mathf.Clamp01(Mathf.InverseLerp(25, 7, distance)) * .75f;
            }
        }

        /// <summary>
        /// The native constant is consumed and replaced by the configured percentage over 100, so
        /// 350 becomes 3.5.
        /// </summary>
        private static float ExposeDamage(float original) => Get<float>(exposeDamage) / 100;
        private static float ExposeCooldown(float original) => Get<float>(exposeReduction);

        /// <summary>
        /// Remembers the position of the last load of the MercExpose field. The first 3.5 constant
        /// within 60 instructions after it gets an ExposeDamage call appended. Any float constant
        /// immediately followed by a call to DeductCooldownFromAllSkillsServer gets an
        /// ExposeCooldown call appended. Starting exposeAt at -1000 means no constant matches
        /// before a MercExpose load.
        /// </summary>
        private static IEnumerable<CodeInstruction> ExposeIL(IEnumerable<CodeInstruction> instructions)
        {
            var codes = instructions.ToList();
            var exposeAt = -1000;
            var damagePatched = false;
            var cooldownPatched = false;
            for (var i = 0; i < codes.Count; i++)
            {
                var code = codes[i];
                if (code.opcode == OpCodes.Ldsfld && code.operand is FieldInfo field && field.Name == "MercExpose") exposeAt = i;
                yield return code;
                if (!damagePatched && i - exposeAt < 60 && code.opcode == OpCodes.Ldc_R4 && code.operand is float value && value == 3.5f)
                { yield return new CodeInstruction(OpCodes.Call, RaldaLio.ReflectionTools.Method(typeof(Mercenary), "ExposeDamage")); damagePatched = true; }
                if (i + 1 < codes.Count && code.opcode == OpCodes.Ldc_R4 && codes[i + 1].operand is MethodInfo method && method.Name == "DeductCooldownFromAllSkillsServer")
                { yield return new CodeInstruction(OpCodes.Call, RaldaLio.ReflectionTools.Method(typeof(Mercenary), "ExposeCooldown")); cooldownPatched = true; }
            }
            if (!damagePatched || !cooldownPatched) RaldaLio.Log.Warning("Mercenary Expose: could not find both native damage and cooldown values.");
        }

        /// <summary>
        /// Captures the motor's jump count before the jump attempt.
        /// </summary>
        private static void BeforeJump(EntityState __instance, out int __state) => __state = (int)SurvivorSettings.Value(Motor(Body(__instance)), "jumpCount", 0f);
        /// <summary>
        /// Only successful jumps count. A jump from a count of 0 is the ground jump, which clears
        /// the tally; any later jump adds one, up to the configured number of extra jumps.
        /// </summary>
        private static void AfterJump(EntityState __instance, bool __result, int __state)
        {
            var body = Body(__instance);
            if (!__result || !IsMercenary(body)) return;
            var jumpState = jumps.GetValue(body, _ => new JumpBudget());
            if (__state == 0) jumpState.Spent = 0;
            else if (jumpState.Spent < Get<int>(extraJumps)) jumpState.Spent++;
        }
        /// <summary>
        /// Landing clears the extra-jump tally for Mercenary bodies.
        /// </summary>
        private static void AfterLanded(object __instance)
        {
            var body = SurvivorSettings.Read(__instance, "body") as CharacterBody;
            if (body != null && IsMercenary(body)) jumps.GetValue(body, _ => new JumpBudget()).Spent = 0;
        }

        /// <summary>
        /// Gives back the extra jumps used by lowering the motor's jump count by the tally, capped
        /// at the configured extras and never below 1, so the ground jump stays spent. For example,
        /// a count of 3 with 2 spent becomes 1. A grounded count of 0 is left alone.
        /// </summary>
        private static void RefreshJumps(CharacterBody body)
        {
            if (!passiveEnabled.Value || !Get<bool>(killsResetJump)) return;
            var state = jumps.GetValue(body, _ => new JumpBudget());
            var motor = Motor(body);
            var jumpCount = (int)SurvivorSettings.Value(motor, "jumpCount", 0f);
            if (jumpCount > 0)
                SurvivorSettings.Write(motor, "jumpCount", Math.Max(1, jumpCount - Math.Min(state.Spent, Get<int>(extraJumps))));
            state.Spent = 0;
        }

        private sealed class JumpBudget { internal int Spent; }

        /// <summary>
        /// Paid is the stock taken by the last activation. A Refund of -1 means no refund is
        /// outstanding.
        /// </summary>
        private sealed class DashBudget { internal int Paid = 1; internal int Refund = -1; }

        private static readonly ConditionalWeakTable<GenericSkill, DashBudget> dashBudgets = new ConditionalWeakTable<GenericSkill, DashBudget>();

        /// <summary>
        /// Replaces the original AddHit for Blinding Assault by returning false; other definitions
        /// run the original. Within the limit, the dash index advances (it stays at 1 when
        /// unlimited), the paid stock is refunded and extra stock is flagged. At the limit the
        /// index goes back to 0. With a maximum of 2: used 0 goes to 1, 1 goes to 2, and 2 goes to
        /// 0 with no refund.
        /// </summary>
        private static bool BeforeDashHit(SkillDef __instance, GenericSkill skillSlot)
        {
            if (!definitions.TryGetValue(__instance, out var profile) || profile.Index != 3) return true;
            var data = skillSlot.skillInstanceData;
            var used = (int)SurvivorSettings.Value(data, "currentDashIndex", 0f);
            var max = Get<int>(extraDashes);
            if (max < 0 || used < max)
            {
                SurvivorSettings.Write(data, "currentDashIndex", max < 0 ? 1 : used + 1);
                var budget = dashBudgets.GetValue(skillSlot, _ => new DashBudget());
                budget.Refund = budget.Paid; skillSlot.stock += budget.Refund; SurvivorSettings.Write(data, "hasExtraStock", true);
            }
            else SurvivorSettings.Write(data, "currentDashIndex", 0);
            return false;
        }

        private static void AfterDashUpdate(SkillDef __instance, GenericSkill skillSlot)
        {
            if (!definitions.TryGetValue(__instance, out var profile) || profile.Index != 3) return;
            var data = skillSlot.skillInstanceData;
            // Continues only once the dash chain has ended: the timer has run out, the index is 0
            // and no extra stock is flagged.
            if (!(SurvivorSettings.Value(data, "timeoutTimer", 0f) <= 0 && SurvivorSettings.Value(data, "currentDashIndex", 0f) == 0) || !(SurvivorSettings.Read(data, "hasExtraStock") is bool extra && !extra)) return;
            var budget = dashBudgets.GetValue(skillSlot, _ => new DashBudget());
            // Removes the refunded stock except one charge, never going below 0. Refund is cleared
            // each time this point is reached.
            if (budget.Refund >= 0) skillSlot.stock = Math.Max(0, skillSlot.stock - (budget.Refund - 1)); budget.Refund = -1;
        }

        /// <summary>
        /// One remaining maps to icon 2, two remaining to icon 1, and anything else, including -1
        /// for unlimited, to the original icon 0.
        /// </summary>
        private static int IconIndex(int remaining) => remaining == 1 ? 2 : remaining == 2 ? 1 : 0;

        /// <summary>
        /// For Blinding Assault, remaining is max + 1 - used, at least 1. For Focused Assault, the
        /// resets used count as 0 while the slot is full with no refund pending. For example, a
        /// maximum of 1 with no resets used leaves 2 and picks icon 1. Unlimited or disabled resets
        /// keep the original icon.
        /// </summary>
        private static void AfterIcon(SkillDef __instance, GenericSkill skillSlot, ref Sprite __result)
        {
            if (!definitions.TryGetValue(__instance, out var profile)) return;
            if (profile.Index == 3 && dashIcons != null && dashIcons.Length >= 3)
            {
                var used = (int)SurvivorSettings.Value(skillSlot.skillInstanceData, "currentDashIndex", 0f);
                var max = Get<int>(extraDashes);
                var remaining = max < 0 ? -1 : Math.Max(1, max + 1 - used);
                __result = dashIcons[IconIndex(remaining)];
            }
            if (profile.Index == 4 && focusIcons != null)
            {
                var configured = Get<int>(maxKillResets);
                var tracker = focusTrackers.GetValue(skillSlot, _ => new FocusTracker());
                var used = skillSlot.stock >= skillSlot.maxStock && !tracker.RefundPending ? 0 : tracker.Resets;
                var remaining = Get<bool>(resetOnKill) && configured >= 0 ? Math.Max(1, configured + 1 - used) : -1;
                __result = focusIcons[IconIndex(remaining)];
            }
        }

        /// <summary>
        /// Copies the texture through a temporary RenderTexture so its pixels can be read, then
        /// reads the sprite's rect. Every pixel gets the given hue and a saturation of at least
        /// 0.35, while brightness and alpha are kept. Batch mode and any error return the original
        /// sprite, and the finally block restores the active target and releases the temporary
        /// texture.
        /// </summary>
        private static Sprite TintIcon(Sprite original, float hue)
        {
            if (!original || Application.isBatchMode) return original;
            var previous = RenderTexture.active;
            RenderTexture temporary = null;
            try
            {
                temporary = RenderTexture.GetTemporary(original.texture.width, original.texture.height);
                Graphics.Blit(original.texture, temporary);
                RenderTexture.active = temporary;
                var width = (int)original.rect.width;
                var height = (int)original.rect.height;
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                texture.ReadPixels(original.rect, 0, 0);
                var pixels = texture.GetPixels();
                for (var index = 0; index < pixels.Length; index++)
                {
                    float currentHue, saturation, value;
                    Color.RGBToHSV(pixels[index], out currentHue, out saturation, out value);
                    var color = Color.HSVToRGB(hue, Math.Max(.35f, saturation), value);
                    color.a = pixels[index].a;
                    pixels[index] = color;
                }
                texture.SetPixels(pixels);
                texture.Apply();
                return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f), original.pixelsPerUnit);
            }
            catch (Exception exception)
            {
                RaldaLio.Log.Warning("Mercenary icon colour could not be created: " + exception.Message);
                return original;
            }
            finally { RenderTexture.active = previous; if (temporary) RenderTexture.ReleaseTemporary(temporary); }
        }

        /// <summary>
        /// Kept per utility slot. Resets counts consecutive kill resets. RefundPending stays true
        /// from a reset until the next cast begins, so the count carries across chained casts.
        /// Current is the latest cast.
        /// </summary>
        private sealed class FocusTracker { internal int Resets; internal bool RefundPending; internal FocusCast Current; }

        /// <summary>
        /// Represents one use of Focused Assault. Granted limits it to a single kill reset.
        /// </summary>
        private sealed class FocusCast { internal FocusTracker Tracker; internal GenericSkill Slot; internal bool Granted; }

        /// <summary>
        /// Without a pending refund, meaning the skill recharged normally or was never reset, the
        /// consecutive count restarts at 0. A cast that follows a reset keeps the count and clears
        /// the pending flag.
        /// </summary>
        private static FocusCast BeginFocusCast(CharacterBody body)
        {
            var slot = body.skillLocator.utility;
            var tracker = focusTrackers.GetValue(slot, _ => new FocusTracker());
            if (!tracker.RefundPending) tracker.Resets = 0;
            tracker.RefundPending = false;
            tracker.Current = new FocusCast { Tracker = tracker, Slot = slot };
            return tracker.Current;
        }

        /// <summary>
        /// Returns null unless Focused Assault is equipped in Utility, and starts a cast when none
        /// exists yet.
        /// </summary>
        private static FocusCast CurrentFocusCast(CharacterBody body)
        {
            if (Selected(body, SkillSlot.Utility)?.Index != 4) return null;
            var tracker = focusTrackers.GetValue(body.skillLocator.utility, _ => new FocusTracker());
            return tracker.Current ?? BeginFocusCast(body);
        }

        /// <summary>
        /// While HandleHit runs, the current cast is exposed so that orbs created during the call
        /// are tagged with it, and the hit on the victim is recorded. The previous value is saved
        /// for AfterFocusedHit to restore.
        /// </summary>
        private static void BeforeFocusedHit(GameObject attackerObject, [HarmonyArgument(1)] HurtBox victimHurtBox, out FocusCast __state)
        {
            __state = activeFocusHit;
            var body = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            activeFocusHit = CurrentFocusCast(body);
            if (activeFocusHit != null && victimHurtBox) RecordHit(victimHurtBox.healthComponent, body, activeFocusHit, false);
        }

        private static Exception AfterFocusedHit(FocusCast __state, Exception __exception) { activeFocusHit = __state; return __exception; }

        /// <summary>
        /// Tags a delayed orb created during a focused hit with that cast and adds Slayer's bonus
        /// when enabled. The key is removed first because ConditionalWeakTable.Add throws on an
        /// existing key.
        /// </summary>
        private static void BeforeOrb(Orb orb)
        {
            if (activeFocusHit == null || !(orb is DelayedHitOrb delayedOrb)) return;
            if (Get<bool>(slayer)) delayedOrb.damageType.damageType |= DamageType.BonusToLowHealth;
            focusOrbs.Remove(orb);
            focusOrbs.Add(orb, activeFocusHit);
        }

        private sealed class OrbScope { internal FocusCast Previous; internal DelayedHitOrb Orb; }

        /// <summary>
        /// Exposes the arriving orb and its cast to BeforeDamage, saving both previous values for
        /// AfterOrbArrival to restore.
        /// </summary>
        private static void BeforeOrbArrival(DelayedHitOrb __instance, out OrbScope __state)
        {
            __state = new OrbScope { Previous = activeFocusHit, Orb = activeOrb };
            activeOrb = __instance;
            activeFocusHit = focusOrbs.TryGetValue(__instance, out var cast) ? cast : null;
        }

        private static Exception AfterOrbArrival(OrbScope __state, Exception __exception)
        { activeFocusHit = __state.Previous; activeOrb = __state.Orb; return __exception; }

        private sealed class RecentHit { internal CharacterBody Owner; internal FocusCast Focus; internal bool Eviscerate; internal float Time; }

        private sealed class RecentHits { internal readonly List<RecentHit> Entries = new List<RecentHit>(); }

        /// <summary>
        /// Works only on the server, only against an enemy team, and only when the matching reset
        /// setting is on; non-Eviscerate hits also need a cast. Entries from destroyed owners,
        /// entries older than 1 s, and the same owner's entry of the same kind are dropped before
        /// the new one is added.
        /// </summary>
        private static void RecordHit(HealthComponent victim, CharacterBody body, FocusCast cast, bool eviscerate)
        {
            if (!NetworkServer.active || !victim || !body || !victim.body || !victim.body.teamComponent || !body.teamComponent || victim.body.teamComponent.teamIndex == body.teamComponent.teamIndex || (eviscerate ? !Get<bool>(eviscerateAllKillsReset) : cast == null || !Get<bool>(resetOnKill))) return;
            var state = recentHits.GetValue(victim, _ => new RecentHits());
            state.Entries.RemoveAll(hit => !hit.Owner || Time.fixedTime - hit.Time > 1 || hit.Owner == body && hit.Eviscerate == eviscerate);
            state.Entries.Add(new RecentHit { Owner = body, Focus = eviscerate ? null : cast, Eviscerate = eviscerate, Time = Time.fixedTime });
        }

        /// <summary>
        /// The cast must still be the tracker's current cast, not yet granted, and on the utility
        /// slot that still holds Focused Assault. With a maximum of 2, the third consecutive kill
        /// gets no reset. On success the cast is marked and the count raised, and the slot's Reset
        /// is called.
        /// </summary>
        private static bool TryResetFocus(CharacterBody body, FocusCast cast, out int resets)
        {
            resets = 0;
            if (!profiles.ContainsKey(4) || !Get<bool>(resetOnKill) || cast == null || cast.Granted || cast.Tracker.Current != cast || cast.Slot != body.skillLocator.utility || Selected(body, SkillSlot.Utility)?.Index != 4) return false;
            var configured = Get<int>(maxKillResets);
            var tracker = cast.Tracker;
            if (configured >= 0 && tracker.Resets >= configured) return false;
            cast.Granted = true;
            tracker.Resets++;
            tracker.RefundPending = true;
            resets = tracker.Resets;
            cast.Slot.Reset();
            return true;
        }

        /// <summary>
        /// Runs after a death on the server only. Any Mercenary killer refreshes its jumps when
        /// that is enabled. The victim's recent hits are removed and processed once, and each
        /// Mercenary owner hit within the last second may get a Focused Assault or Eviscerate
        /// reset, which is announced to clients.
        /// </summary>
        private static void OnKill([HarmonyArgument(0)] DamageReport report)
        {
            if (!NetworkServer.active || report == null) return;
            var body = report.attackerBody;
            if (IsMercenary(body) && passiveEnabled.Value && Get<bool>(killsResetJump))
            { RefreshJumps(body); SendKillNotice(body, true, false, false, 0); }
            if (report.victim == null || !recentHits.TryGetValue(report.victim, out var state)) return;
            recentHits.Remove(report.victim);
            foreach (var hit in state.Entries)
            {
                var owner = hit.Owner;
                if (!IsMercenary(owner) || Time.fixedTime - hit.Time > 1) continue;
                var resets = 0;
                var focused = !hit.Eviscerate && TryResetFocus(owner, hit.Focus, out resets);
                var eviscerated = hit.Eviscerate && profiles.ContainsKey(5) && Get<bool>(eviscerateAllKillsReset) && Selected(owner, SkillSlot.Special)?.Index == 5;
                if (eviscerated) owner.skillLocator.special.Reset();
                if (focused || eviscerated) SendKillNotice(owner, false, focused, eviscerated, resets);
            }
        }

        /// <summary>
        /// Serialize and Deserialize must keep the same field order and types.
        /// </summary>
        private sealed class KillNotice : MessageBase
        {
            internal NetworkInstanceId BodyId;
            internal bool Jump, Focus, Eviscerate;
            internal int Resets;
            public override void Serialize(NetworkWriter writer) { writer.Write(BodyId); writer.Write(Jump); writer.Write(Focus); writer.Write(Eviscerate); writer.Write(Resets); }
            public override void Deserialize(NetworkReader reader)
            { BodyId = reader.ReadNetworkId(); Jump = reader.ReadBoolean(); Focus = reader.ReadBoolean(); Eviscerate = reader.ReadBoolean(); Resets = reader.ReadInt32(); }
        }

        /// <summary>
        /// Bodies without a NetworkIdentity send no notice.
        /// </summary>
        private static void SendKillNotice(CharacterBody body, bool jump, bool focus, bool eviscerate, int resets)
        {
            var network = body.GetComponent<NetworkIdentity>();
            if (network) NetworkServer.SendToAll(KillMessageId, new KillNotice { BodyId = network.netId, Jump = jump, Focus = focus, Eviscerate = eviscerate, Resets = resets });
        }

        private static NetworkClient registeredClient;

        /// <summary>
        /// Registers the handler only on a pure client, and again whenever the client instance
        /// changes. On a server or with no client it forgets the last registration, so the next
        /// connection registers afresh.
        /// </summary>
        private static void RegisterClient()
        {
            if (NetworkServer.active || !NetworkClient.active) { registeredClient = null; return; }
            var client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
            if (client == null || client == registeredClient) return;
            client.RegisterHandler(KillMessageId, ReceiveKill);
            registeredClient = client;
        }

        /// <summary>
        /// Repeats the server's effects on a client. The host returns early because the server
        /// already applied them. The Focused Assault tracker takes the server's reset count and
        /// pending state, and the current cast is marked granted so it cannot reset again.
        /// </summary>
        private static void ReceiveKill(NetworkMessage message)
        {
            if (NetworkServer.active) return;
            var notice = message.ReadMessage<KillNotice>();
            var repeated = ClientScene.FindLocalObject(notice.BodyId);
            var body = repeated ? repeated.GetComponent<CharacterBody>() : null;
            if (!IsMercenary(body)) return;
            if (notice.Jump) RefreshJumps(body);
            if (notice.Eviscerate && Selected(body, SkillSlot.Special)?.Index == 5) body.skillLocator.special.Reset();
            if (notice.Focus && Selected(body, SkillSlot.Utility)?.Index == 4)
            { var slot = body.skillLocator.utility; var tracker = focusTrackers.GetValue(slot, _ => new FocusTracker()); tracker.Resets = notice.Resets; tracker.RefundPending = true; if (tracker.Current != null) tracker.Current.Granted = true; slot.Reset(); }
        }

        /// <summary>
        /// Only Slicing Winds' own prefab, fired by a Mercenary, gets the configured launch speed.
        /// </summary>
        private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
            var body = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null;
            if (IsMercenary(body) && profiles.TryGetValue(6, out var profile) && fireProjectileInfo.projectilePrefab == profile.Projectile)
                fireProjectileInfo.speedOverride = profile.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
        }

        private static void AfterProjectileInitialized(ProjectileController projectileController) => BeforeProjectileStart(projectileController);

        /// <summary>
        /// Lists the live winds of each owner, oldest first, for the instance cap.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, List<GameObject>> windInstances = new ConditionalWeakTable<GameObject, List<GameObject>>();

        /// <summary>
        /// Marks a wind already configured and stores its spawn point for the falloff distance.
        /// </summary>
        private sealed class ProjectileMarker : MonoBehaviour { internal Profile Profile; internal Vector3 Origin; }

        /// <summary>
        /// Destroys the wind on the server as soon as the component starts.
        /// </summary>
        private sealed class RemoveWind : MonoBehaviour { private void Start() { if (NetworkServer.active) NetworkServer.Destroy(gameObject); } }

        /// <summary>
        /// A wind is recognised by the catalog index of the configured prefab. Its proc comes from
        /// config and its overlap factors are set to 1, because the configured damage already
        /// includes them. The interval and lifetime are applied too. The cap is enforced on the
        /// server only: with a maximum of 2, a third wind marks the oldest for removal, and 0
        /// removes every new wind.
        /// </summary>
        private static void BeforeProjectileStart(ProjectileController __instance)
        {
            if (__instance.GetComponent<ProjectileMarker>() || !profiles.TryGetValue(6, out var profile) || profile.Projectile.GetComponent<ProjectileController>().catalogIndex != __instance.catalogIndex) return;
            var body = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
            if (!IsMercenary(body)) return;
            var marker = __instance.gameObject.AddComponent<ProjectileMarker>();
            marker.Profile = profile;
            marker.Origin = __instance.transform.position;
            __instance.procCoefficient = Get<float>(profile.Skill.Proc);
            var overlap = __instance.GetComponent<ProjectileOverlapAttack>();
            if (overlap)
            {
                overlap.damageCoefficient = 1;
                overlap.overlapProcCoefficient = 1;
                if (profile.Skill.Interval != null) overlap.resetInterval = Get<float>(profile.Skill.Interval);
            }
            var simple = __instance.GetComponent<ProjectileSimple>();
            if (simple && windDuration != null && Get<float>(windDuration) >= 0) simple.lifetime = Get<float>(windDuration);
            if (simple && windDuration != null && Get<float>(windDuration) < 0) simple.lifetime = float.PositiveInfinity;
            if (!NetworkServer.active || maxWinds == null) return;
            var instances = windInstances.GetValue(__instance.owner, _ => new List<GameObject>());
            instances.RemoveAll(o => !o);
            instances.Add(__instance.gameObject);
            var maximum = Get<int>(maxWinds);
            while (maximum >= 0 && instances.Count > maximum) { var old = instances[0]; instances.RemoveAt(0); if (old && !old.GetComponent<RemoveWind>()) old.AddComponent<RemoveWind>(); }
        }

        /// <summary>
        /// When cooldown starts after the skill's duration, recharge time is held at zero while any
        /// state machine on the body runs a state of the same skill, activation states included.
        /// </summary>
        private static void BeforeSkillUpdate(SkillDef __instance, GenericSkill skillSlot, ref float deltaTime)
        {
            if (!definitions.TryGetValue(__instance, out var profile) || !profile.Skill.CooldownAfterDuration) return;
            var body = skillSlot.characterBody;
            if (IsMercenary(body) && body.GetComponents<EntityStateMachine>().Any(machine => ForState(machine.state)?.Index == profile.Index)) deltaTime = 0;
        }

        /// <summary>
        /// RequireAll allows activation only at full stock. RechargeAll makes each recharge refill
        /// to the maximum.
        /// </summary>
        private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result) { if (__result && definitions.TryGetValue(__instance, out var profile) && profile.Skill.RequireAll) __result = skillSlot.stock >= skillSlot.maxStock; }
        private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result) { if (definitions.TryGetValue(__instance, out var profile) && profile.Skill.RechargeAll) __result = skillSlot.maxStock; }

        /// <summary>
        /// ConsumeAll temporarily sets the definition's stockToConsume to the slot's whole stock.
        /// That value lives on the shared SkillDef, so AfterPayment restores it as a finalizer even
        /// when payment throws. For Blinding Assault, the stock paid is recorded for later refunds.
        /// </summary>
        private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out int? __state)
        {
            __state = null;
            if (!definitions.TryGetValue(__instance, out var profile)) return;
            if (profile.Index == 3) { var budget = dashBudgets.GetValue(skillSlot, _ => new DashBudget()); budget.Paid = profile.Skill.ConsumeAll ? skillSlot.stock : __instance.stockToConsume; budget.Refund = -1; }
            if (profile.Skill.ConsumeAll) { __state = __instance.stockToConsume; __instance.stockToConsume = skillSlot.stock; }
        }

        private static Exception AfterPayment(SkillDef __instance, int? __state, Exception __exception)
        { if (__state.HasValue) __instance.stockToConsume = __state.Value; return __exception; }

        /// <summary>
        /// Assigning the definition clears that slot's dash or Focused Assault data, so no old
        /// budget carries over.
        /// </summary>
        private static void AfterAssigned(SkillDef __instance, GenericSkill skillSlot)
        { if (!definitions.TryGetValue(__instance, out var profile)) return; if (profile.Index == 3) dashBudgets.Remove(skillSlot); if (profile.Index == 4) focusTrackers.Remove(skillSlot); }

        /// <summary>
        /// These weak tables let each entry disappear together with the body, slot, victim or orb
        /// it is keyed by.
        /// </summary>
        private static readonly ConditionalWeakTable<RoR2.CharacterBody, JumpBudget> jumps = new ConditionalWeakTable<RoR2.CharacterBody, JumpBudget>();
        private static readonly ConditionalWeakTable<GenericSkill, FocusTracker> focusTrackers = new ConditionalWeakTable<GenericSkill, FocusTracker>();
        private static readonly ConditionalWeakTable<HealthComponent, RecentHits> recentHits = new ConditionalWeakTable<HealthComponent, RecentHits>();
        private static readonly ConditionalWeakTable<Orb, FocusCast> focusOrbs = new ConditionalWeakTable<Orb, FocusCast>();
    }
}
