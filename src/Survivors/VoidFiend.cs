/*
 * Reworks the Void Fiend survivor through Harmony patches driven by config entries. Init binds
 * restart-only switches, and Load resolves eight skill definitions: four uncorrupted skills and
 * their corrupted counterparts. Load then builds a Profile for each enabled one and installs only
 * the patch groups those profiles need. Entity-state hooks write configured values into state
 * fields around each OnEnter, FixedUpdate and OnExit, and a finalizer restores any shared static
 * fields. Other patches change bullets, projectiles, stock payment, recharge, fall damage, stats
 * and the corruption controller. Apply pushes settings into skill definitions and live bodies
 * after load and again whenever effective settings change.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using RaldaLio;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static Config.ConfigManager;
using static RaldaLio.ReflectionTools;
using static Tweaks.Survivors.SurvivorSettings;

namespace Tweaks.Survivors
{
    internal static class VoidFiend
    {
        /// <summary>
        /// Root and StatsRoot are config section names. FloodMachine is the customName of the extra
        /// state machine that Flood runs on when charging alongside other abilities is allowed.
        /// </summary>
        private const string Root = "Survivors - 13 Void Fiend", StatsRoot = "Survivor-Stats - 13 Void Fiend", FloodMachine = "MELREVEXVoidFiendFlood";
        /// <summary>
        /// Names and Attacks are parallel arrays. Even indices are the uncorrupted form and the
        /// next odd index is its corrupted counterpart, so i / 2 picks the slot order primary,
        /// secondary, utility, special. Attacks entries are resolved through State, and the "+"
        /// entries use reflection's nested-type syntax.
        /// </summary>
        private static readonly string[] Names = { "Drown", "Corrupted Drown", "Flood", "Corrupted Flood", "Trespass", "Corrupted Trespass", "Suppress", "Corrupted Suppress" };
        private static readonly string[] Attacks = { "Weapon.FireHandBeam", "Weapon.FireCorruptHandBeam", "Weapon.FireMegaBlasterSmall", "Weapon.FireMegaBlasterBig", "VoidBlinkBase+VoidBlinkUp", "VoidBlinkBase+VoidBlinkDown", "Weapon.CrushCorruption", "Weapon.CrushHealth" };
        /// <summary>
        /// Load fills profiles and definitions together, keyed by index and by SkillDef. Every
        /// patch looks up a Profile through one of them and leaves the game's behaviour alone when
        /// none is found, so a disabled or failed skill stays native.
        /// </summary>
        private static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
        private static readonly Dictionary<SkillDef, Profile> definitions = new Dictionary<SkillDef, Profile>();
        private static readonly Dictionary<string, ConfigEntry<bool>> switches = new Dictionary<string, ConfigEntry<bool>>();
        private static readonly Dictionary<string, ConfigEntry<float>> corruptStats = new Dictionary<string, ConfigEntry<float>>();
        private static readonly HashSet<MethodBase> stateHooks = new HashSet<MethodBase>();
        /// <summary>
        /// Weak tables attach per-instance data without keeping the key alive. Keys hold a Trespass
        /// speed baseline, a pending fall protection, a Drown hit tag, a configured projectile, and
        /// the isCooldownBlocked value saved before Flood held the recharge.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityState, MovementData> movement = new ConditionalWeakTable<EntityState, MovementData>();
        private static readonly ConditionalWeakTable<CharacterBody, LandingProtection> landings = new ConditionalWeakTable<CharacterBody, LandingProtection>();
        private static readonly ConditionalWeakTable<DamageInfo, HitProfile> hits = new ConditionalWeakTable<DamageInfo, HitProfile>();
        private static readonly ConditionalWeakTable<ProjectileController, HitProfile> projectiles = new ConditionalWeakTable<ProjectileController, HitProfile>();
        private static readonly ConditionalWeakTable<GenericSkill, RechargeBlock> floodRechargeBlocks = new ConditionalWeakTable<GenericSkill, RechargeBlock>();
        private static ConfigEntry<bool> enabled, passiveEnabled, statsEnabled;
        private static ConfigEntry<float> onDamage, onCrit, minimum, onHeal, perSecond, onKill, depletion;
        private static CharacterBody prefabBody;
        private static Stats stats;
        private static Harmony harmony;
        /// <summary>
        /// floodMachine caches the state machine found or added on the prefab, so
        /// EnsureFloodMachine does its work once per process.
        /// </summary>
        private static EntityStateMachine floodMachine;
        /// <summary>
        /// baseSkillTick is built in Load only when the corrupted special's definition type
        /// overrides OnFixedUpdate. It calls the base SkillDef implementation directly.
        /// </summary>
        private static Action<SkillDef, GenericSkill, float> baseSkillTick;
        /// <summary>
        /// activeState is set by BeforeState only while a hooked method of a Fiend skill state
        /// runs, so BeforeBullet can tell which profile fired. Scope.Previous restores the outer
        /// value when state calls nest. protectedLanding is non-null only during a landing that
        /// BeforeLanding approved.
        /// </summary>
        [ThreadStatic] private static EntityState activeState;
        [ThreadStatic] private static CharacterBody protectedLanding;
        /// <summary>
        /// Per-skill record holding the config entries and the native values captured in Bind.
        /// Entries a skill does not use stay null, and Extra and several patches test for null to
        /// decide whether a feature applies.
        /// </summary>
        private sealed class Profile
        {
            internal int Index;
            internal Skill Skill;
            internal string NativeMachine;
            internal GameObject Projectile, FullProjectile;
            internal ConfigEntry<float> Range, SelfSlow, MaxDamage, Charge, Movement, FallTime, Corruption, Healing, Cooldown;
            internal ConfigEntry<int> Slow;
            internal ConfigEntry<bool> Concurrent, ProtectFall, RequireCorruption, RequireHealth;
            /// <summary>
            /// Bind replaces the radius defaults of 1 only for the two Flood profiles.
            /// </summary>
            internal float NativeMinRange, NativeRange, NativeRadius = 1f, FullRadius = 1f;
            internal bool NativeFullRestock;
        }
        /// <summary>
        /// Scope is the Harmony state passed from BeforeState to EndScope. Fields lists the static
        /// fields overwritten for this call with their old values, and Previous is the activeState
        /// to restore.
        /// </summary>
        private sealed class Scope { internal readonly List<KeyValuePair<FieldInfo, object>> Fields = new List<KeyValuePair<FieldInfo, object>>(); internal EntityState Previous; }
        private sealed class MovementData { internal float Baseline; }
        private sealed class LandingProtection { internal float Expires; }
        private sealed class Payment { internal int Cost; }
        private sealed class RechargeBlock { internal bool Previous; }
        /// <summary>
        /// ProjectileMarker is added to configured projectiles so BeforeProjectileDamage can
        /// recover the profile and the spawn point from a hit's inflictor.
        /// </summary>
        private sealed class ProjectileMarker : MonoBehaviour { internal Profile Profile; internal Vector3 Origin; }
        private sealed class HitProfile { internal Profile Profile; }

        /// <summary>
        /// Looks the type up in the game assembly under the EntityStates.VoidSurvivor namespace and
        /// returns null when it does not exist. Hook skips a null type, and Patch throws.
        /// </summary>
        private static Type State(string name) => typeof(EntityState).Assembly.GetType("EntityStates.VoidSurvivor." + name);
        private static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        /// <summary>
        /// Identifies Void Fiend by comparing bodyIndex with the loaded prefab. It is false for
        /// every body until Load has set prefabBody.
        /// </summary>
        private static bool IsFiend(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;

        /// <summary>
        /// Walks from the runtime type up through its base types, checking declared members at each
        /// level so private members of base classes are found. At each level a field wins over a
        /// property. A null object, a missing member and a member holding null all give null.
        /// </summary>
        private static object Read(object obj, string name)
        {
            if (obj == null)
            {
                return null;
            }
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    return f.GetValue(obj);
                }
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (p != null)
                {
                    return p.GetValue(obj, null);
                }
            }
            return null;
        }
        /// <summary>
        /// Converts any IConvertible member to float, so a bool reads as 1 or 0. A missing or null
        /// member returns the fallback, for example Number(state, "duration", 0.3f) gives 0.3 when
        /// the field is absent.
        /// </summary>
        private static float Number(object obj, string name, float fallback = 0) => Read(obj, name) is IConvertible con ? Convert.ToSingle(con) : fallback;
        /// <summary>
        /// Uses the same hierarchy search as Read, including private setters. A property without
        /// any setter is passed over and the search goes on to base types. When nothing matches,
        /// the write is silently dropped.
        /// </summary>
        private static void Write(object obj, string name, object value)
        {
            if (obj == null)
            {
                return;
            }
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    f.SetValue(obj, value);
                    return;
                }
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (p?.GetSetMethod(true) != null)
                {
                    p.SetValue(obj, value, null);
                    return;
                }
            }
        }

        /// <summary>
        /// Binds only the restart-time switches here and defers everything else to
        /// RoR2Application.onLoad, when catalogs, language strings and the prefab can be read. With
        /// the master switch off, the switches are still bound but nothing is patched.
        /// </summary>
        internal static void Init()
        {
            BindGeneral();
            enabled = BindStartupBool(Root, "Changes Enabled", true, "Enable Void Fiend changes. Restart to apply. Vanilla: False.");
            passiveEnabled = BindStartupBool(Root + " - Void Corruption", "Changes Enabled", true, "Enable Void Corruption changes. Restart to apply. Vanilla: False.");
            statsEnabled = BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Void Fiend stat changes. Restart to apply. Vanilla: False.");
            foreach (string n in Names)
            {
                switches[n] = BindStartupBool(Root + " - " + n, "Changes Enabled", true, "Enable " + n + " changes. Restart to apply. Vanilla: False.");
            }
            if (enabled.Value)
            {
                RoR2Application.onLoad += Load;
            }
        }

        /// <summary>
        /// Resolves the target through Method, then fetches it again with DeclaredMethod on its
        /// declaring type using the same parameter types, so Harmony patches the declaring body. A
        /// missing target throws MissingMethodException, which aborts the rest of Load's try block.
        /// </summary>
        private static void Patch(Type type, string name, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            MethodInfo m = type == null ? null : Method(type, name, args);
            if (m == null)
            {
                throw new MissingMethodException(type?.FullName, name);
            }
            m = DeclaredMethod(m.DeclaringType, m.Name, m.GetParameters().Select(p => p.ParameterType).ToArray());
            harmony.Patch(m,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(VoidFiend), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(VoidFiend), postfix),
                finalizer: finalizer == null ? null : new HarmonyMethod(typeof(VoidFiend), finalizer));
        }
        /// <summary>
        /// Patches OnEnter, FixedUpdate and OnExit with BeforeState, AfterState and the EndScope
        /// finalizer. Implementations inherited unchanged from EntityState or BaseState are
        /// skipped. stateHooks stops a method that several profiles share, such as a VoidBlinkBase
        /// override, from being patched twice.
        /// </summary>
        private static void Hook(Type type)
        {
            foreach (string n in new[] { "OnEnter", "FixedUpdate", "OnExit" })
            {
                MethodInfo m = type == null ? null : Method(type, n);
                if (m == null || m.DeclaringType == typeof(EntityState) || m.DeclaringType == typeof(BaseState))
                {
                    continue;
                }
                m = DeclaredMethod(m.DeclaringType, m.Name, m.GetParameters().Select(p => p.ParameterType).ToArray());
                if (!stateHooks.Add(m))
                {
                    continue;
                }
                harmony.Patch(m, new HarmonyMethod(typeof(VoidFiend), "BeforeState"), new HarmonyMethod(typeof(VoidFiend), "AfterState"), null, new HarmonyMethod(typeof(VoidFiend), "EndScope"));
            }
        }

        /// <summary>
        /// Everything runs inside one try block. A failure partway through logs a warning, keeps
        /// the patches already installed, and skips the remaining patch groups and the first Apply.
        /// </summary>
        private static void Load()
        {
            try
            {
                // The prefab is loaded synchronously. Its bodyIndex is what IsFiend compares
                // against, and its components supply native values for binding.
                prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidSurvivor/VoidSurvivorBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                harmony = new Harmony("quameTia.sybeVia.Survivors.VoidFiend");

                // Stats and passive entries are bound here rather than in Init because they read
                // values from the loaded prefab.
                if (statsEnabled.Value)
                {
                    stats = new Stats(StatsRoot, prefabBody);
                }
                if (passiveEnabled.Value)
                {
                    BindPassive();
                }

                // Collects every distinct SkillDef offered in any skill family on the prefab.
                List<SkillDef> native = prefabBody.GetComponents<GenericSkill>().Where(s => s.skillFamily).SelectMany(s => s.skillFamily.variants.Select(v => v.skillDef)).Where(d => d).Distinct().ToList();
                Type corruptMode = State("CorruptMode.CorruptMode");
                // Reads the corrupted definitions from the override fields of a fresh CorruptMode
                // state. Each is then checked against the activation state expected for its slot,
                // in the same order as corruptProperties. When it is missing or mismatched, the
                // first catalog definition with that activation state replaces it, or it is kept
                // when none matches.
                object state = EntityStateCatalog.InstantiateState(corruptMode);
                string[] corruptProperties = { "primaryOverrideSkillDef", "secondaryOverrideSkillDef", "utilityOverrideSkillDef", "specialOverrideSkillDef" };
                SkillDef[] corrupted = corruptProperties.Select(s => Read(state, s) as SkillDef).ToArray();
                string[] corruptedStateNames = { "Weapon.ChargeCorruptHandBeam", "Weapon.FireMegaBlasterBig", "VoidBlinkDown", "Weapon.ChargeCrushHealth" };
                SkillDef[] allNative = SkillCatalog.allSkillDefs.ToArray();
                for (int i = 0; i < corrupted.Length; i++)
                {
                    Type expected = State(corruptedStateNames[i]);
                    if (expected != null && (!corrupted[i] || corrupted[i].activationState.stateType != expected))
                    {
                        corrupted[i] = allNative.FirstOrDefault(d => d && d.activationState.stateType == expected) ?? corrupted[i];
                    }
                }
                // Display names are captured before the tokens are rewritten further down, so the
                // generated names reuse the original language strings. native then drops the
                // corrupted definitions so the uncorrupted lookups cannot return one.
                var displayNames = native.Concat(corrupted).Where(d => d).Distinct().ToDictionary(d => d, d => Language.GetString(d.skillNameToken));
                native = native.Where(d => !corrupted.Contains(d)).ToList();

                // Each enabled index resolves its definition independently. Odd indices take
                // corrupted[i / 2], and even ones search native by charge state, or for Trespass
                // by its own Attacks entry. Trespass then falls back to any VoidBlinkBase subclass
                // and Drown to the FireHandBeam state. A failure is logged and skips only that
                // skill.
                for (int i = 0; i < Names.Length; i++)
                {
                    if (!switches[Names[i]].Value)
                    {
                        continue;
                    }
                    try
                    {
                        SkillDef d = i % 2 == 1 ? corrupted[i / 2] : native.FirstOrDefault(s => s.activationState.stateType == State(i == 0 ? "Weapon.ChargeHandBeam" : i == 2 ? "Weapon.ChargeMegaBlaster" : i == 4 ? Attacks[4] : "Weapon.ChargeCrushCorruption"));
                        if (!d && i == 4)
                        {
                            d = native.FirstOrDefault(s => s.activationState.stateType != null && State("VoidBlinkBase").IsAssignableFrom(s.activationState.stateType));
                        }
                        if (!d && i == 0)
                        {
                            d = native.FirstOrDefault(s => s.activationState.stateType == State("Weapon.FireHandBeam"));
                        }
                        if (!d)
                        {
                            throw new MissingMemberException("Void Fiend skill unavailable: " + Names[i]);
                        }
                        // Two indices resolving to one SkillDef would make the definitions lookup
                        // ambiguous, so the later one is rejected.
                        if (definitions.ContainsKey(d))
                        {
                            throw new InvalidOperationException("Both forms resolved to the same SkillDef: " + Names[i]);
                        }
                        // For Trespass the definition's own state is the attack. For the others
                        // the definition starts a charge state, and the attack state from Attacks
                        // is used as the activation; both are hooked.
                        Type activation = i == 4 || i == 5 ? d.activationState.stateType : State(Attacks[i]);
                        Profile p = new Profile
                        {
                            Index = i,
                            Skill = new Skill(Root + " - " + Names[i], d, activation, switches[Names[i]]),
                            NativeMachine = d.activationStateMachineName
                        };
                        Bind(p);
                        p.Skill.Loaded = true;
                        profiles[i] = p;
                        definitions[d] = p;
                        Hook(activation);
                        Hook(d.activationState.stateType);
                        // Flood also hooks the ready state and the full-charge fire state.
                        // ForState maps these back to index 2, or to 3 for the corrupted form.
                        if (i == 2)
                        {
                            Hook(State("Weapon.ReadyMegaBlaster"));
                            Hook(State("Weapon.FireMegaBlasterBig"));
                        }
                        // When a corrupted form's original name equals a native skill's name,
                        // "Corrupted " is prepended so the two read differently, unless the name
                        // already starts that way.
                        string baseName = displayNames.TryGetValue(d, out string n) ? n : Names[i];
                        if (i % 2 == 1 && native.Any(s => displayNames[s] == baseName) && !baseName.StartsWith("Corrupted ", StringComparison.OrdinalIgnoreCase))
                        {
                            baseName = "Corrupted " + baseName;
                        }
                        // Each definition gets per-index tokens whose text is supplied by
                        // delegates. Those delegates read the config at display time, so text
                        // follows setting changes without re-registering.
                        d.skillNameToken = "MELREVEX_VOIDFIEND_SKILL_" + i + "_NAME";
                        d.skillDescriptionToken = "MELREVEX_VOIDFIEND_SKILL_" + i + "_DESCRIPTION";
                        SetText(d.skillNameToken, () => baseName);
                        Skill displayed = new Skill(p.Skill.Section, d, activation, switches[Names[i]]);
                        SetDescription(displayed, d.skillDescriptionToken, () => Description(p));
                        // The proc getter passed to LookingGlassSkillStats is null when the skill
                        // has no proc entry.
                        LookingGlassSkillStats.Register(d, () => Extra(p), p.Skill.Proc == null ? null : (Func<float>)(() => Config.ConfigManager.Get(p.Skill.Proc)));
                    }
                    catch (Exception e)
                    {
                        RaldaLio.Log.Warning("Void Fiend skill could not be loaded: " + Names[i] + ": " + e);
                    }
                }

                // Each patch group below is installed only when a loaded profile or enabled
                // feature needs it, so disabled features leave those game methods unpatched.
                if (stats != null || passiveEnabled.Value)
                {
                    Patch(typeof(CharacterBody), "Awake", null, "AfterBody");
                }
                // StatsIL serves two features: the corrupted armour constant for the passive, and
                // the Slow50 factor used by BeamSlow for corrupted Drown.
                if (passiveEnabled.Value || profiles.ContainsKey(1))
                {
                    Patch(typeof(CharacterBody), "RecalculateStats", null, "AfterStats");
                    harmony.Patch(Method(typeof(CharacterBody), "RecalculateStats"), transpiler: new HarmonyMethod(typeof(VoidFiend), "StatsIL"));
                }
                if (profiles.Count > 0)
                {
                    // The SkillDef and GenericSkill patches cover stock payment, the cast
                    // requirement, recharge amount and the recharge tick for every profile.
                    Patch(typeof(SkillDef), "OnExecute", "BeforePayment", null, "AfterPayment");
                    Patch(typeof(SkillDef), "HasRequiredStockAndDelay", null, "AfterRequired");
                    Patch(typeof(SkillDef), "GetRechargeStock", null, "AfterRecharge");
                    Patch(typeof(SkillDef), "OnFixedUpdate", "BeforeSkillTick");
                    Patch(typeof(GenericSkill), "ManagedFixedUpdate", "BeforeSlotTick");
                }
                if (profiles.ContainsKey(0) || profiles.ContainsKey(1))
                {
                    Patch(typeof(BulletAttack), "Fire", "BeforeBullet");
                    Patch(typeof(HealthComponent), "TakeDamage", null, "AfterDamage");
                }
                if (profiles.ContainsKey(2) || profiles.ContainsKey(3))
                {
                    // BeforeProjectile sets damage and speed when a projectile is fired. Both
                    // AfterProjectileInitialized and BeforeProjectileStart call
                    // ConfigureProjectile, and the projectiles table makes whichever runs first
                    // the only one that applies.
                    Patch(typeof(ProjectileManager), "FireProjectile", "BeforeProjectile", null, null, new[] { typeof(FireProjectileInfo) });
                    Patch(typeof(ProjectileManager), "InitializeProjectile", null, "AfterProjectileInitialized");
                    Patch(typeof(ProjectileController), "Start", "BeforeProjectileStart");
                    Patch(typeof(HealthComponent), "TakeDamage", "BeforeProjectileDamage");
                }
                if (profiles.ContainsKey(2))
                {
                    // These prefixes suspend Flood's recharge while its states run and make its
                    // cooldown text refresh.
                    Patch(typeof(GenericSkill), "RunRecharge", "BeforeFloodRecharge", null, null, new[] { typeof(float), typeof(bool) });
                    Patch(typeof(GenericSkill), "RechargeBaseSkill", "BeforeFloodRecharge");
                    Patch(typeof(SkillIcon), "LateUpdate", "BeforeFloodIconUpdate");
                }
                if (profiles.ContainsKey(4) || profiles.ContainsKey(5))
                {
                    // MovementIL rewrites GetVelocity so Trespass distance uses scaled speed. The
                    // landing patches grant the post-skill fall immunity.
                    harmony.Patch(Method(State("VoidBlinkBase"), "GetVelocity"), transpiler: new HarmonyMethod(typeof(VoidFiend), "MovementIL"));
                    Patch(typeof(GlobalEventManager), "OnCharacterHitGroundServer", "BeforeLanding", null, "EndLanding");
                    Patch(typeof(GlobalEventManager), "IsImmuneToFallDamage", null, "AfterFallImmunity");
                }
                if (profiles.ContainsKey(6) || profiles.ContainsKey(7))
                {
                    Patch(typeof(VoidSurvivorSkillDef), "HasRequiredCorruption", "BeforeRequiredCorruption");
                }
                if (profiles.ContainsKey(7))
                {
                    // Corrupted Suppress restocks when corrupt mode starts and is unblocked when
                    // it ends. If its definition type overrides OnFixedUpdate, a dynamic method
                    // calls SkillDef.OnFixedUpdate with OpCodes.Call rather than Callvirt. That
                    // skips virtual dispatch, so BeforeSpecialRechargeTick can run the base
                    // recharge in place of the override.
                    Patch(State("CorruptMode.CorruptMode"), "OnEnter", null, "AfterCorruptedEnter");
                    Patch(State("CorruptMode.CorruptMode"), "OnExit", null, "AfterCorruptedExit");
                    MethodInfo custom = Method(profiles[7].Skill.Definition.GetType(), "OnFixedUpdate");
                    if (custom != null && custom.DeclaringType != typeof(SkillDef))
                    {
                        DynamicMethod call = new DynamicMethod("MELREVEXVoidFiendBaseSkillTick", typeof(void), new[] { typeof(SkillDef), typeof(GenericSkill), typeof(float) }, typeof(VoidFiend), true);
                        ILGenerator il = call.GetILGenerator();
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Ldarg_2);
                        il.Emit(OpCodes.Call, Method(typeof(SkillDef), "OnFixedUpdate"));
                        il.Emit(OpCodes.Ret);
                        baseSkillTick = (Action<SkillDef, GenericSkill, float>)call.CreateDelegate(typeof(Action<SkillDef, GenericSkill, float>));
                        harmony.Patch(custom, prefix: new HarmonyMethod(typeof(VoidFiend), "BeforeSpecialRechargeTick"));
                    }
                }
                // Apply runs once now and again on every EffectiveSettingsChanged event.
                Apply();
                Config.ConfigManager.EffectiveSettingsChanged += Apply;
            }
            catch (Exception e)
            {
                RaldaLio.Log.Warning("Void Fiend changes could not be loaded: " + e);
            }
        }

        /// <summary>
        /// Passive settings are stored as percentages of maximum corruption, and the fourth Float
        /// argument is derived from the prefab's controller by dividing by maxCorruption / 100.
        /// With maxCorruption 200, a native 3 per second shows as 1.5. ConfigureController performs
        /// the inverse conversion.
        /// </summary>
        private static void BindPassive()
        {
            const string section = Root + " - Void Corruption";
            VoidSurvivorController c = prefabBody.GetComponent<VoidSurvivorController>();
            float max = c.maxCorruption / 100;
            onDamage = Float(section, "Corruption Increase By Taking Damage", 0, c.corruptionForFullDamage / (100 * max), "Corruption gained for each 1% of maximum health lost.", 0);
            onCrit = Float(section, "Corruption Increase By Dealing A Crit", 0, c.corruptionPerCrit / max, "Corruption gained on a critical hit, multiplied by its proc coefficient.", 0);
            minimum = Float(section, "Corruption Min For Each Void Item", 2, c.minimumCorruptionPerVoidItem / max, "Minimum corruption added by each void item.", 0);
            onHeal = Float(section, "Corruption Reduction By Healing", 0, -c.corruptionForFullHeal / (100 * max), "Corruption lost for each 1% of maximum health healed.", 0);
            perSecond = Float(section, "Corruption Gain Per Second (%)", 1.5f, c.corruptionPerSecondInCombat / max, "Corruption gained each second while uncorrupted.", 0);
            onKill = Float(section, "Corruption Gain On Kill (%)", 5, 0, "Corruption gained when you kill an enemy.", 0);
            depletion = Float(section, "Corruption Depletion Per Second While Corrupted (%)", 7, -c.corruptionFractionPerSecondWhileCorrupted * 100, "Base corruption drained each second while corrupted. Scales down as minimum corruption increases.", 0);
            // Each row holds the config label, the CharacterBody stat name and "%" for percentage
            // bonuses. The dictionary key lowers the first letter, so "MoveSpeed" becomes
            // "moveSpeed", the member name Number and Write use. Armour is the only row whose
            // fourth argument is 100, matching the constant StatsIL replaces.
            string[,] values = { { "Damage", "Damage", "%" }, { "Armour", "Armor", "" }, { "Health", "MaxHealth", "%" }, { "Shield", "MaxShield", "%" }, { "Health Regen", "Regen", "" }, { "Move Speed", "MoveSpeed", "%" }, { "Attack Speed", "AttackSpeed", "%" }, { "Critical Chance", "Crit", "%" }, { "Critical Damage", "CritMultiplier", "%" }, { "Jump Power", "JumpPower", "%" }, { "Acceleration", "Acceleration", "%" }, { "Sprint Speed", "SprintingSpeedMultiplier", "%" }, { "Extra Jumps", "MaxJumpCount", "" } };
            for (int i = 0; i < values.GetLength(0); i++)
            {
                string inflictorName = values[i, 0], statName = char.ToLowerInvariant(values[i, 1][0]) + values[i, 1].Substring(1);
                corruptStats[statName] = Float(section, "Corrupt " + inflictorName + " Bonus" + (values[i, 2] == "%" ? " (%)" : ""), 0, inflictorName == "Armour" ? 100 : 0, "Additional " + inflictorName.ToLowerInvariant() + " while corrupted.", 0);
            }
            // BeforeController rewrites the controller values before each of these methods, so
            // setting changes take effect on existing controllers.
            foreach (string n in new[] { "OnEnable", "FixedUpdate", "OnTakeDamageServer", "OnDamageDealtServer", "OnCharacterHealServer" })
            {
                Patch(typeof(VoidSurvivorController), n, "BeforeController");
            }
            Patch(typeof(GlobalEventManager), "OnCharacterDeath", null, "AfterKill");
            SetText(prefabBody.GetComponent<SkillLocator>().passiveSkill.skillDescriptionToken, PassiveDescription);
        }

        /// <summary>
        /// Binds a profile's entries by index. Suppress forms get cost options, index 7 cooldown
        /// options, indices 0 to 3 damage, the beams range, the Flood forms projectile options and
        /// the Trespass forms movement options.
        /// </summary>
        private static void Bind(Profile p)
        {
            Skill skill = p.Skill;
            int i = p.Index;
            if (i == 7)
            {
                // A cooldown of -1 means charges return only on re-entering corrupt mode. The
                // native fullRestockOnAssign is kept so Apply can restore it when that mode is
                // off.
                p.Cooldown = Config.ConfigManager.Bind(skill.Section, "Cooldown", 0f, new ConfigDescription("Cooldown in seconds. 0 recharges instantly. -1 only restores charges when you become corrupted again. Vanilla: -1.", new AcceptableValueRange<float>(-1, 1000000)), false);
                p.NativeFullRestock = skill.Definition.fullRestockOnAssign;
                Config.ConfigManager.Bind(skill.Section, "Stocks Recharged Per Cooldown", "1", "Stocks restored per cooldown. Use a whole number or All. Minimum 1 when natural recharge is enabled. Vanilla: 0.", false);
            }
            if (i == 2)
            {
                Config.ConfigManager.Bind(skill.Section, "Cooldown Starts After Duration", true, "Wait until Flood has been fired and its animation ends before starting its cooldown. Vanilla: True.", false);
            }
            skill.Bind(i == 7 ? 0 : (float?)null, i == 7 ? 1 : (int?)null, i == 2 || i >= 4 ? (bool?)true : null);
            if (i <= 3)
            {
                // Corrupted Drown is configured per tick. With a tick rate of 4 and a coefficient
                // of 6 per second, the tooltip damage is 6 / 4 * 100 = 150 and the per-tick proc
                // defaults to 4 / 4 = 1. Drown splits proc across bullets, so a bulletCount of 2
                // gives 0.5 each, and Max(1, ...) guards a zero count.
                float tick = i == 1 ? Math.Max(0.001f, Number(skill.Sample, "tickRate", 8)) : 1;
                float tooltipDamage = i == 1 ? Number(skill.Sample, "damageCoefficientPerSecond") / tick * 100 : Number(skill.Sample, "damageCoefficient", 1) * 100;
                float nativeProc = i == 1 ? Number(skill.Sample, "procCoefficientPerSecond", tick) / tick : i == 0 ? 1 / Math.Max(1, Number(skill.Sample, "bulletCount", 1)) : 1;
                skill.BindDamage(tooltipDamage, i == 1 ? (float?)250 : null, nativeProc, i == 1);
                if (i <= 1)
                {
                    p.NativeRange = Number(skill.Sample, "maxDistance", 40);
                    p.NativeMinRange = Number(skill.Sample, "minDistance");
                    p.Range = Float(skill.Section, "Range", i == 0 ? 1000 : 50, p.NativeRange, "Maximum attack range in metres.");
                    if (i == 0)
                    {
                        p.Slow = Config.ConfigManager.Bind(skill.Section, "Slow On Hit (%)", 50, new ConfigDescription("Slow applied when the attack hits. Vanilla: 50.", new AcceptableValueList<int>(30, 50, 60, 80)), false);
                    }
                    else
                    {
                        // The native interval is the inverse of the tick rate, for example 1 / 8 =
                        // 0.125 seconds.
                        skill.Interval = Float(skill.Section, "Damage Interval", 0.125f, 1 / tick, "Seconds between hits before attack speed is applied.", 0.001f);
                        p.SelfSlow = Float(skill.Section, "Self Slow (%)", 50, 50, "Movement speed penalty while firing.");
                    }
                }
                else
                {
                    // The Flood forms read their projectile from the state's projectilePrefab and
                    // throw when it is missing, which skips only this skill. The native radius
                    // comes from the first ProjectileExplosion, searching inactive children too,
                    // or is 0 when there is none.
                    p.Projectile = Read(skill.Sample, "projectilePrefab") as GameObject;
                    if (!p.Projectile)
                    {
                        throw new MissingMemberException("Projectile unavailable: " + Names[i]);
                    }
                    skill.BindProjectileSpeed(p.Projectile);
                    ProjectileExplosion nativeExplosion = p.Projectile.GetComponentInChildren<ProjectileExplosion>(true);
                    p.NativeRadius = nativeExplosion ? nativeExplosion.blastRadius : 0;
                    // Regular Flood also reads the full-charge projectile and damage from a
                    // FireMegaBlasterBig instance. Its falloff default then follows the
                    // full-charge explosion when that exists.
                    if (i == 2)
                    {
                        object big = EntityStateCatalog.InstantiateState(State("Weapon.FireMegaBlasterBig"));
                        p.FullProjectile = Read(big, "projectilePrefab") as GameObject;
                        ProjectileExplosion full = p.FullProjectile ? p.FullProjectile.GetComponentInChildren<ProjectileExplosion>(true) : null;
                        p.FullRadius = full ? full.blastRadius : p.NativeRadius;
                        if (full)
                        {
                            nativeExplosion = full;
                        }
                        p.MaxDamage = Float(skill.Section, "Damage At Maximum Charge (%)", 1100, Number(big, "damageCoefficient", 11) * 100, "Damage at full charge as a percentage of base damage.");
                        p.Charge = Float(skill.Section, "Charge Time", 1, Number(EntityStateCatalog.InstantiateState(skill.Definition.activationState.stateType), "baseDuration", 2), "Full charge time in seconds, before attack speed is applied.", 0.001f);
                        p.Concurrent = Bool(skill.Section, "Can Use Other Abilities While Charging", true, false, "Allow other abilities to be used while charging Flood.");
                    }
                    // Flood's radius entry describes the full charge, so its default is the
                    // full-charge radius. EffectiveRadius maps a value of 0 or less back to that
                    // radius.
                    float placeholderRadius = i == 2 ? p.FullRadius : p.NativeRadius;
                    skill.Radius = Float(skill.Section, "AOE Radius", placeholderRadius, placeholderRadius, i == 2 ? "Explosion radius at full charge in metres. 0 uses the normal radius." : "Explosion radius in metres.");
                    // The explosion's falloff is converted to AreaFalloff by enum name, and the
                    // same name is used in the description.
                    skill.Area = Config.ConfigManager.Bind(skill.Section, "AOE Damage Falloff", nativeExplosion ? (AreaFalloff)Enum.Parse(typeof(AreaFalloff), nativeExplosion.falloffModel.ToString()) : AreaFalloff.None, "Damage falloff from the centre of the explosion. Vanilla: " + (nativeExplosion ? nativeExplosion.falloffModel.ToString() : "None") + ".", false);
                }
            }
            else if (i == 4 || i == 5)
            {
                // The Trespass duration uses the state's own duration, or 0.3 when the field is
                // missing, for both the default and the native value.
                skill.Duration = Float(skill.Section, "Duration", Number(skill.Sample, "duration", 0.3f), Number(skill.Sample, "duration", 0.3f), "Travel duration in seconds.", 0.001f);
                p.Movement = Config.ConfigManager.Bind(skill.Section, "Movement Speed Scaling (%)", 50f, new ConfigDescription("How strongly movement speed changes affect travel distance. 0 ignores changes; 100 uses normal scaling. Vanilla: 100.", new AcceptableValueRange<float>(0, 100)), false);
                p.ProtectFall = Bool(skill.Section, "Fall Damage Immunity", true, false, "Ignore fall damage on the first landing after the skill.");
                p.FallTime = Float(skill.Section, "Fall Damage Immunity Time", 5, 0, "Seconds after the skill ends during which the first landing is protected.");
            }
            else
            {
                // Corruption is a percentage of maximum corruption and healing a percentage of
                // maximum health. Negative values are costs. The defaults make Suppress spend 25
                // corruption and heal 25%, and the corrupted form the reverse.
                p.Corruption = Float(skill.Section, "Corruption (%)", i == 6 ? -25 : 25, Number(skill.Sample, "corruptionChange"), "Corruption gained when used. Negative values consume corruption.", -100);
                p.Healing = Float(skill.Section, "Healing (%)", i == 6 ? 25 : -25, Number(skill.Sample, "selfHealFraction") * 100, "Maximum health restored when used. Negative values consume health.", -100);
                p.RequireCorruption = Bool(skill.Section, "Requires Corruption To Cast", true, true, "Require enough corruption to pay the corruption cost.");
                p.RequireHealth = Bool(skill.Section, "Requires Health To Cast", true, i == 7, "Require enough health to pay the health cost.");
            }
        }
        /// <summary>
        /// Finds or adds the extra machine on the prefab, with Idle as its initial and main state.
        /// It is appended to the NetworkStateMachine's stateMachines list so it is networked like
        /// the others. Only bodies spawned from the prefab afterwards carry it.
        /// </summary>
        private static void EnsureFloodMachine()
        {
            if (floodMachine || !profiles.ContainsKey(2))
            {
                return;
            }
            floodMachine = prefabBody.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == FloodMachine);
            if (!floodMachine)
            {
                floodMachine = prefabBody.gameObject.AddComponent<EntityStateMachine>();
                floodMachine.customName = FloodMachine;
                floodMachine.initialStateType = floodMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
                NetworkStateMachine network = prefabBody.GetComponent<NetworkStateMachine>();
                if (network)
                {
                    Write(network, "stateMachines", (Read(network, "stateMachines") as EntityStateMachine[] ?? Array.Empty<EntityStateMachine>()).Concat(new[] { floodMachine }).ToArray());
                }
            }
        }
        /// <summary>
        /// Writes config into the shared SkillDefs first, then refreshes every live Fiend body's
        /// stats, controller and special slot.
        /// </summary>
        private static void Apply()
        {
            if (profiles.ContainsKey(2))
            {
                EnsureFloodMachine();
            }
            foreach (Profile p in profiles.Values)
            {
                p.Skill.ApplyDefinition();
                if (p.Index == 7)
                {
                    // With a cooldown of -1 the interval becomes 0, the cooldown is blocked and
                    // full restock on assign is forced. With 5, the interval is 5, rechargeStock
                    // is at least 1 and the native restock flag returns. The cooldown starts at
                    // skill end only when it is positive and CooldownAfterDuration is set. With 0,
                    // RestockInstantSpecial refills the stock.
                    bool blocked = Get(p.Cooldown) == -1;
                    p.Skill.Definition.baseRechargeInterval = Math.Max(0, Get(p.Cooldown));
                    p.Skill.Definition.isCooldownBlockedUntilManuallyReset = blocked;
                    if (!blocked)
                    {
                        p.Skill.Definition.rechargeStock = Math.Max(1, p.Skill.Definition.rechargeStock);
                    }
                    p.Skill.Definition.fullRestockOnAssign = blocked || p.NativeFullRestock;
                    p.Skill.Definition.beginSkillCooldownOnSkillEnd = Get(p.Cooldown) > 0 && p.Skill.CooldownAfterDuration;
                }
                if (p.Index == 2)
                {
                    // Concurrent charging moves Flood onto the extra machine so charging leaves
                    // its native machine free for other abilities.
                    p.Skill.Definition.activationStateMachineName = Get(p.Concurrent) ? FloodMachine : p.NativeMachine;
                }
                // Both Suppress forms have their corruption bounds opened, because
                // BeforeRequiredCorruption and AfterRequired decide castability with CanPay.
                if (p.Index >= 6 && p.Skill.Definition is VoidSurvivorSkillDef special)
                {
                    special.minimumCorruption = 0;
                    special.maximumCorruption = float.PositiveInfinity;
                }
            }
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!IsFiend(b))
                {
                    continue;
                }
                stats?.Apply(b);
                if (passiveEnabled.Value)
                {
                    ConfigureController(b.GetComponent<VoidSurvivorController>());
                }
                // Live corrupted Suppress slots are unblocked unless the cooldown is -1, and
                // RecalculateValues is invoked by reflection so the slot picks up the changed
                // definition values.
                foreach (GenericSkill s in b.GetComponents<GenericSkill>())
                {
                    if (s.skillDef && definitions.TryGetValue(s.skillDef, out Profile p) && p.Index == 7)
                    {
                        if (Get(p.Cooldown) != -1)
                        {
                            Write(s, "isCooldownBlocked", false);
                        }
                        Method(typeof(GenericSkill), "RecalculateValues")?.Invoke(s, null);
                    }
                }
                b.MarkAllStatsDirty();
            }
        }

        private static void BeforeController(VoidSurvivorController __instance) => ConfigureController(__instance);
        /// <summary>
        /// Converts config percentages into controller units. With maxCorruption 100, a per-second
        /// value of 1.5 becomes 1.5 both in and out of combat, and a depletion of 7 becomes a
        /// fraction of -0.07. Healing and depletion flip sign because the config stores them as
        /// positive losses.
        /// </summary>
        private static void ConfigureController(VoidSurvivorController controller)
        {
            if (!controller || !IsFiend(controller.GetComponent<CharacterBody>()))
            {
                return;
            }
            float max = controller.maxCorruption / 100;
            controller.corruptionForFullDamage = Get(onDamage) * 100 * max;
            controller.corruptionPerCrit = Get(onCrit) * max;
            controller.minimumCorruptionPerVoidItem = Get(minimum) * max;
            controller.corruptionForFullHeal = -Get(onHeal) * 100 * max;
            controller.corruptionPerSecondInCombat = controller.corruptionPerSecondOutOfCombat = Get(perSecond) * max;
            controller.corruptionFractionPerSecondWhileCorrupted = -Get(depletion) / 100;
        }
        /// <summary>
        /// Runs on the server only, when a Fiend kills a member of an enemy team. The controller is
        /// refreshed first, then onKill percent of maximum corruption is added, for example 5 of
        /// 100.
        /// </summary>
        private static void AfterKill(DamageReport damageReport)
        {
            if (!NetworkServer.active || damageReport == null || !IsFiend(damageReport.attackerBody))
            {
                return;
            }
            if (!damageReport.victimBody ||
                !TeamMask.GetEnemyTeams(TeamComponent.GetObjectTeam(damageReport.attackerBody.gameObject))
                .HasTeam(TeamComponent.GetObjectTeam(damageReport.victimBody.gameObject)))
            {
                return;
            }
            VoidSurvivorController c = damageReport.attackerBody.GetComponent<VoidSurvivorController>();
            if (c)
            {
                ConfigureController(c);
                c.AddCorruption(Get(onKill) * c.maxCorruption / 100);
            }
        }
        private static void AfterBody(CharacterBody __instance)
        {
            if (IsFiend(__instance))
            {
                stats?.Apply(__instance);
                if (passiveEnabled.Value)
                {
                    ConfigureController(__instance.GetComponent<VoidSurvivorController>());
                }
            }
        }
        /// <summary>
        /// Runs after RecalculateStats while the body is corrupted. Armour is skipped because
        /// StatsIL applies it. Regen, crit, critMultiplier and jump count add directly; the rest
        /// multiply. Move speed 7 with 20 becomes 8.4, critMultiplier 2 with 50 becomes 2 + 0.5,
        /// and jump count is added as whole numbers.
        /// </summary>
        private static void AfterStats(CharacterBody __instance)
        {
            if (!passiveEnabled.Value || !IsFiend(__instance))
            {
                return;
            }
            VoidSurvivorController controller = __instance.GetComponent<VoidSurvivorController>();
            if (!controller || !controller.isCorrupted)
            {
                return;
            }
            foreach (KeyValuePair<string, ConfigEntry<float>> pair in corruptStats)
            {
                if (pair.Key == "armor" || Get(pair.Value) == 0)
                {
                    continue;
                }
                float value = Number(__instance, pair.Key), addition = Get(pair.Value);
                bool additive = pair.Key == "regen" || pair.Key == "crit" || pair.Key == "critMultiplier" || pair.Key == "maxJumpCount";
                if (pair.Key == "critMultiplier")
                {
                    addition /= 100;
                }
                if (pair.Key == "maxJumpCount")
                {
                    Write(__instance, pair.Key, (int)value + (int)addition);
                }
                else
                {
                    Write(__instance, pair.Key, additive ? value + addition : value * (1 + addition / 100));
                }
            }
        }
        /// <summary>
        /// Called from IL in place of the corrupt-mode armour constant. It returns the configured
        /// armour for Fiends and the vanilla value for all other bodies.
        /// </summary>
        private static float CorruptArmour(float vanilla, CharacterBody body) => passiveEnabled.Value && IsFiend(body) ? Get(corruptStats["armor"]) : vanilla;
        private static bool FiringBeam(CharacterBody body) => body && body.GetComponents<EntityStateMachine>().Any(m => m.state?.GetType() == State("Weapon.FireCorruptHandBeam"));
        /// <summary>
        /// Called from IL in place of the 0.5 Slow50 factor while a Fiend's corrupted beam is
        /// firing. The configured value, 30 for example giving 0.3, is used unless Slow50 has more
        /// than one stack; then the stronger of it and vanilla applies.
        /// </summary>
        private static float BeamSlow(float vanilla, CharacterBody body)
        {
            if (!IsFiend(body) || !profiles.TryGetValue(1, out Profile p) || !FiringBeam(body))
            {
                return vanilla;
            }
            float self = Get(p.SelfSlow) / 100;
            return body.GetBuffCount(RoR2Content.Buffs.Slow50) > 1 ? Math.Max(vanilla, self) : self;
        }
        /// <summary>
        /// After an ldsfld of either buff field, the following nine instructions are searched for
        /// the matching float constant. The constant stays on the stack, and ldarg.0 plus a call to
        /// the replacement turns it into the new value. The window keeps unrelated constants
        /// untouched, and if no constant is found nothing changes.
        /// </summary>
        private static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> instructions)
        {
            string target = null;
            int remaining = 0;
            foreach (CodeInstruction i in instructions)
            {
                if (i.opcode == OpCodes.Ldsfld && i.operand is FieldInfo field && (field.Name == "VoidSurvivorCorruptMode" || field.Name == "Slow50"))
                {
                    target = field.Name;
                    remaining = 10;
                }
                yield return i;
                if (remaining-- > 0 && i.opcode == OpCodes.Ldc_R4 && i.operand is float value)
                {
                    if ((target == "VoidSurvivorCorruptMode" && value == 100) || (target == "Slow50" && value == 0.5f))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call, Method(typeof(VoidFiend), target == "Slow50" ? "BeamSlow" : "CorruptArmour"));
                        target = null;
                        remaining = 0;
                    }
                }
            }
        }
        /// <summary>
        /// Corrupted profiles whose definition starts this exact state type win first.
        /// FireMegaBlasterBig is excluded from that rule because both Flood forms use it. After
        /// that, states are matched by type name, with the Trespass forms matched by their stored
        /// state type. The result is null when the matched index was not loaded.
        /// </summary>
        private static Profile ForState(EntityState state)
        {
            if (state == null)
            {
                return null;
            }
            Type type = state.GetType();
            string name = type.Name;
            int index = -1;
            foreach (Profile p in profiles.Values)
            {
                if (name != "FireMegaBlasterBig" && p.Index % 2 == 1 && p.Skill.Definition.activationState.stateType == type)
                {
                    return p;
                }
            }
            if (name == "FireHandBeam" || name == "ChargeHandBeam")
            {
                index = 0;
            }
            else if (name == "FireCorruptHandBeam" || name == "ChargeCorruptHandBeam")
            {
                index = 1;
            }
            else if (name == "ChargeMegaBlaster" || name == "ReadyMegaBlaster" || name == "FireMegaBlasterSmall")
            {
                index = 2;
            }
            else if (name == "FireMegaBlasterBig")
            {
                // A full-charge blast on the extra machine is always regular Flood. Elsewhere, the
                // owner's corruption decides between corrupted Flood and regular Flood.
                VoidSurvivorController ownerController = Body(state)?.GetComponent<VoidSurvivorController>();
                index = state.outer && state.outer.customName == FloodMachine ? 2 : ownerController && ownerController.isCorrupted ? 3 : 2;
            }
            else if (name == "CrushCorruption" || name == "ChargeCrushCorruption")
            {
                index = 6;
            }
            else if (name == "CrushHealth" || name == "ChargeCrushHealth")
            {
                index = 7;
            }
            else
            {
                Profile trespass;
                if (profiles.TryGetValue(4, out trespass) && trespass.Skill.StateType == type)
                {
                    index = 4;
                }
                else
                {
                    Profile corruptedTrespass;
                    if (profiles.TryGetValue(5, out corruptedTrespass) && corruptedTrespass.Skill.StateType == type)
                    {
                        index = 5;
                    }
                }
            }
            return profiles.TryGetValue(index, out Profile found) ? found : null;
        }
        /// <summary>
        /// Writes the first field with this name found up the type hierarchy; properties are
        /// ignored. Instance fields belong to this state object alone and are left as set. Static
        /// fields are shared by every instance, so their old value is saved in the scope and
        /// EndScope restores it, confining the change to this call.
        /// </summary>
        private static void Set(Scope scope, object obj, string name, object value)
        {
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (f == null)
                {
                    continue;
                }
                if (f.IsStatic)
                {
                    scope.Fields.Add(new KeyValuePair<FieldInfo, object>(f, f.GetValue(null)));
                }
                f.SetValue(f.IsStatic ? null : obj, value);
                return;
            }
        }
        /// <summary>
        /// Saves and clears activeState, then, for a Fiend state with a profile, marks it active
        /// and writes the configured values into its fields before the native method reads them.
        /// States of other bodies share the same hooks but are left untouched with activeState
        /// null.
        /// </summary>
        private static void BeforeState(EntityState __instance, MethodBase __originalMethod, out Scope __state)
        {
            __state = new Scope { Previous = activeState };
            activeState = null;
            Profile p = ForState(__instance);
            CharacterBody body = Body(__instance);
            if (p == null || !IsFiend(body))
            {
                return;
            }
            activeState = __instance;
            string type = __instance.GetType().Name;
            if (p.Index == 0)
            {
                Set(__state, __instance, "damageCoefficient", Get(p.Skill.Damage) / 100);
            }
            if (p.Index <= 1)
            {
                Set(__state, __instance, "maxDistance", Get(p.Range));
                if (p.Index == 1)
                {
                    // The minimum distance keeps its ratio to the maximum: native 10 of 20 with a
                    // range of 50 gives 25. An interval of 0.125 gives a tick rate of 8, and 250%
                    // damage becomes 2.5 / 0.125 = 20 per second. Proc is divided by the interval
                    // the same way.
                    Set(__state, __instance, "minDistance", p.NativeRange > 0 ? p.NativeMinRange * Get(p.Range) / p.NativeRange : 0);
                    Set(__state, __instance, "tickRate", 1 / Get(p.Skill.Interval));
                    Set(__state, __instance, "damageCoefficientPerSecond", Get(p.Skill.Damage) / 100 / Get(p.Skill.Interval));
                    Set(__state, __instance, "procCoefficientPerSecond", Get(p.Skill.Proc) / Get(p.Skill.Interval));
                }
            }
            if (p.Index == 2 || p.Index == 3)
            {
                // Only regular Flood's full-charge state uses MaxDamage. The charge time is
                // written only into the charging state.
                float damage = p.Index == 2 && type == "FireMegaBlasterBig" ? Get(p.MaxDamage) : Get(p.Skill.Damage);
                Set(__state, __instance, "damageCoefficient", damage / 100);
                if (p.Index == 2 && type == "ChargeMegaBlaster")
                {
                    Set(__state, __instance, "baseDuration", Get(p.Charge));
                }
            }
            if (p.Index == 4 || p.Index == 5)
            {
                Set(__state, __instance, "duration", Get(p.Skill.Duration));
                if (__originalMethod.Name == "OnEnter")
                {
                    // The baseline uses only base and level speed, multiplied by the sprint
                    // multiplier when sprinting. At level 3 that is base plus two level
                    // increments. It is stored once per Trespass entry, replacing any earlier
                    // record.
                    float baseline = body.baseMoveSpeed + body.levelMoveSpeed * Math.Max(0, body.level - 1);
                    if (body.isSprinting)
                    {
                        baseline *= body.sprintingSpeedMultiplier;
                    }
                    movement.Remove(__instance);
                    movement.Add(__instance, new MovementData { Baseline = baseline });
                }
            }
            if (p.Index >= 6)
            {
                VoidSurvivorController c = body.GetComponent<VoidSurvivorController>();
                // Corruption is a percentage converted to controller units. A body without a
                // controller gets the raw percentage.
                Set(__state, __instance, "corruptionChange", Get(p.Corruption) * (c ? c.maxCorruption / 100f : 1));
                Set(__state, __instance, "selfHealFraction", Get(p.Healing) / 100f);
            }
        }
        /// <summary>
        /// On Trespass exit, the next landing within FallTime seconds is protected. Corrupted Drown
        /// marks stats dirty on entry and exit so BeamSlow, which checks the current state, is
        /// re-evaluated.
        /// </summary>
        private static void AfterState(EntityState __instance, MethodBase __originalMethod)
        {
            Profile p = ForState(__instance);
            CharacterBody body = Body(__instance);
            if (p == null || !IsFiend(body))
            {
                return;
            }
            if ((p.Index == 4 || p.Index == 5) && __originalMethod.Name == "OnExit" && Get(p.ProtectFall) && Get(p.FallTime) > 0)
            {
                landings.Remove(body);
                landings.Add(body, new LandingProtection { Expires = Time.fixedTime + Get(p.FallTime) });
            }
            if (p.Index == 1 && (__originalMethod.Name == "OnEnter" || __originalMethod.Name == "OnExit"))
            {
                body.MarkAllStatsDirty();
            }
        }
        /// <summary>
        /// As a finalizer this runs even when the original method threw. Statics are restored in
        /// reverse order, so a field written twice ends at the value saved first. The exception is
        /// returned unchanged so it still propagates.
        /// </summary>
        private static Exception EndScope(Scope __state, Exception __exception)
        {
            if (__state != null)
            {
                for (int i = __state.Fields.Count - 1; i >= 0; i--)
                {
                    __state.Fields[i].Key.SetValue(null, __state.Fields[i].Value);
                }
                activeState = __state.Previous;
            }
            return __exception;
        }

        /// <summary>
        /// Blends from the baseline towards the actual speed and clamps at 0. A baseline of 7,
        /// actual 10.5 and 50% gives 8.75; 0% keeps 7 and 100% gives 10.5.
        /// </summary>
        internal static float ScaledSpeed(float baseline, float actual, float percentage) => Math.Max(0, baseline + (actual - baseline) * percentage / 100);
        /// <summary>
        /// Returns the unscaled stat when the state has no Movement entry, is not a Fiend's, or has
        /// no baseline recorded.
        /// </summary>
        private static float MovementSpeed(EntityState state)
        {
            float actual = Number(state, "moveSpeedStat");
            Profile p = ForState(state);
            if (p?.Movement == null || !IsFiend(Body(state)))
            {
                return actual;
            }
            return movement.TryGetValue(state, out MovementData data) ? ScaledSpeed(data.Baseline, actual, Get(p.Movement)) : actual;
        }
        /// <summary>
        /// Each moveSpeedStat getter call becomes a static call to MovementSpeed. The state
        /// reference already on the stack becomes its argument, so the stack shape is unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> MovementIL(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction i in instructions)
            {
                if ((i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) && i.operand is MethodInfo getter && getter.Name == "get_moveSpeedStat")
                {
                    i.opcode = OpCodes.Call;
                    i.operand = Method(typeof(VoidFiend), "MovementSpeed");
                }
                yield return i;
            }
        }
        /// <summary>
        /// Any pending protection for the landing body is removed on its first landing, expired or
        /// not, so only that landing can be protected. The outer protectedLanding is saved in
        /// __state for EndLanding.
        /// </summary>
        private static void BeforeLanding(CharacterBody __0, out CharacterBody __state)
        {
            __state = protectedLanding;
            protectedLanding = null;
            if (!__0 || !landings.TryGetValue(__0, out LandingProtection pending))
            {
                return;
            }
            landings.Remove(__0);
            if (Time.fixedTime <= pending.Expires)
            {
                protectedLanding = __0;
            }
        }
        /// <summary>
        /// Forces immunity only for the body approved for the landing being processed.
        /// </summary>
        private static void AfterFallImmunity(CharacterBody __0, ref bool __result)
        {
            if (__0 && __0 == protectedLanding)
            {
                __result = true;
            }
        }
        /// <summary>
        /// The finalizer restores the outer value even when the landing handler throws.
        /// </summary>
        private static Exception EndLanding(CharacterBody __state, Exception __exception)
        {
            protectedLanding = __state;
            return __exception;
        }
        /// <summary>
        /// Acts only while a hooked Drown state of a Fiend is active on this thread and the
        /// bullet's owner is a Fiend. It sets the configured proc and falloff on the bullet.
        /// </summary>
        private static void BeforeBullet(BulletAttack __instance)
        {
            Profile p = ForState(activeState);
            if (p == null || p.Index > 1 || !__instance.owner || !IsFiend(__instance.owner.GetComponent<CharacterBody>()))
            {
                return;
            }
            __instance.procCoefficient = Get(p.Skill.Proc);
            __instance.falloffModel = BulletFalloff(Get(p.Skill.Falloff));
            // At 50%, or when this is not the server, the native SlowOnHit flag is left to apply
            // the slow, since a tag would not travel with the hit. Otherwise any other value
            // removes the flag and tags each hit's DamageInfo so AfterDamage can add the chosen
            // buff. An existing callback still runs first.
            if (p.Index == 0 && Get(p.Slow) != 50 && NetworkServer.active)
            {
                __instance.damageType &= (DamageTypeCombo)~DamageType.SlowOnHit;
                BulletAttack.ModifyOutgoingDamageCallback previous = __instance.modifyOutgoingDamageCallback;
                // The tag is replaced per DamageInfo, so a reused object carries only the latest
                // profile.
                __instance.modifyOutgoingDamageCallback = delegate (BulletAttack bullet, ref BulletAttack.BulletHit hit, DamageInfo damage)
                {
                    if (previous != null)
                    {
                        previous(bullet, ref hit, damage);
                    }
                    hits.Remove(damage);
                    hits.Add(damage, new HitProfile { Profile = p });
                };
            }
        }
        /// <summary>
        /// Maps the configured percentage to a slow buff. The config accepts only 30, 50, 60 and
        /// 80, and any other value falls back to the 50% buff.
        /// </summary>
        private static BuffDef SlowBuff(int percent)
        {
            if (percent == 30)
            {
                return JunkContent.Buffs.Slow30;
            }
            if (percent == 60)
            {
                return RoR2Content.Buffs.Slow60;
            }
            if (percent == 80)
            {
                return RoR2Content.Buffs.Slow80;
            }
            return RoR2Content.Buffs.Slow50;
        }
        /// <summary>
        /// Runs on the server for tagged hits that were not rejected and left the target alive. It
        /// applies the chosen slow for 2 seconds.
        /// </summary>
        private static void AfterDamage(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (NetworkServer.active && !damageInfo.rejected && __instance.alive && __instance.body && hits.TryGetValue(damageInfo, out HitProfile hit))
            {
                __instance.body.AddTimedBuff(SlowBuff(Get(hit.Profile.Slow)), 2);
            }
        }
        /// <summary>
        /// When a source prefab is known it is compared by identity against both prefabs. Otherwise
        /// an instance matches by a registered catalog index, which is zero or more, or by Unity's
        /// "(Clone)" instance name.
        /// </summary>
        private static bool MatchesProjectile(Profile p, GameObject source, ProjectileController instance = null)
        {
            if (p == null)
            {
                return false;
            }
            foreach (GameObject prefab in new[] { p.Projectile, p.FullProjectile })
            {
                if (!prefab)
                {
                    continue;
                }
                if (source)
                {
                    if (prefab == source)
                    {
                        return true;
                    }
                }
                else
                {
                    if (!instance)
                    {
                        continue;
                    }
                    ProjectileController controller = prefab.GetComponent<ProjectileController>();
                    if (controller && controller.catalogIndex >= 0 && controller.catalogIndex == instance.catalogIndex)
                    {
                        return true;
                    }
                    if (instance.gameObject.name == prefab.name + "(Clone)")
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// A corrupted owner can match only corrupted Flood and an uncorrupted one only regular
        /// Flood. Non-Fiend owners and other projectiles give null.
        /// </summary>
        private static Profile ProjectileProfile(GameObject owner, GameObject source, ProjectileController instance = null)
        {
            CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
            if (!IsFiend(body))
            {
                return null;
            }
            VoidSurvivorController c = body.GetComponent<VoidSurvivorController>();
            if (c && c.isCorrupted)
            {
                return profiles.TryGetValue(3, out Profile flood) && MatchesProjectile(flood, source, instance) ? flood : null;
            }
            return profiles.TryGetValue(2, out Profile regular) && MatchesProjectile(regular, source, instance) ? regular : null;
        }
        /// <summary>
        /// Damage is rebuilt from the owner's current damage stat: 12 damage at 1100% gives 132.
        /// The full-charge prefab uses MaxDamage.
        /// </summary>
        private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
            Profile p = ProjectileProfile(fireProjectileInfo.owner, fireProjectileInfo.projectilePrefab);
            if (p == null)
            {
                return;
            }
            CharacterBody b = fireProjectileInfo.owner.GetComponent<CharacterBody>();
            float damage = p.Index == 2 && fireProjectileInfo.projectilePrefab == p.FullProjectile ? Get(p.MaxDamage) : Get(p.Skill.Damage);
            fireProjectileInfo.damage = b.damage * damage / 100;
            fireProjectileInfo.speedOverride = p.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
        }
        private static void AfterProjectileInitialized(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            ConfigureProjectile(projectileController, fireProjectileInfo.projectilePrefab);
        }

        private static void BeforeProjectileStart(ProjectileController __instance)
        {
            ConfigureProjectile(__instance);
        }

        /// <summary>
        /// The projectiles table makes this run once per controller. Proc is set, and a marker
        /// records the spawn point for distance falloff. The explosion radius is changed only for
        /// corrupted Flood or a full-charge blast, so a partial charge keeps its native radius,
        /// while falloff is set in every case.
        /// </summary>
        private static void ConfigureProjectile(ProjectileController pc, GameObject sourcePrefab = null)
        {
            if (!pc || !pc.owner || !IsFiend(pc.owner.GetComponent<CharacterBody>()) || projectiles.TryGetValue(pc, out _))
            {
                return;
            }
            Profile p = ProjectileProfile(pc.owner, sourcePrefab, pc);
            if (p == null)
            {
                return;
            }
            projectiles.Add(pc, new HitProfile { Profile = p });
            pc.procCoefficient = Get(p.Skill.Proc);
            ProjectileMarker marker = pc.GetComponent<ProjectileMarker>() ?? pc.gameObject.AddComponent<ProjectileMarker>();
            marker.Profile = p;
            marker.Origin = pc.transform.position;
            ProjectileExplosion e = pc.GetComponentInChildren<ProjectileExplosion>(true);
            if (e)
            {
                // A full charge is recognised by source prefab when one is known, otherwise by
                // catalog index.
                bool full = p.FullProjectile && (sourcePrefab ? sourcePrefab == p.FullProjectile : p.FullProjectile.GetComponent<ProjectileController>() && pc.catalogIndex >= 0 && p.FullProjectile.GetComponent<ProjectileController>().catalogIndex == pc.catalogIndex);
                if (p.Index != 2 || full)
                {
                    e.blastRadius = EffectiveRadius(p);
                }
                e.falloffModel = (BlastAttack.FalloffModel)Enum.Parse(typeof(BlastAttack.FalloffModel), Get(p.Skill.Area).ToString());
            }
        }
        /// <summary>
        /// The marker is searched on the inflictor and its parents. Damage is scaled by the
        /// distance from the projectile's spawn point to the hit position.
        /// </summary>
        private static void BeforeProjectileDamage(HealthComponent __instance, DamageInfo damageInfo)
        {
            ProjectileMarker marker = damageInfo.inflictor ? damageInfo.inflictor.GetComponentInParent<ProjectileMarker>() : null;
            if (marker?.Profile.Skill.Falloff == null)
            {
                return;
            }
            damageInfo.damage *= FalloffFactor(Get(marker.Profile.Skill.Falloff), Vector3.Distance(marker.Origin, damageInfo.position));
        }
        /// <summary>
        /// Buckshot is full up to 12 m and 0.3 from 40 m; at 26 m it gives 0.3 + 0.5 * 0.7 = 0.65.
        /// Default is full up to 25 m and 0.5 from 60 m; at 42.5 m it gives 0.75. None gives 1.
        /// </summary>
        internal static float FalloffFactor(BulletFalloff model, float distance)
        {
            switch (model)
            {
                case SurvivorSettings.BulletFalloff.Buckshot: return 0.3f + Mathf.Clamp01((40 - distance) / 28) * 0.7f;
                case SurvivorSettings.BulletFalloff.Default: return 0.5f + Mathf.Clamp01((60 - distance) / 35) * 0.5f;
                default: return 1;
            }
        }
        private static float EffectiveRadius(Profile p) => p.Index == 2 && Get(p.Skill.Radius) <= 0 ? p.FullRadius : Get(p.Skill.Radius);
        private static BulletAttack.FalloffModel BulletFalloff(BulletFalloff value)
        {
            switch (value)
            {
                case SurvivorSettings.BulletFalloff.None: return BulletAttack.FalloffModel.None;
                case SurvivorSettings.BulletFalloff.Buckshot: return BulletAttack.FalloffModel.Buckshot;
                default: return BulletAttack.FalloffModel.DefaultBullet;
            }
        }

        /// <summary>
        /// Each check passes when its requirement is off or its change is not negative. A
        /// corruption change of -25 needs at least 25 corruption. A healing change of -25 at 200
        /// maximum needs health strictly above 50.
        /// </summary>
        internal static bool CanPay(float corruption, float health, float maximumHealth, float corruptionChange, float healingChange, bool requireCorruption, bool requireHealth) => (!requireCorruption || corruptionChange >= 0 || corruption >= -corruptionChange) && (!requireHealth || healingChange >= 0 || health > maximumHealth * -healingChange / 100);
        /// <summary>
        /// Uses corruption as a percentage and combined health including shields. It is false when
        /// the body lacks a controller or health component.
        /// </summary>
        private static bool SpecialReady(Profile p, CharacterBody body)
        {
            VoidSurvivorController c = body.GetComponent<VoidSurvivorController>();
            HealthComponent health = body.healthComponent;
            if (!c || !health)
            {
                return false;
            }
            float full = health.fullCombinedHealth;
            return CanPay(c.corruptionPercentage, health.combinedHealth, full, Get(p.Corruption), Get(p.Healing), Get(p.RequireCorruption), Get(p.RequireHealth));
        }
        /// <summary>
        /// For either Suppress form the prefix returns false, skipping the vanilla corruption check
        /// and using SpecialReady instead. All other definitions run vanilla.
        /// </summary>
        private static bool BeforeRequiredCorruption(VoidSurvivorSkillDef __instance, GenericSkill skillSlot, ref bool __result)
        {
            Profile p;
            if (!IsFiend(skillSlot.characterBody) || !definitions.TryGetValue(__instance, out p) || p.Index < 6)
            {
                return true;
            }
            __result = SpecialReady(p, skillSlot.characterBody);
            return false;
        }
        /// <summary>
        /// RequireAll blocks casting until the stock is full. Suppress forms are also blocked by
        /// SpecialReady here, which covers checks that do not pass through HasRequiredCorruption.
        /// </summary>
        private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
        {
            Profile p;
            if (!IsFiend(skillSlot.characterBody) || !definitions.TryGetValue(__instance, out p))
            {
                return;
            }
            if (p.Skill.RequireAll && skillSlot.stock < skillSlot.maxStock)
            {
                __result = false;
            }
            if (p.Index >= 6 && !SpecialReady(p, skillSlot.characterBody))
            {
                __result = false;
            }
        }
        /// <summary>
        /// ConsumeAll temporarily sets the shared definition's stockToConsume to the slot's current
        /// stock. AfterPayment puts back the saved cost even if execution throws.
        /// </summary>
        private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out Payment __state)
        {
            __state = null;
            Profile p;
            if (IsFiend(skillSlot.characterBody) && definitions.TryGetValue(__instance, out p) && p.Skill.ConsumeAll)
            {
                __state = new Payment { Cost = __instance.stockToConsume };
                __instance.stockToConsume = skillSlot.stock;
            }
        }
        /// <summary>
        /// After a successful cast, corrupted Suppress with a cooldown of 0 is refilled at once.
        /// </summary>
        private static Exception AfterPayment(SkillDef __instance, GenericSkill skillSlot, Payment __state, Exception __exception)
        {
            if (__state != null)
            {
                __instance.stockToConsume = __state.Cost;
            }
            Profile p;
            if (__exception == null && IsFiend(skillSlot.characterBody) && definitions.TryGetValue(__instance, out p))
            {
                RestockInstantSpecial(p, skillSlot);
            }
            return __exception;
        }
        /// <summary>
        /// Applies only to corrupted Suppress with a cooldown of 0. It clears the block, fills the
        /// stock and resets the stopwatch, and it runs after each cast and each slot tick.
        /// </summary>
        private static void RestockInstantSpecial(Profile p, GenericSkill slot)
        {
            if (p.Index != 7 || Get(p.Cooldown) != 0)
            {
                return;
            }
            Write(slot, "isCooldownBlocked", false);
            slot.stock = slot.maxStock;
            slot.rechargeStopwatch = 0;
        }
        /// <summary>
        /// The Flood recharge hold is updated for every slot, since HoldFloodRecharge does its own
        /// filtering. For Fiend skills the slot's delta goes to BeforeSkillTick by reference, so
        /// setting it to 0 pauses the recharge for this tick.
        /// </summary>
        private static void BeforeSlotTick(GenericSkill __instance, ref float deltaTime)
        {
            UpdateFloodRechargeBlock(__instance);
            if (!__instance.skillDef || !IsFiend(__instance.characterBody) || !definitions.TryGetValue(__instance.skillDef, out Profile p))
            {
                return;
            }
            RestockInstantSpecial(p, __instance);
            BeforeSkillTick(__instance.skillDef, __instance, ref deltaTime);
        }
        /// <summary>
        /// Holds the Fiend's secondary while regular Flood is charging, ready or firing small. A
        /// full-charge blast counts when it runs on the extra machine or the body is uncorrupted,
        /// the same split ForState uses.
        /// </summary>
        private static bool HoldFloodRecharge(GenericSkill slot)
        {
            CharacterBody b = slot.characterBody;
            if (!IsFiend(b) || !b.skillLocator || slot != b.skillLocator.secondary || !profiles.TryGetValue(2, out Profile p) || !p.Skill.CooldownAfterDuration)
            {
                return false;
            }
            VoidSurvivorController c = b.GetComponent<VoidSurvivorController>();
            foreach (EntityStateMachine machine in b.GetComponents<EntityStateMachine>())
            {
                string type = machine.state?.GetType().Name;
                if (type == "ChargeMegaBlaster" || type == "ReadyMegaBlaster" || type == "FireMegaBlasterSmall")
                {
                    return true;
                }
                if (type == "FireMegaBlasterBig" && (machine.customName == FloodMachine || !c || !c.isCorrupted))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// When the hold begins, the slot's isCooldownBlocked value is saved and the slot is
        /// blocked. When the hold ends, the saved value is restored and forgotten. Returns whether
        /// the hold is active.
        /// </summary>
        private static bool UpdateFloodRechargeBlock(GenericSkill slot)
        {
            bool hold = HoldFloodRecharge(slot);
            if (hold)
            {
                if (!floodRechargeBlocks.TryGetValue(slot, out RechargeBlock pending))
                {
                    floodRechargeBlocks.Add(slot, pending = new RechargeBlock { Previous = Read(slot, "isCooldownBlocked") is bool b && b });
                }
                Write(slot, "isCooldownBlocked", true);
            }
            else if (floodRechargeBlocks.TryGetValue(slot, out RechargeBlock pending))
            {
                Write(slot, "isCooldownBlocked", pending.Previous);
                floodRechargeBlocks.Remove(slot);
            }
            return hold;
        }
        /// <summary>
        /// Returning false skips the original RunRecharge or RechargeBaseSkill while the hold is
        /// active.
        /// </summary>
        private static bool BeforeFloodRecharge(GenericSkill __instance) => !UpdateFloodRechargeBlock(__instance);
        /// <summary>
        /// When regular Flood's slot is empty and cooling down while its cooldown text is hidden,
        /// the icon's cached cooldown integer is reset to int.MinValue. No remaining cooldown
        /// produces that value, so the text is recomputed.
        /// </summary>
        private static void BeforeFloodIconUpdate(SkillIcon __instance)
        {
            bool flooding = Read(__instance, "targetSkill") is GenericSkill slot && slot.skillDef && IsFiend(slot.characterBody) && slot == slot.characterBody.skillLocator.secondary && definitions.TryGetValue(slot.skillDef, out Profile p) && p.Index == 2 && slot.stock <= 0 && !slot.skillDef.hideCooldown && !(Read(slot, "isCooldownBlocked") is bool b && b) && Number(slot, "cooldownRemaining") > 0;
            if (!flooding || !(Read(__instance, "cooldownText") is Component text) || text.gameObject.activeSelf)
            {
                return;
            }
            Write(__instance, "previousCoolDownInt", int.MinValue);
        }
        /// <summary>
        /// RechargeAll makes each recharge restore the slot's full maximum stock.
        /// </summary>
        private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result)
        {
            Profile p;
            if (IsFiend(skillSlot.characterBody) && definitions.TryGetValue(__instance, out p) && p.Skill.RechargeAll)
            {
                __result = skillSlot.maxStock;
            }
        }
        /// <summary>
        /// A cooldown of -1 freezes corrupted Suppress's recharge entirely. Otherwise it is
        /// unblocked, and a cooldown of 0 returns early because RestockInstantSpecial handles it.
        /// With CooldownAfterDuration, the recharge pauses while any machine runs a state of this
        /// profile.
        /// </summary>
        private static void BeforeSkillTick(SkillDef __instance, GenericSkill skillSlot, ref float deltaTime)
        {
            Profile p;
            if (!IsFiend(skillSlot.characterBody) || !definitions.TryGetValue(__instance, out p))
            {
                return;
            }
            if (p.Index == 7)
            {
                if (Get(p.Cooldown) == -1)
                {
                    deltaTime = 0;
                    return;
                }
                Write(skillSlot, "isCooldownBlocked", false);
                if (Get(p.Cooldown) <= 0)
                {
                    return;
                }
            }
            if (p.Skill.CooldownAfterDuration && skillSlot.characterBody.GetComponents<EntityStateMachine>().Any(m => ForState(m.state) == p))
            {
                deltaTime = 0;
            }
        }
        /// <summary>
        /// Replaces the overriding OnFixedUpdate for corrupted Suppress unless its cooldown is -1.
        /// The base tick runs with the delta BeforeSkillTick may have zeroed.
        /// </summary>
        private static bool BeforeSpecialRechargeTick(SkillDef __instance, GenericSkill skillSlot, float deltaTime)
        {
            Profile p;
            if (!IsFiend(skillSlot.characterBody) || !definitions.TryGetValue(__instance, out p) || p.Index != 7 || Get(p.Cooldown) == -1)
            {
                return true;
            }
            BeforeSkillTick(__instance, skillSlot, ref deltaTime);
            baseSkillTick(__instance, skillSlot, deltaTime);
            return false;
        }
        /// <summary>
        /// Runs only on the authority, and only when the special slot holds this profile's
        /// definition. Entering corrupt mode unblocks the slot, and with a cooldown of -1 it
        /// refills every charge.
        /// </summary>
        private static void AfterCorruptedEnter(EntityState __instance)
        {
            CharacterBody body = Body(__instance);
            Profile p;
            if (!IsFiend(body) || !profiles.TryGetValue(7, out p) || !(Read(__instance, "isAuthority") is bool auth) || !auth)
            {
                return;
            }
            GenericSkill special = body.skillLocator.special;
            if (!special || special.skillDef != p.Skill.Definition)
            {
                return;
            }
            Write(special, "isCooldownBlocked", false);
            if (Get(p.Cooldown) == -1)
            {
                special.stock = special.maxStock;
                special.rechargeStopwatch = 0;
            }
        }
        /// <summary>
        /// Leaving corrupt mode clears the special's block so the next recharge tick is not held.
        /// </summary>
        private static void AfterCorruptedExit(EntityState __instance)
        {
            CharacterBody body = Body(__instance);
            if (IsFiend(body) && body.skillLocator.special)
            {
                Write(body.skillLocator.special, "isCooldownBlocked", false);
            }
        }

        /// <summary>
        /// Rebuilt each time the passive text is requested. Kill gain and each stat bonus are
        /// mentioned only when non-zero, and per-second gain only when positive.
        /// </summary>
        private static string PassiveDescription()
        {
            string text = Get(perSecond) > 0 ? "Build <style=cIsVoid>" + SurvivorSettings.Number(Get(perSecond)) + "% Corruption</style> each second." : "Build <style=cIsVoid>Corruption</style> to transform.";
            text += " At full corruption, transform into an aggressive form with <style=cIsUtility>empowered abilities</style>. Corruption drains while transformed.";
            if (Get(onKill) > 0)
            {
                text += " Kills grant <style=cIsVoid>" + SurvivorSettings.Number(Get(onKill)) + "% corruption</style>.";
            }
            text += " Each void item raises minimum corruption by <style=cIsVoid>" + SurvivorSettings.Number(Get(minimum)) + "%</style>.";
            if (Get(corruptStats["damage"]) != 0)
            {
                text += " While corrupted, gain " + Damage(SurvivorSettings.Number(Get(corruptStats["damage"])) + "% bonus damage") + ".";
            }
            if (Get(corruptStats["armor"]) != 0)
            {
                text += " While corrupted, gain <style=cIsHealing>" + SurvivorSettings.Number(Get(corruptStats["armor"])) + " armour</style>.";
            }
            return text;
        }
        /// <summary>
        /// The two Suppress forms build their text from the sign of each value. Corruption -25 with
        /// healing 25 reads as consuming 25% corruption and healing for 25% of maximum health.
        /// </summary>
        private static string Description(Profile p)
        {
            Skill s = p.Skill;
            string agile = s.AgileText;
            if (p.Index == 0)
            {
                return agile + "Fire a long-range beam for " + Damage(SurvivorSettings.Number(Get(s.Damage)) + "% damage") + ", <style=cIsUtility>slowing</style> enemies by <style=cIsUtility>" + Get(p.Slow) + "%</style>.";
            }
            if (p.Index == 1)
            {
                return agile + "Fire a short-range beam, dealing " + DamageText(Get(s.Damage), Get(s.Interval), true) + ".";
            }
            if (p.Index == 2)
            {
                return agile + "Fire a plasma missile for " + Damage(SurvivorSettings.Number(Get(s.Damage)) + "% damage") + ". Fully charge it to fire an explosive plasma ball for " + Damage(SurvivorSettings.Number(Get(p.MaxDamage)) + "% damage") + ".";
            }
            if (p.Index == 3)
            {
                return agile + "Fire an explosive plasma ball for " + Damage(SurvivorSettings.Number(Get(s.Damage)) + "% damage") + ".";
            }
            if (p.Index == 4 || p.Index == 5)
            {
                return agile + "<style=cIsUtility>Disappear</style> and cleanse all debuffs, " + (p.Index == 4 ? "arcing upwards" : "dashing forwards") + " in a void-powered burst.";
            }
            string corruption = Get(p.Corruption) < 0 ? ("Consume <style=cIsVoid>" + SurvivorSettings.Number(-Get(p.Corruption)) + "% corruption</style>") : ("Gain <style=cIsVoid>" + SurvivorSettings.Number(Get(p.Corruption)) + "% corruption</style>");
            string health = Get(p.Healing) < 0 ? ("sacrifice <style=cIsHealth>" + SurvivorSettings.Number(-Get(p.Healing)) + "% HP</style>") : ("heal for <style=cIsHealing>" + SurvivorSettings.Number(Get(p.Healing)) + "% of your maximum health</style>");
            return agile + corruption + " and " + health + "." + (p.Index == 7 && Get(p.Cooldown) == -1 ? " Charges are restored when you become corrupted again." : "");
        }
        /// <summary>
        /// Each line is added only when the profile has that entry, and every line begins with a
        /// newline.
        /// </summary>
        private static string Extra(Profile p)
        {
            string result = "";
            if (p.Range != null)
            {
                result += "\nRange: " + Utility(SurvivorSettings.Number(Get(p.Range)) + "m");
            }
            if (p.Skill.ProjectileSpeed != null)
            {
                result += "\nProjectile Speed: " + Utility(SurvivorSettings.Number(Get(p.Skill.ProjectileSpeed)) + "m/s");
            }
            if (p.Skill.Radius != null)
            {
                result += (p.Index == 2 ? "\nFull Charge Radius: " : "\nRadius: ") + Utility(SurvivorSettings.Number(EffectiveRadius(p)) + "m");
            }
            if (p.Charge != null)
            {
                result += "\nCharge Time: " + Utility(SurvivorSettings.Number(Get(p.Charge)) + "s");
            }
            if (p.Movement != null)
            {
                result += "\nMovement Speed Scaling: " + Utility(SurvivorSettings.Number(Get(p.Movement)) + "%");
            }
            if (p.ProtectFall != null && Get(p.ProtectFall))
            {
                result += "\nFall Damage Immunity: " + Utility("First landing within " + SurvivorSettings.Number(Get(p.FallTime)) + "s");
            }
            return result;
        }
    }
}
