/*
 * Changes a survivor's skills, passive microbots and supply beacons by patching game methods with
 * Harmony and by adding new entity states. Init binds the startup switches, then registers a
 * content-pack provider and an onLoad callback; the provider clones the charged-shotgun skill and
 * creates the support buff, and Load later resolves each skill into a Profile, binds its settings
 * and installs the patches. Patched methods share context through thread-static fields
 * (activeState, activeTazer, tazerHitPending, activeDrop), which a prefix sets and a finalizer
 * restores. Per-object data lives in weak tables keyed by states, bodies, orbs and projectile
 * markers, and in components added to live objects. Apply pushes the current settings into skill
 * definitions once at load and again on every EffectiveSettingsChanged event.
 */
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Captain.Weapon;
using HarmonyLib;
using RoR2;
using R2API;
using RaldaLio;
using RoR2.Orbs;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Tweaks.Survivors
{
    using Config;

    internal static class Captain
    {
        /// <summary>
        /// Names and Activations are parallel arrays indexed by Profile.Index (0 to 5). Index 1 has
        /// an empty activation name because its definition is the cloned chargedDef rather than one
        /// found by activation state. ForState also maps state names back to these indices.
        /// </summary>
        static readonly string[] Names = new[] { "Vulcan Shotgun", "Charged Shotgun", "Power Tazer", "Orbital Probe", "OGM-72 Diablo Strike", "Orbital Supply Beacon" };
        static readonly string[] Activations = new[] { "ChargeCaptainShotgun", "", "FireTazer", "SetupAirstrike", "SetupAirstrikeAlt", "SetupSupplyDrop" };
        /// <summary>
        /// Calls and BeaconNames are parallel arrays whose index is BeaconOptions.Kind: 0
        /// healing/support, 1 shocking, 2 resupply, 3 hacking. Every per-kind branch below tests
        /// Kind against these positions.
        /// </summary>
        static readonly string[] Calls = new[] { "CallSupplyDropHealing", "CallSupplyDropShocking", "CallSupplyDropEquipmentRestock", "CallSupplyDropHacking" };
        static readonly string[] BeaconNames = new[] { "Healing Beacon", "Shocking Beacon", "Resupply Beacon", "Hacking Beacon" };
        const string Root = "Survivors - 11 Captain";
        const string StatsRoot = "Survivor-Stats - 11 Captain";
        /// <summary>
        /// Custom name of the extra EntityStateMachine that CaptainContent adds to the body prefab.
        /// Apply points the charged shot at it when it should not share the primary's machine and
        /// reload.
        /// </summary>
        const string ChargedMachine = "MELREVEXCaptainChargedShotgun";
        static ConfigEntry<bool> enabled;
        static ConfigEntry<bool> statsEnabled;
        static ConfigEntry<bool> microEnabled;

        static ConfigEntry<bool> rework, hiddenRealms;
        static CharacterBody prefabBody;
        static SkillDef chargedDef;
        static BuffDef supportBuff;

        static SurvivorSettings.Stats stats;
        static Harmony harmony;
        static object shotgunSample;

        /// <summary>
        /// Thread-static "current context" fields. BeforeState and BeforeMicrobots set activeState
        /// and EndScope restores it, so BeforeBullet can tell which skill state fired a
        /// BulletAttack that carries no reference to it. The tazer fields are set around TakeDamage
        /// and LightningOrb.OnArrival, and activeDrop is set around chest and terminal drops.
        /// </summary>
        [ThreadStatic] static EntityState activeState;
        [ThreadStatic] static TazerChain activeTazer;
        [ThreadStatic] static bool tazerHitPending;
        [ThreadStatic] static HackedPickup activeDrop;

        /// <summary>
        /// Per placement-state instance, records whether the special key has been released since
        /// placement began, so a second press can cancel placement (BeforeBeaconPlacement).
        /// </summary>
        static readonly ConditionalWeakTable<EntityState, PlacementInput> placementInputs = new ConditionalWeakTable<EntityState, PlacementInput>();
        /// <summary>
        /// profiles is keyed by Profile.Index and only holds skills that loaded; many handlers test
        /// ContainsKey before acting. definitions maps each skill definition to its Profile for the
        /// SkillDef-level patches.
        /// </summary>
        static readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
        static readonly Dictionary<SkillDef, Profile> definitions = new Dictionary<SkillDef, Profile>();
        /// <summary>
        /// One startup switch per skill name and beacon name, bound in Init whether or not changes
        /// are enabled.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<bool>> switches = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// beaconDefs maps each beacon-call definition to its options. beaconKeywords keeps each
        /// definition's original keyword tokens so Apply can rebuild the list from scratch instead
        /// of appending the holdout keyword again on every pass.
        /// </summary>
        static readonly Dictionary<SkillDef, BeaconOptions> beaconDefs = new Dictionary<SkillDef, BeaconOptions>();
        static readonly Dictionary<SkillDef, string[]> beaconKeywords = new Dictionary<SkillDef, string[]>();
        /// <summary>
        /// Options of each enabled beacon, keyed by Kind; Beacon() matches spawned objects against
        /// the prefabs stored here.
        /// </summary>
        static readonly Dictionary<int, BeaconOptions> beacons = new Dictionary<int, BeaconOptions>();
        /// <summary>
        /// Methods already patched by Hook, so two state types that share an inherited method do
        /// not patch it twice.
        /// </summary>
        static readonly HashSet<MethodBase> stateHooks = new HashSet<MethodBase>();
        /// <summary>
        /// Weak tables let per-body, per-orb and per-projectile data disappear with the object
        /// instead of being kept alive by this class.
        /// </summary>
        static readonly ConditionalWeakTable<CharacterBody, BodyData> bodies = new ConditionalWeakTable<CharacterBody, BodyData>();
        static readonly ConditionalWeakTable<CharacterBody, SupportData> support = new ConditionalWeakTable<CharacterBody, SupportData>();
        static readonly ConditionalWeakTable<LightningOrb, TazerChain> tazerOrbs = new ConditionalWeakTable<LightningOrb, TazerChain>();
        static readonly ConditionalWeakTable<ProjectileMarker, TazerChain> tazerProjectiles = new ConditionalWeakTable<ProjectileMarker, TazerChain>();
        static ConfigEntry<int> probes, tazerBounces, microBase, microStack, microSelf, microAllies, stageLimit, beaconMaximum, resupplyUses;
        static ConfigEntry<float> microRadius, microRecharge, microFrequency, tazerShock, tazerRange, diabloDelay, friendlyDamage;
        static ConfigEntry<bool> showBeaconIndicators, showBeaconSelectionIndicators;
        static ConfigEntry<float> indicatorOffsetX, indicatorOffsetY, beaconRadius, beaconDamage;
        static ConfigEntry<float> supportHeal, supportAttack, supportArmour, supportDamage, supportDecay, shockDuration, shockInterval, shockDamage, rechargeTime, barrier, hackDiscount, hackSpeed, hackCommand;
        static ConfigEntry<bool> microAttackSpeed, tazerSlow, friendlyFire, sharedCooldown, beaconCrit, extraMaximum, holdouts, renameSupport, nectar, stackSupport, shockSlow, shockCrit, rechargeUses, rechargeEquipment, rechargePrimary, rechargeSecondary, rechargeUtility, rechargeSpecial, resupplyBeacons, hackUse, hackAll, hackPrinters, breakHackedPrinters;
        static string holdoutKeyword = "KEYWORD_HOLDOUTBEACON";
        /// <summary>
        /// Copied from the main beacon definition in Apply before its stockToConsume is set to
        /// zero; AfterState subtracts beaconConsume itself after a placement succeeds.
        /// </summary>
        static int beaconConsume = 1, beaconRequired = 1, beaconRecharge = 1;

        /// <summary>
        /// Settings record for one of the six skills. Projectile is set only for indices 2 to 4,
        /// Pellets and the spread entries only for 0 and 1, and the charge, full-charge, falloff
        /// and reload entries only for 1.
        /// </summary>
        sealed class Profile
        {
            internal int Index;
            internal SurvivorSettings.Skill Skill;
            internal GameObject Projectile;
            internal ConfigEntry<int> Pellets;
            internal ConfigEntry<float> MinSpread, MaxSpread, Pitch, Yaw, FullSpread, FullDamage, MinCharge, MaxCharge;
            internal ConfigEntry<bool> NoFalloff, ShareReload;
        }

        sealed class BeaconOptions
        {
            internal int Kind;
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<float> Duration;
            internal GameObject Prefab;
        }

        /// <summary>
        /// Carries data from a state prefix to its postfix and finalizer. Fields lists only static
        /// fields that Set overwrote, with their old values, so EndScope can put them back;
        /// instance fields are left as written. Target holds a hack target that was cleared for the
        /// duration of the call, and Slot with StockBefore records a beacon slot's stock at
        /// OnEnter.
        /// </summary>
        sealed class Scope
        {
            internal EntityState Previous;
            internal readonly List<KeyValuePair<FieldInfo, object>> Fields = new List<KeyValuePair<FieldInfo, object>>();
            internal object Target;
            internal GenericSkill Slot;
            internal int StockBefore;
        }

        /// <summary>
        /// Set once the special key is seen up during placement; only then does a later press count
        /// as a cancel.
        /// </summary>
        sealed class PlacementInput { internal bool Released; }
        /// <summary>
        /// Per-body timing and counters. PrimaryReady and SecondaryReady are Time.fixedTime stamps
        /// before which AfterRequired refuses the shotgun skills; BeaconReady does the same for
        /// limited shared beacon cooldowns; Uses counts beacon uses per slot and is cleared when
        /// Stage no longer matches the current stage.
        /// </summary>
        sealed class BodyData
        {
            internal float PrimaryReady, SecondaryReady, BeaconReady;
            internal bool BeaconCancelHeld;
            internal Stage Stage;
            internal readonly Dictionary<GenericSkill, int> Uses = new Dictionary<GenericSkill, int>();
        }

        /// <summary>
        /// Added to projectile instances whose prefab family belongs to a profile, so blast and
        /// damage hooks can recover the profile with GetComponentInParent.
        /// </summary>
        sealed class ProjectileMarker : MonoBehaviour
        {
            internal Profile Profile;
        }

        /// <summary>
        /// One chain per tazer projectile. Hit is also handed to bounce orbs as bouncedObjects, so
        /// neither the projectile hook nor the orb bounces pick an enemy already struck.
        /// </summary>
        sealed class TazerChain
        {
            internal GameObject Owner;
            internal readonly List<HealthComponent> Hit = new List<HealthComponent>();
        }
        sealed class DamageScope { internal TazerChain Previous, Chain; internal ProjectileMarker Marker; internal bool Skip; }
        sealed class TazerArrival { internal TazerChain Previous; internal bool Pending; }
        sealed class Payment { internal int Cost; }
        sealed class DropContext { internal HackedPickup Previous; }
        /// <summary>
        /// Marks a purchasable object as hacked. Rolled makes the Command chance roll happen once
        /// per object even if it drops several items, and Buyer is the master passed into that
        /// roll.
        /// </summary>
        sealed class HackedPickup : MonoBehaviour { internal bool Rolled, Command; internal CharacterMaster Buyer; }
        /// <summary>
        /// Two icons, one per supply-drop slot, created lazily on the HUD or on the crosshair.
        /// </summary>
        sealed class BeaconHud : MonoBehaviour { internal readonly SkillIcon[] Icons = new SkillIcon[2]; }

        /// <summary>
        /// Support state of one body. Sources maps each support beacon in range to the fixed time
        /// at which its effect ends, Count is the stacking count last applied to stats and the
        /// buff, and HealTimer accumulates time toward whole-second heals.
        /// </summary>
        sealed class SupportData
        {
            internal int Count;
            internal float HealTimer;
            internal readonly Dictionary<BeaconMarker, float> Sources = new Dictionary<BeaconMarker, float>();
        }

        /// <summary>
        /// Added lazily to a spawned beacon by Beacon(). Damage and Crit are the owner's values
        /// when the marker was created, used when the owner's body is gone; the Lifetime and Hack
        /// fields hold the UI built by AfterBeaconEnergyIndicator.
        /// </summary>
        sealed class BeaconMarker : MonoBehaviour
        {
            internal readonly List<Material> RangeMaterials = new List<Material>();
            internal BeaconOptions Options;
            internal GameObject Owner;
            internal CharacterMaster Master;
            internal TeamIndex Team;
            internal float Damage, Crit;
            internal bool Active;
            internal float Born, HackProgress;
            internal HoldoutZoneController Holdout;
            internal GameObject RangeVisual, LifetimeBox, LifetimeCanvas, LifetimeContainer;
            internal Behaviour LifetimeEnergy;
            internal HealingWard NativeHealingWard;
            internal RectTransform LifetimeFill, HackFill;
            internal int DaisyPulses, DaisyCycle;
            internal bool WarnedDaisy, WarnedLifetime;
            /// <summary>
            /// The tinted materials were created with new Material in UpdateRangeCircle, so they
            /// are destroyed here instead of being left behind with the beacon.
            /// </summary>
            void OnDestroy()
            {
                foreach (Material material in RangeMaterials) if (material) UnityEngine.Object.Destroy(material);
            }
            /// <summary>
            /// Runs on every peer so holdout settings and the range circle follow live settings;
            /// expiry, support refresh and pulses run only on the server.
            /// </summary>
            void FixedUpdate()
            {
                if (!Active || !Options.Enabled.Value) return;
                float duration = ConfigManager.Get(Options.Duration);
                if (Holdout)
                {
                    Holdout.enabled = ConfigManager.Get(holdouts);
                    Holdout.baseRadius = ConfigManager.Get(beaconRadius);
                }
                Captain.UpdateRangeCircle(this);
                if (!NetworkServer.active) return;
                // A hacking beacon counts as busy while it is in the in-progress or unlock state,
                // so a hack started before expiry can finish.
                bool hacking = Options.Kind == 3 && GetComponents<EntityStateMachine>().Any(
                    candidate => candidate.state?.GetType().Name == "HackingInProgressState" || candidate.state?.GetType().Name == "UnlockTargetState");
                if (BeaconShouldExpire(ActiveAge(), duration, hacking))
                {
                    NetworkServer.Destroy(gameObject);
                    return;
                }
                // Support beacons push each ally's expiry forward every tick while the ally is in
                // range. With a decay of 1.5, an ally who leaves keeps the effect until 1.5 s
                // after the last tick in range; the .05 floor keeps a zero decay from expiring at
                // once. UpdateSupport later drops entries whose time has passed.
                if (Options.Kind == 0)
                    foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                        if (body && body.healthComponent && body.healthComponent.alive && TeamComponent.GetObjectTeam(body.gameObject) == Team &&
                            Vector3.Distance(body.corePosition, transform.position) <= EffectiveRadius())
                        {
                            SupportData data = support.GetOrCreateValue(body);
                            data.Sources[this] = Time.fixedTime + Math.Max(.05f, ConfigManager.Get(supportDecay));
                        }
                UpdateBeaconDaisy(this);
            }

            /// <summary>
            /// Seconds since ActivateBeacon set Born, clamped at zero.
            /// </summary>
            internal float ActiveAge() => Math.Max(0f, Time.fixedTime - Born);
            /// <summary>
            /// The holdout zone's live radius is used only while the zone is enabled and has grown
            /// above .01; otherwise the configured radius applies.
            /// </summary>
            internal float EffectiveRadius() => Holdout && Holdout.enabled && Holdout.currentRadius > .01f ? Holdout.currentRadius
                : ConfigManager.Get(beaconRadius);
        }

        /// <summary>
        /// Both lookups return null when the named type is not in the game assembly; Patch then
        /// throws for a null type.
        /// </summary>
        static Type State(string name) => typeof(EntityState).Assembly.GetType("EntityStates.Captain.Weapon." + name);
        static Type DropState(string name) => typeof(EntityState).Assembly.GetType("EntityStates.CaptainSupplyDrop." + name);
        /// <summary>
        /// Null when the state has no machine or the machine's object has no CharacterBody.
        /// </summary>
        static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        /// <summary>
        /// Identity is by body index, so clones of the prefab and any body sharing its index pass,
        /// and everything is rejected until prefabBody is loaded.
        /// </summary>
        static bool IsCaptain(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;

        /// <summary>
        /// Reflection reader used across the class. It walks from the runtime type up through its
        /// bases with DeclaredOnly, so private members of base classes are found; at each level a
        /// field wins over a property. It returns null for a null object or a missing name, which
        /// callers treat as "absent".
        /// </summary>
        static object Read(object obj, string name)
        {
            if (obj == null) return null;
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null) return field.GetValue(obj);
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (property != null) return property.GetValue(obj, null);
            }
            return null;
        }
        /// <summary>
        /// Converts any IConvertible member to float, so an int bulletCount of 8 becomes 8f; a
        /// missing or non-convertible member yields fallback.
        /// </summary>
        static float Number(object obj, string name, float fallback = 0) => Read(obj, name) is IConvertible value ? Convert.ToSingle(value) : fallback;

        /// <summary>
        /// Counterpart of Read that writes the first matching field, or a property with any setter.
        /// It does nothing when the object is null or no writable member is found, so callers can
        /// set members that only exist in some cases.
        /// </summary>
        static void SetValue(object obj, string name, object value)
        {
            if (obj == null) return;
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field != null) { field.SetValue(obj, ConvertValue(value, field.FieldType)); return; }
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (property?.GetSetMethod(true) != null) { property.SetValue(obj, ConvertValue(value, property.PropertyType), null); return; }
            }
        }

        /// <summary>
        /// Passes the value through when it already fits, uses Enum.ToObject for enum targets and
        /// Convert.ChangeType otherwise, so an int 1 written to a float field becomes 1f; an
        /// unconvertible value throws.
        /// </summary>
        static object ConvertValue(object value, Type type) => value == null || type.IsInstanceOfType(value) ? value :
            type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);

        /// <summary>
        /// Accepts a GameObject directly, or any value whose type declares a static implicit
        /// conversion to GameObject (such as an asset-reference wrapper); anything else yields
        /// null.
        /// </summary>
        static GameObject Prefab(object value)
        {
            if (value is GameObject prefab) return prefab;
            if (value == null) return null;
            MethodInfo conversion = value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(method => method.Name == "op_Implicit" && method.ReturnType == typeof(GameObject) &&
                    method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            return conversion?.Invoke(null, new[] { value }) as GameObject;
        }

        /// <summary>
        /// The startup switches are bound before the enabled check so they exist in the
        /// configuration even when changes are off.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true,
                "Enable Captain changes. Restart to apply. Vanilla: False.");
            statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true,
                "Enable Captain stat changes. Restart to apply. Vanilla: False.");
            microEnabled = ConfigManager.BindStartupBool("Survivors - 11 Captain - Defensive Microbots", "Changes Enabled", true,
                "Enable Defensive Microbots changes. Restart to apply. Vanilla: False.");
            foreach (string name in Names.Concat(BeaconNames))
                switches[name] = ConfigManager.BindStartupBool("Survivors - 11 Captain - " + name, "Changes Enabled", true,
                    "Enable " + name + " changes. Restart to apply. Vanilla: False.");
            rework = ConfigManager.BindStartupBool("Survivors - 11 Captain - Vulcan Shotgun", "Rework Primary", true,
                "Fire uncharged shots while held and add Charged Shotgun as a secondary. Restart to apply. Vanilla: False.");
            // With changes disabled nothing is patched and no content is registered.
            if (!enabled.Value) return;
            hiddenRealms = SurvivorSettings.Bool("Survivors - 11 Captain - General", "Orbital Skills In Hidden Realms", true, false,
                "Allow orbital skills to be used in Hidden Realms.");
            // The content provider runs during content loading, before the onLoad callback, so
            // chargedDef and supportBuff exist by the time Load runs.
            ContentManager.collectContentPackProviders += add => add(new CaptainContent());
            RoR2Application.onLoad += Load;
        }

        /// <summary>
        /// Returns the recoloured icon or, if recolouring throws, the original after logging a
        /// warning; a missing icon is returned as is.
        /// </summary>
        static Sprite ChargedIcon(Sprite original)
        {
            if (!original) return original;
            try { return SurvivorSettings.RecolourIcon(original, "MELREVEXChargedShotgunIcon", .58f, true, false); }
            catch (Exception exception) { Log.Warning("MELREVEXChargedShotgunIcon: retaining the primary's icon because conversion failed: " + exception.Message); return original; }
        }

        /// <summary>
        /// Every distinct non-null skill definition across all skill families on the prefab;
        /// requires prefabBody to be set.
        /// </summary>
        static SkillDef[] AllSkills() => prefabBody.GetComponents<GenericSkill>().Where(s => s.skillFamily).SelectMany(s => s.skillFamily.variants.Select(v => v.skillDef)).Where(d => d).Distinct().ToArray();

        /// <summary>
        /// Resolves the target with ReflectionTools and patches it with the named handlers of this
        /// class. A missing target throws MissingMethodException: inside Load's per-skill try only
        /// that skill is skipped, elsewhere the rest of Load is abandoned.
        /// </summary>
        static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            MethodInfo original = type == null ? null : ReflectionTools.Method(type, method, args);
            if (original == null) throw new MissingMethodException(type?.FullName, method);
            harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(Captain), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Captain), postfix),
                null,
                finalizer == null ? null : new HarmonyMethod(typeof(Captain), finalizer));
        }
        /// <summary>
        /// For each of four method names, walks from the given type toward BaseState and patches
        /// the first type that declares the method, i.e. the most derived override, then stops.
        /// Every hooked method gets BeforeState, AfterState and EndScope, and stateHooks keeps a
        /// shared base method from being patched twice.
        /// </summary>
        static void Hook(Type type)
        {
            foreach (string name in new[] { "OnEnter", "OnExit", "FixedUpdate", "Fire" })
                for (Type current = type; current != null && current != typeof(BaseState) && current != typeof(EntityState); current = current.BaseType)
                {
                    MethodInfo method = current.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (method == null) continue;
                    if (stateHooks.Add(method)) harmony.Patch(method,
                        new HarmonyMethod(typeof(Captain), "BeforeState"),
                        new HarmonyMethod(typeof(Captain), "AfterState"),
                        null,
                        new HarmonyMethod(typeof(Captain), "EndScope"));
                    break;
                }
        }
        /// <summary>
        /// Runs once the game has loaded. Order matters: prefabBody and the shotgun sample must
        /// exist before profiles are bound, and profiles must be registered before the global
        /// patches and Apply read them.
        /// </summary>
        static void Load()
        {
            try
            {
                if (!prefabBody) prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Captain/CaptainBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                harmony = new Harmony("quameTia.sybeVia.Survivors.Captain");
                // A default FireCaptainShotgun state whose fields supply the default shotgun
                // values for Bind and are copied into the custom shotgun states by CopyShotgun.
                shotgunSample = EntityStateCatalog.InstantiateState(State("FireCaptainShotgun"));
                if (statsEnabled.Value)
                {
                    stats = new SurvivorSettings.Stats(StatsRoot, prefabBody);
                    Patch(typeof(CharacterBody), "Awake", postfix: "AfterBody");
                }
                Patch(typeof(CaptainOrbitalSkillDef), "get_isAvailable", postfix: "AfterOrbitalAvailable");
                Patch(typeof(CaptainSupplyDropController), "get_canUseOrbitalSkills", postfix: "AfterControllerAvailable");

                SkillDef[] skills = AllSkills();
                for (int i = 0; i < Names.Length; i++)
                {
                    // The charged shotgun (index 1) is skipped when CaptainContent did not create
                    // chargedDef, i.e. when the rework or either shotgun switch is off.
                    if (!switches[Names[i]].Value || (i == 1 && !chargedDef)) continue;
                    try
                    {
                        // Both shotguns are bound against the fire state, and the orbital strikes
                        // against their call states because their activation states are only the
                        // aiming setup states. Both the configured type and the activation type
                        // are hooked, except for index 1, whose activation state is the custom
                        // ChargedShotgunState handled directly.
                        SkillDef definition = i == 1 ? chargedDef : skills.FirstOrDefault(d => d.activationState.stateType == State(Activations[i]));
                        if (!definition) throw new MissingMemberException("Captain skill unavailable: " + Names[i]);
                        Type type = i <= 1 ? State("FireCaptainShotgun") :
                            i == 3 ? State("CallAirstrike1") : i == 4 ? State("CallAirstrikeAlt") : definition.activationState.stateType;
                        Profile profile = new Profile { Index = i, Skill = new SurvivorSettings.Skill("Survivors - 11 Captain - " + Names[i], definition, type, switches[Names[i]]) };
                        Bind(profile);
                        profile.Skill.Loaded = true;
                        profiles[i] = profile;
                        definitions[definition] = profile;
                        Hook(type);
                        if (type != definition.activationState.stateType && i != 1) Hook(definition.activationState.stateType);
                        // The description is passed as a callback so the text is rebuilt from
                        // current settings whenever it is shown.
                        SurvivorSettings.SetDescription(profile.Skill, "MELREVEX_CAPTAIN_SKILL_" + i, () => Captain.Description(profile), Read(definition, "exhaustedDescriptionToken") as string);
                        Tweaks.ModCompatibility.LookingGlassSkillStats.Register(
                            definition,
                            () => Captain.Extra(profile),
                            profile.Skill.Proc == null ? null : new Func<float>(() => Config.ConfigManager.Get(profile.Skill.Proc)),
                            null);
                    }
                    catch (Exception exception) { Log.Warning("Captain skill could not be loaded: " + Names[i] + ": " + exception); }
                }
                // The handlers below are installed whenever Load gets this far; each one filters
                // by body and profile itself.
                if (microEnabled.Value) LoadMicrobots();
                Patch(typeof(SkillDef), "HasRequiredStockAndDelay", postfix: "AfterRequired");
                Patch(typeof(SkillDef), "GetRechargeStock", postfix: "AfterRecharge");
                Patch(typeof(SkillDef), "GetMaxStock", postfix: "AfterMaxStock");
                Patch(typeof(SkillDef), "OnExecute", prefix: "BeforePayment", finalizer: "AfterPayment");
                Patch(typeof(SkillDef), "OnFixedUpdate", prefix: "BeforeSkillTick");
                Patch(typeof(BulletAttack), "Fire", prefix: "BeforeBullet");
                Patch(typeof(ProjectileManager), "FireProjectile", prefix: "BeforeProjectile", args: new[] { typeof(FireProjectileInfo) });
                Patch(typeof(ProjectileManager), "InitializeProjectile", postfix: "AfterProjectileInitialized");
                Patch(typeof(ProjectileController), "Start", prefix: "BeforeProjectileStart");
                Patch(typeof(HealthComponent), "TakeDamage", prefix: "BeforeDamage", postfix: "AfterDamage", finalizer: "AfterDamageScope");
                Patch(typeof(BlastAttack), "Fire", prefix: "BeforeBlast");
                // Beacons depend on the special skill's profile because Apply copies its recharge
                // and stock settings into every beacon definition.
                if (profiles.ContainsKey(5)) LoadBeacons(skills);
                // Tazer bounces need the orb hooks only when the tazer profile loaded.
                if (profiles.ContainsKey(2))
                {
                    Patch(typeof(OrbManager), "AddOrb", prefix: "BeforeOrb");
                    Patch(typeof(LightningOrb), "OnArrival", prefix: "BeforeTazerArrival", finalizer: "AfterTazerArrival");
                }
                // Subscribed before the first direct call, so every later settings change reaches
                // the definitions.
                ConfigManager.EffectiveSettingsChanged += () => Apply();
                Apply();
            }
            catch (Exception exception) { Log.Warning("Captain changes could not be loaded: " + exception); }
        }

        /// <summary>
        /// Binds per-skill settings, reading defaults from a sample of the skill's state, its
        /// projectile and its explosion. The first Skill.Bind call passes index-specific numbers
        /// for indices 1, 2, 3 and 5.
        /// </summary>
        static void Bind(Profile p)
        {
            SurvivorSettings.Skill s = p.Skill;
            object sample = s.Sample;
            s.Bind(p.Index == 1 ? 2f : p.Index == 2 ? 4f : p.Index == 3 ? 9f : p.Index == 5 ? 60f : (float?)null, null, null, false, false, false, null, false, 1,
                p.Index == 5 ? (int?)1 : null);
            if (p.Index <= 1)
            {
                ConfigManager.Bind(s.Section, "Damage Falloff", SurvivorSettings.BulletFalloff.Default,
                    "Damage falloff over distance. Vanilla: Default.");
                s.BindDamage(Number(sample, "damageCoefficient") * 100, 120, Number(sample, "procCoefficient", 1));
                p.Pellets = SurvivorSettings.Int(s.Section, "Pellet Count", 10, (int)Number(sample, "bulletCount", 8), "Pellets fired per shot.", 1);
                p.MinSpread = SurvivorSettings.Float(s.Section, "Minimum Spread", Number(sample, "minSpread"), Number(sample, "minSpread"), "Minimum pellet spread in degrees.");
                // The base spread includes the body's bloom curve at zero, matching the spread the
                // vanilla shot has before any bloom: maximum = state maxSpread + bloom(0).
                float vanillaMinimumBloom = prefabBody.spreadBloomCurve.Evaluate(0f);
                float maximum = Number(sample, "maxSpread") + vanillaMinimumBloom;
                p.MaxSpread = SurvivorSettings.Float(s.Section, "Maximum Spread", maximum, maximum, "Maximum pellet spread in degrees.");
                p.Pitch = SurvivorSettings.Float(s.Section, "Spread Pitch Scale", Number(sample, "spreadPitchScale", .5f), Number(sample, "spreadPitchScale", .5f), "Vertical pellet spread multiplier.");
                p.Yaw = SurvivorSettings.Float(s.Section, "Spread Yaw Scale", Number(sample, "spreadYawScale", 1), Number(sample, "spreadYawScale", 1), "Horizontal pellet spread multiplier.");
                if (p.Index == 1)
                {
                    object charge = EntityStateCatalog.InstantiateState(State("ChargeCaptainShotgun"));
                    p.MinCharge = SurvivorSettings.Float(s.Section, "Min Charge Time", .3f, Number(charge, "baseMinChargeDuration"),
                        "Minimum charge time in seconds, before attack speed is applied.");
                    p.MaxCharge = SurvivorSettings.Float(s.Section, "Max Charge Time", 1.5f, Number(charge, "baseChargeDuration"),
                        "Full charge time in seconds, before attack speed is applied.", .001f);
                    p.FullDamage = SurvivorSettings.Float(s.Section, "Damage At Max Charge (%)", 200,
                        Number(sample, "damageCoefficient") * 100,
                        "Damage per pellet at full charge as a percentage of base damage.");
                    // Full-charge spread is based on the fully bloomed width, maxSpread +
                    // bloom(1), and defaults to half of it.
                    float fullMinimum = Number(sample, "maxSpread") + prefabBody.spreadBloomCurve.Evaluate(1f);
                    p.FullSpread = SurvivorSettings.Float(s.Section, "Minimum Spread At Max Charge", fullMinimum * .5f, fullMinimum,
                        "Maximum pellet spread at full charge, in degrees.");
                    p.NoFalloff = SurvivorSettings.Bool(s.Section, "No Damage Falloff At Max Charge", true, false, "Remove damage falloff when fully charged.");
                    p.ShareReload = SurvivorSettings.Bool(s.Section, "Share Reload With Primary", true, true, "Use the primary's reload animation between shots.");
                }
            }
            else if (p.Index == 5)
            {
                BindBeaconGeneral();
            }
            else
            {
                // Projectile skills fold the state's damage coefficient and the explosion
                // coefficients into one percentage; for 1.0 and a blast coefficient of 1.5 the
                // bound damage is 150%. ConfigureProjectile later sets the blast coefficients to
                // 1, so the configured value is the whole multiplier.
                p.Projectile = Prefab(Read(sample, "projectilePrefab"));
                if (!p.Projectile) throw new MissingMemberException("Captain attack projectile unavailable: " + Names[p.Index]);
                float damage = Number(sample, "damageCoefficient", 1), proc = Number(p.Projectile.GetComponent<ProjectileController>(), "procCoefficient", 1);
                ProjectileExplosion blast = p.Projectile.GetComponent<ProjectileExplosion>();
                if (blast)
                {
                    damage *= Number(blast, "blastDamageCoefficient", 1);
                    proc *= Number(blast, "blastProcCoefficient", 1);
                }
                s.BindDamage(damage * 100, null, proc);
                if (p.Index == 2)
                {
                    tazerBounces = SurvivorSettings.Int(s.Section, "Number Of Bounces", 3, 0, "Additional enemies the shock can bounce to.");
                    tazerRange = SurvivorSettings.Float(s.Section, "Bounce Range", 20, 0, "Maximum bounce distance in metres.");
                    tazerSlow = SurvivorSettings.Bool(s.Section, "Inflict Slow", true, false, "Slow enemies for the same duration as the shock.");
                    tazerShock = SurvivorSettings.Float(s.Section, "Shock Duration", 5, 5, "Shock duration in seconds at a proc coefficient of 1.");
                }
                else
                {
                    // The radius default comes from the explosion, or from the state's
                    // airstrikeRadius when the projectile has no explosion component.
                    s.Radius = SurvivorSettings.Float(s.Section, "AOE Radius", Number(blast, "blastRadius", Number(sample, "airstrikeRadius")), Number(blast, "blastRadius", Number(sample, "airstrikeRadius")), "Explosion radius in metres.");
                    var fallback = AreaFrom(Read(blast, "falloffModel"));
                    // Diablo Strike defaults to no area falloff; the other projectile skills
                    // default to the falloff found on their explosion.
                    s.Area = ConfigManager.Bind(s.Section, "AOE Damage Falloff", p.Index == 4 ? SurvivorSettings.AreaFalloff.None : fallback, "Damage falloff from the centre of the explosion. Vanilla: " + fallback + ".");
                    if (p.Index == 3) probes = SurvivorSettings.Int(s.Section, "Number Of Probes", 3, 3, "Probes available each time Orbital Probe is used.", 1);
                    else
                    {
                        diabloDelay = SurvivorSettings.Float(s.Section, "Delay Before Hit", 20, Number(blast, "lifetime", 20), "Seconds before the strike lands.", .001f);
                        friendlyFire = SurvivorSettings.Bool(s.Section, "Does Friendly Fire", true, true, "Allow the strike to damage allies and Captain.");
                        // The last numeric argument works out to half of the strike's combined
                        // damage percentage (damage is a coefficient, ×50 = ×100 / 2).
                        friendlyDamage = SurvivorSettings.Float(s.Section, "Friendly Fire Damage (%)", 20000, damage * 50, "Damage dealt to allies as a percentage of base damage.");
                    }
                }
                // Projectile speed is only configurable when some component on the prefab reports
                // a positive desiredForwardSpeed.
                if (p.Projectile.GetComponents<Component>().Any(c => c && Number(c, "desiredForwardSpeed", -1) > 0)) s.BindProjectileSpeed(p.Projectile);
            }
        }

        /// <summary>
        /// Called from both CaptainContent and Bind; the null check on stageLimit makes the second
        /// call a no-op.
        /// </summary>
        static void BindBeaconGeneral()
        {
            if (stageLimit != null) return;
            string section = "Survivors - 11 Captain - " + Names[5];
            showBeaconIndicators = ConfigManager.BindBool(section, "Show Beacon Indicators", true,
                "Show beacon icons and cooldowns above the special skill.", true);
            showBeaconSelectionIndicators = ConfigManager.BindBool(section, "Show Beacon Selection Indicators", true,
                "Show beacon icons and cooldowns in the beacon selection menu.", true);
            indicatorOffsetX = ConfigManager.Bind(section, "Beacon Indicator Horizontal Offset", -20f,
                "Horizontal position relative to the centre of the special skill icon. Positive values move right.", true);
            indicatorOffsetY = ConfigManager.Bind(section, "Beacon Indicator Vertical Offset", 80f,
                "Height above the special skill icon. Positive values move up.", true);
            stageLimit = SurvivorSettings.Int(section, "Stage Limit", 0, 1, "Uses of each equipped beacon per stage. 0 is unlimited. Each extra stock adds one use when limited.");
            sharedCooldown = SurvivorSettings.Bool(section, "Both Beacons Share Cooldown", false, false,
                "Share stocks and cooldown between the two beacons when unlimited. Limited beacons share the cooldown between uses.");
            beaconRadius = SurvivorSettings.Float(section, "Radius", 15, 10, "Beacon effect radius in metres.");
            // Beacon impact damage defaults from the healing call state's impactDamageCoefficient,
            // or 20 when that field is absent.
            object sample = EntityStateCatalog.InstantiateState(State("CallSupplyDropHealing"));
            beaconDamage = SurvivorSettings.Float(section, "Enemy Hit Damage (%)", 4000, Number(sample, "impactDamageCoefficient", 20) * 100,
                "Damage dealt when a beacon lands on an enemy, as a percentage of base damage.");
            beaconCrit = SurvivorSettings.Bool(section, "Can Crit", true, true, "Allow beacon impacts to critically strike.");
            beaconMaximum = SurvivorSettings.Int(section, "Maximum Amount", 3, 2, "Maximum active beacons per Captain. Removes the oldest when exceeded. 0 is unlimited.");
            extraMaximum = SurvivorSettings.Bool(section, "Extra Stocks Increase Amount", true, false, "Increase the active beacon limit by one per extra special stock.");
            holdouts = SurvivorSettings.Bool(section, "Supply Beacons Count As Holdout Zones", true, false, "Allow supply beacons to trigger holdout zone items.");
        }

        /// <summary>
        /// Binds microbot settings from a sample of the DefenseMatrixOn state and the prefab's
        /// matrix controller, then patches the state's tick and stack count, the recharge frequency
        /// and the two grant points.
        /// </summary>
        static void LoadMicrobots()
        {
            const string section = "Survivors - 11 Captain - Defensive Microbots";
            Type type = typeof(EntityState).Assembly.GetType("EntityStates.CaptainDefenseMatrixItem.DefenseMatrixOn");
            object sample = EntityStateCatalog.InstantiateState(type);
            microRadius = SurvivorSettings.Float(section, "Projectile Eraser Radius", Number(sample, "projectileEraserRadius", 20), Number(sample, "projectileEraserRadius", 20), "Maximum distance at which projectiles are intercepted, in metres.");
            microRecharge = SurvivorSettings.Float(section, "Recharge Frequency", Number(sample, "baseRechargeFrequency", .5f), Number(sample, "baseRechargeFrequency", .5f), "Interceptions recharged per second before attack speed is applied.", .001f);
            microFrequency = SurvivorSettings.Float(section, "Minimum Fire Frequency", Number(sample, "minimumFireFrequency", 10), Number(sample, "minimumFireFrequency", 10), "Minimum number of projectile checks each second.", .001f);
            microAttackSpeed = SurvivorSettings.Bool(section, "Recharge Scales With Attack Speed", true, true, "Increase interception recharge speed with attack speed.");
            microBase = SurvivorSettings.Int(section, "Projectiles Per Interception", 1, 1, "Projectiles destroyed per interception at one item stack.");
            microStack = SurvivorSettings.Int(section, "Projectiles Per Extra Stack", 1, 1, "Additional projectiles destroyed per extra item stack.");
            CaptainDefenseMatrixController controller = prefabBody.GetComponent<CaptainDefenseMatrixController>();
            microSelf = SurvivorSettings.Int(section, "Microbots Granted To Captain", controller ? controller.defenseMatrixToGrantPlayer : 1, controller ? controller.defenseMatrixToGrantPlayer : 1, "Microbot items granted to Captain at the start of a run.");
            microAllies = SurvivorSettings.Int(section, "Microbots Granted To Mechanical Allies", controller ? controller.defenseMatrixToGrantMechanicalAllies : 1, controller ? controller.defenseMatrixToGrantMechanicalAllies : 1, "Microbot items granted to newly purchased mechanical allies.");
            Patch(type, "FixedUpdate", prefix: "BeforeMicrobots", finalizer: "EndScope");
            Patch(type, "GetItemStack", postfix: "AfterMicrobotStack");
            Patch(type, "get_rechargeFrequency", postfix: "AfterMicrobotRecharge");
            Patch(typeof(CaptainDefenseMatrixController), "Start", prefix: "BeforeMicrobotGrant");
            Patch(typeof(CaptainDefenseMatrixController), "OnServerMasterSummonGlobal", prefix: "BeforeMicrobotGrant");
            // Item and passive descriptions are callbacks; 1 / recharge gives the period, so a
            // recharge frequency of .5 reads as every 2 seconds.
            SurvivorSettings.SetText(RoR2Content.Items.CaptainDefenseMatrix.descriptionToken, () =>
                "Shoot down <style=cIsUtility>" + ConfigManager.Get(microBase) + "</style> nearby projectiles " +
                "<style=cStack>(+" + ConfigManager.Get(microStack) + " per stack)</style> every <style=cIsUtility>" +
                SurvivorSettings.Number(1f / ConfigManager.Get(microRecharge)) + " seconds</style>" +
                (ConfigManager.Get(microAttackSpeed) ? ". Recharge rate scales with <style=cIsDamage>attack speed</style>." : "."));
            SkillLocator locator = prefabBody.GetComponent<SkillLocator>();
            if (locator) SurvivorSettings.SetText(locator.passiveSkill.skillDescriptionToken, () =>
                "Gain <style=cIsUtility>" + ConfigManager.Get(microSelf) + " Defensive Microbots</style> that shoot down nearby projectiles." +
                (ConfigManager.Get(microAllies) > 0 ? " Mechanical allies also gain <style=cIsUtility>" + ConfigManager.Get(microAllies) + "</style>." : ""));
        }
        /// <summary>
        /// Overrides three fields for the duration of the state's FixedUpdate; only static fields
        /// among them are restored by EndScope, and activeState is left unchanged and merely
        /// restored.
        /// </summary>
        static void BeforeMicrobots(EntityState __instance, out Scope __state)
        {
            __state = new Scope { Previous = activeState };
            Set(__state, __instance, "projectileEraserRadius", ConfigManager.Get(microRadius));
            Set(__state, __instance, "baseRechargeFrequency", ConfigManager.Get(microRecharge));
            Set(__state, __instance, "minimumFireFrequency", ConfigManager.Get(microFrequency));
        }

        /// <summary>
        /// Stack formula: base + (items − 1) × per-stack. With base 1, per-stack 2 and 3 items the
        /// result is 1 + 2 × 2 = 5.
        /// </summary>
        static void AfterMicrobotStack(ref int __result) => __result = ConfigManager.Get(microBase) + Math.Max(0, __result - 1) * ConfigManager.Get(microStack);
        /// <summary>
        /// With attack-speed scaling off, the result is replaced by the raw configured frequency.
        /// </summary>
        static void AfterMicrobotRecharge(ref float __result) { if (!ConfigManager.Get(microAttackSpeed)) __result = ConfigManager.Get(microRecharge); }
        /// <summary>
        /// Grant counts are overwritten just before the controller hands out microbots at start and
        /// on each summon, and only for this survivor's controller.
        /// </summary>
        static void BeforeMicrobotGrant(CaptainDefenseMatrixController __instance)
        {
            if (!IsCaptain(__instance.GetComponent<CharacterBody>())) return;
            __instance.defenseMatrixToGrantPlayer = ConfigManager.Get(microSelf);
            __instance.defenseMatrixToGrantMechanicalAllies = ConfigManager.Get(microAllies);
        }

        /// <summary>
        /// Applies to every orbital skill definition, without a body check, whenever Hidden Realm
        /// use is allowed.
        /// </summary>
        static void AfterOrbitalAvailable(ref bool __result) { if (ConfigManager.Get(hiddenRealms)) __result = true; }
        static void AfterControllerAvailable(CaptainSupplyDropController __instance, ref bool __result)
        {
            if (IsCaptain(__instance.GetComponent<CharacterBody>()) && ConfigManager.Get(hiddenRealms)) __result = true;
        }

        /// <summary>
        /// Re-entrant: each call re-applies stats to the prefab and live bodies, re-runs each
        /// profile's definition update, then re-applies the overrides below on top of it.
        /// </summary>
        static void Apply()
        {
            if (!prefabBody) return;
            stats?.Apply(prefabBody);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) if (IsCaptain(body)) { stats?.Apply(body); body.MarkAllStatsDirty(); }
            foreach (Profile profile in profiles.Values)
            {
                profile.Skill.ApplyDefinition();
                if (profile.Index == 2) profile.Skill.SetKeyword("KEYWORD_SHOCKING", true);
                if (profile.Index == 3 || profile.Index == 4) profile.Skill.SetKeyword("KEYWORD_STUNNING", true);
            }
            // The reworked primary swaps its activation state for QuickShotgunState and may be
            // held to fire repeatedly; AfterRequired enforces the reload between shots.
            if (profiles.TryGetValue(0, out Profile primary) && rework.Value)
            {
                primary.Skill.Definition.activationState = new SerializableEntityStateType(typeof(QuickShotgunState));
                primary.Skill.Definition.mustKeyPress = false;
            }
            // With ShareReload the charged shot runs on the primary's state machine, so the two
            // cannot overlap; otherwise it runs on the extra machine named ChargedMachine.
            if (profiles.TryGetValue(1, out Profile secondary)) secondary.Skill.Definition.activationStateMachineName =
                ConfigManager.Get(secondary.ShareReload) ? profiles[0].Skill.Definition.activationStateMachineName : ChargedMachine;
            if (profiles.TryGetValue(3, out Profile probe))
            {
                // The probe count is set on the skill definition stored in the aiming state's
                // primarySkillDef, which is read from a fresh sample state.
                if (Read(EntityStateCatalog.InstantiateState(State("SetupAirstrike")), "primarySkillDef") is SkillDef probeSkill)
                    probeSkill.baseMaxStock = ConfigManager.Get(probes);
            }
            // Beacon stock values are read after the profile loop above has updated the definition
            // and before the special's stockToConsume is zeroed here, so the game never charges
            // stock itself and AfterState does it only after a successful placement.
            if (profiles.TryGetValue(5, out Profile beacon))
            {
                beaconConsume = beacon.Skill.Definition.stockToConsume;
                beaconRequired = beacon.Skill.Definition.requiredStock;
                beaconRecharge = beacon.Skill.Definition.rechargeStock;
                // Each selectable beacon copies the special's recharge and sprint behaviour. Its
                // own stockToConsume is zero, and its keywords are rebuilt from the stored
                // originals plus the holdout keyword when enabled.
                foreach (SkillDef definition in beaconDefs.Keys)
                {
                    definition.baseRechargeInterval = beacon.Skill.Definition.baseRechargeInterval;
                    definition.baseMaxStock = Math.Max(1, beacon.Skill.Definition.baseMaxStock);
                    definition.rechargeStock = beaconRecharge;
                    definition.stockToConsume = 0;
                    definition.requiredStock = beaconRequired;
                    definition.dontAllowPastMaxStocks = false;
                    definition.isCooldownBlockedUntilManuallyReset = false;
                    definition.beginSkillCooldownOnSkillEnd = beacon.Skill.CooldownAfterDuration;
                    definition.hideCooldown = false;
                    definition.hideStockCount = false;
                    definition.cancelSprintingOnActivation = beacon.Skill.Definition.cancelSprintingOnActivation;
                    definition.canceledFromSprinting = beacon.Skill.Definition.canceledFromSprinting;
                    definition.isCombatSkill = beacon.Skill.Definition.isCombatSkill;
                    definition.keywordTokens = beaconKeywords[definition].Concat(ConfigManager.Get(holdouts) ? new[] { holdoutKeyword } : Array.Empty<string>()).Distinct().ToArray();
                }
                beacon.Skill.SetKeyword(holdoutKeyword, ConfigManager.Get(holdouts));
                beacon.Skill.Definition.stockToConsume = 0;
                beacon.Skill.Definition.requiredStock = 1;
            }
            // Growth Nectar handling follows the setting: the buff is ignored by it unless
            // counting is enabled.
            if (supportBuff)
            {
                SetValue(supportBuff, "ignoreGrowthNectar", !ConfigManager.Get(nectar));
            }
        }
        static void AfterBody(CharacterBody __instance) { if (IsCaptain(__instance)) stats?.Apply(__instance); }
        /// <summary>
        /// Maps a running state to its profile. The custom states map to 0 and 1 directly.
        /// Weapon-namespace states go by name: FireCaptainShotgun to 0, CallSupplyDrop* to 5,
        /// CallAirstrikeAlt to 4, other CallAirstrike* to 3, otherwise their index in Activations,
        /// so SetupAirstrikeAlt gives 4. Anything without a loaded profile yields null.
        /// </summary>
        static Profile ForState(EntityState state)
        {
            if (state is QuickShotgunState) return profiles.TryGetValue(0, out Profile primary) ? primary : null;
            if (state is ChargedShotgunState || state is ChargedShotgunFireState) return profiles.TryGetValue(1, out Profile secondary) ? secondary : null;
            if (state == null || state.GetType().Namespace != "EntityStates.Captain.Weapon") return null;
            string name = state.GetType().Name; int i = Array.IndexOf(Activations, name); if (name == "FireCaptainShotgun") i = 0;
            if (name.StartsWith("CallSupplyDrop", StringComparison.Ordinal)) i = 5;
            if (name == "CallAirstrikeAlt") i = 4; else if (name.StartsWith("CallAirstrike", StringComparison.Ordinal)) i = 3;
            return profiles.TryGetValue(i, out Profile p) ? p : null;
        }

        /// <summary>
        /// Writes the first declaration found along the type chain. A static field's previous value
        /// is recorded in the scope so EndScope can restore it; a missing field is ignored.
        /// </summary>
        static void Set(Scope scope, object target, string name, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field == null) continue; if (field.IsStatic) scope.Fields.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(null)));
                field.SetValue(field.IsStatic ? null : target, ConvertValue(value, field.FieldType)); return;
            }
        }
        /// <summary>
        /// Prefix for every hooked state method. Beacon states (supply-drop namespace, owned by
        /// this survivor) get radius, damage and timing fields from settings and become activeState
        /// so BeforeBullet can recognise the impact bullet. Weapon states of a loaded profile get
        /// damage, proc and pellet values.
        /// </summary>
        static void BeforeState(EntityState __instance, MethodBase __originalMethod, out Scope __state)
        {
            __state = new Scope { Previous = activeState };
            if (Beacon(__instance))
            {
                activeState = __instance;
                if (__instance.GetType().Name.StartsWith("CallSupplyDrop", StringComparison.Ordinal))
                    Set(__state, __instance, "impactDamageCoefficient", ConfigManager.Get(beaconDamage) / 100f);
                if (Beacon(__instance).Options.Kind == 1)
                {
                    Set(__state, __instance, "shockRadius", ConfigManager.Get(beaconRadius));
                    // Shocks happen at 1 / interval per second; an interval of 3 gives about .333.
                    Set(__state, __instance, "shockFrequency", 1f / ConfigManager.Get(shockInterval));
                }
                if (Beacon(__instance).Options.Kind == 3)
                {
                    if (__instance.GetType().Name == "HackingMainState") Set(__state, __instance, "baseRadius", ConfigManager.Get(beaconRadius));
                    if (__instance.GetType().Name == "HackingInProgressState") Set(__state, __instance, "baseDuration", ConfigManager.Get(hackSpeed));
                }
                // The unlock state runs with its target removed; AfterState restores the target
                // and performs CompleteHack in its place.
                if (__instance.GetType().Name == "UnlockTargetState")
                {
                    __state.Target = Read(__instance, "target");
                    SetValue(__instance, "target", null);
                }
            }
            Profile p = ForState(__instance); if (p == null || !IsCaptain(Body(__instance))) return;
            activeState = __instance;
            if (p.Index <= 1)
            {
                Set(__state, __instance, "damageCoefficient", ConfigManager.Get(p.Skill.Damage) / 100);
                Set(__state, __instance, "procCoefficient", ConfigManager.Get(p.Skill.Proc));
                Set(__state, __instance, "bulletCount", ConfigManager.Get(p.Pellets));
            }
            else if (p.Skill.Damage != null) Set(__state, __instance, "damageCoefficient", ConfigManager.Get(p.Skill.Damage) / 100);
            if (p.Index == 5) Set(__state, __instance, "impactDamageCoefficient", ConfigManager.Get(beaconDamage) / 100f);
            // The slot's stock is captured when a beacon call begins so AfterState can subtract
            // the cost from it if placement succeeds.
            if (p.Index == 5 && __originalMethod.Name == "OnEnter" && __instance.GetType().Name.StartsWith("CallSupplyDrop", StringComparison.Ordinal))
            {
                __state.Slot = Read(__instance, "activatorSkillSlot") as GenericSkill;
                if (__state.Slot) __state.StockBefore = __state.Slot.stock;
            }
        }
        /// <summary>
        /// Postfix for hooked state methods. It restores a cleared hack target, then handles
        /// OnEnter only: charging beacon stock on the authority, hack progress markers, printer
        /// hack timing and activating a beacon when its main state begins.
        /// </summary>
        static void AfterState(EntityState __instance, MethodBase __originalMethod, Scope __state)
        {
            if (__state?.Target != null)
            {
                SetValue(__instance, "target", __state.Target);
                if (__originalMethod.Name == "OnEnter" && NetworkServer.active) CompleteHack(Beacon(__instance), __state.Target as PurchaseInteraction);
                __state.Target = null;
            }
            if (__originalMethod.Name != "OnEnter") return;
            string state = __instance.GetType().Name;
            if (state.StartsWith("CallSupplyDrop", StringComparison.Ordinal) && IsCaptain(Body(__instance)))
            {
                object placement = Read(__instance, "placementInfo");
                if (Read(placement, "ok") is bool ok && ok && Read(__instance, "activatorSkillSlot") is GenericSkill slot &&
                    __state?.Slot && Read(__instance, "isAuthority") is bool authority && authority)
                {
                    // Manual stock charge: with StockBefore 2 and beaconConsume 1 the slot is left
                    // at 1; with consume-all it goes to 0, and it never drops below zero.
                    slot.stock = Math.Max(0, __state.StockBefore - (profiles[5].Skill.ConsumeAll ? __state.StockBefore : beaconConsume));
                    BeaconUsed(Body(__instance), slot);
                }
            }
            BeaconMarker marker = Beacon(__instance);
            if (!marker) return;
            if (marker.Options.Kind == 3 && state == "HackingInProgressState") marker.HackProgress = 0;
            if (marker.Options.Kind == 3 && state == "UnlockTargetState") marker.HackProgress = 1;
            // The beacon's energy fills at 1 / duration per second, so a printer hack takes
            // PrinterHackDuration seconds; for 45 s small-chest time and an uncommon printer that
            // is 45 × 2 × 2 = 180 s.
            if (__instance.GetType().Name == "HackingInProgressState" && Read(__instance, "target") is PurchaseInteraction terminal &&
                IsPrinter(terminal))
            {
                GenericEnergyComponent energy = marker.GetComponent<GenericEnergyComponent>();
                if (energy) SetValue(energy, "normalizedChargeRate", 1f / PrinterHackDuration(terminal));
            }
            if (typeof(EntityState).Assembly.GetType("EntityStates.CaptainSupplyDrop.BaseMainState").IsInstanceOfType(__instance)) ActivateBeacon(marker, __instance);
        }
        /// <summary>
        /// Finalizer shared by hooked state methods. It restores a target still held in the scope
        /// (as when the original threw), restores recorded static fields in reverse so the earliest
        /// value wins when one field was set twice, and restores activeState; the exception is
        /// returned unchanged so it still propagates.
        /// </summary>
        static Exception EndScope(EntityState __instance, Scope __state, Exception __exception)
        {
            if (__state != null)
            {
                if (__state.Target != null) SetValue(__instance, "target", __state.Target);
                for (int i = __state.Fields.Count - 1; i >= 0; i--) __state.Fields[i].Key.SetValue(null, __state.Fields[i].Value);
                activeState = __state.Previous;
            }
            return __exception;
        }

        /// <summary>
        /// Copies every writable public or [SerializeField] instance field from the shotgun sample
        /// into the new state, stopping before BaseState, so the custom states start with the
        /// vanilla shot's configured values.
        /// </summary>
        static void CopyShotgun(EntityState state)
        {
            for (Type type = shotgunSample.GetType(); type != null && type != typeof(BaseState); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(UnityEngine.SerializeField), true))) field.SetValue(state, field.GetValue(shotgunSample));
        }

        /// <summary>
        /// Applies the profile's damage, proc and pellets, then starts the reload window. With a
        /// base duration of .5 and attack speed 2, the window is .25 s; the primary's window is
        /// always set, and the charged shot also sets it when sharing the reload.
        /// </summary>
        static void StartShot(EntityState state, int index)
        {
            CopyShotgun(state); CharacterBody body = Body(state); if (!body) return; Profile profile = profiles[index];
            SetValue(state, "damageCoefficient", ConfigManager.Get(profile.Skill.Damage) / 100);
            SetValue(state, "procCoefficient", ConfigManager.Get(profile.Skill.Proc));
            SetValue(state, "bulletCount", ConfigManager.Get(profile.Pellets));
            float duration = Number(shotgunSample, "baseDuration", .5f) / Math.Max(.001f, body.attackSpeed); BodyData data = bodies.GetOrCreateValue(body);
            if (index == 0 || ConfigManager.Get(profile.ShareReload)) data.PrimaryReady = Time.fixedTime + duration;
            if (index == 1) data.SecondaryReady = Time.fixedTime + duration;
        }

        /// <summary>
        /// Fraction of charge between minimum and maximum time. With minimum .3, maximum 1.5 and
        /// age .9 it is .6 / 1.2 = .5; when maximum is not above minimum it jumps from 0 to 1 at
        /// maximum.
        /// </summary>
        internal static float ChargeFraction(float age, float minimum, float maximum)
        {
            if (maximum <= minimum) return age >= maximum ? 1 : 0;
            return Mathf.Clamp01((age - minimum) / (maximum - minimum));
        }

        /// <summary>
        /// Rewrites a shotgun bullet from settings. Damage percentages apply to the owner's damage,
        /// and the charged shot interpolates by charge: with damage 12, 120% uncharged, 200% full
        /// and charge .5, each pellet deals 12 × 160 / 100 = 19.2.
        /// </summary>
        static void ConfigureBullet(BulletAttack bullet, Profile p, float charge)
        {
            bullet.bulletCount = (uint)ConfigManager.Get(p.Pellets);
            bullet.procCoefficient = ConfigManager.Get(p.Skill.Proc);
            CharacterBody body = bullet.owner ? bullet.owner.GetComponent<CharacterBody>() : null;
            if (!body) return;
            bullet.damage = body.damage * (p.Index == 1 ? Mathf.Lerp(ConfigManager.Get(p.Skill.Damage), ConfigManager.Get(p.FullDamage), charge) :
                ConfigManager.Get(p.Skill.Damage)) / 100;
            bullet.minSpread = p.Index == 1 ? Mathf.Lerp(ConfigManager.Get(p.MinSpread), ConfigManager.Get(p.FullSpread), charge) : ConfigManager.Get(p.MinSpread);
            bullet.maxSpread = p.Index == 1 ? Mathf.Lerp(ConfigManager.Get(p.MaxSpread), ConfigManager.Get(p.FullSpread), charge) : ConfigManager.Get(p.MaxSpread);
            // Without the rework, the primary's maximum spread tracks the body's current bloom,
            // moving from the configured maximum toward the vanilla fully bloomed width as bloom
            // rises.
            if (p.Index == 0 && !rework.Value)
            {
                float minimum = prefabBody.spreadBloomCurve.Evaluate(0), maximum = prefabBody.spreadBloomCurve.Evaluate(1);
                float curveProgress = Mathf.InverseLerp(minimum, maximum, body.spreadBloomAngle);
                bullet.maxSpread = Mathf.Lerp(ConfigManager.Get(p.MaxSpread), Number(shotgunSample, "maxSpread") + maximum, curveProgress);
            }
            bullet.spreadPitchScale = ConfigManager.Get(p.Pitch);
            bullet.spreadYawScale = ConfigManager.Get(p.Yaw);
            bullet.falloffModel = BulletFalloff(ConfigManager.Get(p.Skill.Falloff));
            // A charge of .9999 or more counts as full for removing falloff.
            if (p.Index == 1 && charge >= .9999f && ConfigManager.Get(p.NoFalloff)) bullet.falloffModel = BulletAttack.FalloffModel.None;
            bullet.damageType.damageSource = p.Index == 1 ? DamageSource.Secondary : DamageSource.Primary;
        }
        /// <summary>
        /// BulletAttack has no link to the firing state, so the profile comes from activeState. A
        /// beacon's ground-impact bullet takes its damage and crit roll from the owner, or from the
        /// marker's snapshot when the owner's body is gone.
        /// </summary>
        static void BeforeBullet(BulletAttack __instance)
        {
            Profile p = ForState(activeState);
            if (p != null && p.Index <= 1 && IsCaptain(__instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null))
                ConfigureBullet(__instance, p, activeState is ChargedShotgunFireState fire ? fire.Charge : 0);
            BeaconMarker beacon = Beacon(activeState);
            if (beacon && activeState.GetType().Name == "HitGroundState")
            {
                CharacterBody owner = OwnerBody(beacon);
                __instance.damage = (owner ? owner.damage : beacon.Damage) * ConfigManager.Get(beaconDamage) / 100f;
                __instance.isCrit = ConfigManager.Get(beaconCrit) && (owner ? owner.RollCrit() : Util.CheckRoll(beacon.Crit, beacon.Master));
            }
        }
        static BulletAttack.FalloffModel BulletFalloff(SurvivorSettings.BulletFalloff value) => value == SurvivorSettings.BulletFalloff.None ? BulletAttack.FalloffModel.None :
            value == SurvivorSettings.BulletFalloff.Buckshot ? BulletAttack.FalloffModel.Buckshot : BulletAttack.FalloffModel.DefaultBullet;
        /// <summary>
        /// Parses by enum name; a null or unknown value becomes None.
        /// </summary>
        static SurvivorSettings.AreaFalloff AreaFrom(object value) => Enum.TryParse(value?.ToString(), out SurvivorSettings.AreaFalloff falloff) ? falloff : SurvivorSettings.AreaFalloff.None;
        /// <summary>
        /// Maps by name, so every configured area falloff name must also exist in the game's blast
        /// falloff enum or Enum.Parse throws.
        /// </summary>
        static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff value) => (BlastAttack.FalloffModel)Enum.Parse(typeof(BlastAttack.FalloffModel), value.ToString());
        /// <summary>
        /// Only projectiles whose prefab equals a profile's own projectile are matched here; their
        /// damage is set absolutely from the owner's damage, and the speed override is passed
        /// through the skill's LaunchSpeed.
        /// </summary>
        static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo)
        {
            if (!fireProjectileInfo.owner || !IsCaptain(fireProjectileInfo.owner.GetComponent<CharacterBody>())) return;
            GameObject prefab = fireProjectileInfo.projectilePrefab;
            Profile profile = profiles.Values.FirstOrDefault(x => x.Projectile && x.Projectile == prefab);
            if (profile == null) return;
            fireProjectileInfo.damage = fireProjectileInfo.owner.GetComponent<CharacterBody>().damage * ConfigManager.Get(profile.Skill.Damage) / 100f;
            if (profile.Skill.ProjectileSpeed != null) fireProjectileInfo.speedOverride = profile.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
        }
        /// <summary>
        /// Both hooks run the same configuration; the ProjectileMarker check inside makes the later
        /// call a no-op.
        /// </summary>
        static void AfterProjectileInitialized(ProjectileController projectileController) => ConfigureProjectile(projectileController);
        static void BeforeProjectileStart(ProjectileController __instance) => ConfigureProjectile(__instance);
        /// <summary>
        /// A projectile instance matches a prefab by its "(Clone)" name or by an equal,
        /// non-negative projectile catalog index.
        /// </summary>
        static bool Matches(GameObject instance, GameObject prefab) => prefab && (instance.name == prefab.name + "(Clone)" ||
            instance.GetComponent<ProjectileController>() && prefab.GetComponent<ProjectileController>() &&
            instance.GetComponent<ProjectileController>().catalogIndex >= 0 && instance.GetComponent<ProjectileController>().catalogIndex == prefab.GetComponent<ProjectileController>().catalogIndex);
        /// <summary>
        /// True when the instance is the prefab or any projectile reachable through
        /// childrenProjectilePrefab members, searched depth-first; visited stops cycles between
        /// prefabs.
        /// </summary>
        static bool InProjectileFamily(GameObject instance, GameObject prefab, HashSet<GameObject> visited = null)
        {
            if (!prefab) return false;
            if (Matches(instance, prefab)) return true;
            if (visited == null) visited = new HashSet<GameObject>();
            if (!visited.Add(prefab)) return false;
            foreach (Component component in prefab.GetComponents<Component>())
            {
                GameObject child = Prefab(Read(component, "childrenProjectilePrefab"));
                if (child && InProjectileFamily(instance, child, visited)) return true;
            }
            return false;
        }
        /// <summary>
        /// Marks a matching projectile and applies proc, radius and falloff to each explosion in
        /// it. Blast coefficients become 1 because Bind folded them into the configured damage
        /// percentage.
        /// </summary>
        static void ConfigureProjectile(ProjectileController pc)
        {
            if (!pc || !pc.owner || !IsCaptain(pc.owner.GetComponent<CharacterBody>()) || pc.GetComponent<ProjectileMarker>()) return;
            Profile profile = profiles.Values.FirstOrDefault(x => x.Projectile && InProjectileFamily(pc.gameObject, x.Projectile));
            if (profile == null) return; pc.gameObject.AddComponent<ProjectileMarker>().Profile = profile; pc.procCoefficient = ConfigManager.Get(profile.Skill.Proc);
            foreach (ProjectileExplosion blast in pc.GetComponentsInChildren<ProjectileExplosion>(true))
            {
                blast.blastDamageCoefficient = blast.blastProcCoefficient = 1;
                blast.blastRadius = profile.Skill.Radius == null ? blast.blastRadius : ConfigManager.Get(profile.Skill.Radius);
                if (profile.Skill.Area != null) blast.falloffModel = Area(ConfigManager.Get(profile.Skill.Area));
                // Only the strike's own projectile, not its children, gets the configured delay,
                // with no random offset so the delay is exact.
                if (profile.Index == 4 && Matches(pc.gameObject, profile.Projectile) && blast is ProjectileImpactExplosion diablo)
                {
                    diablo.lifetime = ConfigManager.Get(diabloDelay);
                    diablo.lifetimeRandomOffset = 0;
                }
            }
        }
        /// <summary>
        /// Blasts from marked projectiles use the configured falloff. Diablo Strike with friendly
        /// fire gets no team and AlwaysHitSelf, so it can hit allies and its owner.
        /// </summary>
        static void BeforeBlast(BlastAttack __instance)
        {
            ProjectileMarker marker = __instance.inflictor ? __instance.inflictor.GetComponentInParent<ProjectileMarker>() : null;
            if (!marker || marker.Profile.Skill.Area == null) return;
            __instance.falloffModel = Area(ConfigManager.Get(marker.Profile.Skill.Area));
            if (marker.Profile.Index == 4 && ConfigManager.Get(friendlyFire))
            {
                __instance.teamIndex = TeamIndex.None;
                __instance.attackerFiltering = AttackerFiltering.AlwaysHitSelf;
            }
        }
        /// <summary>
        /// Damage prefix. A hit from a tazer projectile opens or reuses that projectile's chain. A
        /// hit during a chained orb's arrival joins the chain once, only for the first non-DoT hit
        /// from the chain's owner, consuming tazerHitPending. Chained hits have DoNotPerformBounce
        /// cleared.
        /// </summary>
        static bool BeforeDamage(HealthComponent __instance, DamageInfo damageInfo, out DamageScope __state)
        {
            ProjectileMarker marker = damageInfo.inflictor ? damageInfo.inflictor.GetComponentInParent<ProjectileMarker>() : null;
            __state = new DamageScope { Previous = activeTazer, Marker = marker };
            if (marker?.Profile.Index == 2)
            {
                activeTazer = tazerProjectiles.GetValue(marker, _ => new TazerChain { Owner = damageInfo.attacker });
                __state.Chain = activeTazer;
            }
            else if (activeTazer != null && tazerHitPending && damageInfo.attacker == activeTazer.Owner && damageInfo.dotIndex == DotController.DotIndex.None)
            {
                __state.Chain = activeTazer;
                tazerHitPending = false;
            }
            if (__state.Chain != null) damageInfo.damageType &= ~DamageType.DoNotPerformBounce;
            // Diablo Strike against a teammate is either skipped (returning false skips
            // TakeDamage) or set from the attacker's damage and divided by the team's
            // friendlyFireScaling. With damage 12, 20000% and scaling .5, the hit is set to 4800.
            if (marker?.Profile.Index == 4 && damageInfo.attacker && TeamComponent.GetObjectTeam(damageInfo.attacker) == TeamComponent.GetObjectTeam(__instance.gameObject))
            {
                if (!ConfigManager.Get(friendlyFire)) { __state.Skip = true; return false; }
                CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
                TeamDef team = TeamCatalog.GetTeamDef(TeamComponent.GetObjectTeam(damageInfo.attacker));
                float scaling = team == null ? 1 : team.friendlyFireScaling;
                damageInfo.damage = attacker.damage * ConfigManager.Get(friendlyDamage) / 100f / Math.Max(.0001f, scaling);
            }
            return true;
        }

        /// <summary>
        /// Server-side follow-up for chained hits that were not rejected: shock (and optionally
        /// slow) for config × proc seconds, so 5 s at proc .5 gives 2.5 s. Only the projectile's
        /// own hit launches a bounce orb; further bounces come from the orb's bouncesRemaining and
        /// the shared Hit list.
        /// </summary>
        static void AfterDamage(HealthComponent __instance, DamageInfo damageInfo, DamageScope __state)
        {
            if (__state == null || __state.Skip || !NetworkServer.active || damageInfo.rejected) return;
            if (__state.Chain != null)
            {
                Shock(__instance, ConfigManager.Get(tazerShock) * damageInfo.procCoefficient, ConfigManager.Get(tazerSlow));
                if (__state.Marker && !activeTazer.Hit.Contains(__instance))
                {
                    activeTazer.Hit.Add(__instance);
                    if (ConfigManager.Get(tazerBounces) > 0 && SearchEnemy(damageInfo.position, ConfigManager.Get(tazerRange), activeTazer.Owner, activeTazer.Hit) is HurtBox target)
                    {
                        LightningOrb orb = new LightningOrb { attacker = activeTazer.Owner, origin = damageInfo.position, target = target,
                            damageValue = damageInfo.damage, isCrit = damageInfo.crit, procCoefficient = damageInfo.procCoefficient, damageType = damageInfo.damageType,
                            lightningType = LightningOrb.LightningType.Ukulele, bouncesRemaining = ConfigManager.Get(tazerBounces) - 1, range = ConfigManager.Get(tazerRange),
                            bouncedObjects = activeTazer.Hit, teamIndex = TeamComponent.GetObjectTeam(activeTazer.Owner) };
                        // The orb is linked to the chain before it is queued so its arrival hit
                        // can be recognised as part of the chain.
                        tazerOrbs.Add(orb, activeTazer); OrbManager.instance.AddOrb(orb);
                    }
                }
            }
        }
        /// <summary>
        /// Restores the enclosing chain, so nested TakeDamage calls unwind correctly.
        /// </summary>
        static Exception AfterDamageScope(DamageScope __state, Exception __exception) { if (__state != null) activeTazer = __state.Previous; return __exception; }
        static void Shock(HealthComponent target, float duration, bool slow)
        {
            // Does nothing for a dead target or a non-positive duration; targets without
            // SetStateOnHurt can still be slowed.
            if (!target || !target.alive || duration <= 0) return;
            SetStateOnHurt stateOnHurt = target.GetComponent<SetStateOnHurt>(); if (stateOnHurt) stateOnHurt.SetShock(duration);
            if (slow && target.body) target.body.AddTimedBuff(RoR2Content.Buffs.Slow50, duration);
        }
        /// <summary>
        /// Nearest living enemy of the owner's team within radius and line of sight that is not in
        /// the excluded list, or null.
        /// </summary>
        static HurtBox SearchEnemy(Vector3 origin, float radius, GameObject owner, IList<HealthComponent> excluded)
        {
            BullseyeSearch search = new BullseyeSearch { searchOrigin = origin, maxDistanceFilter = radius, maxAngleFilter = 180, teamMaskFilter = TeamMask.GetEnemyTeams(TeamComponent.GetObjectTeam(owner)), sortMode = BullseyeSearch.SortMode.Distance, filterByLoS = true };
            search.RefreshCandidates();
            return search.GetResults().FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive && !excluded.Contains(h.healthComponent));
        }
        /// <summary>
        /// Lightning orbs queued while a chain is active inherit it unless already linked.
        /// </summary>
        static void BeforeOrb(Orb orb)
        {
            if (activeTazer == null || !(orb is LightningOrb tazer) || tazerOrbs.TryGetValue(tazer, out _)) return;
            tazerOrbs.Add(tazer, activeTazer);
        }
        /// <summary>
        /// Arrival of a linked orb makes its chain current and marks one hit as pending for
        /// BeforeDamage; the finalizer restores both previous values.
        /// </summary>
        static void BeforeTazerArrival(LightningOrb __instance, out TazerArrival __state)
        {
            __state = new TazerArrival { Previous = activeTazer, Pending = tazerHitPending };
            if (tazerOrbs.TryGetValue(__instance, out TazerChain chain)) { activeTazer = chain; tazerHitPending = true; }
        }
        static Exception AfterTazerArrival(TazerArrival __state, Exception __exception) { activeTazer = __state.Previous; tazerHitPending = __state.Pending; return __exception; }
        /// <summary>
        /// Consume-all skills other than the beacon temporarily raise stockToConsume to the slot's
        /// whole stock for this execution; AfterPayment restores the definition's value even if
        /// execution throws.
        /// </summary>
        static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out Payment __state)
        {
            __state = null;
            if (definitions.TryGetValue(__instance, out Profile profile) && profile.Index != 5 && profile.Skill.ConsumeAll)
            {
                __state = new Payment { Cost = __instance.stockToConsume }; __instance.stockToConsume = skillSlot.stock;
            }
        }
        static Exception AfterPayment(SkillDef __instance, Payment __state, Exception __exception)
        {
            if (__state != null) __instance.stockToConsume = __state.Cost;
            return __exception;
        }
        /// <summary>
        /// Can only turn a "ready" answer into "not ready". It enforces require-full-stock, blocks
        /// the beacon while a cancel press is still held, and applies the shotgun reload windows.
        /// With a stage limit of 1 and a bonus stock of 2, a beacon slot allows 3 uses per stage.
        /// </summary>
        static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
        {
            CharacterBody body = skillSlot.characterBody; if (!IsCaptain(body)) return; BodyData data = bodies.GetOrCreateValue(body);
            if (definitions.TryGetValue(__instance, out Profile profile))
            {
                if (profile.Skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false;
                if (profile.Index == 5 && data.BeaconCancelHeld) __result = false;
                if (profile.Index == 0 && rework.Value && Time.fixedTime < data.PrimaryReady) __result = false;
                if (profile.Index == 1 && Time.fixedTime < (ConfigManager.Get(profile.ShareReload) ? data.PrimaryReady : data.SecondaryReady)) __result = false;
            }
            if (beaconDefs.ContainsKey(__instance) && ConfigManager.Get(stageLimit) > 0 &&
                data.Uses.TryGetValue(skillSlot, out int used) && used >= ConfigManager.Get(stageLimit) + Math.Max(0, skillSlot.bonusStockFromBody)) __result = false;
            if (beaconDefs.ContainsKey(__instance) && profiles[5].Skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false;
            // With limited uses and a shared cooldown, both beacons wait until BeaconReady set by
            // BeaconUsed.
            if (beaconDefs.ContainsKey(__instance) && ConfigManager.Get(stageLimit) > 0 && ConfigManager.Get(sharedCooldown) && Time.fixedTime < data.BeaconReady) __result = false;
        }
        /// <summary>
        /// Recharge-all skills and beacons (through the special's setting) refill to maximum stock
        /// at once.
        /// </summary>
        static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result)
        {
            if ((!definitions.TryGetValue(__instance, out Profile profile) || !profile.Skill.RechargeAll) && !(beaconDefs.ContainsKey(__instance) && profiles[5].Skill.RechargeAll)) return;
            __result = skillSlot.maxStock;
        }
        /// <summary>
        /// Under a stage limit each beacon definition reports 1 − bonus; when the slot adds its
        /// bonus stock on top, the total comes to one stock, and the extra stocks instead raise the
        /// use count checked in AfterRequired.
        /// </summary>
        static void AfterMaxStock(SkillDef __instance, GenericSkill skillSlot, ref int __result)
        {
            if (beaconDefs.ContainsKey(__instance) && ConfigManager.Get(stageLimit) > 0 && IsCaptain(skillSlot.characterBody)) __result = 1 - skillSlot.bonusStockFromBody;
        }
        /// <summary>
        /// Cooldown-after-duration skills freeze their recharge while any state machine on the body
        /// runs a state of the same profile. With unlimited shared beacons the second slot's timer
        /// is frozen, because AfterSupplyTick copies the first slot onto it.
        /// </summary>
        static void BeforeSkillTick(SkillDef __instance, GenericSkill skillSlot, ref float deltaTime)
        {
            if (!IsCaptain(skillSlot.characterBody)) return;
            if (definitions.TryGetValue(__instance, out Profile profile) && profile.Skill.CooldownAfterDuration && skillSlot.characterBody.GetComponents<EntityStateMachine>().Any(m => ForState(m.state) == profile)) deltaTime = 0;
            if (beaconDefs.ContainsKey(__instance) && ConfigManager.Get(sharedCooldown) && ConfigManager.Get(stageLimit) == 0)
            {
                CaptainSupplyDropController drop = skillSlot.characterBody.GetComponent<CaptainSupplyDropController>();
                if (drop && skillSlot == drop.supplyDrop2Skill) deltaTime = 0;
            }
        }

        /// <summary>
        /// For each enabled beacon kind: bind duration, find matching call definitions, give their
        /// prefab a disabled holdout controller, hook their states and register stats.
        /// Kind-specific settings and patches follow, then the shared placement, HUD, controller
        /// and limit patches.
        /// </summary>
        static void LoadBeacons(SkillDef[] defs)
        {
            for (int i = 0; i < Calls.Length; i++)
            {
                if (!switches[BeaconNames[i]].Value) continue;
                BeaconOptions option = new BeaconOptions { Kind = i, Enabled = switches[BeaconNames[i]] };
                string section = "Survivors - 11 Captain - " + BeaconNames[i];
                option.Duration = SurvivorSettings.Float(section, "Duration", i == 0 ? 30 : i == 1 ? 30 : i == 2 ? 45 : 30,
                    0, "Active duration in seconds. 0 is unlimited.");
                beacons[i] = option;
                // When several definitions use the same call state, option.Prefab ends up holding
                // the last one found.
                foreach (SkillDef definition in defs.Where(d => d.activationState.stateType == State(Calls[i])))
                {
                    option.Prefab = Prefab(Read(EntityStateCatalog.InstantiateState(definition.activationState.stateType), "supplyDropPrefab"));
                    if (option.Prefab)
                    {
                        HoldoutZoneController holdout = option.Prefab.GetComponent<HoldoutZoneController>() ?? option.Prefab.AddComponent<HoldoutZoneController>();
                        ConfigureHoldout(holdout, ConfigManager.Get(option.Duration)); holdout.enabled = false;
                    }
                    else Log.Warning("Captain beacon prefab unavailable: " + BeaconNames[i]);
                    beaconDefs[definition] = option;
                    beaconKeywords[definition] = definition.keywordTokens ?? Array.Empty<string>();
                    Hook(definition.activationState.stateType);
                    Tweaks.ModCompatibility.LookingGlassSkillStats.Register(
                        definition,
                        () => BeaconExtra(option),
                        () => 0f,
                        null);
                }
            }
            if (beacons.ContainsKey(0))
            {
                string section = "Survivors - 11 Captain - " + BeaconNames[0];
                supportHeal = SurvivorSettings.Float(section, "Heal Amount (%)", 10, 10, "Maximum health healed each second.");
                supportAttack = SurvivorSettings.Float(section, "Attack Speed Buff (%)", 30, 0, "Attack speed gained while supported.");
                supportArmour = SurvivorSettings.Float(section, "Armour Buff", 25, 0, "Armour gained while supported.", -10000);
                supportDamage = SurvivorSettings.Float(section, "Damage Buff (%)", 0, 0, "Damage gained while supported.");
                renameSupport = SurvivorSettings.Bool(section, "Rename Beacon", true, false, "Rename Healing Beacon to Support Beacon.");
                supportDecay = SurvivorSettings.Float(section, "Buff Decay", 1.5f, 0, "Seconds that healing and buffs persist after leaving the area.");
                nectar = SurvivorSettings.Bool(section, "Count As Growth Nectar Buff", true, false, "Count the support buff towards Growth Nectar.");
                stackSupport = SurvivorSettings.Bool(section, "Stack Buffs", false, false, "Stack healing and buffs from overlapping support beacons.");
                foreach (var item in beaconDefs.Where(p => p.Value.Kind == 0)) SurvivorSettings.SetText(item.Key.skillNameToken, () => ConfigManager.Get(renameSupport) ? "Orbital Supply Beacon: Support" : "Orbital Supply Beacon: Healing");
                Patch(typeof(CharacterBody), "RecalculateStats", postfix: "AfterSupportStats");
                Patch(typeof(HealthComponent), "ServerFixedUpdate", postfix: "AfterSupportHealthTick");
            }
            if (beacons.ContainsKey(1))
            {
                string section = "Survivors - 11 Captain - " + BeaconNames[1];
                shockSlow = SurvivorSettings.Bool(section, "Inflict Slow", true, false, "Slow enemies for the same duration as the shock.");
                shockDuration = SurvivorSettings.Float(section, "Shock Duration", 5, 5, "Shock duration in seconds.");
                shockInterval = SurvivorSettings.Float(section, "Interval", 3, 3, "Seconds between shocks.", .001f);
                shockDamage = SurvivorSettings.Float(section, "Damage (%)", 350, 0, "Damage dealt by each shock as a percentage of Captain's base damage.");
                shockCrit = SurvivorSettings.Bool(section, "Can Crit", true, false, "Allow shock damage to critically strike.");
                Patch(DropState("ShockZoneMainState"), "Shock", prefix: "BeforeBeaconShock");
            }
            if (beacons.ContainsKey(2))
            {
                string section = "Survivors - 11 Captain - " + BeaconNames[2];
                resupplyUses = SurvivorSettings.Int(section, "Uses", 3, 3, "Uses available before the beacon is depleted.", 1);
                rechargeUses = SurvivorSettings.Bool(section, "Recharge Uses", true, false, "Recharge spent uses instead of destroying the beacon when depleted.");
                rechargeTime = SurvivorSettings.Float(section, "Recharge Time", 10, 0, "Seconds needed to recharge one use.", .001f);
                rechargeEquipment = SurvivorSettings.Bool(section, "Recharge Equipment", true, true, "Restore equipment charges when used.");
                rechargePrimary = SurvivorSettings.Bool(section, "Recharge Primary", true, false, "Restore primary skill stocks when used.");
                rechargeSecondary = SurvivorSettings.Bool(section, "Recharge Secondary", true, false, "Restore secondary skill stocks when used.");
                rechargeUtility = SurvivorSettings.Bool(section, "Recharge Utility", true, false, "Restore utility skill stocks when used.");
                rechargeSpecial = SurvivorSettings.Bool(section, "Recharge Special", true, false, "Restore special skill stocks when used.");
                resupplyBeacons = SurvivorSettings.Bool(section, "Beacons Can Be Resupplied", false, false, "Allow resupply to restore Captain's supply beacons.");
                barrier = SurvivorSettings.Float(section, "Barrier Granted (%)", 50, 0, "Maximum health granted as temporary barrier when used.");
                Patch(DropState("EquipmentRestockMainState"), "GetInteractability", prefix: "BeforeResupplyAvailable");
                Patch(DropState("EquipmentRestockMainState"), "OnInteractionBegin", prefix: "BeforeResupply");
            }
            if (beacons.ContainsKey(3))
            {
                string section = "Survivors - 11 Captain - " + BeaconNames[3];
                hackDiscount = ConfigManager.Bind(section, "Cost Reduction (%)", 50f,
                    new ConfigDescription("Cost removed after hacking. 100 makes the interactable free; 0 leaves its cost unchanged. Vanilla: 100.", new AcceptableValueRange<float>(0, 100)));
                hackUse = SurvivorSettings.Bool(section, "Use On Hack", false, true, "Use the hacked interactable for free when hacking finishes.");
                hackPrinters = SurvivorSettings.Bool(section, "Are 3D Printers Hackable", true, false,
                    "Allow each 3D printer to be hacked once for a free item. Takes twice the small chest hacking time, multiplied by 1 for common or lunar, 2 for uncommon, or 3 for legendary or boss.");
                breakHackedPrinters = SurvivorSettings.Bool(section, "Break Printers After Hacking", true, false,
                    "Remove the displayed item and disable the printer after its free print.");
                hackAll = SurvivorSettings.Bool(section, "Hack All Multishop Segments", true, false, "Apply the hack to every terminal of a multishop.");
                object sample = EntityStateCatalog.InstantiateState(DropState("HackingInProgressState"));
                hackSpeed = SurvivorSettings.Float(section, "Hacking Time For A Small Chest", Number(sample, "baseDuration", 15) * 3, Number(sample, "baseDuration", 15),
                    "Seconds needed to hack an interactable costing as much as a small chest. Default: three times vanilla. Beacon lifetime continues counting down while hacking; an active hack can finish after expiry.", .001f);
                hackCommand = ConfigManager.Bind(section, "Chance To Replace With Command (%)", 15f,
                    new ConfigDescription("Chance for an item from a hacked interactable to become a choice of the same rarity. Vanilla: 0.", new AcceptableValueRange<float>(0, 100)));
                Patch(DropState("HackingMainState"), "PurchaseInteractionIsValidTarget", postfix: "AfterHackTarget");
                Patch(DropState("HackingMainState"), "FixedUpdate", prefix: "BeforeHackingScan");
                Patch(typeof(ChestBehavior), "ItemDrop", prefix: "BeforeHackedChest", finalizer: "AfterHackedDrop");
                // Every DropPickup overload is patched with its own parameter list so the drop
                // context covers all of them.
                foreach (MethodInfo method in typeof(ShopTerminalBehavior).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(m => m.Name == "DropPickup"))
                    Patch(typeof(ShopTerminalBehavior), "DropPickup", prefix: "BeforeHackedTerminal", finalizer: "AfterHackedDrop",
                        args: method.GetParameters().Select(p => p.ParameterType).ToArray());
                Patch(typeof(PickupDropletController), "CreatePickupDroplet", prefix: "BeforeHackedDroplet",
                    args: new[] { typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3) });
            }
            foreach (var pair in beaconDefs)
            {
                SurvivorSettings.Skill s = new SurvivorSettings.Skill("Survivors - 11 Captain - " + BeaconNames[pair.Value.Kind], pair.Key, pair.Key.activationState.stateType, pair.Value.Enabled);
                BeaconOptions option = pair.Value; SurvivorSettings.SetDescription(s, pair.Key.skillDescriptionToken, () => BeaconDescription(option));
            }
            Patch(State("SetupSupplyDrop"), "FixedUpdate", prefix: "BeforeBeaconPlacement");
            Patch(DropState("BaseCaptainSupplyDropState"), "Update", postfix: "AfterBeaconUpdate");
            Patch(typeof(HUD), "Update", postfix: "AfterHudUpdate");
            Patch(typeof(CrosshairManager), "UpdateCrosshair", postfix: "AfterBeaconCrosshair");
            // Hooks the beacon's state types so BeforeState and AfterState see its impact, main,
            // hacking and unlock states.
            foreach (string name in new[] { "EntryState", "HitGroundState", "HealZoneMainState", "ShockZoneMainState", "EquipmentRestockMainState", "HackingMainState", "HackingInProgressState", "UnlockTargetState" })
                Hook(DropState(name));
            Patch(typeof(CaptainSupplyDropController), "FixedUpdate", postfix: "AfterSupplyTick");
            Patch(typeof(CaptainSupplyDropController), "UpdateSkillOverrides", prefix: "BeforeSupplyOverrides");
            Patch(typeof(CharacterMaster), "GetDeployableSameSlotLimit", postfix: "AfterBeaconLimit");
            // If the game has no text for the holdout keyword but has the alternative token, that
            // token is used instead; if neither exists, text is registered for the original token.
            string holdoutText = Language.GetString(holdoutKeyword);
            if (holdoutText == holdoutKeyword && Language.GetString("KEYWORD_HOLDOUT_BEACON") != "KEYWORD_HOLDOUT_BEACON") holdoutKeyword = "KEYWORD_HOLDOUT_BEACON";
            else if (holdoutText == holdoutKeyword) SurvivorSettings.SetText(holdoutKeyword, () => "<style=cKeywordName>Holdout Beacon</style><style=cSub>Counts as a holdout zone for items.</style>");
        }

        /// <summary>
        /// Finds or lazily creates the marker for a beacon state's object. It requires the
        /// supply-drop namespace, an owner with this survivor's body, and an object named as a
        /// clone of a known beacon prefab. The owner's master, team, damage and crit are captured
        /// at creation.
        /// </summary>
        static BeaconMarker Beacon(EntityState state)
        {
            if (state?.outer == null || state.GetType().Namespace != "EntityStates.CaptainSupplyDrop") return null;
            GameObject gameObject = state.outer.gameObject;
            BeaconMarker existing = gameObject.GetComponent<BeaconMarker>(); if (existing) return existing;
            GenericOwnership ownership = gameObject.GetComponent<GenericOwnership>();
            if (!ownership || !ownership.ownerObject || !IsCaptain(ownership.ownerObject.GetComponent<CharacterBody>())) return null;
            BeaconOptions option = beacons.Values.FirstOrDefault(b => b.Prefab && gameObject.name == b.Prefab.name + "(Clone)"); if (option == null) return null;
            BeaconMarker marker = gameObject.AddComponent<BeaconMarker>(); marker.Options = option; marker.Owner = ownership.ownerObject;
            marker.Holdout = gameObject.GetComponent<HoldoutZoneController>();
            CharacterBody ownerBody = marker.Owner.GetComponent<CharacterBody>();
            marker.Master = ownerBody.master; marker.Team = TeamComponent.GetObjectTeam(marker.Owner); marker.Damage = ownerBody.damage; marker.Crit = ownerBody.crit;
            return marker;
        }

        /// <summary>
        /// Prefers the live owner object, then the master's current body, so beacon effects keep
        /// working after the owner's object is gone.
        /// </summary>
        static CharacterBody OwnerBody(BeaconMarker marker)
        {
            if (!marker) return null;
            if (marker.Owner) return marker.Owner.GetComponent<CharacterBody>();
            return marker.Master ? marker.Master.GetBody() : null;
        }

        /// <summary>
        /// Turns a holdout zone into a fixed-radius zone for beacons: no minimum radius, no growth
        /// while charging, no player-count scaling, no objective or healing nova. A duration of 0
        /// (unlimited) becomes a 60 s charge duration.
        /// </summary>
        static void ConfigureHoldout(HoldoutZoneController zone, float duration)
        {
            zone.baseRadius = ConfigManager.Get(beaconRadius);
            zone.baseChargeDuration = duration > 0 ? duration : 60;
            SetValue(zone, "minimumRadius", 0f);
            zone.chargeRadiusDelta = 0;
            zone.radiusSmoothTime = .1f;
            zone.playerCountScaling = 0;
            zone.showObjective = false;
            zone.applyHealingNova = false;
            zone.applyFocusConvergence = true;
            SetValue(zone, "applyDevotedEvolution", false);
            SetValue(zone, "applyDelusionResetChests", false);
            zone.healingNovaRoot = zone.transform;
        }

        /// <summary>
        /// First activation stamps Born, configures the holdout, and on the server fills the
        /// resupply energy and may spawn a Warbanner. A recharge time of 10 s gives a charge rate
        /// of .1 uses per second, or 0 when uses do not recharge.
        /// </summary>
        static void ActivateBeacon(BeaconMarker marker, EntityState state)
        {
            if (!marker.Active)
            {
                marker.Active = true; marker.Born = Time.fixedTime;
                if (marker.Holdout)
                {
                    ConfigureHoldout(marker.Holdout, ConfigManager.Get(marker.Options.Duration));
                    marker.Holdout.enabled = ConfigManager.Get(holdouts);
                }
                if (marker.Options.Kind == 2 && NetworkServer.active)
                {
                    GenericEnergyComponent energy = marker.GetComponent<GenericEnergyComponent>();
                    if (energy)
                    {
                        energy.capacity = ConfigManager.Get(resupplyUses);
                        energy.chargeRate = ConfigManager.Get(rechargeUses) ? 1f / ConfigManager.Get(rechargeTime) : 0;
                        energy.energy = energy.capacity;
                    }
                }
                if (NetworkServer.active && ConfigManager.Get(holdouts)) SpawnWarbanner(marker);
            }
            // The support beacon keeps the game's healing ward only for its range display: heal
            // amounts are zeroed and healing comes from UpdateSupport instead.
            if (marker.Options.Kind == 0 && NetworkServer.active)
            {
                GameObject zone = Read(state, "healZoneInstance") as GameObject;
                if (zone) foreach (Component component in zone.GetComponents<Component>()) if (component && component.GetType().Name == "HealingWard")
                    {
                        SetValue(component, "Networkradius", marker.EffectiveRadius());
                        SetValue(component, "healPoints", 0f);
                        SetValue(component, "healFraction", 0f);
                        if (component is Behaviour behaviour) behaviour.enabled = true;
                        marker.NativeHealingWard = component as HealingWard;
                    }
            }
        }

        /// <summary>
        /// Remaining share of a lifetime: age 15 of 30 gives .5, negative ages count as 0, and an
        /// unlimited duration (0 or less) stays at 1.
        /// </summary>
        internal static float BeaconLifetimeFraction(float age, float duration)
        {
            return duration <= 0 ? 1 : Mathf.Clamp01(1f - Math.Max(0, age) / duration);
        }
        /// <summary>
        /// Creates a full-size UI image under parent through reflection, so it does nothing and
        /// returns null (rect also null) when the image type cannot be found.
        /// </summary>
        static Component BeaconPanel(string name, Transform parent, Color colour, out RectTransform rect)
        {
            Type imageType = ReflectionTools.TypeByName("UnityEngine.UI.Image");
            rect = null; if (imageType == null) return null;
            GameObject panel = new GameObject(name, typeof(RectTransform));
            panel.layer = parent.gameObject.layer;
            panel.transform.SetParent(parent, false);
            rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            Component image = panel.AddComponent(imageType);
            SetValue(image, "color", colour); SetValue(image, "raycastTarget", false);
            return image;
        }

        /// <summary>
        /// On the authority, a second press of the special key after it was released during
        /// placement returns to the main state and marks the cancel as held; returning false skips
        /// that frame's placement update.
        /// </summary>
        static bool BeforeBeaconPlacement(EntityState __instance)
        {
            CharacterBody body = Body(__instance); InputBankTest input = body ? body.GetComponent<InputBankTest>() : null;
            if (Read(__instance, "isAuthority") is bool authority && authority && IsCaptain(body) && input)
            {
                PlacementInput state = placementInputs.GetOrCreateValue(__instance);
                if (!input.skill4.down) state.Released = true;
                else if (state.Released && !(Read(__instance, "beginExit") is bool exiting && exiting))
                {
                    bodies.GetOrCreateValue(body).BeaconCancelHeld = true;
                    __instance.outer.SetNextStateToMain();
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Activates a beacon whose main state is already running if OnEnter was missed, then
        /// refreshes its range circle and lifetime display each frame.
        /// </summary>
        static void AfterBeaconUpdate(EntityState __instance)
        {
            BeaconMarker marker = Beacon(__instance);
            if (!marker) return;
            if (!marker.Active && typeof(EntityState).Assembly.GetType("EntityStates.CaptainSupplyDrop.BaseMainState").IsInstanceOfType(__instance)) ActivateBeacon(marker, __instance);
            if (!marker.Active) return;
            UpdateRangeCircle(marker); AfterBeaconEnergyIndicator(__instance);
        }
        /// <summary>
        /// Looks the child up through any ChildLocator first, then falls back to a search by
        /// transform name.
        /// </summary>
        static GameObject FindBeaconChild(GameObject root, string name)
        {
            if (!root) return null;
            foreach (Component locator in root.GetComponentsInChildren<Component>(true)) if (locator && locator.GetType().Name == "ChildLocator")
                {
                    MethodInfo find = ReflectionTools.Method(locator.GetType(), "FindChild", new[] { typeof(string) });
                    if (find?.Invoke(locator, new object[] { name }) is Transform child) return child.gameObject;
                }
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject;
        }
        /// <summary>
        /// True when root is child itself or one of its ancestors.
        /// </summary>
        static bool IsBeaconDescendant(Transform child, Transform root)
        {
            for (Transform current = child; current; current = current.parent) if (current == root) return true;
            return false;
        }
        /// <summary>
        /// Other beacons reuse the resupply beacon's energy indicator. The common ancestor of its
        /// canvas and indicator is cloned under the marker, and the copied container and indicator
        /// are found at the same indices in the clone's transform list. The clone is placed at the
        /// ancestor's offset relative to the resupply prefab and its path is activated.
        /// </summary>
        static bool PrepareLifetimeCanvas(BeaconMarker marker)
        {
            if (marker.LifetimeContainer) return true;
            GameObject prefab = Prefab(Read(EntityStateCatalog.InstantiateState(State("CallSupplyDropEquipmentRestock")), "supplyDropPrefab"));
            GameObject containerObject = FindBeaconChild(prefab, "EnergyIndicatorContainer");
            GameObject indicatorObject = FindBeaconChild(prefab, "EnergyIndicator");
            Canvas sourceCanvas = indicatorObject ? indicatorObject.GetComponentInParent<Canvas>(true) : null;
            if (!sourceCanvas && containerObject) sourceCanvas = containerObject.GetComponentsInChildren<Canvas>(true).FirstOrDefault();
            // The warning is logged once per marker; later frames return false quietly.
            if (!sourceCanvas || !indicatorObject)
            {
                if (!marker.WarnedLifetime)
                {
                    marker.WarnedLifetime = true;
                    Log.Warning("Captain: resupply lifetime UI unavailable (prefab=" + (bool)prefab + ", container=" + (bool)containerObject + ", canvas=" + (bool)sourceCanvas + ", image=" + (bool)indicatorObject + ").");
                }
                return false;
            }
            Transform source = containerObject.transform;
            while (source && (!IsBeaconDescendant(sourceCanvas.transform, source) || !IsBeaconDescendant(indicatorObject.transform, source)))
                source = source.parent;
            if (!source) return false;
            Transform[] sourceObjects = source.gameObject.GetComponentsInChildren<Transform>(true);
            int containerIndex = Array.IndexOf(sourceObjects, containerObject.transform);
            int energyIndex = Array.IndexOf(sourceObjects, indicatorObject.transform);
            if (containerIndex < 0 || energyIndex < 0) return false;
            marker.LifetimeCanvas = UnityEngine.Object.Instantiate(source.gameObject, marker.transform);
            marker.LifetimeCanvas.name = "MELREVEXBeaconLifetimeCanvas";
            marker.LifetimeCanvas.SetActive(true);
            foreach (Canvas canvas in marker.LifetimeCanvas.GetComponentsInChildren<Canvas>(true))
                canvas.enabled = true;
            Transform[] copiedObjects = marker.LifetimeCanvas.GetComponentsInChildren<Transform>(true);
            marker.LifetimeContainer = copiedObjects[containerIndex].gameObject;
            GameObject copiedEnergy = copiedObjects[energyIndex].gameObject;
            marker.LifetimeCanvas.transform.position = marker.transform.TransformPoint(
                prefab.transform.InverseTransformPoint(source.position));
            for (Transform current = marker.LifetimeContainer.transform; current &&
                current != marker.LifetimeCanvas.transform.parent; current = current.parent)
                current.gameObject.SetActive(true);
            for (Transform current = copiedEnergy.transform; current &&
                current != marker.LifetimeCanvas.transform.parent; current = current.parent)
                current.gameObject.SetActive(true);
            Type imageType = ReflectionTools.TypeByName("UnityEngine.UI.Image");
            marker.LifetimeEnergy = imageType == null ? null : copiedEnergy.GetComponent(imageType) as Behaviour;
            return true;
        }

        /// <summary>
        /// Builds the lifetime bar once per marker, then updates fills each frame. Resupply keeps
        /// its own energy fill inside a lifetime-coloured border; hacking shows a darker lifetime
        /// border with a hack progress fill inside; the others show a bright lifetime fill inside a
        /// darker frame. Fills grow by setting anchorMax.x to a 0–1 fraction.
        /// </summary>
        static void AfterBeaconEnergyIndicator(EntityState __instance)
        {
            BeaconMarker marker = Beacon(__instance); if (!marker) return;
            if (!marker.Active && typeof(EntityState).Assembly.GetType("EntityStates.CaptainSupplyDrop.BaseMainState").IsInstanceOfType(__instance)) ActivateBeacon(marker, __instance);
            if (!marker.Active) return;
            GameObject container = Read(__instance, "energyIndicatorContainer") as GameObject; Behaviour energy = Read(__instance, "energyIndicator") as Behaviour;
            if (!container) return;
            if (marker.Options.Kind != 2)
            {
                if (!PrepareLifetimeCanvas(marker)) return;
                // For non-resupply beacons the native container is hidden and the copied one is
                // used; the copied indicator is given the native fill amount but stays disabled.
                container.SetActive(false);
                container = marker.LifetimeContainer;
                Behaviour sourceEnergy = energy;
                energy = marker.LifetimeEnergy;
                if (energy && sourceEnergy) SetValue(energy, "fillAmount", Read(sourceEnergy, "fillAmount"));
            }
            container.SetActive(true);
            if (energy) energy.enabled = marker.Options.Kind == 2;
            if (!marker.LifetimeBox)
            {
                RectTransform energyRect = energy ? energy.GetComponent<RectTransform>() : null;
                Transform parent = energyRect && energyRect.parent ? energyRect.parent : container.transform;
                Component background = BeaconPanel("MELREVEXBeaconLifetime", parent, new Color(0, 0, 0), out RectTransform backgroundRect);
                if (!background) return;
                marker.LifetimeBox = background.gameObject;
                if (energyRect)
                {
                    backgroundRect.anchorMin = energyRect.anchorMin; backgroundRect.anchorMax = energyRect.anchorMax; backgroundRect.pivot = energyRect.pivot;
                    backgroundRect.anchoredPosition = energyRect.anchoredPosition; backgroundRect.localScale = energyRect.localScale;
                    // The background is 8 units larger than the energy bar, and the 4-unit
                    // interior insets below leave a 4-unit border on each side.
                    backgroundRect.sizeDelta = energyRect.sizeDelta + new Vector2(8, 8);
                }
                else backgroundRect.sizeDelta = new Vector2(8, 8);
                backgroundRect.SetAsFirstSibling();
                Color trough = marker.Options.Kind == 0 ? new Color(.3f, 1, .45f) : marker.Options.Kind == 1 ? new Color(.3f, .65f, 1) :
                    marker.Options.Kind == 2 ? new Color(1f, .42f, .05f) : new Color(1, .3f, .5f);
                if (marker.Options.Kind == 2 || marker.Options.Kind == 3)
                {
                    Color border = marker.Options.Kind == 3 ? new Color(trough.r * .4f, trough.g * .4f, trough.b * .4f) : trough;
                    BeaconPanel("LifetimeRemaining", backgroundRect, border, out marker.LifetimeFill);
                    BeaconPanel("LifetimeInterior", backgroundRect, new Color(0, 0, 0), out RectTransform interiorRect);
                    if (interiorRect)
                    {
                        interiorRect.offsetMin = new Vector2(4, 4);
                        interiorRect.offsetMax = new Vector2(-4, -4);
                        if (marker.Options.Kind == 3) BeaconPanel("HackingProgress", interiorRect, trough, out marker.HackFill);
                    }
                }
                else
                {
                    SetValue(background, "color", new Color(trough.r * .4f, trough.g * .4f, trough.b * .4f));
                    BeaconPanel("LifetimeInterior", backgroundRect, new Color(0, 0, 0), out RectTransform interiorRect);
                    if (interiorRect)
                    {
                        interiorRect.offsetMin = new Vector2(4, 4);
                        interiorRect.offsetMax = new Vector2(-4, -4);
                        BeaconPanel("LifetimeRemaining", interiorRect, trough, out marker.LifetimeFill);
                    }
                }
            }
            if (marker.Options.Kind == 3 && __instance.GetType().Name == "HackingInProgressState")
            {
                GenericEnergyComponent hackEnergy = marker.GetComponent<GenericEnergyComponent>();
                if (hackEnergy) marker.HackProgress = Mathf.Clamp01(hackEnergy.normalizedEnergy);
            }
            if (marker.LifetimeFill) marker.LifetimeFill.anchorMax = new Vector2(
                BeaconLifetimeFraction(marker.ActiveAge(), ConfigManager.Get(marker.Options.Duration)), 1);
            if (marker.HackFill) marker.HackFill.anchorMax = new Vector2(marker.HackProgress, 1);
        }

        /// <summary>
        /// Server-side, when the owner carries Warbanner items: radius 8 + 8 per item, so 2 items
        /// give 24; it expires with the beacon's duration, or after 60 s when the beacon is
        /// unlimited.
        /// </summary>
        static void SpawnWarbanner(BeaconMarker marker)
        {
            CharacterBody owner = OwnerBody(marker); if (!owner || !owner.inventory) return;
            int count = owner.inventory.GetItemCountEffective(RoR2Content.Items.WardOnLevel); if (count <= 0) return;
            GameObject prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/WardOnLevel/WarbannerWard.prefab").WaitForCompletion(); if (!prefab) return;
            GameObject ward = UnityEngine.Object.Instantiate(prefab, marker.transform.position, Quaternion.identity); ward.GetComponent<TeamFilter>().teamIndex = TeamComponent.GetObjectTeam(marker.Owner);
            BuffWard buff = ward.GetComponent<BuffWard>(); buff.Networkradius = 8 + 8 * count; buff.expires = true; buff.expireDuration = ConfigManager.Get(marker.Options.Duration) > 0 ? ConfigManager.Get(marker.Options.Duration) : 60;
            NetworkServer.Spawn(ward);
        }

        static void AfterSupportHealthTick(HealthComponent __instance) { if (NetworkServer.active && __instance.body) UpdateSupport(__instance.body); }
        /// <summary>
        /// Drops expired sources, then counts one source or all of them when stacking. The buff is
        /// added or removed only on transitions to or from zero. Heals run per whole accumulated
        /// second: 10% of a 500 maximum at a count of 2 heals 100 each second.
        /// </summary>
        static void UpdateSupport(CharacterBody body)
        {
            if (!body || !support.TryGetValue(body, out SupportData data)) return;
            foreach (var pair in data.Sources.Where(p => p.Value <= Time.fixedTime).ToArray()) data.Sources.Remove(pair.Key);
            int count = ConfigManager.Get(stackSupport) ? data.Sources.Count : Math.Min(1, data.Sources.Count);
            if (count != data.Count)
            {
                if (supportBuff)
                {
                    if (data.Count == 0 && count > 0) ChangeSupportBuff(body, true);
                    if (data.Count > 0 && count == 0) ChangeSupportBuff(body, false);
                }
                data.Count = count; body.MarkAllStatsDirty();
            }
            // A body with no sources or that is dead restarts its heal timer, so healing resumes a
            // full second after support returns.
            if (count <= 0 || !body.healthComponent || !body.healthComponent.alive) { data.HealTimer = 0; return; }
            data.HealTimer += Time.fixedDeltaTime;
            if (data.HealTimer + .00001f >= 1)
            {
                int seconds = Math.Max(1, (int)(data.HealTimer + .00001f));
                data.HealTimer = Math.Max(0, data.HealTimer - seconds);
                body.healthComponent.Heal(body.healthComponent.fullHealth * ConfigManager.Get(supportHeal) / 100f * count * seconds, default(ProcChainMask), true);
            }
        }

        /// <summary>
        /// Prefers Add/RemoveUnmanagedBuff taking the buff first, filling any other parameters with
        /// their defaults or 1; otherwise falls back to AddBuff/RemoveBuff by buff index.
        /// </summary>
        static void ChangeSupportBuff(CharacterBody body, bool add)
        {
            string name = add ? "AddUnmanagedBuff" : "RemoveUnmanagedBuff";
            MethodInfo method = typeof(CharacterBody).GetMethods(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(
                m => m.Name == name && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(BuffDef));
            if (method == null)
            {
                method = ReflectionTools.Method(typeof(CharacterBody), add ? "AddBuff" : "RemoveBuff", new[] { typeof(BuffIndex) });
                method?.Invoke(body, new object[] { supportBuff.buffIndex });
            }
            else
            {
                object[] arguments = method.GetParameters().Select((p, i) => i == 0 ? (object)supportBuff : p.HasDefaultValue ? p.DefaultValue : 1).ToArray();
                method.Invoke(body, arguments);
            }
        }
        /// <summary>
        /// Adds the support bonuses after stats are recalculated: armour is flat per source, and
        /// attack speed and damage scale the level-adjusted base values. At level 5 with base 1 and
        /// 0.1 per level, 30% and a count of 1 add (1 + 0.4) × .3 = .42 attack speed.
        /// </summary>
        static void AfterSupportStats(CharacterBody __instance)
        {
            if (!support.TryGetValue(__instance, out SupportData data) || data.Count <= 0) return;
            float level = Math.Max(0, __instance.level - 1);
            SetValue(__instance, "armor", __instance.armor + ConfigManager.Get(supportArmour) * data.Count);
            SetValue(__instance, "attackSpeed", __instance.attackSpeed + (__instance.baseAttackSpeed + __instance.levelAttackSpeed * level) * ConfigManager.Get(supportAttack) / 100 * data.Count);
            SetValue(__instance, "damage", __instance.damage + (__instance.baseDamage + __instance.levelDamage * level) * ConfigManager.Get(supportDamage) / 100 * data.Count);
        }

        /// <summary>
        /// Replaces the shock of this survivor's shocking beacons. Clients skip it entirely. Each
        /// distinct enemy health component in range, without a line-of-sight check, takes a
        /// special-sourced hit, and if it was not rejected is shocked and passed to the global
        /// on-hit events, followed by one effect scaled to the radius.
        /// </summary>
        static bool BeforeBeaconShock(EntityState __instance)
        {
            BeaconMarker marker = Beacon(__instance);
            if (!marker || marker.Options.Kind != 1) return true;
            if (!NetworkServer.active) return false;
            CharacterBody owner = OwnerBody(marker);
            BullseyeSearch search = new BullseyeSearch { searchOrigin = marker.transform.position, maxDistanceFilter = marker.EffectiveRadius(), maxAngleFilter = 180, teamMaskFilter = TeamMask.GetEnemyTeams(marker.Team), filterByLoS = false };
            search.RefreshCandidates();
            foreach (HealthComponent victim in search.GetResults().Where(h => h && h.healthComponent).Select(h => h.healthComponent).Distinct())
            {
                DamageInfo hit = new DamageInfo { attacker = marker.Owner, inflictor = marker.gameObject, position = victim.body ? victim.body.corePosition : victim.transform.position,
                    damage = (owner ? owner.damage : marker.Damage) * ConfigManager.Get(shockDamage) / 100, crit = ConfigManager.Get(shockCrit) && (owner ? owner.RollCrit() : Util.CheckRoll(marker.Crit, marker.Master)), procCoefficient = 1, damageType = DamageType.Generic };
                hit.damageType.damageSource = DamageSource.Special;
                victim.TakeDamage(hit);
                if (!hit.rejected)
                {
                    Shock(victim, ConfigManager.Get(shockDuration), ConfigManager.Get(shockSlow));
                    if (hit.damage > 0 && GlobalEventManager.instance)
                    {
                        GlobalEventManager.instance.OnHitEnemy(hit, victim.gameObject);
                        GlobalEventManager.instance.OnHitAll(hit, victim.gameObject);
                    }
                }
            }
            GameObject effect = Prefab(Read(__instance, "shockEffectPrefab"));
            if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = marker.transform.position, scale = marker.EffectiveRadius() }, true);
            return false;
        }
        /// <summary>
        /// Resupply is available only with at least one whole use of energy; the .0001 tolerance
        /// makes .9999 count as a full use.
        /// </summary>
        static bool BeforeResupplyAvailable(EntityState __instance, Interactor activator, ref Interactability __result)
        {
            BeaconMarker marker = Beacon(__instance); if (!marker || marker.Options.Kind != 2) return true;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            GenericEnergyComponent energy = marker.GetComponent<GenericEnergyComponent>();
            __result = body && energy ? energy.energy + .0001f < 1 ? Interactability.ConditionsNotMet : Interactability.Available : Interactability.Disabled;
            return false;
        }
        /// <summary>
        /// Beacon skills and the beacon setup skill are left alone unless beacons may be
        /// resupplied.
        /// </summary>
        static void Restock(GenericSkill skill)
        {
            if (!skill) return;
            if (!ConfigManager.Get(resupplyBeacons) && (beaconDefs.ContainsKey(skill.baseSkill) ||
                skill.baseSkill.activationState.stateType == State("SetupSupplyDrop"))) return;
            skill.Reset();
        }
        /// <summary>
        /// Server-side use of the resupply beacon: spend one use, restock equipment and the chosen
        /// skills, optionally reset both beacon slots and their stage use counts, grant barrier,
        /// and destroy the beacon when it cannot recharge and is empty.
        /// </summary>
        static bool BeforeResupply(EntityState __instance, Interactor activator)
        {
            BeaconMarker marker = Beacon(__instance); if (!marker || marker.Options.Kind != 2) return true;
            if (!NetworkServer.active || !activator) return false;
            CharacterBody body = activator.GetComponent<CharacterBody>();
            GenericEnergyComponent energy = marker.GetComponent<GenericEnergyComponent>();
            if (!body || !energy || energy.energy + .0001f < 1) return false;
            energy.TakeEnergy(1);
            if (ConfigManager.Get(rechargeEquipment) && body.inventory) body.inventory.RestockActiveEquipmentCharges((int)Math.Max(1, Number(body.equipmentSlot, "maxStock", 1)));
            SkillLocator locator = body.skillLocator;
            if (locator)
            {
                if (ConfigManager.Get(rechargePrimary)) Restock(locator.primary);
                if (ConfigManager.Get(rechargeSecondary)) Restock(locator.secondary);
                if (ConfigManager.Get(rechargeUtility)) Restock(locator.utility);
                if (ConfigManager.Get(rechargeSpecial)) Restock(locator.special);
                if (ConfigManager.Get(rechargeSpecial) && ConfigManager.Get(resupplyBeacons) && body.GetComponent<CaptainSupplyDropController>() is CaptainSupplyDropController captain)
                {
                    Restock(captain.supplyDrop1Skill); Restock(captain.supplyDrop2Skill); bodies.GetOrCreateValue(body).Uses.Clear();
                }
            }
            if (body.healthComponent) body.healthComponent.AddBarrierAuthority(body.healthComponent.fullHealth * ConfigManager.Get(barrier) / 100f);
            if (!ConfigManager.Get(rechargeUses) && energy.energy < 1) NetworkServer.Destroy(marker.gameObject);
            return false;
        }

        /// <summary>
        /// Shows two cloned special-skill icons bound to the two beacon slots above the special
        /// icon, hiding them for other survivors or when disabled. The clones ignore layout so the
        /// icon row is not rearranged.
        /// </summary>
        static void AfterHudUpdate(HUD __instance)
        {
            CharacterBody body = __instance.targetBodyObject ? __instance.targetBodyObject.GetComponent<CharacterBody>() : null;
            BeaconHud hud = __instance.GetComponent<BeaconHud>();
            if (!IsCaptain(body) || !ConfigManager.Get(showBeaconIndicators))
            {
                if (hud)
                    foreach (SkillIcon icon in hud.Icons)
                        if (icon) icon.gameObject.SetActive(false);
                return;
            }
            if (__instance.skillIcons == null || __instance.skillIcons.Length < 4 || !__instance.skillIcons[3]) return;
            CaptainSupplyDropController drop = body.GetComponent<CaptainSupplyDropController>(); if (!drop) return;
            if (!hud) hud = __instance.gameObject.AddComponent<BeaconHud>();
            GenericSkill[] skills = new[] { drop.supplyDrop1Skill, drop.supplyDrop2Skill };
            for (int i = 0; i < skills.Length; i++)
            {
                bool active = skills[i] && beaconDefs.ContainsKey(skills[i].baseSkill);
                SkillIcon icon = hud.Icons[i];
                if (!icon && active)
                {
                    SkillIcon template = __instance.skillIcons[3];
                    GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                    clone.name = "MELREVEXCaptainBeacon" + (i + 1);
                    StripBeaconBindings(clone);
                    icon = hud.Icons[i] = clone.GetComponent<SkillIcon>();
                    Type layoutType = ReflectionTools.TypeByName("UnityEngine.UI.LayoutElement");
                    if (layoutType != null)
                    {
                        Component layout = clone.GetComponent(layoutType) ?? clone.AddComponent(layoutType);
                        SetValue(layout, "ignoreLayout", true);
                    }
                }
                if (!icon) continue;
                icon.gameObject.SetActive(active);
                PositionBeaconHudIcon(icon, __instance.skillIcons[3], i);
                icon.targetSkill = skills[i]; icon.targetSkillSlot = i == 0 ? SkillSlot.Primary : SkillSlot.Secondary;
                icon.playerCharacterMasterController = __instance.skillIcons[3].playerCharacterMasterController;
            }
        }

        /// <summary>
        /// Disables key-binding displays and empties other text on the clone, keeping only the
        /// icon's cooldown and stock labels, and hides children named like bindings or key labels.
        /// </summary>
        static void StripBeaconBindings(GameObject root)
        {
            foreach (InputBindingDisplayController binding in root.GetComponentsInChildren<InputBindingDisplayController>(true))
            {
                binding.enabled = false;
                if (binding.gameObject != root) binding.gameObject.SetActive(false);
            }
            SkillIcon sourceIcon = root.GetComponent<SkillIcon>();
            object cooldownText = Read(sourceIcon, "cooldownText");
            object stockText = Read(sourceIcon, "stockText");
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                string type = component.GetType().Name;
                if (type != "TextMeshProUGUI" && type != "TextMeshPro") continue;
                if (ReferenceEquals(component, cooldownText) || ReferenceEquals(component, stockText)) continue;
                SetValue(component, "text", "");
                if (component.gameObject != root) component.gameObject.SetActive(false);
            }
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child == root.transform || string.IsNullOrEmpty(child.name)) continue;
                if (child.name.IndexOf("Binding", StringComparison.OrdinalIgnoreCase) < 0 &&
                    child.name.IndexOf("KeyLabel", StringComparison.OrdinalIgnoreCase) < 0) continue;
                child.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Places the icon relative to the template's top centre. With a centred pivot and the
        /// default offsets (−20, 80), the first icon sits 52 to the left and the second 12 to the
        /// right, 80 above the top edge, at 65% of the template's scale.
        /// </summary>
        static void PositionBeaconHudIcon(SkillIcon icon, SkillIcon template, int index)
        {
            RectTransform rect = icon.GetComponent<RectTransform>();
            RectTransform templateRect = template.GetComponent<RectTransform>();
            if (!rect || !templateRect) return;
            rect.anchorMin = templateRect.anchorMin;
            rect.anchorMax = templateRect.anchorMax;
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = templateRect.anchoredPosition + new Vector2(
                (.5f - templateRect.pivot.x) * templateRect.rect.width + ConfigManager.Get(indicatorOffsetX) + (index == 0 ? -32f : 32f),
                (1f - templateRect.pivot.y) * templateRect.rect.height + ConfigManager.Get(indicatorOffsetY));
            rect.localScale = templateRect.localScale * .65f;
        }

        /// <summary>
        /// While the body is in the placement state, shows icons for the two beacons 240 units
        /// either side of the crosshair centre; __0 is the body argument taken by position.
        /// </summary>
        static void AfterBeaconCrosshair(CrosshairManager __instance, CharacterBody __0)
        {
            CrosshairController crosshair = __instance.crosshairController;
            if (!crosshair) return;
            BeaconHud hud = crosshair.GetComponent<BeaconHud>();
            bool placing = ConfigManager.Get(showBeaconSelectionIndicators) && IsCaptain(__0) && __0.GetComponents<EntityStateMachine>().Any(m => m.state?.GetType() == State("SetupSupplyDrop"));
            if (!placing)
            {
                if (hud)
                    foreach (SkillIcon icon in hud.Icons)
                        if (icon) icon.gameObject.SetActive(false);
                return;
            }
            HUD playerHud = __instance.cameraRigController ? __instance.cameraRigController.hud : null;
            if (playerHud == null || playerHud.skillIcons == null || playerHud.skillIcons.Length < 4 || !playerHud.skillIcons[3]) return;
            CaptainSupplyDropController drop = __0.GetComponent<CaptainSupplyDropController>(); if (!drop) return;
            if (!hud) hud = crosshair.gameObject.AddComponent<BeaconHud>();
            GenericSkill[] skills = new[] { drop.supplyDrop1Skill, drop.supplyDrop2Skill };
            for (int i = 0; i < skills.Length; i++)
            {
                bool active = skills[i] && beaconDefs.ContainsKey(skills[i].baseSkill);
                SkillIcon icon = hud.Icons[i];
                if (!icon && active)
                {
                    GameObject clone = UnityEngine.Object.Instantiate(playerHud.skillIcons[3].gameObject, crosshair.transform);
                    clone.name = "MELREVEXCaptainBeaconSelection" + (i + 1);
                    StripBeaconBindings(clone);
                    icon = hud.Icons[i] = clone.GetComponent<SkillIcon>();
                    RectTransform rect = clone.GetComponent<RectTransform>();
                    if (rect) { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f); rect.anchoredPosition = new Vector2(i == 0 ? -240 : 240, 0); rect.localScale = new Vector3(1, 1, 1); }
                }
                if (!icon) continue; icon.gameObject.SetActive(active); icon.targetSkill = skills[i];
                icon.targetSkillSlot = i == 0 ? SkillSlot.Primary : SkillSlot.Secondary;
                icon.playerCharacterMasterController = playerHud.skillIcons[3].playerCharacterMasterController;
            }
        }

        /// <summary>
        /// Only support and shocking beacons get a range circle. Support uses the native ward's
        /// indicator; shocking clones the heal zone's indicator with blue-tinted material copies.
        /// The scale is divided by the beacon's world scale so the circle's world radius equals the
        /// effective radius.
        /// </summary>
        static void UpdateRangeCircle(BeaconMarker marker)
        {
            if (!marker.Active || marker.Options.Kind > 1) return; float radius = marker.EffectiveRadius();
            if (marker.Options.Kind == 0 && marker.NativeHealingWard)
            {
                marker.NativeHealingWard.enabled = true; marker.NativeHealingWard.healPoints = 0; marker.NativeHealingWard.healFraction = 0;
                if (NetworkServer.active) marker.NativeHealingWard.Networkradius = radius;
                if (marker.NativeHealingWard.rangeIndicator) { marker.NativeHealingWard.rangeIndicator.gameObject.SetActive(true); return; }
            }
            if (marker.Options.Kind == 0) return;
            if (!marker.RangeVisual)
            {
                GameObject prefab = Prefab(Read(EntityStateCatalog.InstantiateState(DropState("HealZoneMainState")), "healZonePrefab"));
                HealingWard ward = prefab ? prefab.GetComponent<HealingWard>() : null; Transform sample = ward ? ward.rangeIndicator : null;
                if (!sample) return;
                marker.RangeVisual = UnityEngine.Object.Instantiate(sample.gameObject, marker.transform);
                marker.RangeVisual.name = "MELREVEXBeaconRange"; marker.RangeVisual.transform.localPosition = sample.localPosition;
                marker.RangeVisual.transform.localRotation = sample.localRotation; marker.RangeVisual.SetActive(true);
                if (marker.Options.Kind == 1)
                {
                    foreach (Renderer renderer in marker.RangeVisual.GetComponentsInChildren<Renderer>(true))
                    {
                        renderer.enabled = true;
                        if (!renderer.sharedMaterial) continue;
                        Material material = new Material(renderer.sharedMaterial); marker.RangeMaterials.Add(material);
                        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(.3f, .7f, 1, material.GetColor("_TintColor").a));
                        if (material.HasProperty("_Color")) material.SetColor("_Color", new Color(.3f, .7f, 1, material.GetColor("_Color").a));
                        renderer.sharedMaterial = material;
                    }
                }
            }
            Vector3 scale = marker.transform.lossyScale;
            marker.RangeVisual.transform.localScale = new Vector3(radius / Math.Max(.001f, Math.Abs(scale.x)), radius / Math.Max(.001f, Math.Abs(scale.y)), radius / Math.Max(.001f, Math.Abs(scale.z)));
        }

        /// <summary>
        /// Pulses evenly spaced across the duration, stacks + 1 intervals and at most stacks
        /// pulses. With duration 30 and 2 stacks, 1 pulse is due from age 10 and 2 from age 20
        /// onward.
        /// </summary>
        internal static int DaisyPulsesDue(float age, float duration, int stacks)
        {
            if (stacks <= 0) return 0;
            return Math.Min(stacks, Math.Max(0, (int)(Mathf.Clamp01(age / Math.Max(.001f, duration)) * (stacks + 1))));
        }

        /// <summary>
        /// Server-side Lepton Daisy pulses for holdout beacons, using the item count summed over
        /// the beacon team's masters. Pulses due but not yet fired are spawned in order.
        /// </summary>
        static void UpdateBeaconDaisy(BeaconMarker marker)
        {
            if (!NetworkServer.active || !ConfigManager.Get(holdouts)) return;
            int stacks = 0;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                if (master && master.teamIndex == marker.Team && master.inventory) stacks += master.inventory.GetItemCountEffective(RoR2Content.Items.TPHealingNova);
            float duration = ConfigManager.Get(marker.Options.Duration), age = marker.ActiveAge();
            if (duration <= 0)
            {
                // Captain's beacon can persist indefinitely. Repeat teleporter's
                // cadence locally, calculated from active time and reset every minute.
                int cycle = (int)(age / 60);
                if (cycle != marker.DaisyCycle) { marker.DaisyCycle = cycle; marker.DaisyPulses = 0; }
                age -= cycle * 60;
                duration = 60;
            }
            int due = DaisyPulsesDue(age, duration, stacks);
            while (marker.DaisyPulses < due)
            {
                marker.DaisyPulses++;
                object pulse = EntityStateCatalog.InstantiateState(typeof(EntityState).Assembly.GetType("EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain"));
                GameObject prefab = Prefab(Read(pulse, "pulsePrefab"));
                if (prefab && marker.Holdout)
                {
                    SetValue(marker.Holdout, "currentRadius", marker.EffectiveRadius());
                    GameObject attached = UnityEngine.Object.Instantiate(prefab, marker.transform.position, Quaternion.identity, marker.transform);
                    TeamFilter filter = attached.GetComponent<TeamFilter>(); if (filter) filter.teamIndex = marker.Team;
                    NetworkServer.Spawn(attached);
                }
                else
                {
                    if (!marker.WarnedDaisy)
                    {
                        marker.WarnedDaisy = true;
                        Log.Warning("Captain: native Lepton Daisy pulse unavailable; applying its healing directly.");
                    }
                    foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                        if (body && body.healthComponent && body.healthComponent.alive && TeamComponent.GetObjectTeam(body.gameObject) == marker.Team &&
                            Vector3.Distance(body.corePosition, marker.transform.position) <= marker.EffectiveRadius())
                            body.healthComponent.Heal(body.healthComponent.fullHealth * .5f, default, true);
                }
            }
        }

        /// <summary>
        /// Per-tick bookkeeping for this survivor's beacons: clear the cancel hold once the key is
        /// up, match each beacon slot's bonus stock to the special's, reset uses and both slots on
        /// a new stage, and mirror the first slot onto the second when unlimited beacons share a
        /// cooldown.
        /// </summary>
        static void AfterSupplyTick(CaptainSupplyDropController __instance)
        {
            CharacterBody body = __instance.GetComponent<CharacterBody>(); if (!IsCaptain(body) || !profiles.ContainsKey(5)) return;
            InputBankTest input = body.GetComponent<InputBankTest>(); if (!input || !input.skill4.down) bodies.GetOrCreateValue(body).BeaconCancelHeld = false;
            int special = SpecialBonus(body);
            foreach (GenericSkill skill in new[] { __instance.supplyDrop1Skill, __instance.supplyDrop2Skill }) if (skill && beaconDefs.ContainsKey(skill.baseSkill) && skill.bonusStockFromBody != special) skill.SetBonusStockFromBody(special);
            BodyData data = bodies.GetOrCreateValue(body); if (data.Stage != Stage.instance) { data.Stage = Stage.instance; data.Uses.Clear(); if (__instance.supplyDrop1Skill) __instance.supplyDrop1Skill.Reset(); if (__instance.supplyDrop2Skill) __instance.supplyDrop2Skill.Reset(); }
            if (ConfigManager.Get(sharedCooldown) && ConfigManager.Get(stageLimit) == 0 && __instance.supplyDrop1Skill && __instance.supplyDrop2Skill && beaconDefs.ContainsKey(__instance.supplyDrop1Skill.baseSkill) && beaconDefs.ContainsKey(__instance.supplyDrop2Skill.baseSkill))
            {
                __instance.supplyDrop2Skill.stock = __instance.supplyDrop1Skill.stock; __instance.supplyDrop2Skill.rechargeStopwatch = __instance.supplyDrop1Skill.rechargeStopwatch;
            }
        }
        /// <summary>
        /// Replaces the game's override update for beacon slots: the used-up override is removed
        /// when present and the original method is skipped, so beacons are gated by stock and
        /// limits instead.
        /// </summary>
        static bool BeforeSupplyOverrides(CaptainSupplyDropController __instance)
        {
            if (!IsCaptain(__instance.GetComponent<CharacterBody>()) || !profiles.ContainsKey(5)) return true;
            foreach (GenericSkill skill in new[] { __instance.supplyDrop1Skill, __instance.supplyDrop2Skill }) if (skill && beaconDefs.ContainsKey(skill.baseSkill) && __instance.usedUpSkillDef) skill.UnsetSkillOverride(__instance, __instance.usedUpSkillDef, GenericSkill.SkillOverridePriority.Contextual);
            return false;
        }
        /// <summary>
        /// Counts a use on the slot. Unlimited shared beacons copy the second slot's stock and
        /// timer back to the first; limited shared beacons start the common cooldown from the
        /// slot's final recharge interval.
        /// </summary>
        static void BeaconUsed(CharacterBody body, GenericSkill slot)
        {
            if (!slot || !beaconDefs.ContainsKey(slot.baseSkill)) return; BodyData data = bodies.GetOrCreateValue(body);
            data.Uses[slot] = data.Uses.TryGetValue(slot, out int used) ? used + 1 : 1;
            CaptainSupplyDropController drop = body.GetComponent<CaptainSupplyDropController>();
            if (ConfigManager.Get(sharedCooldown) && ConfigManager.Get(stageLimit) == 0 && drop && drop.supplyDrop1Skill && slot == drop.supplyDrop2Skill)
            {
                drop.supplyDrop1Skill.stock = slot.stock;
                drop.supplyDrop1Skill.rechargeStopwatch = slot.rechargeStopwatch;
            }
            if (ConfigManager.Get(sharedCooldown) && ConfigManager.Get(stageLimit) > 0) data.BeaconReady = Time.fixedTime + slot.CalculateFinalRechargeInterval();
        }
        /// <summary>
        /// Maximum active beacons: 0 means int.MaxValue; otherwise with 3 and a special bonus of 1
        /// it is 4 when extra stocks count, else 3.
        /// </summary>
        static void AfterBeaconLimit(CharacterMaster __instance, DeployableSlot slot, ref int __result)
        {
            if (slot != DeployableSlot.CaptainSupplyDrop || !IsCaptain(__instance.GetBody())) return; int maximum = ConfigManager.Get(beaconMaximum);
            if (maximum == 0) __result = int.MaxValue; else __result = maximum + (ConfigManager.Get(extraMaximum) ? Math.Max(0, SpecialBonus(__instance.GetBody())) : 0);
        }
        /// <summary>
        /// Uses the skill locator's specialBonusStockSkill when it exists, else the special slot;
        /// never negative.
        /// </summary>
        static int SpecialBonus(CharacterBody body)
        {
            if (!body || !body.skillLocator) return 0; GenericSkill special = Read(body.skillLocator, "specialBonusStockSkill") as GenericSkill;
            if (!special) special = body.skillLocator.special; return special ? Math.Max(0, special.bonusStockFromBody) : 0;
        }
        /// <summary>
        /// Rounds up: cost 25 at 50% becomes 13, 100% gives 0, 0% leaves 25.
        /// </summary>
        internal static int DiscountCost(int cost, float percent) => Math.Max(0, (int)Math.Ceiling(cost * (1 - percent / 100d)));
        /// <summary>
        /// Server-side completion of a hack. With hack-all it covers every terminal of a multishop;
        /// printers get one free item, other targets are discounted and marked for the Command
        /// roll. With use-on-hack the owner interacts once at zero cost, restoring the cost
        /// afterwards. A beacon past its duration is destroyed after this finished hack.
        /// </summary>
        static void CompleteHack(BeaconMarker marker, PurchaseInteraction target)
        {
            if (!marker || !target || !target.available) return;
            List<PurchaseInteraction> targets = new List<PurchaseInteraction> { target };
            ShopTerminalBehavior terminal = target.GetComponent<ShopTerminalBehavior>(); object shop = Read(terminal, "serverMultiShopController");
            if (ConfigManager.Get(hackAll) && Read(shop, "terminalGameObjects") is IEnumerable sources)
                foreach (GameObject terminalObject in sources) if (terminalObject && terminalObject.GetComponent<PurchaseInteraction>() is PurchaseInteraction candidate && !targets.Contains(candidate)) targets.Add(candidate);
            foreach (PurchaseInteraction purchase in targets)
            {
                if (purchase.GetComponent<HackedPickup>()) continue;
                if (IsPrinter(purchase))
                {
                    CompletePrinterHack(marker, purchase);
                    continue;
                }
                purchase.Networkcost = DiscountCost(purchase.cost, ConfigManager.Get(hackDiscount));
                HackedPickup item = purchase.GetComponent<HackedPickup>() ?? purchase.gameObject.AddComponent<HackedPickup>();
                item.Buyer = OwnerBody(marker)?.master;
            }
            RefreshHackedMultishopPrice(shop);
            if (!IsPrinter(target) && ConfigManager.Get(hackUse) && marker.Owner)
            {
                int original = target.cost; target.Networkcost = 0;
                try
                {
                    Interactor interactor = marker.Owner.GetComponent<Interactor>();
                    if (interactor) interactor.AttemptInteraction(target.gameObject);
                }
                finally { if (target) target.Networkcost = original; }
            }
            object unlock = EntityStateCatalog.InstantiateState(DropState("UnlockTargetState"));
            GameObject effect = Prefab(Read(unlock, "unlockEffectPrefab"));
            if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = target.transform.position }, true);
            float duration = ConfigManager.Get(marker.Options.Duration);
            if (duration > 0 && marker.ActiveAge() >= duration) NetworkServer.Destroy(marker.gameObject);
        }

        /// <summary>
        /// Sets the multishop's cost only when every terminal is hacked and all share one cost.
        /// </summary>
        static void RefreshHackedMultishopPrice(object multishop)
        {
            if (!(Read(multishop, "terminalGameObjects") is IEnumerable terminalObjects))
                return;
            List<PurchaseInteraction> terminals = new List<PurchaseInteraction>();
            foreach (GameObject terminalObject in terminalObjects)
                if (terminalObject && terminalObject.GetComponent<PurchaseInteraction>() is PurchaseInteraction terminal)
                    terminals.Add(terminal);
            if (terminals.Count == 0 || terminals.Any(
                    purchase => !purchase.GetComponent<HackedPickup>()))
                return;
            int originalCost = terminals[0].cost;
            if (terminals.Any(purchase => purchase.cost != originalCost))
                return;
            SetValue(multishop, "Networkcost", originalCost);
        }

        /// <summary>
        /// An expired beacon stays while it is finishing a hack: age 31 of 30 expires unless
        /// hacking, and a duration of 0 never expires.
        /// </summary>
        internal static bool BeaconShouldExpire(float age, float duration, bool finishingHack) =>
            BeaconExpired(age, duration) && !finishingHack;
        internal static bool BeaconExpired(float age, float duration) => duration > 0 && age >= duration;
        /// <summary>
        /// An expired hacking beacon stops looking for new targets and is destroyed on the server;
        /// the in-progress and unlock states are not affected, so a running hack can finish.
        /// </summary>
        static bool BeforeHackingScan(EntityState __instance)
        {
            BeaconMarker marker = Beacon(__instance);
            if (marker && marker.Active && marker.Options.Enabled.Value && BeaconExpired(marker.ActiveAge(), ConfigManager.Get(marker.Options.Duration)))
            {
                if (NetworkServer.active) NetworkServer.Destroy(marker.gameObject);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Printers become valid targets only when enabled and still available; anything already
        /// hacked is refused.
        /// </summary>
        static void AfterHackTarget(PurchaseInteraction purchaseInteraction, ref bool __result)
        {
            if (!purchaseInteraction) return;
            if (IsPrinter(purchaseInteraction)) __result = ConfigManager.Get(hackPrinters) && purchaseInteraction.available;
            if (purchaseInteraction.GetComponent<HackedPickup>()) __result = false;
        }

        /// <summary>
        /// A printer here is a shop terminal with a state machine whose main or current state is in
        /// the duplicator namespace.
        /// </summary>
        static bool IsPrinter(PurchaseInteraction purchase) => purchase && purchase.GetComponent<ShopTerminalBehavior>() is ShopTerminalBehavior &&
            purchase.GetComponents<EntityStateMachine>().Any(m => m.mainStateType.stateType?.Namespace == "EntityStates.Duplicator" ||
            m.state?.GetType().Namespace == "EntityStates.Duplicator");

        /// <summary>
        /// Tier comes from the printer's current item when it has one, otherwise from the
        /// terminal's itemTier. Tier 2 counts 2, tier 3 and boss tiers (including void ones) count
        /// 3, everything else 1.
        /// </summary>
        static int PrinterRarityMultiplier(ShopTerminalBehavior terminal)
        {
            string tier = Read(terminal, "itemTier")?.ToString();
            object pickup = ReflectionTools.Method(typeof(ShopTerminalBehavior), "CurrentPickup", Type.EmptyTypes)?.Invoke(terminal, null);
            if (Read(pickup, "pickupIndex") is PickupIndex index)
            {
                PickupDef definition = PickupCatalog.GetPickupDef(index);
                if (definition != null && definition.itemIndex != ItemIndex.None)
                {
                    ItemDef item = ItemCatalog.GetItemDef(definition.itemIndex);
                    if (item) tier = item.tier.ToString();
                }
            }
            return tier == "Tier2" || tier == "VoidTier2" ? 2 : tier == "Tier3" || tier == "Boss" || tier == "VoidTier3" || tier == "VoidBoss" ? 3 : 1;
        }

        static float PrinterHackDuration(PurchaseInteraction purchase) => Math.Max(0.001f,
            ConfigManager.Get(hackSpeed) * 2 * PrinterRarityMultiplier(purchase.GetComponent<ShopTerminalBehavior>()));

        /// <summary>
        /// Drops exactly one item by temporarily setting dropAmount and debt to 1 inside a drop
        /// context, so the Command roll applies. The original values are restored even on failure,
        /// then the printer is disabled or its purchased flag restored.
        /// </summary>
        static void CompletePrinterHack(BeaconMarker marker, PurchaseInteraction purchase)
        {
            ShopTerminalBehavior terminal = purchase.GetComponent<ShopTerminalBehavior>();
            if (!terminal || !ConfigManager.Get(hackPrinters) || purchase.GetComponent<HackedPickup>()) return;
            HackedPickup item = purchase.gameObject.AddComponent<HackedPickup>(); item.Buyer = OwnerBody(marker)?.master;
            object amount = Read(terminal, "dropAmount"), debt = Read(terminal, "debt"), purchased = Read(terminal, "hasBeenPurchased");
            BeginDrop(purchase.gameObject, out DropContext context);
            try
            {
                SetValue(terminal, "dropAmount", 1); SetValue(terminal, "debt", 1);
                MethodInfo drop = typeof(ShopTerminalBehavior).GetMethod("DropPickup", new[] { typeof(bool) });
                if (drop != null) drop.Invoke(terminal, new object[] { true });
                else typeof(ShopTerminalBehavior).GetMethod("DropPickup", Type.EmptyTypes).Invoke(terminal, null);
            }
            finally
            {
                if (amount != null) SetValue(terminal, "dropAmount", amount);
                if (debt != null) SetValue(terminal, "debt", debt);
                AfterHackedDrop(context, null);
            }
            if (ConfigManager.Get(breakHackedPrinters)) { terminal.SetNoPickup(); purchase.SetAvailable(false); }
            else if (purchased is bool bought) terminal.SetHasBeenPurchased(bought);
        }

        static void BeforeHackedChest(ChestBehavior __instance, out DropContext __state) => BeginDrop(__instance.gameObject, out __state);
        static void BeforeHackedTerminal(ShopTerminalBehavior __instance, out DropContext __state) => BeginDrop(__instance.gameObject, out __state);
        /// <summary>
        /// Finds a hacked marker on the object or a parent, rolls its Command chance once, and
        /// makes it the current drop; the previous drop is kept for the finalizer.
        /// </summary>
        static void BeginDrop(GameObject go, out DropContext scope)
        {
            scope = new DropContext { Previous = activeDrop };
            HackedPickup marker = go.GetComponent<HackedPickup>() ?? go.GetComponentInParent<HackedPickup>();
            if (!marker) return;
            if (!marker.Rolled) { marker.Rolled = true; marker.Command = Util.CheckRoll(ConfigManager.Get(hackCommand), marker.Buyer); }
            activeDrop = marker;
        }
        static Exception AfterHackedDrop(DropContext __state, Exception __exception) { if (__state != null) activeDrop = __state.Previous; return __exception; }
        /// <summary>
        /// For item pickups from a drop that rolled Command, adds the Command artifact flag. The
        /// struct is boxed so the reflection helpers can read and write its fields, then unboxed
        /// back into the ref parameter; both a direct pickupIndex and a nested pickup are handled.
        /// </summary>
        static void BeforeHackedDroplet(ref GenericPickupController.CreatePickupInfo pickupInfo)
        {
            if (!activeDrop || !activeDrop.Command) return;
            object raw = pickupInfo;
            object pickupObject = Read(raw, "pickupIndex") ?? Read(Read(raw, "pickup"), "pickupIndex");
            if (!(pickupObject is PickupIndex pickup)) return;
            PickupDef definition = PickupCatalog.GetPickupDef(pickup);
            if (definition == null || definition.itemIndex == ItemIndex.None) return;
            if (!Enum.TryParse("Command", out GenericPickupController.PickupArtifactFlag command)) return;
            object state = Read(raw, "artifactFlag");
            SetValue(raw, "artifactFlag", (GenericPickupController.PickupArtifactFlag)(Convert.ToInt32(state) | Convert.ToInt32(command)));
            pickupInfo = (GenericPickupController.CreatePickupInfo)raw;
        }

        /// <summary>
        /// Builds the skill text from current settings on each call; indices 0 to 4 have their own
        /// wording and anything else gets the beacon text.
        /// </summary>
        static string Description(Profile p)
        {
            SurvivorSettings.Skill s = p.Skill;
            string damage = s.Damage == null ? "" : SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(s.Damage)) + "% damage");
            if (p.Index == 0) return s.AgileText + "Fire a blast of pellets that deals " + SurvivorSettings.Damage(ConfigManager.Get(p.Pellets) + "x" + SurvivorSettings.Number(ConfigManager.Get(s.Damage)) + "% damage") + (rework.Value ? ". Hold to fire repeatedly." : ". Charging the attack narrows the spread.");
            if (p.Index == 1) return s.AgileText + "Charge a blast of pellets for " + SurvivorSettings.Damage(ConfigManager.Get(p.Pellets) + "x" + SurvivorSettings.Number(ConfigManager.Get(s.Damage)) + "–" + SurvivorSettings.Number(ConfigManager.Get(p.FullDamage)) + "% damage") + ". Charging the attack narrows the spread" + (ConfigManager.Get(p.NoFalloff) ? " and removes damage falloff at full charge." : ".");
            if (p.Index == 2) return s.AgileText + "<style=cIsUtility>Shocking.</style> Fire a fast tazer that deals " + damage + (ConfigManager.Get(tazerBounces) > 0 ? " and bounces to up to <style=cIsUtility>" + ConfigManager.Get(tazerBounces) + "</style> additional enemies" : "") + (ConfigManager.Get(tazerSlow) ? ", <style=cIsUtility>slowing</style> them." : ".");
            if (p.Index == 3) return s.AgileText + "<style=cIsUtility>Stunning.</style> Call down <style=cIsUtility>" + ConfigManager.Get(probes) + "</style> orbital probes, each dealing " + damage + ".";
            if (p.Index == 4) return s.AgileText + "<style=cIsUtility>Stunning.</style> Request a kinetic strike from the UES Safe Travels. After <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(diabloDelay)) + " seconds</style>, it deals " + damage + (ConfigManager.Get(friendlyFire) ? ". <style=cIsHealth>Can damage allies.</style>" : ".");
            return "Request a Supply Beacon" + (ConfigManager.Get(holdouts) ? " that acts as a <style=cIsUtility>Holdout Beacon</style>" : "") + ". Can be requested" + (ConfigManager.Get(stageLimit) == 0 ? " repeatedly." : " <style=cIsUtility>" + ConfigManager.Get(stageLimit) + "</style> times per stage.");
        }

        /// <summary>
        /// Per-kind beacon text, with the hacking notes, support bonuses that are non-zero, the
        /// holdout prefix and the duration when limited.
        /// </summary>
        static string BeaconDescription(BeaconOptions option)
        {
            string text = option.Kind == 0 ? "Heal all nearby allies for <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(supportHeal)) + "% of their maximum health</style> every second." :
                option.Kind == 1 ? "<style=cIsUtility>Shock</style> nearby enemies every <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(shockInterval)) + " seconds</style>, dealing " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(shockDamage)) + "% damage") + "." :
                option.Kind == 2 ? "Recharge allies' equipment and skills when used, granting <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(barrier)) + "% temporary barrier</style>." :
                "Hack nearby purchasable interactables, reducing their cost by <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(hackDiscount)) + "%</style>.";
            if (option.Kind == 3) text += " Its lifetime continues while hacking, but it will finish its current hack before expiring.";
            if (option.Kind == 3 && ConfigManager.Get(hackCommand) > 0) text += " Items from hacked interactables have a <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(hackCommand)) + "% chance</style> to become a <style=cIsUtility>Command Essence</style> of the same rarity.";
            if (option.Kind == 0)
            {
                var bonuses = new List<string>(); if (ConfigManager.Get(supportAttack) != 0) bonuses.Add("<style=cIsDamage>" + SurvivorSettings.Number(ConfigManager.Get(supportAttack)) + "% attack speed</style>");
                if (ConfigManager.Get(supportArmour) != 0) bonuses.Add("<style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(supportArmour)) + " armour</style>");
                if (ConfigManager.Get(supportDamage) != 0) bonuses.Add(SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get(supportDamage)) + "% damage"));
                if (bonuses.Count > 0) text += " Also grants " + string.Join(" and ", bonuses) + ".";
            }
            return (ConfigManager.Get(holdouts) ? "<style=cIsUtility>Holdout Beacon.</style> " : "") + text + (ConfigManager.Get(option.Duration) > 0 ? " Lasts <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(option.Duration)) + " seconds</style>." : "");
        }

        /// <summary>
        /// Each line starts with a newline, so the result can be appended after existing stats.
        /// </summary>
        static string Extra(Profile p)
        {
            StringBuilder text = new StringBuilder(); Action<string, string> add = (name, value) => text.Append("\n").Append(name).Append(": <style=cIsUtility>").Append(value).Append("</style>");
            if (p.Skill.Radius != null) add("Radius", SurvivorSettings.Number(ConfigManager.Get(p.Skill.Radius)) + "m");
            if (p.Skill.ProjectileSpeed != null) add("Projectile Speed", SurvivorSettings.Number(ConfigManager.Get(p.Skill.ProjectileSpeed)) + "m/s");
            if (p.Index == 1) { add("Min Charge Time", SurvivorSettings.Number(ConfigManager.Get(p.MinCharge)) + "s"); add("Max Charge Time", SurvivorSettings.Number(ConfigManager.Get(p.MaxCharge)) + "s"); }
            if (p.Index == 2) { add("Shock Duration", SurvivorSettings.Number(ConfigManager.Get(tazerShock)) + "s"); add("Bounce Range", SurvivorSettings.Number(ConfigManager.Get(tazerRange)) + "m"); }
            if (p.Index == 5) { add("Radius", SurvivorSettings.Number(ConfigManager.Get(beaconRadius)) + "m"); add("Impact Damage", SurvivorSettings.Number(ConfigManager.Get(beaconDamage)) + "%"); add("Active Beacons", ConfigManager.Get(beaconMaximum) == 0 ? "Unlimited" : ConfigManager.Get(beaconMaximum).ToString()); }
            return text.ToString();
        }

        static string BeaconExtra(BeaconOptions option) => "\nRadius: <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(beaconRadius)) + "m</style>" +
            (option.Kind == 0 ? "\nBuff Decay: <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(supportDecay)) + "s</style>" : option.Kind == 2 ? "\nUses: <style=cIsUtility>" + ConfigManager.Get(resupplyUses) + "</style>" : "");

        /// <summary>
        /// Content provider run during content loading. It creates the charged-shotgun definition,
        /// its extra state machine and the custom state types, the support buff, and disabled
        /// holdout controllers on enabled beacon prefabs, then hands them over in
        /// GenerateContentPackAsync.
        /// </summary>
        sealed class CaptainContent : IContentPackProvider
        {
            readonly ContentPack content = new ContentPack();
            public string identifier => "quameTia.sybeVia.Captain";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Captain/CaptainBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                if (switches[Names[0]].Value && switches[Names[1]].Value && rework.Value)
                {
                    // The clone starts from the vanilla charge skill and is added as a variant to
                    // the family that holds the tazer.
                    SkillDef skill = AllSkills().First(d => d.activationState.stateType == State("ChargeCaptainShotgun"));
                    chargedDef = UnityEngine.Object.Instantiate(skill); chargedDef.name = chargedDef.skillName = "MELREVEXChargedShotgun";
                    chargedDef.skillNameToken = "MELREVEX_CAPTAIN_CHARGED_NAME"; chargedDef.skillDescriptionToken = "MELREVEX_CAPTAIN_CHARGED_DESCRIPTION";
                    chargedDef.activationState = new SerializableEntityStateType(typeof(ChargedShotgunState));
                    chargedDef.baseRechargeInterval = 2; chargedDef.requiredStock = chargedDef.stockToConsume = chargedDef.rechargeStock = chargedDef.baseMaxStock = 1;
                    chargedDef.beginSkillCooldownOnSkillEnd = true; chargedDef.mustKeyPress = true; chargedDef.icon = ChargedIcon(skill.icon);
                    EntityStateMachine machine = prefabBody.gameObject.AddComponent<EntityStateMachine>(); machine.customName = ChargedMachine;
                    machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
                    NetworkStateMachine network = prefabBody.GetComponent<NetworkStateMachine>();
                    // The new machine is appended to the network state machine's list so its
                    // states are networked with the others.
                    if (network) SetValue(network, "stateMachines", (Read(network, "stateMachines") as EntityStateMachine[] ?? Array.Empty<EntityStateMachine>()).Concat(new[] { machine }).ToArray());
                    GenericSkill slot = prefabBody.GetComponents<GenericSkill>().First(s => s.skillFamily && s.skillFamily.variants.Any(v => v.skillDef.activationState.stateType == State("FireTazer")));
                    List<SkillFamily.Variant> variants = slot.skillFamily.variants.ToList(); variants.Add(new SkillFamily.Variant { skillDef = chargedDef });
                    slot.skillFamily.variants = variants.ToArray();
                    LanguageAPI.Add(chargedDef.skillNameToken, "Charged Shotgun"); content.skillDefs.Add(new[] { chargedDef });
                    content.entityStateTypes.Add(new[] { typeof(QuickShotgunState), typeof(ChargedShotgunState), typeof(ChargedShotgunFireState) });
                }
                else if (switches[Names[0]].Value && rework.Value) content.entityStateTypes.Add(new[] { typeof(QuickShotgunState) });
                if (switches[Names[5]].Value)
                {
                    BindBeaconGeneral();
                    if (switches[BeaconNames[0]].Value)
                    {
                        supportBuff = ScriptableObject.CreateInstance<BuffDef>(); supportBuff.name = "MELREVEXCaptainSupport";
                        supportBuff.canStack = false; supportBuff.isDebuff = false; supportBuff.buffColor = new Color(.3f, .85f, .55f);
                        supportBuff.iconSprite = RoR2Content.Buffs.Warbanner ? RoR2Content.Buffs.Warbanner.iconSprite : null;
                        content.buffDefs.Add(new[] { supportBuff });
                    }
                    foreach (SkillDef def in AllSkills())
                    {
                        int index = Array.FindIndex(Calls, n => def.activationState.stateType == State(n));
                        if (index < 0 || !switches[BeaconNames[index]].Value) continue;
                        GameObject prefab = Prefab(Read(EntityStateCatalog.InstantiateState(def.activationState.stateType), "supplyDropPrefab")); if (!prefab) continue;
                        if (!prefab.GetComponent<HoldoutZoneController>()) prefab.AddComponent<HoldoutZoneController>(); ConfigureHoldout(prefab.GetComponent<HoldoutZoneController>(), 60); prefab.GetComponent<HoldoutZoneController>().enabled = false;
                    }
                }
                args.ReportProgress(1); yield break;
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(content, args.output); args.ReportProgress(1); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1); yield break; }
        }

        /// <summary>
        /// StartShot runs before base.OnEnter so the copied and configured values are in place when
        /// the base state fires. Interruption is held at skill priority for the reload window, e.g.
        /// .25 s at attack speed 2.
        /// </summary>
        public sealed class QuickShotgunState : FireCaptainShotgun
        {
            public override void OnEnter() { StartShot(this, 0); base.OnEnter(); }
            public override InterruptPriority GetMinimumInterruptPriority() => fixedAge < Number(shotgunSample, "baseDuration", .5f) / Math.Max(.001f, characterBody.attackSpeed) ? InterruptPriority.PrioritySkill : base.GetMinimumInterruptPriority();
        }

        /// <summary>
        /// Charge state for the charged shot, with charge times from settings and the maximum kept
        /// at least equal to the minimum.
        /// </summary>
        public sealed class ChargedShotgunState : ChargeCaptainShotgun
        {
            bool shotReleased, fullVisual;
            public override void OnEnter()
            {
                Scope scope = new Scope { Previous = activeState };
                try
                {
                    Set(scope, this, "baseMinChargeDuration", ConfigManager.Get(profiles[1].MinCharge));
                    Set(scope, this, "baseChargeDuration", Math.Max(ConfigManager.Get(profiles[1].MinCharge), ConfigManager.Get(profiles[1].MaxCharge)));
                    base.OnEnter();
                }
                finally { EndScope(this, scope, null); }
            }
            /// <summary>
            /// Replaces the base tick without calling it, so fixedAge is advanced here. At full
            /// charge the charge-up effect is swapped for the hold effect once. On the authority, a
            /// release is latched and the shot fires as soon as the minimum time has also passed; a
            /// .3 s minimum at attack speed 1.5 becomes .2 s.
            /// </summary>
            public override void FixedUpdate()
            {
                fixedAge += Time.fixedDeltaTime; characterBody.SetAimTimer(1);
                float attack = Math.Max(.001f, characterBody.attackSpeed);
                float minimum = ConfigManager.Get(profiles[1].MinCharge) / attack;
                float maximum = Math.Max(ConfigManager.Get(profiles[1].MinCharge), ConfigManager.Get(profiles[1].MaxCharge)) / attack;
                if (!fullVisual && fixedAge >= maximum)
                {
                    fullVisual = true;
                    if (Read(this, "chargeupVfxGameObject") is GameObject vanillaVisual) Destroy(vanillaVisual);
                    Transform muzzle = Read(this, "muzzleTransform") as Transform;
                    GameObject chargeVisual = Read(this, "holdChargeVfxPrefab") as GameObject;
                    if (muzzle && chargeVisual) SetValue(this, "holdChargeVfxGameObject", UnityEngine.Object.Instantiate(chargeVisual, muzzle));
                }
                if (!isAuthority) return;
                shotReleased |= !inputBank || !inputBank.skill2.down;
                if (shotReleased && fixedAge >= minimum) outer.SetNextState(new ChargedShotgunFireState { Charge = ChargeFraction(fixedAge, minimum, maximum) });
            }
        }

        /// <summary>
        /// Fire state of the charged shot; Charge is set by the authority and serialized so other
        /// peers fire with the same charge.
        /// </summary>
        public sealed class ChargedShotgunFireState : FireCaptainShotgun
        {
            public float Charge;
            public override void OnEnter() { StartShot(this, 1); base.OnEnter(); }
            public override InterruptPriority GetMinimumInterruptPriority() => fixedAge < Number(shotgunSample, "baseDuration", .5f) / Math.Max(.001f, characterBody.attackSpeed) ? InterruptPriority.PrioritySkill : base.GetMinimumInterruptPriority();
            public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Charge); }
            public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { base.OnDeserialize(reader); Charge = reader.ReadSingle(); }
        }
    }
}
