/*
 * Reworks the Railgunner survivor at runtime by patching game code with Harmony. Init binds
 * startup switches and delays Load until the game has finished loading. Load finds each skill
 * variant's SkillDef by its activation entity state, builds a Profile for each enabled skill,
 * binds its settings, and installs patches on entity states, skills, bullets, projectiles, damage
 * and stat recalculation. Hooked entity states record themselves in a thread-static field, so
 * later patched calls (bullet fire, stock deduction, perfect reload) can find their Profile. Apply
 * copies configured values onto the SkillDefs and runs again whenever effective settings change,
 * and marker components carry a Profile from projectiles into damage handling and a server-side
 * area tick.
 */
using BepInEx.Configuration;
using Config;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using RaldaLio;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static Tweaks.Survivors.SurvivorSettings;

namespace Tweaks.Survivors
{
    internal static class Railgunner
    {
        /// <summary>
        /// Prefix for every per-skill section name: each entry of Names is appended as " - name",
        /// and the general and passive sections use the same prefix.
        /// </summary>
        private const string Root = "Survivors - 12 Railgunner";
        private const string StatsRoot = "Survivor-Stats - 12 Railgunner";
        /// <summary>
        /// Most of these entries are bound only inside Load or Bind, and only when their feature is
        /// enabled. guarantee and weakBonus exist only with general changes, critPerChance and
        /// convert only with the passive, and weaken, frost and frostInterval only when the Polar
        /// Field profile binds.
        /// </summary>
        private static ConfigEntry<bool> enabled, statsEnabled, passiveEnabled, generalEnabled, guarantee, convert, weaken, frost;
        private static ConfigEntry<float> weakBonus, critPerChance, frostInterval;
        private static ConfigEntry<int> slow;
        /// <summary>
        /// Loaded in Load and used as the identity reference for IsRailgunner through its
        /// bodyIndex; while it is null, IsRailgunner returns false for every body.
        /// </summary>
        private static CharacterBody prefabBody;
        private static BuffDef frostBuff;
        private static Stats stats;
        private static Harmony harmony;
        /// <summary>
        /// The Railgunner entity state whose hooked OnEnter, FixedUpdate or OnExit is running on
        /// this thread. BeforeState sets it and EndScope puts back the previous value, so nested
        /// hooked calls unwind correctly. BeforeBullet, BeforeDeductStock, AfterPerfectDamage and
        /// BeforeConsumeBoost read it to learn which skill is acting.
        /// </summary>
        [ThreadStatic] private static EntityState activeState;
        /// <summary>
        /// Per-skill bundle of definitions and settings. Index points into Names, Attacks and
        /// Activations. The Native values are read from prefabs and sample states during Bind, and
        /// later serve as divisors for scaling. NativeBlast starts at 1 and is floored at 0.0001
        /// when an explosion is found.
        /// </summary>
        private sealed class Profile
        {
            internal int Index;
            internal Skill Skill;
            internal SkillDef AttackDefinition, ActivationDefinition;
            internal ConfigEntry<int> MaxAreas;
            internal GameObject Projectile;
            internal ConfigEntry<string> Magazine;
            internal ConfigEntry<float> PerfectBonus, WeakBonus, Charge, Disable, Tracking, Push;
            internal ConfigEntry<bool> AllPerfect, GroundRecoil, Execute, SelfDamage;
            internal float NativeForce, NativeRadius, NativeTracking, NativeInputForce, NativeBlast = 1f;
            /// <summary>
            /// Holds the main projectile prefab plus every projectile prefab reachable from its
            /// components, filled by CollectProjectiles.
            /// </summary>
            internal readonly HashSet<GameObject> ProjectileFamily = new();
            /// <summary>
            /// The attack SkillDef's keyword tokens as they were before any Apply. Apply rebuilds
            /// the tokens from this copy each time, so repeated runs do not pile up changes.
            /// </summary>
            internal readonly Dictionary<SkillDef, string[]> Keywords = new();
        }
        /// <summary>
        /// Names, Attacks and Activations are parallel arrays indexed by profile index. Names give
        /// section titles and switch keys, Attacks the firing state type, and Activations the state
        /// the skill's SkillDef enters.
        /// </summary>
        private static readonly string[] Names = { "XQR Smart Round System", "M99 Sniper", "HH44 Marksman", "Concussion Device", "Polar Field Device", "Supercharge", "Cryocharge" };
        private static readonly string[] Attacks = { "FirePistol", "FireSnipeHeavy", "FireSnipeLight", "FireMineConcussive", "FireMineBlinding", "FireSnipeSuper", "FireSnipeCryo" };
        private static readonly string[] Activations = { "Weapon.FirePistol", "Scope.WindUpScopeHeavy", "Scope.WindUpScopeLight", "Weapon.FireMineConcussive", "Weapon.FireMineBlinding", "Weapon.ChargeSnipeSuper", "Weapon.ChargeSnipeCryo" };
        /// <summary>
        /// definitions maps both the activation and the attack SkillDef to their profile, so the
        /// SkillDef patches can look up either one.
        /// </summary>
        private static readonly Dictionary<int, Profile> profiles = new(); private static readonly Dictionary<SkillDef, Profile> definitions = new();
        /// <summary>
        /// stateHooks stops the same method from being patched twice when several hooked state
        /// types share an inherited OnEnter, FixedUpdate or OnExit.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> switches = new(); private static readonly HashSet<MethodBase> stateHooks = new();
        /// <summary>
        /// A name without a dot is taken to live in the Weapon namespace. For example "FirePistol"
        /// resolves to EntityStates.Railgunner.Weapon.FirePistol, while "Scope.WindUpScopeHeavy"
        /// resolves to EntityStates.Railgunner.Scope.WindUpScopeHeavy. A missing type gives null.
        /// </summary>
        private static Type State(string name) => typeof(EntityState).Assembly.GetType("EntityStates.Railgunner." + (name.Contains(".") ? name : "Weapon." + name));
        private static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        private static bool IsRailgunner(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
        /// <summary>
        /// Walks from the runtime type up through its base types with DeclaredOnly, so private
        /// members declared in base classes are found. At each level a field is tried before a
        /// property. It returns null for a null object or an unknown name.
        /// </summary>
        private static object Read(object obj, string name)
        {
            if (obj == null) return null;
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null) return field.GetValue(obj);
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (property != null) return property.GetValue(obj, null);
            }
            return null;
        }
        /// <summary>
        /// Falls back when the member is missing or its value is not IConvertible. For example,
        /// Number(sample, "damageCoefficient", 1) gives 1 when the state has no such field.
        /// </summary>
        private static float Number(object obj, string name, float fallback = 0) => Read(obj, name) is IConvertible value ? Convert.ToSingle(value) : fallback;
        /// <summary>
        /// Uses the same search order as Read. A property is written only if it has a setter,
        /// public or not; when nothing matches, the call does nothing.
        /// </summary>
        private static void Write(object obj, string name, object value)
        {
            if (obj == null) return;
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null) { field.SetValue(obj, value); return; }
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (property?.GetSetMethod(true) != null) { property.SetValue(obj, value, null); return; }
            }
        }
        /// <summary>
        /// Accepts either a plain GameObject or a wrapper value with a public static implicit
        /// conversion to GameObject that takes the value's type. It invokes that conversion and
        /// returns null when none exists.
        /// </summary>
        private static GameObject Prefab(object value)
        {
            if (value is GameObject gameObject) return gameObject;
            if (value == null) return null;
            MethodInfo conversion = value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == typeof(GameObject) && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            return conversion?.Invoke(null, new[] { value }) as GameObject;
        }
        /// <summary>
        /// Only the startup switches are bound here. Load is subscribed only when the master switch
        /// is on, so with it off no patches are installed and no other settings are created.
        /// </summary>
        internal static void Init()
        {
            BindGeneral();
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Railgunner changes. Restart to apply. Vanilla: False.");
            generalEnabled = ConfigManager.BindStartupBool(Root + " - General", "Changes Enabled", true, "Enable Railgunner's general changes. Restart to apply. Vanilla: False.");
            statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Railgunner stat changes. Restart to apply. Vanilla: False.");
            passiveEnabled = ConfigManager.BindStartupBool(Root + " - Magnetic Accelerator", "Changes Enabled", true, "Enable Magnetic Accelerator changes. Restart to apply. Vanilla: False.");
            // One switch per entry of Names. Load checks these both to skip building a profile and
            // to skip reading the scope and backpack primary overrides.
            foreach (string name in Names) switches[name] = ConfigManager.BindStartupBool(Root + " - " + name, "Changes Enabled", true, "Enable " + name + " changes. Restart to apply. Vanilla: False.");
            if (enabled.Value) RoR2Application.onLoad += Load;
        }
        /// <summary>
        /// Hook methods are named by string and must be static members of this class. A null type
        /// or an unresolved method throws MissingMethodException, which Load's outer catch turns
        /// into a warning, and no later patches in Load are installed. args picks between
        /// overloads.
        /// </summary>
        private static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            MethodInfo target = type == null ? null : ReflectionTools.Method(type, method, args);
            if (target == null) throw new MissingMethodException(type?.FullName, method);
            harmony.Patch(target, prefix == null ? null : new HarmonyMethod(typeof(Railgunner), prefix), postfix == null ? null : new HarmonyMethod(typeof(Railgunner), postfix), null, finalizer == null ? null : new HarmonyMethod(typeof(Railgunner), finalizer));
        }
        /// <summary>
        /// Wraps each lifecycle method with BeforeState as prefix and EndScope as finalizer, so the
        /// scope is unwound even when the state throws. Methods declared on EntityState or
        /// BaseState are skipped because patching them would affect every state in the game. A
        /// method already in stateHooks is skipped too, for example one inherited from a hooked
        /// base class.
        /// </summary>
        private static void Hook(Type type)
        {
            foreach (string name in new[] { "OnEnter", "FixedUpdate", "OnExit" })
            {
                MethodInfo method = type == null ? null : ReflectionTools.Method(type, name);
                if (method == null || method.DeclaringType == typeof(EntityState) || method.DeclaringType == typeof(BaseState) || !stateHooks.Add(method)) continue;
                harmony.Patch(method, new HarmonyMethod(typeof(Railgunner), nameof(BeforeState)), null, null, new HarmonyMethod(typeof(Railgunner), nameof(EndScope)));
            }
        }
        /// <summary>
        /// The order matters: prefabBody must exist before IsRailgunner, Stats or any skill lookup
        /// works, and harmony must exist before the first Patch call.
        /// </summary>
        private static void Load()
        {
            try
            {
                prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/Railgunner/RailgunnerBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                harmony = new Harmony("quameTia.sybeVia.Survivors.Railgunner");
                // The Awake postfix applies stat changes to bodies spawned later; Apply covers
                // bodies that already exist.
                if (statsEnabled.Value) { stats = new Stats(StatsRoot, prefabBody); Patch(typeof(CharacterBody), "Awake", postfix: nameof(AfterBody)); }
                if (generalEnabled.Value)
                {
                    guarantee = Bool(Root + " - General", "Weakpoints Guarantee Crit", true, true, "Weakpoint hits always critically strike."); weakBonus = Float(Root + " - General", "Weakpoint Bonus Damage (%)", 0, 0, "Extra damage dealt by weakpoint hits.");
                    Hook(State("BaseFireSnipe"));
                }
                if (passiveEnabled.Value)
                {
                    // RecalculateStats gets a prefix, postfix and finalizer, and every
                    // GetItemCountEffective overload taking an ItemDef or ItemIndex gets
                    // BeforeCritItemCount. During a Railgunner recalculation the crit conversion
                    // item then reads as zero, so the game skips its own conversion and AfterStats
                    // applies the configured one.
                    const string section = Root + " - Magnetic Accelerator"; critPerChance = Float(section, "Crit Damage Gained Per Chance (%)", 2, 1, "Extra critical damage gained for each percentage point of critical chance."); convert = Bool(section, "Convert Crit Chance", true, true, "Remove critical chance when granting its critical damage bonus. Disable to allow random critical strikes."); Patch(typeof(CharacterBody), "RecalculateStats", "BeforeStats", "AfterStats", "EndStats"); foreach (MethodInfo method in typeof(Inventory).GetMethods().Where(m => m.Name == "GetItemCountEffective" && m.GetParameters().Length == 1 && (m.GetParameters()[0].ParameterType == typeof(ItemDef) || m.GetParameters()[0].ParameterType == typeof(ItemIndex)))) harmony.Patch(method, prefix: new HarmonyMethod(typeof(Railgunner), nameof(BeforeCritItemCount)));
                    // The text is built by a delegate, so it reflects the current crit-per-chance
                    // and conversion settings whenever it is evaluated.
                    SetText(prefabBody.GetComponent<SkillLocator>().passiveSkill.skillDescriptionToken, () => $"Weakpoints can be highlighted while aiming. Gain <style=cIsDamage>{SurvivorSettings.Number(ConfigManager.Get(critPerChance))}% critical strike damage</style> per <style=cIsDamage>1% critical strike chance</style>."
                        + (ConfigManager.Get(convert) ? " Critical strike chance is converted into critical damage." : " You can still critically strike normally."));
                }
                // Collects the SkillDef of every variant in every skill family on the prefab,
                // skipping null slots.
                IEnumerable<SkillDef> variants = prefabBody.GetComponents<GenericSkill>().Where(s => s.skillFamily).SelectMany(s => s.skillFamily.variants.Select(v => v.skillDef)).Where(d => d);
                HashSet<SkillDef> defs = new(variants);
                // These scope and backpack states swap the primary for a SkillDef held in their
                // primaryOverride field. That SkillDef is in no family, so it is read from a fresh
                // state instance. Heavy scope maps to index 1, light scope to 2, ChargedSuper to 5
                // and ChargedCryo to 6.
                foreach (string activation in new[] { "Scope.ActiveScopeHeavy", "Scope.ActiveScopeLight", "Backpack.ChargedSuper", "Backpack.ChargedCryo" })
                {
                    if (!switches[Names[activation == "Scope.ActiveScopeHeavy" ? 1 : activation == "Scope.ActiveScopeLight" ? 2 : activation == "Backpack.ChargedSuper" ? 5 : 6]].Value) continue;
                    SkillDef def = Read(EntityStateCatalog.InstantiateState(State(activation)), "primaryOverride") as SkillDef;
                    if (def) defs.Add(def);
                }
                for (int i = 0; i < Names.Length; i++)
                {
                    if (!switches[Names[i]].Value) continue;
                    try
                    {
                        // The activation def is the one whose state is the activation state. The
                        // attack def is the one entering the firing state, or for indices 5 and 6
                        // the matching windup state. For the pistol and the two devices both
                        // searches find the same def.
                        SkillDef activation = defs.FirstOrDefault(d => d.activationState.stateType == State(Activations[i])), attack = defs.FirstOrDefault(d => d.activationState.stateType == State(Attacks[i]) || i >= 5 && d.activationState.stateType == State(i == 5 ? "WindupSnipeSuper" : "WindupSnipeCryo"));
                        if (!activation) throw new MissingMemberException("Railgunner skill unavailable: " + Names[i]);
                        // For M99 and HH44 the configurable Skill wraps the attack def when it was
                        // found, because the shots spend stock from it; every other skill wraps
                        // its activation def.
                        Profile profile = new() { Index = i, ActivationDefinition = activation, AttackDefinition = attack, Skill = new Skill(Root + " - " + Names[i], i is 1 or 2 && attack ? attack : activation, State(Attacks[i]), switches[Names[i]]) };
                        Bind(profile); profile.Skill.Loaded = true; profiles[i] = profile; definitions[activation] = profile;
                        // The keyword snapshot is taken now, before the first Apply rewrites
                        // attack.keywordTokens.
                        if (attack) { definitions[attack] = profile; profile.Keywords[attack] = attack.keywordTokens ?? Array.Empty<string>(); }
                        Hook(State(Attacks[i])); Hook(State(Activations[i]));
                        // The backpack charging state and the post-shot state (Offline or UseCryo)
                        // are hooked so BeforeState can override their durations.
                        if (i >= 5) { Hook(State("Backpack." + (i == 5 ? "ChargingSuper" : "ChargingCryo"))); Hook(State(i == 5 ? "Backpack.Offline" : "Backpack.UseCryo")); }
                        // The skill description belongs on the activation def. When the profile's
                        // Skill wraps the attack def instead, a second Skill over the activation
                        // def is created just to carry that text.
                        Skill description = ReferenceEquals(profile.Skill.Definition, activation) ? profile.Skill : new Skill(profile.Skill.Section, activation, State(Attacks[i]), switches[Names[i]]);
                        SetDescription(description, "MELREVEX_RAILGUNNER_SKILL_" + i, () => Description(profile));
                        RegisterTooltip(activation, profile);
                        // A separate attack def gets its own description and tooltip, since it is
                        // what the primary slot shows while the override is active.
                        if (attack && attack != activation)
                        {
                            Skill attackDescription = new(profile.Skill.Section, attack, State(Attacks[i]), switches[Names[i]]);
                            SetDescription(attackDescription, attack.skillDescriptionToken, () => AttackDescription(profile));
                            RegisterTooltip(attack, profile);
                        }
                    }
                    catch (Exception e) { Log.Warning("Railgunner skill could not be loaded: " + Names[i] + ": " + e); }
                }
                // Bullet and damage patches serve both the per-skill settings and the general
                // weakpoint rules, so either is enough to install them.
                if (profiles.Count > 0 || generalEnabled.Value) { Patch(typeof(BulletAttack), "Fire", "BeforeBullet"); Patch(typeof(HealthComponent), "TakeDamage", "BeforeDamage", null, "EndDamage"); }
                if (profiles.Count > 0)
                {
                    // The int overload of DeductStock is chosen explicitly because the method has
                    // more than one overload.
                    Patch(typeof(GenericSkill), "DeductStock", "BeforeDeductStock", null, null, new[] { typeof(int) });
                    Patch(typeof(SkillDef), "OnExecute", "BeforePayment", null, "AfterPayment");
                    Patch(typeof(SkillDef), "HasRequiredStockAndDelay", null, "AfterRequired");
                    Patch(typeof(SkillDef), "GetRechargeStock", null, "AfterRecharge");
                    Patch(typeof(SkillDef), "GetMaxStock", null, "AfterMaxStock");
                    Patch(typeof(SkillDef), "OnFixedUpdate", "BeforeSkillTick");
                    Patch(typeof(ProjectileManager), "FireProjectile", "BeforeProjectile", null, null, new[] { typeof(FireProjectileInfo) });
                    Patch(typeof(ProjectileManager), "InitializeProjectile", null, "AfterProjectileInitialized");
                    Patch(typeof(ProjectileController), "Start", "BeforeProjectileStart");
                }
                if (profiles.ContainsKey(2)) Patch(typeof(GenericSkill), "CalculateFinalRechargeInterval", null, "AfterLightRecharge");
                // The transpiler replaces isInFrozenState reads in TakeDamageProcess with
                // IsFrozenForExecution. A target flagged by BeforeDamage is therefore treated as
                // frozen for the execution check in that same call.
                if (profiles.ContainsKey(6)) harmony.Patch(ReflectionTools.Method(typeof(HealthComponent), "TakeDamageProcess"), transpiler: new HarmonyMethod(typeof(Railgunner), "ExecuteFrozenShot"));
                if (profiles.ContainsKey(1)) { Patch(State("Reload.Boosted"), "GetBonusDamage", null, "AfterPerfectDamage"); Patch(State("Reload.Boosted"), "ConsumeBoost", "BeforeConsumeBoost"); }
                // Apply runs once now and again after every effective settings change, so live
                // definitions and bodies follow the configuration.
                Apply(); ConfigManager.EffectiveSettingsChanged += Apply;
            }
            catch (Exception e) { Log.Warning("Railgunner changes could not be loaded: " + e); }
        }
        /// <summary>
        /// The proc getter is passed only when the profile has a proc entry; otherwise null is
        /// passed.
        /// </summary>
        private static void RegisterTooltip(SkillDef def, Profile profile) => LookingGlassSkillStats.Register(def, () => Extra(profile), profile.Skill.Proc == null ? null : () => ConfigManager.Get(profile.Skill.Proc));
        /// <summary>
        /// Recursive. The Add check stops both duplicates and reference cycles. For each component,
        /// including those on inactive children, it follows public instance GameObject fields whose
        /// name contains "projectile" in any case, so projectiles spawned by other projectiles join
        /// the family.
        /// </summary>
        private static void CollectProjectiles(Profile p, GameObject prefab)
        {
            if (!prefab || !p.ProjectileFamily.Add(prefab)) return;
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true)) if (component)
                    foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                        if (field.FieldType == typeof(GameObject) && field.Name.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) >= 0) CollectProjectiles(p, field.GetValue(component) as GameObject);
        }
        /// <summary>
        /// Creates the per-skill settings. Defaults and vanilla values are read from the sample
        /// state, the projectile prefabs or related states. A throw here drops the whole profile,
        /// because Load stores it only after Bind returns.
        /// </summary>
        private static void Bind(Profile p)
        {
            Skill skill = p.Skill; int i = p.Index;
            if (i is 1)
            {
                // The M99 definition is forced to one stock before binding. A saved value equal to
                // the original very large stock count, capped at 1,000,000, is then reset to 1.
                int original = skill.Definition.baseMaxStock; skill.Definition.baseMaxStock = 1; ConfigEntry<int> entry = Int(skill.Section, "Base Stocks", 1, 1, "Maximum number of stocks.");
                if (original >= 100000 && entry.Value == Math.Min(original, 1000000)) entry.Value = 1;
            }
            // Agile is forced on for the two devices and left unset for the other skills; M99 also
            // gets a consume override of 1.
            skill.Bind(changedAgile: i is 3 or 4 ? true : null, explosive: false, damage: false, interval: false, durationField: null, area: false, nativeProc: 1f, nativeConsumeOverride: i is 1 ? 1 : null);
            // The Polar Field deals no damage of its own, so it gets no damage setting. The
            // default percent is the sample's coefficient times 100, for example 4.2 becomes 420.
            if (i is not 4) skill.BindDamage(Number(skill.Sample, "damageCoefficient", 1) * 100, i == 3 ? 50f : i == 6 ? 2000f : null, Number(skill.Sample, "procCoefficient", 1), false, i == 3 ? 0.1f : null);
            // The three projectile skills read their prefab from the sample state. A missing
            // prefab throws, which drops only this profile.
            if (i is 0 or 3 or 4)
            {
                p.Projectile = Prefab(Read(skill.Sample, "projectilePrefab"));
                if (!p.Projectile) throw new MissingMemberException("Projectile unavailable: " + Names[i]);
                CollectProjectiles(p, p.Projectile);
                skill.BindProjectileSpeed(p.Projectile, i == 0 ? 1.5f : 1);
            }
            if (i == 0)
            {
                // Native tracking is the steering component's rotationSpeed, or 0 without one.
                // ConfigureProjectile then uses a multiplier of 1 instead of dividing by zero.
                ProjectileSteerTowardTarget steer = p.Projectile.GetComponent<ProjectileSteerTowardTarget>(); float native = steer ? steer.rotationSpeed : 0;
                p.NativeTracking = native; p.Tracking = Float(skill.Section, "Tracking Aggression", native, native, "Maximum projectile turn speed in degrees per second."); p.GroundRecoil = Bool(skill.Section, "Disable Pushback On Ground", true, false, "Prevent the attack from pushing you backwards while grounded.");
            }
            // The magazine setting is kept as free text and parsed on every use by MagazineKind
            // and MagazineDamage.
            if (i is 1 or 2) p.Magazine = ConfigManager.Bind(skill.Section, "Backup Mag Stacking", i == 2 ? "Damage Multiplier:25" : "Extra Shot", "Effect of Backup Magazine. Use Extra Shot, Extra Damage:<base damage%>, Damage Multiplier:<damage%>, or None. Extra Shot grants an extra shot before reloading for M99, or one extra shot per second for HH44. Extra Damage adds base damage per magazine. Damage Multiplier adds the specified percentage of the configured shot damage per magazine (25 means +25%, +50%, +75% with 1, 2, 3 magazines). Vanilla: Extra Shot for M99; None for HH44.");
            if (i is 1)
            {
                // The vanilla perfect reload bonus comes from a fresh Reload.Boosted state,
                // falling back to a coefficient of 5, which shows as 500.
                float original = Number(EntityStateCatalog.InstantiateState(State("Reload.Boosted")), "bonusDamageCoefficient", 5) * 100;
                p.PerfectBonus = Float(skill.Section, "Perfect Reload Damage Bonus (%)", 500, original, "Base damage added to shots after a perfect active reload."); p.AllPerfect = Bool(skill.Section, "Perfect Reload Applies To All Shots", true, false, "Keep the perfect reload bonus for every M99 shot before the next reload.");
            }
            if (i is 3 or 4)
            {
                ProjectileExplosion explosion = p.Projectile.GetComponent<ProjectileExplosion>(); if (explosion) p.NativeBlast = Math.Max(.0001f, explosion.blastDamageCoefficient);
                // NativeInputForce is the force field of the firing state. If it is zero,
                // NativeForce falls back to the magnitude of the explosion's bonusBlastForce.
                // BeforeProjectile and ConfigureProjectile use these two values to decide where
                // the Push setting is applied.
                if (i is 3) { p.SelfDamage = Bool(skill.Section, "Can Damage Self", false, false, "Allow Concussion Device to damage its owner. Disabled preserves the launch force while preventing self-damage and self-hit procs."); p.NativeInputForce = Number(skill.Sample, "force"); p.NativeForce = p.NativeInputForce > 0 ? p.NativeInputForce : explosion ? Vector3.Distance(explosion.bonusBlastForce, Vector3.zero) : 0; p.Push = Float(skill.Section, "Push Force", p.NativeForce, p.NativeForce, "Force applied by the concussion blast."); }
                BuffWard ward = p.ProjectileFamily.SelectMany(g => g.GetComponentsInChildren<BuffWard>(true)).FirstOrDefault();
                // The Polar Field's radius comes from its buff ward; the concussion device uses
                // its explosion radius; with neither, 0.
                p.NativeRadius = i == 4 && ward ? ward.radius : explosion ? explosion.blastRadius : 0; skill.Radius = Float(skill.Section, "AOE Radius", p.NativeRadius, p.NativeRadius, "Area radius in metres.");
                // The default falloff is parsed by name from the explosion's model, so AreaFalloff
                // must have a member with each name used. Concussion always defaults to None.
                skill.Area = ConfigManager.Bind(skill.Section, "AOE Damage Falloff", i == 3 ? AreaFalloff.None : explosion ? (AreaFalloff)Enum.Parse(typeof(AreaFalloff), explosion.falloffModel.ToString()) : AreaFalloff.None, "Damage falloff from the centre of the area. Vanilla: " + (explosion ? explosion.falloffModel.ToString() : "None") + ".");
                if (i is 4)
                {
                    // The default duration is the ward's expire time when it expires, otherwise 8
                    // seconds. The minimum of -1 allows fields that never expire.
                    float duration = ward && ward.expires ? ward.expireDuration : 8; skill.Duration = Float(skill.Section, "AOE Duration", duration, duration, "Field duration in seconds. -1 lasts until it is removed.", -1);
                    // Only the listed values are accepted, because ConfigureProjectile looks up a
                    // buff named "Slow" plus the value, for example "Slow80".
                    slow = ConfigManager.Bind(skill.Section, "Slow Amount (%)", 80, new ConfigDescription("Movement speed reduction inside the field. Vanilla: 50.", new AcceptableValueList<int>(30, 50, 60, 80)));
                    // The frost interval is floored at 0.001 seconds. A field cap of -1 turns off
                    // AreaMarker's limit.
                    weaken = Bool(skill.Section, "Weaken Enemies In Area", true, false, "Weaken enemies while they remain inside the field."); frost = Bool(skill.Section, "Apply Frost To Enemies In Area", true, false, "Apply one Frost stack to enemies at each interval."); frostInterval = Float(skill.Section, "Frost Interval", 1, 0, "Seconds between Frost applications.", .001f); frostBuff = FindBuff("Frost"); p.MaxAreas = Int(skill.Section, "Max Instances Of AOE", -1, -1, "Maximum active fields per player. Removes the oldest field when exceeded. -1 is unlimited.", -1); SetText("MELREVEX_KEYWORD_FROST", () => "<style=cKeywordName>Frost</style><style=cSub>Stacks slow enemies. Six stacks freeze the target.</style>");
                }
            }
            if (i >= 5)
            {
                // The vanilla weakpoint bonus is derived from the state's crit multiplier; for
                // example 1.5 gives 50%.
                float nativeWeakBonus = (Number(skill.Sample, "critDamageMultiplier", 1) - 1) * 100; p.WeakBonus = Float(skill.Section, "Weakpoint Bonus Damage (%)", i == 5 ? 250 : 150, nativeWeakBonus, "Extra shot damage dealt when hitting a weakpoint.");
                float charge = Number(EntityStateCatalog.InstantiateState(State("Backpack." + (i == 5 ? "ChargingSuper" : "ChargingCryo"))), "baseDuration", 2);
                p.Charge = Float(skill.Section, "Charge Time", 2, charge, "Seconds needed to charge before attack speed is applied.");
                object disableState = EntityStateCatalog.InstantiateState(State(i == 5 ? "Backpack.Offline" : "Backpack.UseCryo"));
                // The two post-shot states keep their length in different fields: baseDuration for
                // Offline and duration for UseCryo.
                float cooldown = Number(disableState, i == 5 ? "baseDuration" : "duration", 0);
                p.Disable = Float(skill.Section, "Disable Duration", i == 5 ? 5 : 0, cooldown, "Seconds weapons are disabled after firing, before attack speed is applied.");
                if (i == 6) p.Execute = Bool(skill.Section, "Execute With Shot", true, false, "Execute a freezable enemy if the shot lowers it below the frozen execution threshold.");
            }
        }
        /// <summary>
        /// Looks for a static field with this name on the base buff class, then on the DLC2 buff
        /// class, which is resolved by name and may be absent. Failing both, it searches the buff
        /// catalog by name.
        /// </summary>
        private static BuffDef FindBuff(string name)
        {
            foreach (Type type in new[] { typeof(RoR2.RoR2Content.Buffs), typeof(EntityState).Assembly.GetType("RoR2.DLC2Content+Buffs") })
                if (type != null && ReflectionTools.Field(type, name)?.GetValue(null) is BuffDef buff) return buff;
            return BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(name));
        }
        /// <summary>
        /// Takes the text before the first colon, with spaces removed, and compares it ignoring
        /// case. "Extra Shot" gives 0, "Extra Damage:50" gives 1 and "Damage Multiplier:25" gives
        /// 3. Anything else, including "None", an empty string or null, gives 2, which no caller
        /// acts on.
        /// </summary>
        internal static int MagazineKind(string value)
        {
            string kind = (value ?? "").Split(':')[0].Replace(" ", "").Trim();
            return string.Equals(kind, "ExtraShot", StringComparison.OrdinalIgnoreCase) ? 0 : string.Equals(kind, "ExtraDamage", StringComparison.OrdinalIgnoreCase) ? 1 : string.Equals(kind, "DamageMultiplier", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
        }
        /// <summary>
        /// Needs exactly one colon. A trailing percent sign is trimmed and the number is parsed
        /// with the invariant culture. A missing, unparsable, NaN or infinite number gives 50, and
        /// a negative one becomes 0. For example "Damage Multiplier:25%" gives 25.
        /// </summary>
        internal static float MagazineDamage(string value) { string[] parts = (value ?? "").Split(':'); return parts.Length == 2 && float.TryParse(parts[1].Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float result) && !float.IsNaN(result) && !float.IsInfinity(result) ? Math.Max(0, result) : 50; }
        /// <summary>
        /// Each magazine adds the percent of the base value. For example 400 damage, 2 magazines
        /// and 25 gives 400 × 1.5 = 600, and a negative magazine count counts as zero.
        /// </summary>
        internal static float MagazineDamageMultiplier(float damage, int magazines, float percent) => damage * (1 + Math.Max(0, magazines) * percent / 100);
        /// <summary>
        /// Treats intervals as rates and adds one shot per second per magazine. For example a
        /// native 0.5 s (2 per second) with 2 magazines gives 4 per second, so 0.25 s. The native
        /// value is floored at 0.001.
        /// </summary>
        internal static float LightInterval(float native, int magazines) => 1 / (1 / Math.Max(.001f, native) + Math.Max(0, magazines));
        private static int Magazines(CharacterBody body) => body && body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.SecondarySkillMagazine) : 0;
        /// <summary>
        /// Pushes configured values onto the live SkillDefs and refreshes existing Railgunner
        /// bodies. Keyword changes come first, since the attack def copies the Agile keyword from
        /// the configured def.
        /// </summary>
        private static void Apply()
        {
            foreach (Profile p in profiles.Values)
            {
                p.Skill.ApplyDefinition();
                if (p.Index == 4) { p.Skill.SetKeyword("KEYWORD_WEAK", ConfigManager.Get(weaken)); p.Skill.SetKeyword("MELREVEX_KEYWORD_FROST", ConfigManager.Get(frost)); }
                if (p.Index == 6) p.Skill.SetKeyword("KEYWORD_FREEZING", true);
                // For the scopes, the activation def copies stock and recharge settings from the
                // shot def, with stockToConsume 0 and requiredStock 1. Entering the scope then
                // needs one stock but spends none, and the shots pay instead. Sprint flags are
                // copied unless auto-sprint handles that state.
                if (p.Index is 1 or 2)
                {
                    SkillDef source = p.Skill.Definition, activation = p.ActivationDefinition;
                    activation.baseMaxStock = source.baseMaxStock; activation.rechargeStock = source.rechargeStock; activation.stockToConsume = 0; activation.requiredStock = 1; activation.baseRechargeInterval = source.baseRechargeInterval;
                    if (!AutoSprintHandles(activation.activationState.stateType)) { activation.cancelSprintingOnActivation = source.cancelSprintingOnActivation; activation.canceledFromSprinting = source.canceledFromSprinting; }
                }
                else if (p.AttackDefinition && p.AttackDefinition != p.Skill.Definition)
                {
                    SkillDef source = p.Skill.Definition, attack = p.AttackDefinition;
                    if (!AutoSprintHandles(attack.activationState.stateType)) { attack.cancelSprintingOnActivation = source.cancelSprintingOnActivation; attack.canceledFromSprinting = source.canceledFromSprinting; }
                    // Keywords are rebuilt from the snapshot, dropping Agile and then adding it
                    // back only if the configured def has it. For example, a snapshot [X,
                    // KEYWORD_AGILE] with no Agile on the source gives [X].
                    attack.isCombatSkill = source.isCombatSkill; attack.keywordTokens = p.Keywords[attack].Where(k => k != "KEYWORD_AGILE").Concat(source.keywordTokens.Where(k => k == "KEYWORD_AGILE")).Distinct().ToArray();
                }
            }
            // stats is null when stat changes are disabled; marking stats dirty makes each body
            // recalculate under the new settings.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) if (IsRailgunner(body)) { stats?.Apply(body); body.MarkAllStatsDirty(); }
        }
        /// <summary>
        /// Matches the state's exact type name in Attacks. Every backpack, charge and windup state
        /// name maps to 5 or 6. Other names give -1 and so null, which includes the scope windup
        /// activation states of M99 and HH44.
        /// </summary>
        private static Profile ForState(EntityState state)
        {
            if (state == null) return null; string name = state.GetType().Name; int index = Array.IndexOf(Attacks, name); if (name is "Offline" or "ChargingSuper" or "ChargedSuper" or "ChargeSnipeSuper" or "WindupSnipeSuper") index = 5; if (name is "UseCryo" or "ChargingCryo" or "ChargedCryo" or "ChargeSnipeCryo" or "WindupSnipeCryo") index = 6;
            return profiles.TryGetValue(index, out Profile profile) ? profile : null;
        }
        /// <summary>
        /// Holds the previous activeState and every static field overwritten during this call,
        /// paired with its old value.
        /// </summary>
        private sealed class StateScope { internal EntityState Previous; internal readonly List<KeyValuePair<FieldInfo, object>> Fields = new(); }
        /// <summary>
        /// Sets the first field with this name found up the type hierarchy; properties are ignored
        /// and a missing field does nothing. Only static fields have their old value recorded for
        /// EndScope, while instance fields are written straight onto the state object.
        /// </summary>
        private static void Set(StateScope scope, object obj, string name, object value)
        {
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field == null) continue;
                if (field.IsStatic) scope.Fields.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(null)));
                field.SetValue(field.IsStatic ? null : obj, value); break;
            }
        }
        /// <summary>
        /// A fresh scope is created before any checks, so EndScope can always restore activeState,
        /// even for states of other bodies.
        /// </summary>
        private static void BeforeState(EntityState __instance, out StateScope __state)
        {
            __state = new StateScope { Previous = activeState };
            CharacterBody body = Body(__instance);
            if (!IsRailgunner(body)) return;
            Profile profile = ForState(__instance);
            // Under the general rules every Railgunner snipe shot's crit multiplier becomes 1, and
            // the extra weakpoint damage comes from BeforeBullet instead.
            if (generalEnabled.Value && State("BaseFireSnipe").IsInstanceOfType(__instance)) Set(__state, __instance, "critDamageMultiplier", 1f);
            if (profile == null) return;
            // activeState is set only for states that belong to a profile, so shots from unmatched
            // states keep whatever value was there.
            activeState = __instance; string name = __instance.GetType().Name;
            // Settings hold percents and the state holds coefficients, so for example 420 becomes
            // 4.2.
            if (profile.Skill.Damage != null) Set(__state, __instance, "damageCoefficient", ConfigManager.Get(profile.Skill.Damage) / 100);
            if (profile.Skill.Proc != null) Set(__state, __instance, "procCoefficient", ConfigManager.Get(profile.Skill.Proc));
            // The grounded check goes through reflection on the body's characterMotor and applies
            // only when that value is a true bool.
            if (profile.Index == 0 && profile.GroundRecoil.Value && Read(Read(body, "characterMotor"), "isGrounded") is bool grounded && grounded) Set(__state, __instance, "selfKnockbackForce", 0f);
            if (profile.Index is 1 or 2)
            {
                int magazines = Magazines(body), kind = MagazineKind(profile.Magazine.Value);
                // Extra Damage adds flat percent per magazine before converting. For example 400
                // plus 50 per magazine with 2 magazines gives 500, so a coefficient of 5.
                if (kind == 1) Set(__state, __instance, "damageCoefficient", (ConfigManager.Get(profile.Skill.Damage) + MagazineDamage(profile.Magazine.Value) * magazines) / 100);
                if (kind == 3) Set(__state, __instance, "damageCoefficient", MagazineDamageMultiplier(ConfigManager.Get(profile.Skill.Damage), magazines, MagazineDamage(profile.Magazine.Value)) / 100);
                // For HH44 with Extra Shot, the shot duration shrinks by the same factor as the
                // recharge interval. For example a native 0.5 s with 2 magazines gives a factor of
                // 0.5, so 0.25 s.
                if (profile.Index == 2 && kind == 0) Set(__state, __instance, "baseDuration", Number(profile.Skill.Sample, "baseDuration", .5f) * LightRateFactor(profile, magazines));
            }
            if (profile.Index >= 5)
            {
                // The charged shots also have their crit multiplier neutralised; their weakpoint
                // bonus comes from the profile's WeakBonus in BeforeBullet.
                Set(__state, __instance, "critDamageMultiplier", 1f);
                if (name.StartsWith("Charging", StringComparison.Ordinal)) Set(__state, __instance, "baseDuration", ConfigManager.Get(profile.Charge));
                if (name == "Offline") Set(__state, __instance, "baseDuration", ConfigManager.Get(profile.Disable));
                // Only UseCryo divides by attack speed here. For example 2 seconds at attack speed
                // 1.25 gives 1.6 seconds, and attack speed is floored at 0.001.
                if (name == "UseCryo") Set(__state, __instance, "duration", ConfigManager.Get(profile.Disable) / Math.Max(.001f, body.attackSpeed));
            }
        }
        /// <summary>
        /// Finalizer for every hooked state method. Static fields are restored in reverse order, so
        /// a field set twice ends with the value saved first. The exception is returned unchanged,
        /// so it still propagates.
        /// </summary>
        private static Exception EndScope(StateScope __state, Exception __exception)
        {
            if (__state != null)
            {
                for (int i = __state.Fields.Count - 1; i >= 0; --i) __state.Fields[i].Key.SetValue(null, __state.Fields[i].Value);
                activeState = __state.Previous;
            }
            return __exception;
        }
        /// <summary>
        /// Acts only on sniper bullets fired by a Railgunner body. The profile comes from
        /// activeState, so a bullet fired outside a hooked state gets only the general handling.
        /// </summary>
        private static void BeforeBullet(BulletAttack __instance)
        {
            if (!__instance.owner || !IsRailgunner(__instance.owner.GetComponent<CharacterBody>()) || !__instance.sniper) return;
            Profile p = ForState(activeState);
            if (p?.Skill.Falloff != null) __instance.falloffModel = ConfigManager.Get(p.Skill.Falloff) == BulletFalloff.None ? BulletAttack.FalloffModel.None : ConfigManager.Get(p.Skill.Falloff) == BulletFalloff.Buckshot ? BulletAttack.FalloffModel.Buckshot : BulletAttack.FalloffModel.DefaultBullet;
            if (!generalEnabled.Value && p?.WeakBonus == null) return;
            BulletAttack.ModifyOutgoingDamageCallback previous = __instance.modifyOutgoingDamageCallback;
            // The existing damage callback is wrapped. The crit decision is made before it runs so
            // it sees the result, and the weakpoint bonus is applied after it.
            __instance.modifyOutgoingDamageCallback = (BulletAttack bullet, ref BulletAttack.BulletHit hit, DamageInfo damage) =>
            {
                if (hit.isSniperHit && generalEnabled.Value) damage.crit = ConfigManager.Get(guarantee) || bullet.isCrit;
                previous?.Invoke(bullet, ref hit, damage);
                // The general and per-skill bonuses add together before multiplying. For example
                // general 0 plus Supercharge 250 gives damage × 3.5.
                if (hit.isSniperHit) damage.damage *= 1 + ((generalEnabled.Value ? ConfigManager.Get(weakBonus) : 0) + (p?.WeakBonus == null ? 0 : ConfigManager.Get(p.WeakBonus))) / 100;
            };
        }
        /// <summary>
        /// The body whose inventory lookups should hide the crit conversion item while its stats
        /// are recalculated; null otherwise.
        /// </summary>
        [ThreadStatic] private static CharacterBody calculatingStats;
        private sealed class StatsScope { internal CharacterBody Previous; internal bool Convert; }
        private static void BeforeStats(CharacterBody __instance, out StatsScope __state)
        {
            // Convert is decided before calculatingStats is set, so this item lookup is not itself
            // hidden. Previous is kept so nested recalculations restore the outer value.
            __state = new StatsScope { Previous = calculatingStats, Convert = IsRailgunner(__instance) && __instance.inventory && __instance.inventory.GetItemCountEffective(DLC1Content.Items.ConvertCritChanceToCritDamage) > 0 };
            calculatingStats = __state.Convert ? __instance : null;
        }
        /// <summary>
        /// __0 is the first argument of either overload. Only the conversion item on the inventory
        /// of the body being recalculated returns 0 and skips the original; every other lookup runs
        /// normally.
        /// </summary>
        private static bool BeforeCritItemCount(Inventory __instance, object __0, ref int __result)
        {
            if (!calculatingStats || calculatingStats.inventory != __instance) return true;
            if (__0 is ItemDef item && item == DLC1Content.Items.ConvertCritChanceToCritDamage || __0 is ItemIndex index && index == DLC1Content.Items.ConvertCritChanceToCritDamage.itemIndex) { __result = 0; return false; }
            return true;
        }
        private static void AfterStats(CharacterBody __instance, StatsScope __state)
        {
            // crit is in percentage points. For example 40% chance with 2% per point adds 0.8 to
            // critMultiplier. The values are written through reflection.
            if (!__state.Convert) return; float chance = __instance.crit; Write(__instance, "critMultiplier", __instance.critMultiplier + chance * ConfigManager.Get(critPerChance) / 100);
            if (ConfigManager.Get(convert)) Write(__instance, "crit", 0f);
        }
        private static Exception EndStats(StatsScope __state, Exception __exception) { calculatingStats = __state.Previous; return __exception; }
        private static void AfterBody(CharacterBody __instance) { if (IsRailgunner(__instance)) stats?.Apply(__instance); }
        private static void AfterPerfectDamage(EntityState __instance, ref float __result)
        {
            // Replaces the bonus with body damage times the configured percent, but only while the
            // active state belongs to the M99 profile. For example 20 damage at 500% gives 100.
            if (IsRailgunner(Body(__instance)) && profiles.TryGetValue(1, out Profile p) && ReferenceEquals(ForState(activeState), p)) __result = Body(__instance).damage * ConfigManager.Get(p.PerfectBonus) / 100;
        }
        private static bool BeforeConsumeBoost(EntityState __instance, bool queueReload)
        {
            CharacterBody body = Body(__instance);
            if (!IsRailgunner(body) || !profiles.TryGetValue(1, out Profile p) || !ConfigManager.Get(p.AllPerfect) || !ReferenceEquals(ForState(activeState), p) || !body.skillLocator.secondary) return true;
            // Returning false skips consuming the boost while more stock remains than this shot
            // spends, so the bonus carries over. For example with stock 4 and a cost of 1 it is
            // kept, and at stock 1 the original runs. With ConsumeAll the comparison is always
            // true.
            return body.skillLocator.secondary.stock <= (p.Skill.ConsumeAll ? body.skillLocator.secondary.stock : p.Skill.Definition.stockToConsume);
        }
        private static void BeforeDeductStock(GenericSkill __instance, ref int count)
        {
            Profile p = ForState(activeState);
            // Applies only while a hooked M99 or HH44 state is active for this same body, and only
            // to its secondary slot.
            if (p == null || p.Index != 1 && p.Index != 2 || !IsRailgunner(__instance.characterBody) || __instance.characterBody != Body(activeState) || __instance.characterBody.skillLocator.secondary != __instance) return;
            // ConsumeAll empties the slot; otherwise the configured per-shot cost replaces the
            // requested count.
            count = p.Skill.ConsumeAll ? __instance.stock : p.Skill.Definition.stockToConsume;
        }
        private sealed class Payment { internal int Cost; }
        private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out Payment __state)
        {
            // With ConsumeAll, the def's stockToConsume is raised to the slot's current stock only
            // for this OnExecute call. Only the def the Skill wraps is affected.
            __state = null; if (definitions.TryGetValue(__instance, out Profile p) && ReferenceEquals(__instance, p.Skill.Definition) && p.Skill.ConsumeAll) { __state = new Payment { Cost = __instance.stockToConsume }; __instance.stockToConsume = skillSlot.stock; }
        }
        /// <summary>
        /// Finalizer, so the saved cost is restored even if OnExecute throws.
        /// </summary>
        private static Exception AfterPayment(SkillDef __instance, Payment __state, Exception __exception) { if (__state != null) __instance.stockToConsume = __state.Cost; return __exception; }
        /// <summary>
        /// RequireAll makes the configured def unusable until the slot holds its full stock.
        /// </summary>
        private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
        { if (IsRailgunner(skillSlot.characterBody) && definitions.TryGetValue(__instance, out Profile p) && ReferenceEquals(__instance, p.Skill.Definition) && p.Skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false; }
        /// <summary>
        /// RechargeAll makes every recharge fill the slot to max stock. This applies to any def
        /// mapped to the profile, not just the configured one.
        /// </summary>
        private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result)
        { if (IsRailgunner(skillSlot.characterBody) && definitions.TryGetValue(__instance, out Profile p) && p.Skill.RechargeAll) __result = skillSlot.maxStock; }
        /// <summary>
        /// Only M99 and HH44 have a Magazine setting. On the secondary slot, stock granted by
        /// magazines is removed for HH44, or for M99 when it is not Extra Shot, capped by
        /// bonusStockFromBody. For example 3 magazines with 3 bonus stock gives minus 3. On other
        /// slots, M99 with Extra Shot gains one stock per magazine.
        /// </summary>
        private static void AfterMaxStock(SkillDef __instance, GenericSkill skillSlot, ref int __result)
        {
            if (!(IsRailgunner(skillSlot.characterBody) && definitions.TryGetValue(__instance, out Profile p)) || p.Magazine == null) return;
            bool primary = ReferenceEquals(skillSlot.characterBody.skillLocator.secondary, skillSlot); int magazines = Magazines(skillSlot.characterBody);
            if (primary && !__instance.dontAllowPastMaxStocks && (p.Index == 2 || MagazineKind(ConfigManager.Get(p.Magazine)) != 0)) __result -= Math.Min(magazines, Math.Max(0, skillSlot.bonusStockFromBody));
            else if (!primary && p.Index == 1 && MagazineKind(ConfigManager.Get(p.Magazine)) == 0) __result += magazines;
        }
        /// <summary>
        /// Uses the configured recharge interval, or the sample's baseDuration when that is not
        /// positive. It returns new over old, for example native 0.5 with 1 magazine gives 0.333 /
        /// 0.5 ≈ 0.667.
        /// </summary>
        private static float LightRateFactor(Profile p, int magazines)
        {
            float native = p.Skill.Definition.baseRechargeInterval; if (native <= 0) native = Number(p.Skill.Sample, "baseDuration", .5f);
            return LightInterval(native, magazines) / Math.Max(.001f, native);
        }
        private static void AfterLightRecharge(GenericSkill __instance, ref float __result)
        {
            // Only HH44 in Extra Shot mode shortens its final recharge interval.
            if (!(IsRailgunner(__instance.characterBody) && definitions.TryGetValue(__instance.skillDef, out Profile p) && p.Index == 2) || MagazineKind(ConfigManager.Get(p.Magazine)) != 0) return;
            __result *= LightRateFactor(p, Magazines(__instance.characterBody));
        }
        private static void BeforeSkillTick(SkillDef __instance, GenericSkill skillSlot, ref float deltaTime)
        {
            // With CooldownAfterDuration, recharge time does not pass while any of the body's
            // state machines runs a state of this profile. The cooldown therefore starts only once
            // that state ends, and only states that ForState recognises count.
            if (!(IsRailgunner(skillSlot.characterBody) && definitions.TryGetValue(__instance, out Profile p)) || !p.Skill.CooldownAfterDuration) return;
            if (skillSlot.characterBody.GetComponents<EntityStateMachine>().Any(m => ReferenceEquals(ForState(m.state), p))) deltaTime = 0;
        }
        private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
            if (!fireProjectileInfo.owner || !IsRailgunner(fireProjectileInfo.owner.GetComponent<CharacterBody>())) return;
            // Only the profile's main projectile is matched here, not the rest of its family.
            GameObject prefab = fireProjectileInfo.projectilePrefab; Profile p = profiles.Values.FirstOrDefault(profile => ReferenceEquals(profile.Projectile, prefab));
            if (p == null) return;
            if (p.Skill.ProjectileSpeed != null) fireProjectileInfo.speedOverride = p.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
            if (p.Index == 3)
            {
                // Concussion damage is rebuilt from body damage and the configured percent, for
                // example 12 × 100% gives 12. ConfigureProjectile sets the blast coefficients to 1
                // to match.
                fireProjectileInfo.damage = fireProjectileInfo.owner.GetComponent<CharacterBody>().damage * ConfigManager.Get(p.Skill.Damage) / 100;
                // When the firing state gave a force, or no native force was found, Push goes
                // straight onto the fire info; otherwise ConfigureProjectile scales the
                // explosion's bonus force.
                fireProjectileInfo.force = p.NativeInputForce > 0 || p.NativeForce <= 0 ? ConfigManager.Get(p.Push) : 0;
            }
        }
        /// <summary>
        /// Both the InitializeProjectile postfix and the Start prefix configure projectiles, so
        /// this per-controller set of profile indices stops a second pass. The weak table lets
        /// entries disappear with their controller.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileController, HashSet<int>> configuredProjectiles = new();
        private static void AfterProjectileInitialized(ProjectileController projectileController) => ConfigureProjectile(projectileController);
        private static void BeforeProjectileStart(ProjectileController __instance) => ConfigureProjectile(__instance);
        private static void ConfigureProjectile(ProjectileController pc)
        {
            if (!pc || !pc.owner || !IsRailgunner(pc.owner.GetComponent<CharacterBody>())) return;
            // Matching on any family member's catalog index also catches child projectiles spawned
            // later by the main one.
            Profile p = profiles.Values.FirstOrDefault(profile => profile.ProjectileFamily.Any(g => g.GetComponent<ProjectileController>() && g.GetComponent<ProjectileController>().catalogIndex == pc.catalogIndex));
            if (p == null || !configuredProjectiles.GetOrCreateValue(pc).Add(p.Index)) return;
            if (p.Skill.Proc != null) pc.procCoefficient = ConfigManager.Get(p.Skill.Proc);
            // The marker carries the profile and the spawn position, from which BeforeDamage
            // measures falloff distance.
            if (p.Skill.Falloff != null) { DamageMarker marker = pc.GetComponent<DamageMarker>() ?? pc.gameObject.AddComponent<DamageMarker>(); marker.Profile = p; marker.Origin = pc.transform.position; }
            if (p.Index == 0)
            {
                ProjectileSteerTowardTarget steer = pc.GetComponent<ProjectileSteerTowardTarget>();
                if (steer)
                {
                    // Scales the related steering values by configured over native. For example
                    // native 90 with a setting of 180 doubles them.
                    float multiplier = p.NativeTracking > 0 ? ConfigManager.Get(p.Tracking) / p.NativeTracking : 1;
                    foreach (string member in new[] { "maxRotationSpeed", "minRotationSpeed", "rotationChangePerSecond" }) Write(steer, member, Number(steer, member) * multiplier);
                    steer.rotationSpeed = ConfigManager.Get(p.Tracking);
                }
            }
            foreach (ProjectileExplosion explosion in pc.GetComponentsInChildren<ProjectileExplosion>(true))
            {
                // The falloff enum is converted by name, so each AreaFalloff name must also exist
                // in BlastAttack.FalloffModel.
                if (p.Skill.Radius != null) { explosion.blastRadius = ConfigManager.Get(p.Skill.Radius); explosion.falloffModel = (BlastAttack.FalloffModel)Enum.Parse(typeof(BlastAttack.FalloffModel), ConfigManager.Get(p.Skill.Area).ToString()); }
                if (p.Index == 3)
                {
                    explosion.blastDamageCoefficient = 1; explosion.blastProcCoefficient = 1;
                    // Example: with a native force of 3000 and Push 4500, bonusBlastForce is
                    // multiplied by 1.5.
                    if (p.NativeForce > 0) explosion.bonusBlastForce *= ConfigManager.Get(p.Push) / p.NativeForce;
                }
            }
            if (p.Index == 4)
            {
                foreach (BuffWard ward in pc.GetComponentsInChildren<BuffWard>(true))
                {
                    // A negative duration makes the ward never expire, and the expire time is
                    // clamped to zero.
                    ward.Networkradius = ConfigManager.Get(p.Skill.Radius); ward.buffDef = FindBuff("Slow" + ConfigManager.Get(slow)); ward.expires = ConfigManager.Get(p.Skill.Duration) >= 0; ward.expireDuration = Math.Max(0, ConfigManager.Get(p.Skill.Duration));
                    AreaMarker marker = ward.GetComponent<AreaMarker>() ?? ward.gameObject.AddComponent<AreaMarker>(); marker.Profile = p; marker.Owner = pc.owner;
                }
            }
        }
        /// <summary>
        /// DefaultBullet keeps full damage up to 25 m and falls linearly to 50% at 60 m. Buckshot
        /// keeps full damage up to 12 m and falls to 30% at 40 m. For example 42.5 m under
        /// DefaultBullet gives 0.75.
        /// </summary>
        internal static float ProjectileFalloff(BulletAttack.FalloffModel model, float distance) => model == BulletAttack.FalloffModel.DefaultBullet ? Mathf.Lerp(.5f, 1, Mathf.Clamp01((60 - distance) / 35)) : model == BulletAttack.FalloffModel.Buckshot ? Mathf.Lerp(.3f, 1, Mathf.Clamp01((40 - distance) / 28)) : 1;
        /// <summary>
        /// The target that BeforeDamage allows to count as frozen for the current damage call.
        /// </summary>
        [ThreadStatic] private static HealthComponent cryoExecution;
        private sealed class DamageMarker : MonoBehaviour { internal Profile Profile; internal Vector3 Origin; }
        private sealed class DamageScope { internal HealthComponent Previous; }
        private static bool BeforeDamage(HealthComponent __instance, DamageInfo damageInfo, out DamageScope __state)
        {
            // Each call saves the outer value and clears the flag before anything else. Only the
            // server with a Railgunner attacker goes further.
            __state = new DamageScope { Previous = cryoExecution }; cryoExecution = null; if (!NetworkServer.active || !damageInfo.attacker || !IsRailgunner(damageInfo.attacker.GetComponent<CharacterBody>())) return true;
            DamageMarker marker = damageInfo.inflictor ? damageInfo.inflictor.GetComponentInParent<DamageMarker>() : null;
            // When concussion self-damage is off, a hit on its own owner still applies knockback.
            // Damage and proc are then zeroed, the hit is rejected and the original is skipped, so
            // no damage or on-hit effects follow.
            if (marker != null && marker.Profile.Index == 3 && marker.Profile.SelfDamage != null && !ConfigManager.Get(marker.Profile.SelfDamage) && damageInfo.attacker == __instance.gameObject)
            { __instance.TakeDamageForce(damageInfo, false, false); damageInfo.damage = 0; damageInfo.procCoefficient = 0; damageInfo.rejected = true; return false; }
            if (marker?.Profile.Skill.Falloff != null) damageInfo.damage *= ProjectileFalloff(ConfigManager.Get(marker.Profile.Skill.Falloff) == BulletFalloff.None ? BulletAttack.FalloffModel.None : ConfigManager.Get(marker.Profile.Skill.Falloff) == BulletFalloff.Buckshot ? BulletAttack.FalloffModel.Buckshot : BulletAttack.FalloffModel.DefaultBullet, Vector3.Distance(marker.Origin, damageInfo.position));
            // The cryo execute needs its setting on and a Freeze2s damage type on a hit that was
            // not rejected.
            if (!profiles.TryGetValue(6, out Profile p) || !ConfigManager.Get(p.Execute) || (ulong)(damageInfo.damageType & DamageType.Freeze2s) == 0 || damageInfo.rejected) return true;
            SetStateOnHurt freezable = __instance.GetComponent<SetStateOnHurt>();
            // The target must be freezable and not immune to executes. It must also lack the
            // freeze-immunity buff, when that buff exists.
            if (freezable && freezable.canBeFrozen && __instance.body && (__instance.body.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) == 0)
            {
                BuffDef immune = FindBuff("FreezeImmune");
                if (!immune || !__instance.body.HasBuff(immune)) cryoExecution = __instance;
            }
            return true;
        }
        /// <summary>
        /// Finalizer restores the outer flag, so nested damage calls do not leak it.
        /// </summary>
        private static Exception EndDamage(DamageScope __state, Exception __exception) { cryoExecution = __state.Previous; return __exception; }

        private static bool IsFrozenForExecution(HealthComponent target) => target.isInFrozenState || ReferenceEquals(target, cryoExecution);
        private static IEnumerable<CodeInstruction> ExecuteFrozenShot(IEnumerable<CodeInstruction> instructions)
        {
            // Matches both call and callvirt to the getter and turns them into a static call that
            // takes the same HealthComponent from the stack.
            MethodInfo getter = ReflectionTools.Property(typeof(HealthComponent), nameof(HealthComponent.isInFrozenState)).GetGetMethod();
            MethodInfo replacement = ReflectionTools.Method(typeof(Railgunner), nameof(IsFrozenForExecution));
            foreach (CodeInstruction instruction in instructions) { if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, getter)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; } yield return instruction; }
        }
        private static string Description(Profile p)
        {
            // The damage phrase is empty when the profile has no damage setting.
            string damage = p.Skill.Damage == null ? "" : Damage(SurvivorSettings.Number(ConfigManager.Get(p.Skill.Damage)) + "% damage");
            switch (p.Index)
            {
                case 0:
                    return p.Skill.AgileText + "Fire aggressive tracking rounds for " + damage + ".";
                case 1:
                    return p.Skill.AgileText + "Activate your long-range scope, highlighting <style=cIsDamage>Weak Points</style> and transforming your weapon into a piercing railgun for " + damage + ". Perfectly reloading adds " + Damage(SurvivorSettings.Number(ConfigManager.Get(p.PerfectBonus)) + "% base damage")
                        + (ConfigManager.Get(p.AllPerfect) ? " to every shot before reloading." : " to your next shot.");
                case 2:
                    return p.Skill.AgileText + "Activate your short-range scope, highlighting <style=cIsDamage>Weak Points</style> and transforming your weapon into a rapid-fire railgun for " + damage + "."
                        + (MagazineKind(ConfigManager.Get(p.Magazine)) == 3 ? " Each <style=cIsUtility>Backup Magazine</style> adds <style=cIsDamage>" + SurvivorSettings.Number(MagazineDamage(ConfigManager.Get(p.Magazine))) + "% shot damage</style>." : "");
                case 3:
                    return p.Skill.AgileText + "Throw out a device that pushes away all nearby enemies and you, dealing " + damage + "." + (ConfigManager.Get(p.SelfDamage) ? " Can damage you." : " Does not damage you.");
                case 4:
                    return p.Skill.AgileText + "Throw out a device that creates a field, <style=cIsUtility>slowing</style> enemies by <style=cIsUtility>" + ConfigManager.Get(slow) + "%</style>" + (ConfigManager.Get(weaken) ? " and <style=cIsUtility>weakening</style> them" : "") + "."
                        + (ConfigManager.Get(frost) ? " Applies <style=cIsUtility>Frost</style> every <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(frostInterval)) + " seconds</style>." : "");
                default:
                    return p.Skill.AgileText + "Temporarily supercharge your railgun, firing " + (p.Index == 6 ? "a <style=cIsUtility>freezing</style> shot" : "a piercing shot") + " for " + damage + " with <style=cIsDamage>" + SurvivorSettings.Number(ConfigManager.Get(p.WeakBonus)) + "% bonus weakpoint damage</style>."
                        + (ConfigManager.Get(p.Disable) > 0 ? " Afterwards, weapons are <style=cIsUtility>disabled</style> for <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(p.Disable)) + " seconds</style>." : "");
            }
        }
        /// <summary>
        /// The prefix and weakpoint phrase appear only for the cryo shot and for profiles with a
        /// weakpoint bonus.
        /// </summary>
        private static string AttackDescription(Profile p) => p.Skill.AgileText + (p.Index == 6 ? "<style=cIsUtility>Freezing.</style> " : "") + "Fire a piercing railgun shot for " + Damage(SurvivorSettings.Number(ConfigManager.Get(p.Skill.Damage)) + "% damage")
            + (p.WeakBonus != null ? " with <style=cIsDamage>" + SurvivorSettings.Number(ConfigManager.Get(p.WeakBonus)) + "% bonus weakpoint damage</style>" : "") + ".";
        /// <summary>
        /// Adds one tooltip line for each setting the profile has; with none, the result is an
        /// empty string.
        /// </summary>
        private static string Extra(Profile p)
        {
            string text = "";
            if (p.Skill.ProjectileSpeed != null) text += "\nProjectile Speed: " + Utility(SurvivorSettings.Number(ConfigManager.Get(p.Skill.ProjectileSpeed)) + "m/s");
            if (p.Skill.Radius != null) text += "\nRadius: " + Utility(SurvivorSettings.Number(ConfigManager.Get(p.Skill.Radius)) + "m");
            if (p.Skill.Duration != null) text += "\nDuration: " + Utility(ConfigManager.Get(p.Skill.Duration) < 0 ? "Unlimited" : SurvivorSettings.Number(ConfigManager.Get(p.Skill.Duration)) + "s");
            if (p.Charge != null) text += "\nCharge Time: " + Utility(SurvivorSettings.Number(ConfigManager.Get(p.Charge)) + "s");
            return text;
        }
        /// <summary>
        /// Server-side driver for each Polar Field. Active is shared by all fields of all owners,
        /// and OnDestroy removes entries.
        /// </summary>
        private sealed class AreaMarker : MonoBehaviour
        {
            internal static readonly List<AreaMarker> Active = new(); internal Profile Profile; internal GameObject Owner; internal float NextFrost;
            internal float Born = -1;
            private void OnDestroy() => Active.Remove(this);
            private void FixedUpdate()
            {
                if (!NetworkServer.active || Profile == null || !Owner) return; BuffWard ward = GetComponent<BuffWard>(); if (!ward || !ward.enabled || !gameObject.activeInHierarchy) return;
                // Born is set on the first active tick. That is when the field registers itself
                // and the per-owner cap is enforced.
                if (Born < 0)
                {
                    Born = Time.fixedTime;
                    Active.Add(this);
                    int limit = ConfigManager.Get(Profile.MaxAreas);
                    if (limit >= 0)
                    {
                        List<AreaMarker> owned = Active.Where(marker => marker && marker.Owner == Owner && ReferenceEquals(marker.Profile, Profile)).OrderBy(marker => marker.Born).ToList();
                        // Fields of the same owner and profile are culled oldest first until the
                        // cap holds. With a cap of 0 this field is removed too, and the next line
                        // returns.
                        while (owned.Count > limit) { AreaMarker oldest = owned[0]; owned.RemoveAt(0); Active.Remove(oldest); NetworkServer.Destroy(oldest.gameObject); }
                        if (!Active.Contains(this)) return;
                    }
                }
                // Expiry is measured from Born, and a negative duration never expires.
                if (Profile.Skill.Duration != null && ConfigManager.Get(Profile.Skill.Duration) >= 0 && Time.fixedTime - Born >= ConfigManager.Get(Profile.Skill.Duration)) { Active.Remove(this); NetworkServer.Destroy(gameObject); return; }
                // NextFrost starts at 0, so frost is applied on the first tick and then once each
                // interval.
                bool frost = Time.fixedTime >= NextFrost; if (frost) NextFrost = Time.fixedTime + ConfigManager.Get(frostInterval); float radius = ConfigManager.Get(Profile.Skill.Radius);
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                {
                    // Targets must be alive, on a team hostile to the owner's, and have their core
                    // position within the configured radius.
                    if (!(body && body.healthComponent && body.healthComponent.alive && TeamMask.GetEnemyTeams(TeamComponent.GetObjectTeam(Owner)).HasTeam(TeamComponent.GetObjectTeam(body.gameObject))) || Vector3.Distance(body.corePosition, transform.position) > radius) continue;
                    // Weak lasts two fixed steps and is renewed each tick, so it ends shortly
                    // after a target leaves the field.
                    if (ConfigManager.Get(weaken)) body.AddTimedBuff(RoR2.RoR2Content.Buffs.Weak, Time.fixedDeltaTime * 2);
                    if (ConfigManager.Get(Railgunner.frost) && frost && frostBuff) body.AddTimedBuff(frostBuff, 3);
                }
            }
        }
    }
}
