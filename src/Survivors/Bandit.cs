/*
 * Reworks the Bandit survivor's seven skills through configuration, Harmony patches and game
 * events. Init binds startup toggles and defers to Load, which finds each enabled skill's SkillDef
 * on the Bandit prefab, builds a Profile holding its settings, and patches that skill's entity
 * state along with shared game methods for bullets, blasts, melee overlaps, damage and skill
 * stock. While a patched OnEnter runs, the thread-static active profile and body tell the shared
 * patches which skill is firing; otherwise damage is matched to a profile through damage-type
 * flags, shiv markers or the attacker's skill slots. Lights Out and Desperado kill rewards are
 * tracked per victim with a grace period, and Desperado skull counts persist per master through
 * SkullMemory. Apply runs once at load and again on every settings change.
 */
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using RaldaLio;
using Config;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Tweaks.Survivors
{
    internal static class Bandit
    {
        private const string Root = "Survivors - 03 Bandit";
        /// <summary>
        /// Network message id that the server handler and the client sender must share; NotifyMiss
        /// sends it and NetworkRunner registers OnMiss for it.
        /// </summary>
        private const short MissMessageId = 183;
        /// <summary>
        /// Parallel to States: a profile's Index picks its display name here, its state name in
        /// States, and the per-index branches in Bind, Description, Source and the patches (0 Burst
        /// through 6 Desperado).
        /// </summary>
        private static readonly string[] Names = new[] { "Burst", "Blast", "Serrated Dagger", "Serrated Shiv", "Smoke Bomb", "Lights Out", "Desperado" };
        /// <summary>
        /// Entity state names patched for each skill. Index 4's SkillDef activates ThrowSmokebomb
        /// while StealthMode is patched, and indices 5 and 6 are fire states reached through prep
        /// states; Load and ForState translate between these.
        /// </summary>
        private static readonly string[] States = new[] { "FireShotgun2", "Bandit2FireRifle", "SlashBlade", "Bandit2FireShiv", "StealthMode", "FireSidearmResetRevolver", "FireSidearmSkullRevolver" };
        /// <summary>
        /// Startup toggles keyed by entries of Names; Init binds every one of them before checking
        /// whether the module is enabled.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> switches = new Dictionary<string, ConfigEntry<bool>>();
        private static ConfigEntry<bool> enabled, statsEnabled, ignoreArmour, lunge, resetDeath, resetHit, resetStage, resetFailed, resetMiss;
        private static ConfigEntry<int> pellets, pierces, hitBoxSize, shivHitBoxSize, smokeSpeed, skullDamage;
        private static CharacterBody prefabBody;
        private static SurvivorSettings.Stats stats;
        private static Harmony harmony;
        /// <summary>
        /// Profiles keyed by state name; whether a key exists is how Load and the patches decide if
        /// a skill's changes are on.
        /// </summary>
        private static readonly Dictionary<string, Profile> skills = new Dictionary<string, Profile>();
        /// <summary>
        /// The same profiles keyed by SkillDef, read by the SkillDef stock patches and by
        /// ForDamage's skill-slot fallback.
        /// </summary>
        private static readonly Dictionary<SkillDef, Profile> definitions = new Dictionary<SkillDef, Profile>();
        /// <summary>
        /// Handles of OnEnter methods already patched, so an inherited OnEnter that two state types
        /// resolve to is patched only once.
        /// </summary>
        private static readonly HashSet<RuntimeMethodHandle> entered = new HashSet<RuntimeMethodHandle>();
        /// <summary>
        /// Profile chosen for a DamageInfo in BeforeDamage, so later lookups on the same object,
        /// such as OnDeath's, get that profile after the active scope is gone; weak keys let
        /// entries disappear with the DamageInfo.
        /// </summary>
        private static readonly ConditionalWeakTable<DamageInfo, Profile> damageProfiles = new ConditionalWeakTable<DamageInfo, Profile>();
        /// <summary>
        /// Lunge progress keyed by the Serrated Dagger state instance that started it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Dash> dashes = new ConditionalWeakTable<object, Dash>();
        /// <summary>
        /// Auto-fire readiness per primary skill slot, written by AfterPrimaryEnter and read by
        /// AfterRequired.
        /// </summary>
        private static readonly ConditionalWeakTable<GenericSkill, PrimaryTiming> primaryTimings = new ConditionalWeakTable<GenericSkill, PrimaryTiming>();
        private static GameObject shivPrefab;
        private static ConfigEntry<float> lungeDistance, lungeDuration;
        private static bool serverRegistered;
        /// <summary>
        /// The EntityState isAuthority property found by reflection; when null, the authority
        /// checks that read it are skipped and treated as authority.
        /// </summary>
        private static System.Reflection.PropertyInfo stateAuthority;
        private static System.Reflection.MethodInfo addDisplacement;
        /// <summary>
        /// Every live SkullMemory, kept current by its Awake and OnDestroy, so OnStage can reset
        /// all masters.
        /// </summary>
        private static readonly List<SkullMemory> memories = new List<SkullMemory>();
        /// <summary>
        /// Profile and body of the Bandit skill whose OnEnter or FireSmokebomb is running on this
        /// thread; BeforeEnter sets them and AfterEnter restores the previous pair, so bullets and
        /// blasts created inside that call can be matched to the skill.
        /// </summary>
        [ThreadStatic] private static Profile active;
        [ThreadStatic] private static CharacterBody activeBody;

        /// <summary>
        /// Settings for one enabled skill; Index is its position in Names and States. Entries meant
        /// for other skills stay null, and Bind, Extra, BeforeBullet and AfterRequired branch on
        /// that null.
        /// </summary>
        private sealed class Profile
        {
            internal SurvivorSettings.Skill Skill;
            internal int Index;
            internal ConfigEntry<int> Hemorrhage;
            internal ConfigEntry<float> Grace, AutoFireDelay, MinSpread, MaxSpread, BloomSpread, MinFan, MaxFan;
            /// <summary>
            /// Bloom from the prefab's spread curve at 1, clamped to zero or more; SpreadBloom
            /// divides by it to rescale live bloom.
            /// </summary>
            internal float NativeBloomSpread;
            internal ConfigEntry<bool> AutoFire, ScaleAutoFireDelay, Release;
            internal GameObject KillEffect;
        }

        /// <summary>
        /// Thread-static values saved before BeforeEnter overwrites them, so nested enters unwind
        /// in order.
        /// </summary>
        private sealed class Scope { internal Profile Previous; internal CharacterBody Body; }
        private sealed class PrimaryTiming { internal float ReadyAt; }
        /// <summary>
        /// Lunge state for one dagger swing: Elapsed grows each physics step until it reaches
        /// Duration, and the displacement is Distance split across that time.
        /// </summary>
        private sealed class Dash
        {
            internal CharacterBody Body;
            internal Component Motor;
            internal Vector3 Direction;
            internal float Distance, Duration, Elapsed;
        }
        /// <summary>
        /// Hit box transforms and their original scales, so AfterOverlap can undo the resize done
        /// in BeforeOverlap.
        /// </summary>
        private sealed class ScaledBoxes { internal Transform[] Boxes; internal Vector3[] Scales; }
        /// <summary>
        /// Per-call bullet state: the hit callback that was replaced, distinct enemy health
        /// components struck so far for pierce counting, and whether any enemy was hit, which
        /// drives the miss reset.
        /// </summary>
        private sealed class BulletContext
        {
            internal Profile Profile;
            internal BulletAttack.HitCallback Callback;
            internal readonly HashSet<HealthComponent> Targets = new HashSet<HealthComponent>();
            internal bool Hit;
        }
        /// <summary>
        /// Added to a shiv projectile so ForDamage and BeforeDamage can identify its damage,
        /// BeforeOverlap can skip dagger resizing for it, and distance falloff can measure from
        /// Origin.
        /// </summary>
        private sealed class ShivMarker : MonoBehaviour
        {
            internal Profile Profile;
            internal Vector3 Origin;
        }
        /// <summary>
        /// Carries combined health, shield and barrier from before the hit to AfterDamage, plus the
        /// profile and attacker found then.
        /// </summary>
        private sealed class DamageSnapshot { internal float Before; internal Profile Profile; internal CharacterBody Attacker; }
        
        /// <summary>
        /// A pending reward: Skill is the profile index, 5 or 6, and Deadline a fixed time after
        /// which the claim expires.
        /// </summary>
        private sealed class Claim { internal CharacterMaster Master; internal int Skill; internal float Deadline; }
        /// <summary>
        /// Attached to a victim that took sidearm damage without dying; holds one claim per master,
        /// and a rewarded set so each master is rewarded or credited at most once for this victim.
        /// </summary>
        private sealed class KillMarks : MonoBehaviour
        {
            internal HealthComponent Victim;
            private readonly Dictionary<CharacterMaster, Claim> claims = new Dictionary<CharacterMaster, Claim>();
            private readonly HashSet<CharacterMaster> rewarded = new HashSet<CharacterMaster>();

            /// <summary>
            /// Three cases: a victim already dead resolves at once; a grace of zero or less records
            /// nothing and, for Desperado with Reset On Failed Kill, clears skulls immediately;
            /// otherwise the claim is stored or replaced with Deadline = now + grace, e.g. 0.5 s
            /// after a hit at 10.0 gives 10.5.
            /// </summary>
            internal void Mark(CharacterMaster master, int skill, float grace)
            {
                if (rewarded.Contains(master)) return;
                if (!Victim.alive) Resolve(new Claim { Master = master, Skill = skill });
                else if (grace <= 0f) { if (skill == 6 && Config.ConfigManager.Get<bool>(resetFailed)) ResetSkulls(master); }
                else claims[master] = new Claim { Master = master, Skill = skill, Deadline = Time.fixedTime + grace };
            }
            /// <summary>
            /// Credits a master without rewarding, used when the killing blow itself carried the
            /// kill flag, and drops any pending claim so it cannot reward twice.
            /// </summary>
            internal void Acknowledge(CharacterMaster master) { rewarded.Add(master); claims.Remove(master); }
            /// <summary>
            /// Called from OnDeath: credits the flagged killer first, then rewards every claim
            /// whose deadline has not passed, then clears the rest; iterates a copy because Resolve
            /// removes entries.
            /// </summary>
            internal void Died(CharacterMaster nativeKiller)
            {
                if (nativeKiller) Acknowledge(nativeKiller);
                foreach (var claim in claims.Values.ToArray()) if (Time.fixedTime <= claim.Deadline) Resolve(claim);
                claims.Clear();
            }
            /// <summary>
            /// HashSet.Add returns false for a master already in rewarded, which blocks a second
            /// Reward for the same victim.
            /// </summary>
            private void Resolve(Claim claim) { if (claim.Master && rewarded.Add(claim.Master)) Reward(claim.Master, claim.Skill, Victim); claims.Remove(claim.Master); }
            /// <summary>
            /// Each physics step drops claims past their deadline; an expired Desperado claim
            /// clears that master's skulls when Reset On Failed Kill is set.
            /// </summary>
            private void FixedUpdate() { foreach (var claim in claims.Values.ToArray()) if (Time.fixedTime > claim.Deadline) { claims.Remove(claim.Master); if (claim.Skill == 6 && Config.ConfigManager.Get<bool>(resetFailed)) ResetSkulls(claim.Master); } }
        }
        /// <summary>
        /// Server-side skull count for one master, refreshed each physics step while its Bandit
        /// body is alive, so the count outlives body destruction and OnBodyStart can restore it
        /// onto the next body.
        /// </summary>
        private sealed class SkullMemory : MonoBehaviour
        {
            internal CharacterMaster Master;
            internal int Skulls;
            private void Awake() { Master = GetComponent<CharacterMaster>(); memories.Add(this); }
            private void OnDestroy() { memories.Remove(this); }
            private void FixedUpdate()
            {
                if (!NetworkServer.active || !Master) return;
                CharacterBody body = Master.GetBody();
                if (IsBandit(body) && body.healthComponent && body.healthComponent.alive) Skulls = body.GetBuffCount(RoR2Content.Buffs.BanditSkull);
            }
        }
        /// <summary>
        /// Persistent object that registers the miss handler when this process becomes a server;
        /// clearing serverRegistered while not a server makes a later hosted session register
        /// again.
        /// </summary>
        private sealed class NetworkRunner : MonoBehaviour
        {
            private void Awake() { DontDestroyOnLoad(gameObject); }
            private void Update()
            {
                if (!NetworkServer.active) { serverRegistered = false; return; }
                if (serverRegistered) return;
                NetworkServer.RegisterHandler(MissMessageId, OnMiss);
                serverRegistered = true;
            }
        }
        /// <summary>
        /// Client-to-server message carrying the network id of the Bandit body whose Desperado shot
        /// missed.
        /// </summary>
        private sealed class MissMessage : MessageBase
        {
            internal NetworkInstanceId Body;
            public override void Serialize(NetworkWriter writer) { writer.Write(Body); }
            public override void Deserialize(NetworkReader reader) { Body = reader.ReadNetworkId(); }
        }

        /// <summary>
        /// Resolves a Bandit2 state type by name from the game's assembly, trying the Weapon
        /// namespace first; returns null when neither lookup finds it.
        /// </summary>
        private static Type State(string name) =>
            typeof(EntityState).Assembly.GetType("EntityStates.Bandit2.Weapon." + name) ??
            typeof(EntityState).Assembly.GetType("EntityStates.Bandit2." + name);

        /// <summary>
        /// Compares body index with the Bandit prefab; false for null bodies and before Load has
        /// set prefabBody.
        /// </summary>
        private static bool IsBandit(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
        /// <summary>
        /// Maps a state object to its profile by type name, translating the two sidearm prep states
        /// to their fire states because those profiles are keyed by the fire state names.
        /// </summary>
        private static Profile ForState(object state)
        {
            if (state == null) return null;
            string name = state.GetType().Name;
            if (name == "PrepSidearmResetRevolver") name = States[5];
            if (name == "PrepSidearmSkullRevolver") name = States[6];
            return skills.TryGetValue(name, out Profile p) ? p : null;
        }

        /// <summary>
        /// Attaches methods of this class, by name, as prefix, postfix and finalizer; transpilers
        /// are attached directly elsewhere. A missing target throws MissingMethodException, which
        /// Load's catch logs, leaving every later step of Load undone.
        /// </summary>
        private static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            var original = type == null ? null : AccessTools.Method(type, method, args);
            if (original == null) throw new System.MissingMethodException(type == null ? null : type.FullName, method);
            // Only OnEnter is deduplicated; a repeat returns without patching so BeforeEnter does
            // not run twice per call.
            if (method == "OnEnter" && !entered.Add(original.MethodHandle)) return;
            harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(Bandit), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Bandit), postfix),
                null,
                finalizer == null ? null : new HarmonyMethod(typeof(Bandit), finalizer));
        }

        /// <summary>
        /// Binds the master and per-skill startup switches before the enabled check, so they appear
        /// in the config even when the module is off; asset lookup and patching wait for
        /// RoR2Application.onLoad.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();

            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true,
                "Enable Bandit changes. Restart to apply. Vanilla: False.");
            statsEnabled = ConfigManager.BindStartupBool("Survivor-Stats - 03 Bandit", "Changes Enabled", true,
                "Enable Bandit stat changes. Restart to apply. Vanilla: False.");
            foreach (string name in Names)
                switches[name] = ConfigManager.BindStartupBool("Survivors - 03 Bandit - " + name, "Changes Enabled", true,
                    "Enable " + name + " changes. Restart to apply. Vanilla: False.");
            if (!enabled.Value) return;

            ignoreArmour = SurvivorSettings.Bool("Survivors - 03 Bandit - General", "Hemorrhage Ignores Armour", true, false,
                "Hemorrhage inflicted by Bandit ignores armour.");
            RoR2Application.onLoad += Load;
        }

        private static void Load()
        {
            try
            {
                // The prefab's CharacterBody supplies the body index that IsBandit compares
                // against and the SkillDefs searched below.
                prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Bandit2/Bandit2Body.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                harmony = new Harmony("quameTia.sybeVia.Survivors.Bandit");
                stateAuthority = AccessTools.Property(typeof(EntityState), "isAuthority");

                // Stat changes are applied to the prefab and, through the CharacterBody.Awake
                // postfix, to each Bandit body created later; the dictionary overrides the default
                // for baseCrit.
                if (statsEnabled.Value)
                {
                    stats = new SurvivorSettings.Stats("Survivor-Stats - 03 Bandit", prefabBody,
                        new Dictionary<string, float> { { "baseCrit", 5f } });
                    stats.Apply(prefabBody);
                    Patch(typeof(CharacterBody), "Awake", null, "AfterBodyAwake");
                }

                // Every distinct SkillDef across all skill families on the prefab, so a skill is
                // found whichever slot or variant holds it.
                var slots = prefabBody.GetComponents<GenericSkill>().Where(slot => slot.skillFamily)
                    .SelectMany(slot => slot.skillFamily.variants.Select(v => v.skillDef)).Where(d => d).Distinct().ToArray();
                for (int i = 0; i < States.Length; i++)
                {
                    if (!switches[Names[i]].Value) continue;
                    Type state = State(States[i]);
                    // The SkillDef is matched by its activation state, which differs from the
                    // patched state for Smoke Bomb and both sidearms.
                    string activation = i == 6 ? "PrepSidearmSkullRevolver" : i == 5 ? "PrepSidearmResetRevolver" : i == 4 ? "ThrowSmokebomb" : States[i];
                    SkillDef def = slots.FirstOrDefault(d => d.activationState.stateType != null && d.activationState.stateType.Name == activation);
                    // A missing state type or SkillDef skips only that skill with a warning.
                    if (state == null || !def) { Log.Warning("Bandit skill unavailable: " + Names[i]); continue; }
                    Profile profile = new Profile
                    {
                        Index = i,
                        Skill = new SurvivorSettings.Skill("Survivors - 03 Bandit - " + Names[i], def, state, switches[Names[i]])
                    };
                    Bind(profile);
                    profile.Skill.Loaded = true;
                    skills[States[i]] = profile;
                    definitions[def] = profile;
                    // Registers live text and proc coefficient readers for LookingGlass, evaluated
                    // when that mod asks for them.
                    LookingGlassSkillStats.Register(def, () => Extra(profile), () => Config.ConfigManager.Get<float>(profile.Skill.Proc));
                    // Every skill gets BeforeEnter as prefix and AfterEnter as finalizer;
                    // primaries add AfterPrimaryEnter for auto-fire timing, and the dagger adds
                    // AfterDaggerEnter to start its lunge.
                    Patch(state, "OnEnter", "BeforeEnter",
                        i < 2 ? "AfterPrimaryEnter" : i == 2 ? "AfterDaggerEnter" : null, "AfterEnter");
                }

                // TakeDamage is patched even with no skill enabled, because Hemorrhage armour
                // bypass and the Reset On Hit snapshot do not depend on a profile.
                Patch(typeof(HealthComponent), "TakeDamage", "BeforeDamage", "AfterDamage");
                // These shared patches only matter when some profile exists, since they all look
                // one up.
                if (skills.Count > 0)
                {
                    Patch(typeof(GlobalEventManager), "OnHitEnemy", "BeforeHit");
                    Patch(typeof(BulletAttack), "Fire", "BeforeBullet", null, "AfterBullet", Type.EmptyTypes);
                    Patch(typeof(SkillDef), "HasRequiredStockAndDelay", null, "AfterRequired");
                    Patch(typeof(SkillDef), "GetRechargeStock", null, "AfterRecharge");
                    Patch(typeof(SkillDef), "OnExecute", "BeforePayment", null, "AfterPayment");
                }
                if (skills.ContainsKey(States[2]))
                {
                    // AddDisplacement is called by reflection in BeforeDaggerTick; failing to find
                    // it aborts Load through the catch.
                    addDisplacement = AccessTools.Method(typeof(CharacterMotor), "AddDisplacement", new[] { typeof(Vector3) });
                    if (addDisplacement == null) throw new System.MissingMethodException("CharacterMotor.AddDisplacement");
                    Patch(typeof(BasicMeleeAttack), "AuthorityFixedUpdate", "BeforeDaggerTick");
                    Patch(State(States[2]), "OnExit", null, "AfterDaggerExit");
                    Patch(typeof(OverlapAttack), "Fire", "BeforeOverlap", null, "AfterOverlap");
                }
                if (skills.ContainsKey(States[3]))
                {
                    Patch(typeof(RoR2.Projectile.ProjectileManager), "FireProjectile", "BeforeProjectile", null, null, new[] { typeof(RoR2.Projectile.FireProjectileInfo) });
                    Patch(typeof(RoR2.Projectile.ProjectileController), "Start", "BeforeProjectileStart");
                }
                // The transpiler rewrites the cloak speed bonus inside RecalculateStats; see
                // SmokeSpeedIL.
                if (skills.ContainsKey(States[4]))
                    harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), null, null, new HarmonyMethod(typeof(Bandit), "SmokeSpeedIL"));
                // The prep and sidearm patches serve both revolvers; the death handler resolves
                // their kill claims and records skulls for dying Bandits.
                if (skills.ContainsKey(States[5]) || skills.ContainsKey(States[6]))
                {
                    Patch(State("BasePrepSidearmRevolverState"), "FixedUpdate", "BeforePrep", null, "AfterPrep");
                    harmony.Patch(AccessTools.Method(State("BaseSidearmState"), "FixedUpdate"), null, null, new HarmonyMethod(typeof(Bandit), "SidearmSprintIL"));
                    // Prefers the server-only death event and falls back to the global one;
                    // OnDeath also returns early when not a server.
                    var death = typeof(GlobalEventManager).GetEvent("onCharacterDeathServer") ?? typeof(GlobalEventManager).GetEvent("onCharacterDeathGlobal");
                    if (death == null) throw new System.MissingMemberException("Character death event unavailable.");
                    death.AddEventHandler(null, new Action<DamageReport>(OnDeath));
                }
                // Skull persistence hooks: store on destroy, restore on start, optional reset on
                // each stage, plus the object that registers the miss handler.
                if (skills.ContainsKey(States[6]))
                {
                    CharacterBody.onBodyStartGlobal += OnBodyStart;
                    CharacterBody.onBodyDestroyGlobal += OnBodyDestroyed;
                    RoR2.Stage.onStageStartGlobal += OnStage;
                    new GameObject("melreVexBanditRuntime").AddComponent<NetworkRunner>();
                }
                // Subscribing and then calling Apply once makes the initial settings take effect
                // without waiting for a change.
                Config.ConfigManager.EffectiveSettingsChanged += Apply;
                Apply();
            }
            catch (Exception e) { Log.Warning("Bandit changes could not be loaded: " + e); }
        }

        /// <summary>
        /// Binds all settings for one profile; values read from skill.Sample seed the defaults.
        /// Index ranges choose the options: 0–1 primaries, 2–3 secondaries, 4 Smoke Bomb, 5–6
        /// sidearms.
        /// </summary>
        private static void Bind(Profile p)
        {
            var skill = p.Skill;
            int i = p.Index;
            // Sidearms get a 6 s changed cooldown, secondaries and Smoke Bomb become agile and
            // stop counting as combat skills; null keeps the skill's own value.
            skill.Bind(changedCooldown: i >= 5 ? 6f : (float?)null, changedAgile: i >= 2 && i <= 4 ? true : (bool?)null, explosive: false, nativeProc: 1,
                changedCombat: i >= 2 && i <= 4 ? false : (bool?)null);
            // Coefficients are stored as percentages, e.g. a coefficient of 2.5 binds as 250;
            // Smoke Bomb reads its blast fields instead of damageCoefficient.
            float damage = SurvivorSettings.Value(skill.Sample, i == 4 ? "blastAttackDamageCoefficient" : "damageCoefficient", 1f) * 100f;
            float proc = SurvivorSettings.Value(skill.Sample, i == 4 ? "blastAttackProcCoefficient" : "procCoefficient", 1f);
            // The shiv's proc coefficient comes from its projectile prefab, and the assignment
            // also records shivPrefab for the projectile patches.
            if (i == 3 && (shivPrefab = SurvivorSettings.Read(skill.Sample, "projectilePrefab") as GameObject)) proc = shivPrefab.GetComponent<RoR2.Projectile.ProjectileController>().procCoefficient;
            // Changed damage per index: Desperado 600, Lights Out 700, shiv 300, Blast and dagger
            // 400; null leaves Burst and Smoke Bomb at their read value.
            skill.BindDamage(damage, i == 6 ? 600f : i == 5 ? 700f : i == 3 ? 300f : i == 1 || i == 2 ? 400f : (float?)null, proc, false, default(float?));

            // Vanilla Hemorrhage chance shown in the text is 100% for dagger and shiv and 0% for
            // the others.
            int normal = i == 2 || i == 3 ? 100 : 0;
            // Changed chances: Burst 5, Blast 25, Smoke Bomb 0, all other skills 100.
            p.Hemorrhage = ConfigManager.Bind(skill.Section, "Hemorrhage On Crit (%)", i == 0 ? 5 : i == 1 ? 25 : i == 4 ? 0 : 100,
                new ConfigDescription("Chance for a critical hit to inflict Hemorrhage. Vanilla: " + SurvivorSettings.Number(normal) + "%.", new AcceptableValueRange<int>(0, 100)));

            if (i < 2)
            {
                p.AutoFire = ConfigManager.BindBool(skill.Section, "Auto Fire (Client)", true,
                    "Fire repeatedly while holding the button. Vanilla: False.", true);
                // Auto fire delay defaults to the state's minimumBaseDuration, falling back to
                // baseDuration when that field is absent.
                float minimum = SurvivorSettings.Value(skill.Sample, "minimumBaseDuration", SurvivorSettings.Value(skill.Sample, "baseDuration"));
                p.AutoFireDelay = SurvivorSettings.Float(skill.Section, "Auto Fire Delay", minimum, minimum,
                    "Seconds between automatic shots before attack speed is applied.", 0f);
                p.ScaleAutoFireDelay = SurvivorSettings.Bool(skill.Section, "Scale Auto Fire Delay With Attack Speed", true, true,
                    "Reduce the automatic firing delay as attack speed increases.");
                // Blast's changed spread defaults to half of each read value, while Burst keeps
                // them at full.
                float proportion = i == 1 ? .5f : 1f;
                float minimumSpread = SurvivorSettings.Value(skill.Sample, "minSpread"), maximumSpread = SurvivorSettings.Value(skill.Sample, "maxSpread");
                // Read from the prefab's curve at 1 and clamped at zero; SpreadBloom uses this to
                // rescale the live bloom angle.
                p.NativeBloomSpread = prefabBody.spreadBloomCurve == null ? 0f : Math.Max(0f, prefabBody.spreadBloomCurve.Evaluate(1f));
                p.MinSpread = SurvivorSettings.Float(skill.Section, "Minimum Random Spread (Degrees)", minimumSpread * proportion, minimumSpread,
                    "Minimum random shot spread in degrees.", 0f);
                p.MaxSpread = SurvivorSettings.Float(skill.Section, "Maximum Random Spread (Degrees)", maximumSpread * proportion, maximumSpread,
                    "Maximum random shot spread in degrees, before spread bloom. Cannot be lower than the minimum.", 0f);
                p.BloomSpread = SurvivorSettings.Float(skill.Section, "Maximum Spread Bloom (Degrees)", p.NativeBloomSpread * proportion, p.NativeBloomSpread,
                    "Maximum extra spread from repeated firing, in degrees.", 0f);
                if (i == 0)
                {
                    float minimumPellet = SurvivorSettings.Value(skill.Sample, "minFixedSpreadYaw"), maximumPellet = SurvivorSettings.Value(skill.Sample, "maxFixedSpreadYaw");
                    p.MinFan = SurvivorSettings.Float(skill.Section, "Minimum Pellet Spread (Degrees)", minimumPellet, minimumPellet,
                        "Minimum sideways angle of the outer shotgun pellets from the crosshair, in degrees.", 0f);
                    p.MaxFan = SurvivorSettings.Float(skill.Section, "Maximum Pellet Spread (Degrees)", maximumPellet, maximumPellet,
                        "Maximum sideways angle of the outer shotgun pellets from the crosshair, in degrees. Cannot be lower than the minimum.", 0f);
                }
            }
            // Pellet count, at least 1; its default reads bulletCount from the state, falling back
            // to 5.
            if (i == 0) pellets = SurvivorSettings.Int(skill.Section, "Pellets", 5, (int)SurvivorSettings.Value(skill.Sample, "bulletCount", 5f),
                "Pellets fired per shot.", 1);
            // Minimum accepted value is -1, which the bullet callback treats as unlimited
            // piercing.
            if (i == 1) pierces = SurvivorSettings.Int(skill.Section, "Pierces", 2, 0,
                "Enemies the shot can pass through before stopping. -1 allows unlimited piercing.", -1);
            if (i == 2)
            {
                hitBoxSize = SurvivorSettings.Int(skill.Section, "Hit Box Size (%)", 150, 100,
                    "Size of the attack's hitbox. 100 uses its normal size.", 1);
                lunge = SurvivorSettings.Bool(skill.Section, "Lunge", true, false, "Dash forward when using Serrated Dagger.");
                lungeDistance = SurvivorSettings.Float(skill.Section, "Lunge Distance", 3f, 0f, "Forward dash distance in metres.", 0f);
                lungeDuration = SurvivorSettings.Float(skill.Section, "Lunge Duration", .15f, 0f,
                    "Dash duration in seconds, limited by the attack's duration.", .01f);
            }
            if (i == 3)
            {
                shivHitBoxSize = SurvivorSettings.Int(skill.Section, "Hit Box Size (%)", 200, 100,
                    "Size of the projectile's hitbox. 100 uses its normal size. Does not change its appearance.", 1);
                if (shivPrefab) skill.BindProjectileSpeed(shivPrefab, 1f, null);
            }
            if (i == 4)
            {
                smokeSpeed = SurvivorSettings.Int(skill.Section, "Speed Boost (%)", 40, 40,
                    "Movement speed gained while invisible.", 0);
                float duration = SurvivorSettings.Value(skill.Sample, "duration");
                skill.Duration = SurvivorSettings.Float(skill.Section, "Duration", duration, duration,
                    "Duration of invisibility in seconds.", .01f);
                float radius = SurvivorSettings.Value(skill.Sample, "blastAttackRadius");
                skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", radius, radius,
                    "Radius of the smoke explosions in metres.", 0f);
                skill.Area = ConfigManager.Bind(skill.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None,
                    "Damage falloff from the centre of the explosion. Vanilla: None.");
                // Smoke Bomb's blasts come from FireSmokebomb, so that method gets the same scope
                // handling as OnEnter, and StealthMode.OnExit unblocks the cooldown.
                Patch(State("StealthMode"), "FireSmokebomb", "BeforeSmoke", null, "AfterSmoke");
                Patch(typeof(BlastAttack), "Fire", "BeforeBlast");
                Patch(State("StealthMode"), "OnExit", null, "AfterStealthExit");
            }
            if (i >= 5)
            {
                // Grace is the window in seconds during which a damaged target's death still earns
                // the sidearm's kill reward.
                p.Grace = SurvivorSettings.Float(skill.Section, "Grace Period", .5f, 0f,
                    "Trigger the skill's kill reward if the target dies within this many seconds of being hit.", 0f);
                p.Release = SurvivorSettings.Bool(skill.Section, "Fire When Releasing Button", true, false,
                    "Draw on press and fire on release. Releasing early still waits for the draw animation.");
                // Lights Out uses the reset effect and Desperado the kill effect; on failure
                // KillEffect stays null and Reward spawns nothing.
                try { p.KillEffect = Addressables.LoadAssetAsync<GameObject>(i == 5 ? "RoR2/Base/Bandit2/Bandit2ResetEffect.prefab" : "RoR2/Base/Bandit2/Bandit2KillEffect.prefab").WaitForCompletion(); }
                catch (Exception e) { Log.Warning("Bandit kill effect unavailable: " + e.Message); }
            }
            if (i == 6)
            {
                // Percent per skull; BeforeBullet rescales Desperado damage by this instead of a
                // fixed 10% per stack.
                skullDamage = SurvivorSettings.Int(skill.Section, "Damage Per Bandit Skull (%)", 1, 10,
                    "Extra Desperado damage per Bandit Skull stack.", 0);
                resetDeath = SurvivorSettings.Bool(skill.Section, "Reset On Death", false, true, "Lose Desperado stacks when you die.");
                resetHit = SurvivorSettings.Bool(skill.Section, "Reset On Hit", false, false, "Lose Desperado stacks when you take damage.");
                resetStage = SurvivorSettings.Bool(skill.Section, "Reset On New Stage", false, true, "Lose Desperado stacks on entering a new stage.");
                resetFailed = SurvivorSettings.Bool(skill.Section, "Reset On Failed Kill", false, false,
                    "Lose Desperado stacks if a hit target survives the grace period.");
                resetMiss = SurvivorSettings.Bool(skill.Section, "Reset On Miss", false, false,
                    "Lose Desperado stacks when a shot hits no enemies.");
            }
        }

        /// <summary>
        /// Pushes current settings into stats and skill definitions; runs once at load and again on
        /// every effective settings change.
        /// </summary>
        private static void Apply()
        {
            if (stats != null)
            {
                stats.Apply(prefabBody);
                // Bodies already in play get the new stats and recalculate immediately instead of
                // waiting for a respawn.
                foreach (var body in UnityEngine.Object.FindObjectsOfType<CharacterBody>()) if (IsBandit(body)) { stats.Apply(body); body.RecalculateStats(); }
            }
            foreach (var p in skills.Values)
            {
                var skill = p.Skill;
                skill.ApplyDefinition();
                // The Hemorrhage keyword is shown only when the configured chance is above zero.
                skill.SetKeyword("KEYWORD_SUPERBLEED", ConfigManager.Get<int>(p.Hemorrhage) > 0);
                if (p.Index >= 5) skill.SetKeyword("KEYWORD_SLAYER", true);
                // Auto fire clears mustKeyPress so holding the button keeps requesting the skill;
                // AfterRequired then paces the shots.
                if (p.AutoFire != null) skill.Definition.mustKeyPress = !Config.ConfigManager.Get<bool>(p.AutoFire);
                // One description token per skill, e.g. MELREVEX_BANDIT_BANDIT2FIRERIFLE_DESC for
                // index 1, whose text is rebuilt from Description.
                string token = "MELREVEX_BANDIT_" + States[p.Index].ToUpperInvariant() + "_DESC";
                SurvivorSettings.SetDescription(skill, token, () => Description(p));
                skill.Definition.skillDescriptionToken = token;
                // Updates the LookingGlass description of the skull buff to match the configured
                // damage per stack.
                if (p.Index == 6) SurvivorSettings.SetText("LG_TOKEN_DESCRIPTION_" + RoR2Content.Buffs.BanditSkull.name, SkullDescription);
            }
        }

        private static string SkullDescription() => "Desperado gains " + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get<int>(skullDamage)) + "% damage") + " per stack.";
        /// <summary>
        /// A lunge only counts as enabled with a positive distance; the description, Extra and the
        /// dash code all use this test.
        /// </summary>
        private static bool LungeEnabled => ConfigManager.Get<bool>(lunge) && ConfigManager.Get<float>(lungeDistance) > 0f;
        /// <summary>
        /// Builds the skill description from live settings: a Slayer prefix for sidearms, the agile
        /// text, the action sentence and an optional Hemorrhage sentence.
        /// </summary>
        private static string Description(Profile p)
        {
            string damage = SurvivorSettings.DamageText(ConfigManager.Get<float>(p.Skill.Damage));
            string action;
            switch (p.Index)
            {
                case 0: action = "Fire a shotgun blast of " + SurvivorSettings.Damage(ConfigManager.Get<int>(pellets).ToString()) + " pellets for " + damage + " each."; break;
                case 1: action = "Fire a rifle shot for " + damage + "."; break;
                case 2: action = (LungeEnabled ? SurvivorSettings.Utility("Lunge forward") + " and slash" : "Slash") + " with a dagger for " + damage + "."; break;
                case 3: action = "Throw a shiv for " + damage + "."; break;
                case 4: action = SurvivorSettings.Utility("Stunning") + ". Become " + SurvivorSettings.Utility("invisible") + " and gain "
                        + SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get<int>(smokeSpeed)) + "% movement speed") + ". Deal " + damage + " on entering and leaving invisibility."; break;
                case 5: action = "Fire a revolver shot for " + damage + ". Kills " + SurvivorSettings.Utility("reset all skill cooldowns") + "."; break;
                default: action = "Fire a revolver shot for " + damage + ". Kills grant a stack that increases Desperado's damage by "
                        + SurvivorSettings.Damage(SurvivorSettings.Number(ConfigManager.Get<int>(skullDamage)) + "%") + "."; break;
            }
            float chance = ConfigManager.Get<int>(p.Hemorrhage);
            // 100% reads "Critical hits inflict Hemorrhage"; a value such as 25 reads as a 25%
            // chance; 0 adds nothing.
            if (chance > 0f) action += chance >= 100f ? " Critical hits inflict " + SurvivorSettings.Damage("Hemorrhage") + "." : " Critical hits have a "
                + SurvivorSettings.Damage(SurvivorSettings.Number(chance) + "%") + " chance to inflict " + SurvivorSettings.Damage("Hemorrhage") + ".";
            return (p.Index >= 5 ? SurvivorSettings.Damage("Slayer.") + " " : "") + p.Skill.AgileText + action;
        }

        /// <summary>
        /// LookingGlass rows, one per setting that applies to this skill; the spread maximum shown
        /// is never below the minimum.
        /// </summary>
        private static string Extra(Profile p)
        {
            var b = new StringBuilder();
            Action<string,string> row = (n,v) => b.Append("\n").Append(n).Append(": ").Append(SurvivorSettings.Utility(v));
            if (p.Skill.ProjectileSpeed != null) row("Projectile Speed", SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.ProjectileSpeed)) + "m/s");
            if (p.Skill.Radius != null) row("AOE Radius", SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.Radius)) + "m");
            if (p.Skill.Duration != null) row("Duration", SurvivorSettings.Number(ConfigManager.Get<float>(p.Skill.Duration)) + "s");
            if (p.MinSpread != null) { row("Random Spread", SurvivorSettings.Number(ConfigManager.Get<float>(p.MinSpread)) + "–" + SurvivorSettings.Number(Math.Max(ConfigManager.Get<float>(p.MinSpread), ConfigManager.Get<float>(p.MaxSpread))) + "°"); row("Maximum Spread Bloom", SurvivorSettings.Number(ConfigManager.Get<float>(p.BloomSpread)) + "°"); }
            if (p.Index == 1) row("Pierces", ConfigManager.Get<int>(pierces) < 0 ? "Unlimited" : ConfigManager.Get<int>(pierces).ToString());
            if (p.Index == 2) { row("Hit Box Size", SurvivorSettings.Number(ConfigManager.Get<int>(hitBoxSize)) + "%"); if (LungeEnabled) { row("Lunge Distance", SurvivorSettings.Number(ConfigManager.Get<float>(lungeDistance)) + "m"); row("Lunge Duration", SurvivorSettings.Number(ConfigManager.Get<float>(lungeDuration)) + "s"); } }
            if (p.Index == 3) row("Hit Box Size", SurvivorSettings.Number(ConfigManager.Get<int>(shivHitBoxSize)) + "%");
            if (p.Grace != null) row("Grace Period", SurvivorSettings.Number(ConfigManager.Get<float>(p.Grace)) + "s");
            return b.ToString();
        }

        /// <summary>
        /// Prefix on each patched OnEnter: saves the current scope, then for a Bandit body sets the
        /// active profile and writes configured values into the state's fields before OnEnter reads
        /// them.
        /// </summary>
        private static void BeforeEnter(EntityState __instance, out Scope __state)
        {
            // Saved even when nothing changes, so AfterEnter always restores exactly what was
            // there before.
            __state = new Scope { Previous = active, Body = activeBody };
            Profile p = ForState(__instance); CharacterBody body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
            if (p == null || !IsBandit(body)) return;
            active = p; activeBody = body;
            SurvivorSettings.Write(__instance, p.Index == 4 ? "blastAttackDamageCoefficient" : "damageCoefficient", ConfigManager.Get<float>(p.Skill.Damage) / 100f);
            SurvivorSettings.Write(__instance, p.Index == 4 ? "blastAttackProcCoefficient" : "procCoefficient", ConfigManager.Get<float>(p.Skill.Proc));
            if (p.Index < 2)
            {
                SurvivorSettings.Write(__instance, "minSpread", ConfigManager.Get<float>(p.MinSpread));
                // Writing the larger of the two keeps maxSpread from falling below minSpread when
                // the settings are inverted.
                SurvivorSettings.Write(__instance, "maxSpread", Math.Max(ConfigManager.Get<float>(p.MinSpread), ConfigManager.Get<float>(p.MaxSpread)));
                if (p.Index == 0)
                {
                    SurvivorSettings.Write(__instance, "bulletCount", ConfigManager.Get<int>(pellets));
                    // Shifts the fixed pellet fan by the difference between rescaled and live
                    // bloom; e.g. rescaled 2° against a live 4° gives -2°, added to both yaw
                    // limits.
                    float offset = SpreadBloom(p, body) - body.spreadBloomAngle;
                    SurvivorSettings.Write(__instance, "minFixedSpreadYaw", ConfigManager.Get<float>(p.MinFan) + offset);
                    SurvivorSettings.Write(__instance, "maxFixedSpreadYaw", Math.Max(ConfigManager.Get<float>(p.MinFan), ConfigManager.Get<float>(p.MaxFan)) + offset);
                }
            }
            if (p.Index == 4)
            {
                SurvivorSettings.Write(__instance, "duration", ConfigManager.Get<float>(p.Skill.Duration));
                SurvivorSettings.Write(__instance, "blastAttackRadius", ConfigManager.Get<float>(p.Skill.Radius));
                // The utility cooldown stays blocked while invisible when the skill's cooldown
                // starts after its duration; AfterStealthExit unblocks it.
                if (p.Skill.CooldownAfterDuration && body.skillLocator && body.skillLocator.utility)
                    body.skillLocator.utility.SetBlockedCooldownSkillState(true);
            }
        }
        /// <summary>
        /// Finalizer, so the previous scope is restored even when OnEnter throws; returning the
        /// exception lets it propagate unchanged.
        /// </summary>
        private static Exception AfterEnter(Scope __state, Exception __exception)
        {
            if (__state != null) { active = __state.Previous; activeBody = __state.Body; }
            return __exception;
        }
        /// <summary>
        /// FireSmokebomb fires blasts outside OnEnter, so it gets the same scope handling to let
        /// BeforeBlast see the Smoke Bomb profile.
        /// </summary>
        private static void BeforeSmoke(EntityState __instance, out Scope __state) => BeforeEnter(__instance, out __state);
        private static Exception AfterSmoke(Scope __state, Exception __exception) => AfterEnter(__state, __exception);
        private static void AfterStealthExit(EntityState __instance)
        {
            CharacterBody body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
            if (IsBandit(body) && body.skillLocator && body.skillLocator.utility) body.skillLocator.utility.SetBlockedCooldownSkillState(false);
        }
        /// <summary>
        /// Records when the primary may auto-fire again: e.g. a 0.3 s delay at attack speed 1.5
        /// with scaling gives ReadyAt = now + 0.2; attack speed is floored at 0.01.
        /// </summary>
        private static void AfterPrimaryEnter(EntityState __instance)
        {
            Profile p = ForState(__instance); CharacterBody body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
            if (p?.AutoFire == null || !IsBandit(body) || !body.skillLocator || !body.skillLocator.primary) return;
            float delay = ConfigManager.Get<float>(p.AutoFireDelay);
            if (ConfigManager.Get<bool>(p.ScaleAutoFireDelay)) delay /= Math.Max(.01f, body.attackSpeed);
            primaryTimings.GetValue(body.skillLocator.primary, key => new PrimaryTiming()).ReadyAt = Time.fixedTime + delay;
        }

        /// <summary>
        /// Starts a lunge for the dagger swing, but only where the state has authority or authority
        /// cannot be read; the stale entry is removed first so a reused instance never keeps an old
        /// dash.
        /// </summary>
        private static void AfterDaggerEnter(EntityState __instance)
        {
            dashes.Remove(__instance);
            CharacterBody body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
            if (!IsBandit(body) || !LungeEnabled || stateAuthority?.GetValue(__instance, null) is bool authority && !authority) return;
            Component motor = body.characterMotor as Component;
            if (!motor) return;
            Vector3 direction = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            // The aim direction is flattened to stay horizontal; a nearly vertical aim falls back
            // to the body's flattened forward.
            direction.y = 0f;
            if (direction.sqrMagnitude < .001f) { direction = body.transform.forward; direction.y = 0f; }
            // Duration is the configured lunge time capped by the state's duration and floored at
            // 0.001 to keep the division in BeforeDaggerTick finite.
            float duration = Math.Max(.001f, Math.Min(ConfigManager.Get<float>(lungeDuration), SurvivorSettings.Value(__instance, "duration", ConfigManager.Get<float>(lungeDuration))));
            dashes.Add(__instance, new Dash { Body = body, Motor = motor, Direction = direction.normalized, Distance = ConfigManager.Get<float>(lungeDistance), Duration = duration });
        }
        /// <summary>
        /// Moves the body a share of the distance each physics step: 3 m over 0.15 s with 0.02 s
        /// steps gives 0.4 m per step and 0.2 m in the last half step, 3 m in total; steps during
        /// hit pause are skipped, so the dash resumes afterwards.
        /// </summary>
        private static void BeforeDaggerTick(EntityState __instance)
        {
            if (!dashes.TryGetValue(__instance, out Dash d) || !LungeEnabled || !d.Body || !d.Motor) return;
            if (SurvivorSettings.Value(__instance, "hitPauseTimer", 0f) > 0f) return;
            float remaining = Math.Min(Time.fixedDeltaTime, d.Duration - d.Elapsed);
            if (remaining <= 0f) return;
            addDisplacement.Invoke(d.Motor, new object[] { d.Direction * (d.Distance * remaining / d.Duration) });
            d.Elapsed += remaining;
        }
        private static void AfterDaggerExit(EntityState __instance) { dashes.Remove(__instance); }

        /// <summary>
        /// Enlarges the dagger's hit boxes for one Fire call; it applies only to Bandit Secondary
        /// attacks whose hit box group name matches the dagger state's, and never to shiv-inflicted
        /// attacks.
        /// </summary>
        private static void BeforeOverlap(OverlapAttack __instance, out ScaledBoxes __state)
        {
            __state = null;
            CharacterBody body = __instance.attacker ? __instance.attacker.GetComponent<CharacterBody>() : null;
            if (!IsBandit(body) || !skills.TryGetValue(States[2], out Profile p) || !__instance.hitBoxGroup) return;
            if (__instance.inflictor && __instance.inflictor.GetComponent<ShivMarker>()) return;
            if (__instance.damageType.damageSource != DamageSource.Secondary
                || !string.Equals(SurvivorSettings.Read(__instance.hitBoxGroup, "groupName") as string,
                    SurvivorSettings.Read(p.Skill.Sample, "hitBoxGroupName") as string, StringComparison.Ordinal)) return;
            // Distinct transforms, so a transform shared by two hit boxes is scaled once.
            Transform[] boxes = __instance.hitBoxGroup.hitBoxes.Where(h => h).Select(h => h.transform).Distinct().ToArray();
            __state = new ScaledBoxes { Boxes = boxes, Scales = boxes.Select(t => t.localScale).ToArray() };
            // Scales relative to the saved originals: 150% turns a scale of 1 into 1.5.
            for (int i = 0; i < boxes.Length; i++) boxes[i].localScale = __state.Scales[i] * (ConfigManager.Get<int>(hitBoxSize) / 100f);
            __instance.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
        }
        /// <summary>
        /// Finalizer, so the original scales come back even when Fire throws; destroyed transforms
        /// are skipped.
        /// </summary>
        private static Exception AfterOverlap(ScaledBoxes __state, Exception __exception)
        {
            if (__state != null) for (int i = 0; i < __state.Boxes.Length; i++) if (__state.Boxes[i]) __state.Boxes[i].localScale = __state.Scales[i];
            return __exception;
        }
        /// <summary>
        /// Only the Smoke Bomb scope with a Utility damage source from a Bandit attacker gets the
        /// configured falloff.
        /// </summary>
        private static void BeforeBlast(BlastAttack __instance)
        {
            if (active?.Index != 4 || __instance.damageType.damageSource != DamageSource.Utility
                || !IsBandit(__instance.attacker ? __instance.attacker.GetComponent<CharacterBody>() : null)) return;
            __instance.falloffModel = Area(ConfigManager.Get<SurvivorSettings.AreaFalloff>(active.Skill.Area));
        }
        /// <summary>
        /// Maps the setting's enum to the game's falloff model; values without a match become None.
        /// </summary>
        private static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff f)
        {
            switch (f)
            {
                case SurvivorSettings.AreaFalloff.Linear: return BlastAttack.FalloffModel.Linear;
                case SurvivorSettings.AreaFalloff.HalfLinear: return BlastAttack.FalloffModel.HalfLinear;
                case SurvivorSettings.AreaFalloff.QuarterLinear: return BlastAttack.FalloffModel.QuarterLinear;
                case SurvivorSettings.AreaFalloff.SweetSpot: return BlastAttack.FalloffModel.SweetSpot;
                default: return BlastAttack.FalloffModel.None;
            }
        }
        /// <summary>
        /// Replaces the first 0.4 float constant found within 16 instructions after the CloakSpeed
        /// load with a call to SmokeSpeedBonus(this), leaving the method unchanged with a warning
        /// when it is not found.
        /// </summary>
        private static IEnumerable<CodeInstruction> SmokeSpeedIL(IEnumerable<CodeInstruction> original)
        {
            var code = original.ToList();
            int field = code.FindIndex(c => c.opcode == OpCodes.Ldsfld && c.operand is System.Reflection.FieldInfo f && f.Name == "CloakSpeed");
            int constant = field < 0 ? -1 : code.FindIndex(field, Math.Min(16, code.Count - field),
                c => c.opcode == OpCodes.Ldc_R4 && c.operand is float f && Math.Abs(f - .4f) < .0001f);
            if (constant < 0) { Log.Warning("Smoke Bomb speed could not be changed: movement speed calculation not found."); return code; }
            var ldarg = new CodeInstruction(OpCodes.Ldarg_0);
            // The new first instruction takes over the replaced one's labels and exception blocks
            // so branches and try regions that targeted it stay valid.
            ldarg.labels.AddRange(code[constant].labels);
            ldarg.blocks.AddRange(code[constant].blocks);
            code[constant] = ldarg;
            code.Insert(constant + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Bandit), "SmokeSpeedBonus")));
            return code;
        }
        /// <summary>
        /// Bandit bodies get the configured percentage, e.g. 60 gives 0.6; other bodies get the
        /// same constant the transpiler replaced.
        /// </summary>
        private static float SmokeSpeedBonus(CharacterBody body) { return IsBandit(body) ? Config.ConfigManager.Get<int>(smokeSpeed) / 100f : 0.4f; }
        /// <summary>
        /// The first isSprinting getter call in BaseSidearmState.FixedUpdate becomes ldarg.0 plus
        /// SidearmCancelsFromSprint(body, this), so the body already on the stack and the state
        /// become its two arguments.
        /// </summary>
        private static IEnumerable<CodeInstruction> SidearmSprintIL(IEnumerable<CodeInstruction> original)
        {
            var code = original.ToList();
            System.Reflection.MethodInfo getter = AccessTools.Property(typeof(CharacterBody), "isSprinting").GetGetMethod();
            int call = code.FindIndex(c => (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && object.Equals(c.operand, getter));
            if (call < 0) return code;
            var instance = new CodeInstruction(OpCodes.Ldarg_0);
            instance.labels.AddRange(code[call].labels);
            instance.blocks.AddRange(code[call].blocks);
            code[call] = instance;
            code.Insert(call + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Bandit), "SidearmCancelsFromSprint")));
            return code;
        }
        /// <summary>
        /// Returns the sprint flag except for Bandit sidearm states whose profile has agile text,
        /// which read as not sprinting and so continue while sprinting.
        /// </summary>
        private static bool SidearmCancelsFromSprint(CharacterBody body, object state)
        {
            Profile p = ForState(state);
            return body.isSprinting && (!IsBandit(body) || p == null || string.IsNullOrEmpty(p.Skill.AgileText));
        }
        /// <summary>
        /// With Fire When Releasing Button on, makes the prep state wait by setting its duration to
        /// infinity during FixedUpdate; the authority copy waits only while the special button is
        /// held, while copies without authority always wait.
        /// </summary>
        private static void BeforePrep(EntityState __instance, out float? __state)
        {
            __state = null;
            Profile p = ForState(__instance); CharacterBody body = __instance.outer ? __instance.outer.GetComponent<CharacterBody>() : null;
            if (p?.Release == null || !IsBandit(body) || !ConfigManager.Get<bool>(p.Release)) return;
            if (!(stateAuthority?.GetValue(__instance, null) is bool authority && !authority) && (!body.inputBank || !body.inputBank.skill4.down)) return;
            __state = SurvivorSettings.Value(__instance, "duration");
            SurvivorSettings.Write(__instance, "duration", float.PositiveInfinity);
        }
        /// <summary>
        /// Finalizer restores the real duration, so after release the prep ends once its age
        /// reaches the draw time.
        /// </summary>
        private static Exception AfterPrep(EntityState __instance, float? __state, Exception __exception)
        {
            if (__state.HasValue) SurvivorSettings.Write(__instance, "duration", __state.Value);
            return __exception;
        }

        /// <summary>
        /// Rescales the body's current bloom to the configured maximum: with native 5°, configured
        /// 2.5° and live 4°, the result is 2°; without a native curve it multiplies the internal
        /// bloom value by the setting.
        /// </summary>
        private static float SpreadBloom(Profile p, CharacterBody body) { return p.NativeBloomSpread > 0f ? body.spreadBloomAngle * ConfigManager.Get<float>(p.BloomSpread) / p.NativeBloomSpread : SurvivorSettings.Value(body, "spreadBloomInternal") * ConfigManager.Get<float>(p.BloomSpread); }
        /// <summary>
        /// Prefix on BulletAttack.Fire: finds the shot's profile, overrides proc, falloff, spread
        /// and Desperado damage, and wraps the hit callback to count enemies for piercing and miss
        /// detection.
        /// </summary>
        private static void BeforeBullet(BulletAttack __instance, out BulletContext __state)
        {
            __state = null;
            CharacterBody body = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
            if (!IsBandit(body)) return;
            // The active scope is used only when it belongs to this body and the bullet's damage
            // source matches that skill's slot.
            Profile p = activeBody == body && active != null && __instance.damageType.damageSource == Source(active.Index) ? active : null;
            if (p == null)
            {
                // Outside a scope, sidearm bullets are still recognised by their kill-reward
                // damage flags.
                if ((__instance.damageType.damageType & DamageType.GiveSkullOnKill) != 0) skills.TryGetValue(States[6], out p);
                else if ((__instance.damageType.damageType & DamageType.ResetCooldownsOnKill) != 0) skills.TryGetValue(States[5], out p);
            }
            if (p == null) return;
            __instance.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
            __instance.falloffModel = (BulletAttack.FalloffModel)ConfigManager.Get<SurvivorSettings.BulletFalloff>(p.Skill.Falloff);
            if (p.MinSpread != null) { __instance.minSpread = ConfigManager.Get<float>(p.MinSpread);
                // The maximum is the larger setting plus rescaled bloom, never below the minimum.
                __instance.maxSpread = Math.Max(__instance.minSpread, Math.Max(ConfigManager.Get<float>(p.MinSpread), ConfigManager.Get<float>(p.MaxSpread)) + SpreadBloom(p, body)); }
            // Divides out a 10% per-stack factor and applies the configured one: 10 skulls at 1%
            // gives 1.1 / 2.0 = 0.55 times the damage; with no skulls the factor is 1.
            if (p.Index == 6) { int skulls = body.GetBuffCount(RoR2Content.Buffs.BanditSkull); __instance.damage *= (1f + ConfigManager.Get<int>(skullDamage) / 100f * skulls) / (1f + .1f * skulls); }
            var context = new BulletContext { Profile = p, Callback = __instance.hitCallback }; __state = context;
            // Rifle shots stop only on world geometry, leaving the pierce limit below to decide
            // how many enemies they pass.
            if (p.Index == 1) __instance.stopperMask = LayerIndex.world.mask;
            // Captures context and p, so the wrapper works while this Fire call runs; AfterBullet
            // puts the original callback back.
            __instance.hitCallback = (BulletAttack attack, ref BulletAttack.BulletHit hit) =>
            {
                HurtBox hitBox = hit.hitHurtBox;
                HealthComponent target = hitBox ? hitBox.healthComponent : hit.entityObject ? hit.entityObject.GetComponent<HealthComponent>() : null;
                bool enemy = target && TeamComponent.GetObjectTeam(target.gameObject) != TeamComponent.GetObjectTeam(attack.owner);
                bool countTarget = enemy && context.Targets.Add(target);
                if (enemy) context.Hit = true;
                bool keep = context.Callback(attack, ref hit);
                // The original callback's answer is kept, except that a Rifle shot yields false
                // once distinct enemies exceed Pierces: with 2, the third enemy yields false; a
                // negative setting never limits, and repeat hits on the same enemy are not
                // counted.
                return keep && (p.Index != 1 || !countTarget || ConfigManager.Get<int>(pierces) < 0 || context.Targets.Count <= ConfigManager.Get<int>(pierces));
            };
        }
        /// <summary>
        /// Finalizer: restores the original hit callback even after an exception; a Desperado shot
        /// that finished without hitting an enemy reports a miss when Reset On Miss is set.
        /// </summary>
        private static Exception AfterBullet(BulletAttack __instance, BulletContext __state, Exception __exception)
        {
            if (__state != null)
            {
                __instance.hitCallback = __state.Callback;
                if (__exception == null && __state.Profile.Index == 6 && !__state.Hit && ConfigManager.Get<bool>(resetMiss)) NotifyMiss(__instance.owner);
            }
            return __exception;
        }
        /// <summary>
        /// Gives Bandit shivs the configured speed through speedOverride, leaving other projectiles
        /// untouched.
        /// </summary>
        private static void BeforeProjectile(ref RoR2.Projectile.FireProjectileInfo fireProjectileInfo)
        {
            if (fireProjectileInfo.projectilePrefab == shivPrefab && IsBandit(fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null)
                && skills.TryGetValue(States[3], out Profile p)) fireProjectileInfo.speedOverride = ConfigManager.Get<float>(p.Skill.ProjectileSpeed);
        }
        /// <summary>
        /// Marks a Bandit shiv when it starts, matched by catalog index against the shiv prefab,
        /// and refreshes its profile, launch point and proc coefficient.
        /// </summary>
        private static void BeforeProjectileStart(RoR2.Projectile.ProjectileController __instance)
        {
            if (!shivPrefab || !IsBandit(__instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null)
                || !skills.TryGetValue(States[3], out Profile p) || __instance.catalogIndex != shivPrefab.GetComponent<RoR2.Projectile.ProjectileController>().catalogIndex) return;
            var marker = __instance.gameObject.GetComponent<ShivMarker>();
            // Colliders are scaled only when the marker is first added, so an object that already
            // carries a marker is not enlarged again.
            if (!marker)
            {
                marker = __instance.gameObject.AddComponent<ShivMarker>();
                float scale = ConfigManager.Get<int>(shivHitBoxSize) / 100f;
                foreach (var c in __instance.GetComponentsInChildren<Collider>(true))
                {
                    if (c is SphereCollider s) s.radius *= scale;
                    else if (c is CapsuleCollider a) { a.radius *= scale; a.height *= scale; }
                    else if (c is BoxCollider b) b.size *= scale;
                }
            }
            marker.Profile = p;
            // Launch point used by BeforeDamage to measure travel distance for falloff.
            marker.Origin = __instance.transform.position;
            __instance.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
        }

        /// <summary>
        /// Damage source per index: 0–1 Primary, 2–3 Secondary, 4 Utility, 5–6 Special.
        /// </summary>
        private static DamageSource Source(int index) => index < 2 ? DamageSource.Primary : index < 4 ? DamageSource.Secondary : index == 4 ? DamageSource.Utility : DamageSource.Special;
        /// <summary>
        /// Order: cached result, then null for non-Bandit attackers and damage over time, then the
        /// Desperado and Lights Out kill flags, a shiv marker, the active scope, and finally the
        /// SkillDef in the slot named by the damage source; Special sources reach no slot here.
        /// </summary>
        private static Profile ForDamage(DamageInfo info)
        {
            if (damageProfiles.TryGetValue(info, out Profile cached)) return cached;
            CharacterBody body = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            if (!IsBandit(body) || info.dotIndex != DotController.DotIndex.None) return null;
            if ((info.damageType.damageType & DamageType.GiveSkullOnKill) != 0) return skills.TryGetValue(States[6], out Profile skull) ? skull : null;
            if ((info.damageType.damageType & DamageType.ResetCooldownsOnKill) != 0) return skills.TryGetValue(States[5], out Profile reset) ? reset : null;
            ShivMarker marker = info.inflictor ? info.inflictor.GetComponent<ShivMarker>() : null;
            if (marker) return marker.Profile;
            if (active != null && activeBody == body && info.damageType.damageSource == Source(active.Index)) return active;
            SkillLocator locator = body.skillLocator;
            if (!locator) return null;
            GenericSkill slot = info.damageType.damageSource == DamageSource.Primary ? locator.primary : info.damageType.damageSource == DamageSource.Secondary ? locator.secondary : info.damageType.damageSource == DamageSource.Utility ? locator.utility : null;
            return slot && definitions.TryGetValue(slot.skillDef, out Profile profile) ? profile : null;
        }
        /// <summary>
        /// Server-side prefix: replaces the game's crit Hemorrhage with the profile's chance, first
        /// clearing the flag and then setting it only on crits that win the roll.
        /// </summary>
        private static void BeforeHit(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo.rejected) return;
            Profile p = ForDamage(damageInfo);
            if (p == null) return;
            damageInfo.damageType.damageType &= ~DamageType.SuperBleedOnCrit;
            // CheckRoll takes the percentage and the attacker's master, e.g. 25 succeeds on about
            // a quarter of crits; 0 never adds the flag.
            if (damageInfo.crit && Util.CheckRoll(ConfigManager.Get<int>(p.Hemorrhage), damageInfo.attacker.GetComponent<CharacterBody>().master))
                damageInfo.damageType.damageType |= DamageType.SuperBleedOnCrit;
        }
        /// <summary>
        /// Health, shield and barrier together; a drop means the hit landed even when health alone
        /// was untouched.
        /// </summary>
        private static float Combined(HealthComponent h) => h.health + h.shield + h.barrier;
        /// <summary>
        /// Server-side prefix on TakeDamage: adds armour bypass to Bandit Hemorrhage ticks, caches
        /// the damage profile, applies shiv distance falloff and snapshots health when a later
        /// reward or reset may depend on it.
        /// </summary>
        private static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo, out DamageSnapshot __state)
        {
            __state = null;
            if (!NetworkServer.active) return;
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (IsBandit(attacker) && ConfigManager.Get<bool>(ignoreArmour) && damageInfo.dotIndex == DotController.DotIndex.SuperBleed) damageInfo.damageType.damageType |= DamageType.BypassArmor;
            Profile p = ForDamage(damageInfo);
            // Cached before the damage is applied, so OnDeath's lookup for the same DamageInfo
            // returns this profile.
            if (p != null && !damageProfiles.TryGetValue(damageInfo, out Profile _)) damageProfiles.Add(damageInfo, p);
            if (p != null && p.Index == 3 && damageInfo.inflictor && damageInfo.inflictor.GetComponent<ShivMarker>() is ShivMarker shiv)
            {
                SurvivorSettings.BulletFalloff f = ConfigManager.Get<SurvivorSettings.BulletFalloff>(p.Skill.Falloff);
                float distance = Vector3.Distance(shiv.Origin, damageInfo.position);
                // Default: full damage up to 25 m, then linear down to half at 60 m or more, e.g.
                // 42.5 m gives 0.75; Buckshot: full up to 12 m, down to 0.3 at 40 m, e.g. 26 m
                // gives 0.65.
                if (f == SurvivorSettings.BulletFalloff.Default) damageInfo.damage *= .5f + Mathf.Clamp01((60f - distance) / 35f) * .5f;
                if (f == SurvivorSettings.BulletFalloff.Buckshot) damageInfo.damage *= .3f + Mathf.Clamp01((40f - distance) / 28f) * .7f;
            }
            // A snapshot is taken for sidearm hits, which carry Grace, and for hits on a Bandit
            // when Reset On Hit applies.
            if (p?.Grace != null || (IsBandit(__instance.body) && skills.ContainsKey(States[6]) && ConfigManager.Get<bool>(resetHit)))
                __state = new DamageSnapshot { Before = Combined(__instance), Profile = p, Attacker = attacker };
        }
        /// <summary>
        /// Postfix on TakeDamage: acts only when a snapshot exists, the hit was not rejected, and
        /// the victim died or lost combined health.
        /// </summary>
        private static void AfterDamage(HealthComponent __instance, DamageInfo damageInfo, DamageSnapshot __state)
        {
            if (__state == null || damageInfo.rejected || __instance.alive && Combined(__instance) >= __state.Before) return;
            // Reset On Hit clears the victim's own skulls whenever a Bandit takes damage that
            // lowers combined health.
            if (IsBandit(__instance.body) && skills.ContainsKey(States[6]) && ConfigManager.Get<bool>(resetHit)) ResetSkulls(__instance.body.master);
            if (__state.Profile?.Grace == null || !__state.Attacker || !__state.Attacker.master) return;
            KillMarks marks = __instance.GetComponent<KillMarks>() ?? __instance.gameObject.AddComponent<KillMarks>();
            marks.Victim = __instance;
            // A kill counts as already rewarded only when the killing hit itself carried the
            // skill's kill flag; other kills and hits go through Mark and the grace window.
            bool killed = !__instance.alive && ((__state.Profile.Index == 5 && (damageInfo.damageType.damageType & DamageType.ResetCooldownsOnKill) != 0)
                || (__state.Profile.Index == 6 && (damageInfo.damageType.damageType & DamageType.GiveSkullOnKill) != 0));
            if (killed)
            {
                marks.Acknowledge(__state.Attacker.master);
                // Records the skull count right after the flagged kill so SkullMemory holds the
                // new stack.
                if (__state.Profile.Index == 6) Memory(__state.Attacker.master).Skulls = __state.Attacker.GetBuffCount(RoR2Content.Buffs.BanditSkull);
            }
            else marks.Mark(__state.Attacker.master, __state.Profile.Index, ConfigManager.Get<float>(__state.Profile.Grace));
        }
        /// <summary>
        /// Gives a sidearm kill reward: Lights Out resets the killer's skills, Desperado adds one
        /// skull, but only for victims with a master; then it spawns the kill effect at the victim.
        /// </summary>
        private static void Reward(CharacterMaster master, int index, HealthComponent victim)
        {
            CharacterBody body = master ? master.GetBody() : null;
            if (!master || !victim) return;
            if (index == 5)
            {
                if (body && body.skillLocator) body.skillLocator.ResetSkills();
            }
            else
            {
                if (!victim.body || !victim.body.master) return;
                SkullMemory memory = Memory(master);
                // The count is capped so adding one never overflows, and memory is written too;
                // without a body only the remembered count grows, to be restored by OnBodyStart.
                if (body) { SetSkulls(body, Math.Min(int.MaxValue - 1, body.GetBuffCount(RoR2Content.Buffs.BanditSkull)) + 1); memory.Skulls = body.GetBuffCount(RoR2Content.Buffs.BanditSkull); }
                else memory.Skulls = Math.Min(int.MaxValue - 1, memory.Skulls) + 1;
            }
            GameObject effect = skills.TryGetValue(States[index], out Profile p) ? p.KillEffect : null;
            if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = victim.transform.position }, true);
        }
        /// <summary>
        /// Server-side death handler: credits the attacker when the killing damage carried the
        /// sidearm's own kill flag, settles the victim's pending claims, and records skulls for a
        /// dying Bandit.
        /// </summary>
        private static void OnDeath(DamageReport report)
        {
            if (!NetworkServer.active) return;
            CharacterMaster reward = null; Profile profile = report.damageInfo == null ? null : ForDamage(report.damageInfo);
            if (profile != null && profile.Index == 5 && (report.damageInfo.damageType.damageType & DamageType.ResetCooldownsOnKill) != 0
                || profile != null && profile.Index == 6 && (report.damageInfo.damageType.damageType & DamageType.GiveSkullOnKill) != 0) reward = report.attackerMaster;
            if (report.victim) report.victim.GetComponent<KillMarks>()?.Died(reward);
            // A dying Bandit keeps its stacks in memory unless Reset On Death is set, which stores
            // zero.
            if (skills.ContainsKey(States[6]) && IsBandit(report.victimBody) && report.victimBody.master)
            {
                SkullMemory memory = Memory(report.victimBody.master);
                memory.Skulls = ConfigManager.Get<bool>(resetDeath) ? 0 : report.victimBody.GetBuffCount(RoR2Content.Buffs.BanditSkull);
            }
        }
        /// <summary>
        /// Gets or adds the master's SkullMemory; a new one registers itself in memories through
        /// Awake.
        /// </summary>
        private static SkullMemory Memory(CharacterMaster master) => master.GetComponent<SkullMemory>() ?? master.gameObject.AddComponent<SkullMemory>();
        /// <summary>
        /// Moves the skull buff to count by adding or removing the difference, e.g. 3 to 5 adds 2
        /// and 5 to 0 removes 5; the add and remove methods are found by reflection, and
        /// SetBuffCount is used when the needed one is absent.
        /// </summary>
        private static void SetSkulls(CharacterBody body, int count)
        {
            int old = body.GetBuffCount(RoR2Content.Buffs.BanditSkull);
            if (count == old) return;
            var method = AccessTools.Method(typeof(CharacterBody),
                count > old ? "AddUnmanagedBuff" : "RemoveUnmanagedBuff", new[] { typeof(BuffDef), typeof(int) });
            if (method != null) method.Invoke(body, new object[] { RoR2Content.Buffs.BanditSkull, Math.Abs(count - old) });
            else body.SetBuffCount(RoR2Content.Buffs.BanditSkull.buffIndex, count);
        }
        /// <summary>
        /// Clears the remembered count and, when the master has a body, its buff stacks.
        /// </summary>
        private static void ResetSkulls(CharacterMaster master)
        {
            if (!master) return;
            Memory(master).Skulls = 0;
            CharacterBody body = master.GetBody();
            if (body) SetSkulls(body, 0);
        }
        private static void AfterBodyAwake(CharacterBody __instance) { if (IsBandit(__instance)) stats?.Apply(__instance); }
        /// <summary>
        /// Restores remembered skulls onto each new Bandit body on the server.
        /// </summary>
        private static void OnBodyStart(CharacterBody body) { if (NetworkServer.active && IsBandit(body) && body.master) SetSkulls(body, Memory(body.master).Skulls); }
        /// <summary>
        /// Stores the body's stacks when it is destroyed, or zero when it died with Reset On Death
        /// set.
        /// </summary>
        private static void OnBodyDestroyed(CharacterBody body)
        {
            if (NetworkServer.active && IsBandit(body) && body.master)
                Memory(body.master).Skulls = body.healthComponent && !body.healthComponent.alive && ConfigManager.Get<bool>(resetDeath) ? 0 : body.GetBuffCount(RoR2Content.Buffs.BanditSkull);
        }
        /// <summary>
        /// With Reset On New Stage, every remembered master loses its skulls; iterates a copy of
        /// memories.
        /// </summary>
        private static void OnStage(RoR2.Stage stage)
        {
            if (NetworkServer.active && ConfigManager.Get<bool>(resetStage)) foreach (var memory in memories.ToArray()) if (memory && memory.Master) ResetSkulls(memory.Master);
        }

        /// <summary>
        /// A host resets skulls directly; a client sends the body's network id to the server
        /// instead.
        /// </summary>
        private static void NotifyMiss(GameObject owner)
        {
            CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
            if (!IsBandit(body)) return;
            if (NetworkServer.active) { ResetSkulls(body.master); return; }
            NetworkIdentity id = owner.GetComponent<NetworkIdentity>();
            if (id && NetworkManager.singleton && NetworkManager.singleton.client != null)
                NetworkManager.singleton.client.Send(MissMessageId, new MissMessage { Body = id.netId });
        }
        /// <summary>
        /// Server handler: ignores messages when Reset On Miss is off, when the object is gone, or
        /// when the sender is not the object's client-authority owner.
        /// </summary>
        private static void OnMiss(NetworkMessage message)
        {
            if (!NetworkServer.active || !ConfigManager.Get<bool>(resetMiss)) return;
            GameObject owner = NetworkServer.FindLocalObject(message.ReadMessage<MissMessage>().Body);
            if (!owner) return;
            NetworkIdentity id = owner.GetComponent<NetworkIdentity>();
            if (!id || id.clientAuthorityOwner != message.conn) return;
            CharacterBody body = owner.GetComponent<CharacterBody>();
            if (IsBandit(body)) ResetSkulls(body.master);
        }

        /// <summary>
        /// Postfix on HasRequiredStockAndDelay for profiled skills: Require All demands full stock,
        /// and auto fire holds the primary until ReadyAt, or while its state runs before any timing
        /// exists.
        /// </summary>
        private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result)
        {
            if (!__result || !definitions.TryGetValue(__instance, out Profile p)) return;
            if (p.Skill.RequireAll) __result = skillSlot.stock >= skillSlot.maxStock;
            if (__result && p.AutoFire != null && Config.ConfigManager.Get<bool>(p.AutoFire) && IsBandit(skillSlot.characterBody))
            {
                if (primaryTimings.TryGetValue(skillSlot, out PrimaryTiming timing)) __result = Time.fixedTime >= timing.ReadyAt;
                else if (skillSlot.stateMachine && p.Skill.StateType.IsInstanceOfType(skillSlot.stateMachine.state)) __result = false;
            }
        }
        /// <summary>
        /// Recharge All refills the slot to its maximum stock in one recharge.
        /// </summary>
        private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result)
        {
            if (definitions.TryGetValue(__instance, out Profile p) && p.Skill.RechargeAll) __result = skillSlot.maxStock;
        }
        /// <summary>
        /// Consume All temporarily sets the shared SkillDef's stockToConsume to the slot's current
        /// stock, e.g. 3 of 3, and saves the original for AfterPayment.
        /// </summary>
        private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out int? __state)
        {
            __state = null;
            if (definitions.TryGetValue(__instance, out Profile p) && p.Skill.ConsumeAll)
            {
                __state = __instance.stockToConsume;
                __instance.stockToConsume = skillSlot.stock;
            }
        }
        /// <summary>
        /// Finalizer restores stockToConsume even if OnExecute throws, since the SkillDef is shared
        /// by every slot using it.
        /// </summary>
        private static Exception AfterPayment(SkillDef __instance, int? __state, Exception __exception)
        {
            if (__state.HasValue) __instance.stockToConsume = __state.Value;
            return __exception;
        }
    }
}
