/*
 * Reworks the REX survivor's skills, passive and stats from config entries. Init binds startup
 * switches, and Load runs once the game has loaded: it builds a Profile for each enabled skill and
 * installs Harmony patches so that skill states, projectiles, damage, buffs and deployables read
 * the configured values. Per-use values pass through thread-static context. A prefix records the
 * running state in activeState and writes fields, saving static ones in a Scope, and the EndScope
 * finalizer restores them. Projectiles owned by REX get a Marker that links them to their Profile,
 * and the damage, area-limit and healing hooks read it. Two optional content providers add a
 * flower-teleport skill and a selectable passive slot, and Apply pushes the settings back into
 * definitions and live bodies whenever the effective settings change.
 */
using BepInEx.Configuration;
using Config;
using EntityStates;
using HarmonyLib;
using Mono.Cecil;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using RaldaLio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using MethodInfo = System.Reflection.MethodInfo;

namespace Tweaks.Survivors {
    internal static class REX {
        private const string Root = "Survivors - 08 REX", StatsRoot = "Survivor-Stats - 08 REX";
        /// <summary>
        /// Names and Attacks are parallel arrays, and a position in them is the Profile.Index used
        /// everywhere below (0 Inject, 1 Drill, 2 Seed Barrage, 3 Disperse, 4 Bramble Volley, 5
        /// Proliferation, 6 Harvest, 7 Tangling Growth). ForState and Matches map state type names
        /// back to these same indices.
        /// </summary>
        private static readonly string[] Names = { "Directive Inject", "Directive Drill", "Seed Barrage", "Directive Disperse", "Bramble Volley", "Proliferation", "Directive Harvest", "Tangling Growth" };
        /// <summary>
        /// Each entry goes through State, which tries the Treebot namespace first and then the root
        /// EntityStates namespace.
        /// </summary>
        private static readonly string[] Attacks = { "Weapon.FireSyringe", "Weapon.AimMortarRain", "Weapon.AimMortar2", "Weapon.FireSonicBoom", "Weapon.FirePlantSonicBoom", "Proliferation", "TreebotFireFruitSeed", "FireFlower2" };
        private static ConfigEntry<bool> enabled, statsEnabled, flowerStatsEnabled, toxinsEnabled, platingEnabled, noPermanentDamage, allShots, injectWeaken, inheritItems, alliedFlowers, healDead;
        private static ConfigEntry<PassiveMode> passiveMode;
        private static ConfigEntry<int> weakenArmour, weakenMovement, weakenDamage, toxinsChance, missingInterval, platingArmour, platingDamage, burst, baseFlowers, maxFlowers;
        private static ConfigEntry<float> weakenDuration, injectHeal, brambleHeal, flowerRange, teleportRange, teleportCooldown, teleportDamage, teleportHeal, fruitHeal, growthHeal, growthKill;
        /// <summary>
        /// Keyed by skill name from Names. Each value is the startup switch that decides whether
        /// that skill gets a Profile at all.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> switches = new();
        /// <summary>
        /// Holds only the skills that loaded. Hooks test profiles.ContainsKey(index) to decide
        /// whether to install, and ForState returns null for a missing index.
        /// </summary>
        private static readonly Dictionary<int, Profile> profiles = new();
        /// <summary>
        /// Looks up a Profile from a SkillDef. The SkillDef-level hooks use it so they only affect
        /// REX's own skill definitions.
        /// </summary>
        private static readonly Dictionary<SkillDef, Profile> definitions = new();
        /// <summary>
        /// Maps every registered projectile prefab, including nested child projectiles, to the
        /// Profile that fires it. ProjectileProfile searches it to tag spawned instances.
        /// </summary>
        private static readonly Dictionary<GameObject, Profile> projectiles = new();
        /// <summary>
        /// Keys already passed to Patch. A key is the method handle plus the patch names, so the
        /// same patch set is never installed twice on one method.
        /// </summary>
        private static readonly HashSet<string> patches = new();
        /// <summary>
        /// The ConditionalWeakTables attach per-object data without keeping the key object alive.
        /// Here the key is the loadout panel, and the value is the passive row it built.
        /// </summary>
        private static readonly ConditionalWeakTable<object, PassiveRow> passiveRows = new();
        private static readonly ConditionalWeakTable<GenericSkill, FlowerContext> flowerContexts = new();
        /// <summary>
        /// Per-body teleport cooldown clock, kept apart from the Proliferation cooldown.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, TeleportClock> teleports = new();
        private static readonly ConditionalWeakTable<EntityState, GrowthData> growths = new();
        /// <summary>
        /// Weak references to Tangling Growth states, so OnDeath can walk them. Dead entries, and
        /// states whose outer machine has moved on, are pruned as they are met.
        /// </summary>
        private static readonly List<WeakReference<EntityState>> activeGrowths = new();
        /// <summary>
        /// Area markers per owner GameObject. Max Instances Of AOE is enforced from this list, and
        /// BeforeSkillUpdate reads it to hold a cooldown while an area is still alive.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, List<Marker>> areas = new();
        private static CharacterBody prefabBody, flowerPrefab;
        private static SurvivorSettings.Stats stats, flowerStats;
        private static Harmony harmony;
        private static SkillDef toxinsDefinition, platingDefinition, teleportDefinition;
        private static SkillFamily passiveFamily;
        private static bool choice;
        private static string nativePassiveDescription;
        private const string ToxinsToken = "MELREVEX_REX_TOXINS_DESCRIPTION", PlatingToken = "MELREVEX_REX_PLATING_DESCRIPTION", PassiveTitle = "MELREVEX_REX_PASSIVE_SLOT";
        private static DeployableSlot flowerSlot;
        private static Type flowerSpawnerType;
        private static string flowerSpawnMethod;
        /// <summary>
        /// Set by BeforeState while a REX skill state's hooked method runs. EndScope restores the
        /// previous value, so nested calls unwind correctly. BeforeDamage and BeforeHealOrb read it
        /// to know which skill caused the damage or the orb.
        /// </summary>
        [ThreadStatic] private static EntityState activeState;
        /// <summary>
        /// The REX body currently paying a health cost. BeforeUnmanagedBuff checks it so that the
        /// cost does not add PermanentCurse when Self Damage Ignores Eclipse 8 is on.
        /// </summary>
        [ThreadStatic] private static CharacterBody payingBody;
        /// <summary>
        /// The REX master whose flower spawn is in progress. AfterLimited lifts the
        /// deployable-limit check only for that master.
        /// </summary>
        [ThreadStatic] private static CharacterMaster spawningFlower;
        /// <summary>
        /// catchingUpSyringes stops AfterSyringeUpdate from re-entering itself through its own
        /// FixedUpdate calls. weakHit marks an OnHitEnemy call whose Weak buffs should get the
        /// configured duration.
        /// </summary>
        [ThreadStatic] private static bool catchingUpSyringes, weakHit;
        /// <summary>
        /// The enemy just debuffed by Bramble Volley. BeforeHealOrb reads it and clears it for the
        /// heal orb that follows.
        /// </summary>
        [ThreadStatic] private static CharacterBody brambleTarget;

        /// <summary>
        /// For example, State("Weapon.FireSyringe") resolves
        /// EntityStates.Treebot.Weapon.FireSyringe if it exists, and otherwise
        /// EntityStates.Weapon.FireSyringe. It returns null when neither exists.
        /// </summary>
        private static Type State(string name) => typeof(EntityState).Assembly.GetType("EntityStates.Treebot." + name) ?? typeof(EntityState).Assembly.GetType("EntityStates." + name);
        private static Type Native(string name) => typeof(CharacterBody).Assembly.GetType("RoR2." + name);
        private static CharacterBody Body(EntityState state) => state?.outer ? state.outer.GetComponent<CharacterBody>() : null;
        /// <summary>
        /// REX is identified by body index against the loaded prefab. Before Load sets prefabBody,
        /// every body tests false.
        /// </summary>
        private static bool IsRex(CharacterBody body) => body && prefabBody && body.bodyIndex == prefabBody.bodyIndex;
        private static bool IsFlower(CharacterBody body) => body && flowerPrefab && body.bodyIndex == flowerPrefab.bodyIndex;
        private static bool HasFlag(DamageInfo info, DamageType flag) => (DamageType)(info.damageType & flag) != 0;
        /// <summary>
        /// Maps a running state to its Profile. Only states in an EntityStates.Treebot namespace
        /// (sub-namespaces included, because StartsWith is used), plus root-namespace PrepFlower2
        /// and FireFlower2, are considered.
        /// </summary>
        private static Profile ForState(EntityState state) {
            Type type = state?.GetType(); if (type == null || (!(type.Namespace ?? "").StartsWith("EntityStates.Treebot", StringComparison.Ordinal) && !(type.Namespace == "EntityStates" && type.Name is "PrepFlower2" or "FireFlower2"))) return null;
            // The charge, aim and fire phases of one skill share an index, so each phase gets that
            // skill's values. For example, ChargeSonicBoom and FireSonicBoom both give 3. An
            // unknown name gives -1, which no profile has.
            string name = type.Name; int i = name == "FireSyringe" ? 0 : name == "AimMortarRain" ? 1 : name is "AimMortar2" or "FireMortar2" ? 2 : name is "ChargeSonicBoom" or "FireSonicBoom" ? 3 : name is "ChargePlantSonicBoom" or "FirePlantSonicBoom" ? 4 : name is "Proliferation" or "EnterProliferationTeleport" or "ProliferationTeleport" ? 5 : name is "TreebotPrepFruitSeed" or "TreebotFireFruitSeed" ? 6 : name is "AimFlower" or "CreatePounder" or "PrepFlower2" or "FireFlower2" ? 7 : -1;
            return profiles.TryGetValue(i, out var value) ? value : null;
        }

        /// <summary>
        /// Binds only the startup switches. When the master switch is off it returns before
        /// registering content or the onLoad handler, so no other REX change happens.
        /// </summary>
        internal static void Init() {
            SurvivorSettings.BindGeneral();
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable REX changes. Restart to apply. Vanilla: False.");
            statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable REX stat changes. Restart to apply. Vanilla: False.");
            flowerStatsEnabled = ConfigManager.BindStartupBool("Survivor-Stats - 08 REX Flower", "Changes Enabled", true, "Enable flower stat changes. Restart to apply. Vanilla: False.");
            toxinsEnabled = ConfigManager.BindStartupBool("Survivors - 08 REX - Natural Toxins", "Changes Enabled", true, "Enable Natural Toxins changes. Restart to apply. Vanilla: False.");
            platingEnabled = ConfigManager.BindStartupBool("Survivors - 08 REX - Adaptive Plating", "Changes Enabled", true, "Add Adaptive Plating. Restart to apply. Vanilla: False.");
            foreach (var n in Names) switches[n] = ConfigManager.BindStartupBool("Survivors - 08 REX - " + n, "Changes Enabled", true, "Enable " + n + " changes. Restart to apply. Vanilla: False.");
            if (!enabled.Value) return;
            // The teleport SkillDef has to be added through a content pack during content loading,
            // so it is registered here and only when Proliferation changes are enabled.
            if (switches[Names[5]].Value) ContentManager.collectContentPackProviders += added => added(new TeleportContent());
            if (toxinsEnabled.Value) toxinsChance = Percent("Survivors - 08 REX - Natural Toxins", "Weaken Chance (%)", 50, 0, "Chance for damage dealt to inflict Weaken. Self damage cannot inflict Weaken.");
            if (platingEnabled.Value) {
                const string s = "Survivors - 08 REX - Adaptive Plating";
                // In Choice mode, a passive skill family lets the player pick Natural Toxins or
                // Adaptive Plating. In Extra mode no family is added, and every REX gets plating
                // on top of the normal passive.
                passiveMode = ConfigManager.Bind(s, "Choice Or Extra", PassiveMode.Choice, "Choose Adaptive Plating instead of Natural Toxins, or always gain it as an extra passive. Restart to apply. Vanilla: Not available.");
                missingInterval = SurvivorSettings.Int(s, "Health Interval (%)", 1, 0, "Missing health needed for each increase.", 1);
                platingArmour = SurvivorSettings.Int(s, "Armour Gained Per Interval", 1, 0, "Armour gained for each missing health interval.");
                platingDamage = SurvivorSettings.Int(s, "Damage Increase Per Interval (%)", 1, 0, "Extra damage dealt for each missing health interval. Does not increase self damage.");
                choice = passiveMode.Value == PassiveMode.Choice;
                if (choice) ContentManager.collectContentPackProviders += added => added(new PassiveContent());
            }
            // Load runs after the game loads, when prefabs, language strings and catalogs are
            // available.
            RoR2Application.onLoad += Load;
        }
        /// <summary>
        /// Runs while PassiveContent loads static content, which may be before Load, so it creates
        /// the Harmony instance if there is none yet. The patches record the loadout row built for
        /// the passive family, forget it when rows are destroyed, move it to the top after Rebuild,
        /// and move the passive entry first in the character-select skill strip.
        /// </summary>
        private static void InstallPassiveUI() {
            if (harmony == null) harmony = new("quameTia.sybeVia.Survivors.REX");
            Type panel = Native("UI.LoadoutPanelController"), row = panel.GetNestedType("Row", BindingFlags.NonPublic);
            Patch(row, "FromSkillSlot", null, nameof(AfterPassiveRow));
            Patch(panel, "DestroyRows", nameof(BeforeDestroyRows));
            harmony.Patch(panel.Method("Rebuild"), transpiler: new HarmonyMethod(typeof(REX), nameof(PassiveRowsIL)));
            Patch(Native("UI.CharacterSelectController"), "BuildSkillStripDisplayData", null, nameof(AfterSkillStrip));
        }
        /// <summary>
        /// Postfix on Row.FromSkillSlot, keyed by the panel that owns the row. The old entry is
        /// removed first because ConditionalWeakTable.Add throws when the key already exists.
        /// </summary>
        private static void AfterPassiveRow(object owner, GenericSkill skillSlot, object __result) {
            if (skillSlot && skillSlot.skillFamily == passiveFamily && __result != null) { passiveRows.Remove(owner); passiveRows.Add(owner, new PassiveRow { Row = __result }); }
        }
        private static void BeforeDestroyRows(object __instance) => passiveRows.Remove(__instance);
        /// <summary>
        /// Moves the stored passive row to index 0 of the panel's rows list, then moves its
        /// transform to first sibling so the display order matches. It does nothing when no row was
        /// stored or the row is no longer in the list.
        /// </summary>
        private static void OrderPassiveRows(object panel) {
            if (!passiveRows.TryGetValue(panel, out PassiveRow stored) || SurvivorSettings.Read(panel, "rows") is not IList rows) return;
            int index = rows.IndexOf(stored.Row); if (index < 0) return;
            rows.RemoveAt(index); rows.Insert(0, stored.Row);
            (SurvivorSettings.Read(stored.Row, "rowPanelTransform") as Transform)?.SetAsFirstSibling();
        }
        /// <summary>
        /// Copies Rebuild unchanged, but after the first call named FromSkin it waits for the next
        /// call named Add and then emits the panel (argument 0) plus a call to OrderPassiveRows.
        /// The passive row is therefore reordered right after the skin row has been added. The flag
        /// then resets, so a later Add is only followed if another FromSkin comes first.
        /// </summary>
        private static IEnumerable<CodeInstruction> PassiveRowsIL(IEnumerable<CodeInstruction> instructions) {
            bool skinRow = false;
            foreach (var code in instructions) {
                yield return code;
                if (code.operand is MethodInfo method) {
                    if (method.Name == "FromSkin") skinRow = true;
                    else if (skinRow && method.Name == "Add") {
                        yield return new(OpCodes.Ldarg_0);
                        yield return new(OpCodes.Call, typeof(REX).Method(nameof(OrderPassiveRows)));
                        skinRow = false;
                    }
                }
            }
        }
        /// <summary>
        /// __args[1] carries the selected body and __args[2] the list of strip rows. Only the first
        /// row whose title equals the localized name of either passive is moved to the front, and
        /// the method returns after that move.
        /// </summary>
        private static void AfterSkillStrip(object[] __args) {
            if (__args.Length < 3 || SurvivorSettings.Read(__args[1], "bodyPrefabBodyComponent") is not CharacterBody body || !IsRex(body) || __args[2] is not IList rows) return;
            string toxins = Language.GetString(toxinsDefinition.skillNameToken), plating = Language.GetString(platingDefinition.skillNameToken);
            for (int i = 0; i < rows.Count; i++) {
                if (SurvivorSettings.Read(rows[i], "titleString") is not string title || (title != toxins && title != plating)) continue;
                object item = rows[i]; rows.RemoveAt(i); rows.Insert(0, item); return;
            }
        }
        /// <summary>
        /// Resolves the method with the given argument types and throws MissingMethodException when
        /// it is absent, so the catch in Load logs the failure. The dedup key includes the patch
        /// names, so a method can still take several different patch sets, as SkillDef.OnExecute
        /// does from Load and InstallFlowers.
        /// </summary>
        private static void Patch(Type type, string name, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null) {
            var method = type == null ? null : type.Method(name, args);
            if (method == null) throw new MissingMethodException(type?.FullName, name);
            if (!patches.Add(method.MethodHandle.Value + ":" + prefix + ":" + postfix + ":" + finalizer)) return;
            harmony.Patch(method, prefix == null ? null : new HarmonyMethod(typeof(REX), prefix), postfix == null ? null : new HarmonyMethod(typeof(REX), postfix), null, finalizer == null ? null : new HarmonyMethod(typeof(REX), finalizer));
        }
        /// <summary>
        /// Patches the four lifecycle methods only where the state type or a subclass overrides
        /// them. Patching EntityState's or BaseState's own versions would affect every state in the
        /// game. Each patch brackets the call with BeforeState and EndScope.
        /// </summary>
        private static void Hook(Type type) {
            foreach (string name in new[] { "OnEnter", "FixedUpdate", "OnExit", "OnProjectileFiredLocal" }) {
                MethodInfo method = type == null ? null : type.Method(name);
                if (method != null && method.DeclaringType != typeof(EntityState) && method.DeclaringType != typeof(BaseState)) Patch(type, name, nameof(BeforeState), null, nameof(EndScope));
            }
        }

        private static void Load() {
            try {
                // Loaded synchronously, because everything after this needs the prefab's skills
                // and body index.
                prefabBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Treebot/TreebotBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                // Captured before the passive token may be overwritten below, so the Extra-mode
                // description can still show the native text.
                nativePassiveDescription = Language.GetString(prefabBody.GetComponent<SkillLocator>().passiveSkill.skillDescriptionToken);
                harmony = new("quameTia.sybeVia.Survivors.REX");
                if (statsEnabled.Value) stats = new(StatsRoot, prefabBody, null);
                const string general = "Survivors - 08 REX - General";
                noPermanentDamage = SurvivorSettings.Bool(general, "Self Damage Ignores Eclipse 8", true, false, "Health costs do not cause permanent damage in Eclipse 8.");
                weakenArmour = SurvivorSettings.Int(general, "Weaken Armour Penalty", 30, 30, "Armour removed by Weaken.");
                weakenMovement = Percent(general, "Weaken Movement Penalty (%)", 40, 40, "Movement speed removed by Weaken.");
                weakenDamage = Percent(general, "Weaken Damage Penalty (%)", 25, 40, "Damage dealt removed by Weaken.");
                weakenDuration = SurvivorSettings.Float(general, "Weaken Duration", 3f, 6f, "Weaken duration in seconds.", 0f);
                if (toxinsEnabled.Value) SurvivorSettings.SetText(ToxinsToken, ToxinsDescription);
                if (platingEnabled.Value) SurvivorSettings.SetText(PlatingToken, PlatingDescription);
                // Every distinct SkillDef offered by any of the prefab's skill families, so
                // alternate skills in each slot are included.
                var skillDefs = prefabBody.GetComponents<GenericSkill>().Where(s => s.skillFamily).SelectMany(s => s.skillFamily.variants.Select(v => v.skillDef)).Where(d => d).Distinct().ToArray();
                for (int i = 0; i < Names.Length; i++) {
                    if (!switches[Names[i]].Value) continue;
                    // Each skill loads in its own try block, so one failure is logged and leaves
                    // only that index without a profile. Hooks keyed on that index are then not
                    // installed.
                    try {
                        var type = State(Attacks[i]);
                        var definition = skillDefs.FirstOrDefault(d => Matches(i, d.activationState.stateType));
                        // When Tangling Growth's definition starts in AimFlower or CreatePounder,
                        // that state becomes the hooked attack type instead of FireFlower2.
                        if (i == 7 && definition && definition.activationState.stateType?.Name is "AimFlower" or "CreatePounder") type = definition.activationState.stateType;
                        if (type == null || !definition) throw new MissingMemberException("REX skill unavailable: " + Names[i]);
                        var p = new Profile { Index = i, Skill = new("Survivors - 08 REX - " + Names[i], definition, type, switches[Names[i]]) };
                        // Loaded is set only after every entry of the skill has been bound. The
                        // profile becomes visible to ForState and to SkillDef hooks at this point.
                        Bind(p); p.Skill.Loaded = true; profiles[i] = p; definitions[definition] = p;
                        if (p.Projectile) RegisterProjectile(p.Projectile, p, new());
                        if (p.FinalProjectile) RegisterProjectile(p.FinalProjectile, p, new());
                        // Both the attack state and the definition's activation state, for example
                        // a charge state, are hooked. Patch's dedup makes the second call a no-op
                        // when they are the same type.
                        Hook(type); Hook(definition.activationState.stateType);
                        SurvivorSettings.SetDescription(p.Skill, "MELREVEX_REX_SKILL_" + i, () => Description(p));
                        Tweaks.ModCompatibility.LookingGlassSkillStats.Register(definition, () => Extra(p), p.Skill.Proc == null ? null : () => ConfigManager.Get<float>(p.Skill.Proc), null);
                    } catch (Exception e) { Log.Warning("REX skill could not be loaded: " + Names[i] + ": " + e); }
                }
                Patch(typeof(CharacterBody), "Awake", null, nameof(AfterBody));
                Patch(typeof(CharacterBody), "RecalculateStats", null, nameof(AfterStats));
                // The transpiler is added directly, beside the AfterStats postfix, to swap the
                // constants of the Weak debuff inside RecalculateStats.
                harmony.Patch(typeof(CharacterBody).Method("RecalculateStats"), transpiler: new HarmonyMethod(typeof(REX), nameof(WeakenStatsIL)));
                Patch(typeof(HealthComponent), "TakeDamage", nameof(BeforeDamage), nameof(AfterDamageHit), nameof(AfterDamage));
                // AddUnmanagedBuff is looked up by its first parameter being a BuffDef. That
                // overload is then patched with its exact parameter list, because a name alone
                // could be ambiguous.
                var addUnmanaged = typeof(CharacterBody).GetMethods().FirstOrDefault(m => m.Name == "AddUnmanagedBuff" && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(BuffDef));
                if (addUnmanaged == null) throw new MissingMethodException("CharacterBody.AddUnmanagedBuff(BuffDef)");
                Patch(typeof(CharacterBody), "AddUnmanagedBuff", nameof(BeforeUnmanagedBuff), null, null, addUnmanaged.GetParameters().Select(p => p.ParameterType).ToArray());
                Patch(typeof(GlobalEventManager), "OnHitEnemy", nameof(BeforeHit), null, nameof(AfterHit));
                Patch(typeof(CharacterBody), "AddTimedBuff", nameof(BeforeTimedBuff), null, null, new[] { typeof(BuffDef), typeof(float) });
                Patch(typeof(GlobalEventManager), "OnCharacterDeath", null, nameof(OnDeath));
                // These SkillDef, ProjectileManager and ProjectileController hooks are only needed
                // when at least one skill profile loaded.
                if (profiles.Count > 0) {
                    Patch(typeof(SkillDef), "GetCurrentIcon", null, nameof(AfterSkillIcon));
                    Patch(typeof(SkillDef), "OnExecute", nameof(BeforePayment), null, nameof(AfterPayment));
                    Patch(typeof(SkillDef), "HasRequiredStockAndDelay", null, nameof(AfterRequired));
                    Patch(typeof(SkillDef), "GetRechargeStock", null, nameof(AfterRecharge));
                    Patch(typeof(SkillDef), "OnFixedUpdate", nameof(BeforeSkillUpdate));
                    Patch(typeof(ProjectileManager), "FireProjectile", nameof(BeforeProjectile), null, null, new[] { typeof(FireProjectileInfo) });
                    Patch(typeof(ProjectileManager), "InitializeProjectile", null, nameof(AfterProjectileInitialized));
                    Patch(typeof(ProjectileController), "Start", nameof(BeforeProjectileStart));
                }
                if (profiles.ContainsKey(0)) {
                    Patch(typeof(ProjectileInflictTimedBuff), "OnDamageInflictedServer", nameof(BeforeProjectileBuff));
                    // The spread transpiler and the catch-up postfix both act on
                    // FireSyringe.FixedUpdate, so the burst size can differ from the native count.
                    harmony.Patch(State("Weapon.FireSyringe").Method("FixedUpdate"), transpiler: new HarmonyMethod(typeof(REX), nameof(SyringeSpreadIL)));
                    Patch(State("Weapon.FireSyringe"), "FixedUpdate", null, nameof(AfterSyringeUpdate));
                }
                if (profiles.ContainsKey(4)) { Patch(State("Weapon.FirePlantSonicBoom"), "AddDebuff", nameof(BeforeBrambleHeal)); Patch(typeof(OrbManager), "AddOrb", nameof(BeforeHealOrb)); }
                if (profiles.ContainsKey(5)) InstallFlowers();
                if (profiles.ContainsKey(6)) Patch(typeof(HealthPickup), "OnTriggerStay", nameof(BeforeFruitPickup));
                if (profiles.ContainsKey(7)) {
                    var projectile = State("TreebotFlower.TreebotFlower2Projectile");
                    // The growth projectile state is bracketed like the skill states. AfterGrowth
                    // registers the state, AfterRoot records rooted bodies, and BeforeGrowthHeal
                    // replaces the native heal pulse.
                    Patch(projectile, "OnEnter", nameof(BeforeGrowth), nameof(AfterGrowth), nameof(EndScope)); Patch(projectile, "FixedUpdate", nameof(BeforeGrowth), null, nameof(EndScope)); Patch(projectile, "RootPulse", null, nameof(AfterRoot)); Patch(projectile, "HealPulse", nameof(BeforeGrowthHeal));
                    harmony.Patch(projectile.Method("FixedUpdate"), transpiler: new HarmonyMethod(typeof(REX), nameof(GrowthIntervalsIL)));
                }
                SurvivorSettings.SetText("KEYWORD_WEAK", () => "<style=cKeywordName>Weak</style><style=cSub>Reduces armour by <style=cIsDamage>" + ConfigManager.Get<int>(weakenArmour) + "</style>, movement speed by <style=cIsUtility>" + ConfigManager.Get<int>(weakenMovement) + "%</style>, and damage dealt by <style=cIsDamage>" + ConfigManager.Get<int>(weakenDamage) + "%</style>.</style>");
                // The native passive token shows the Toxins text when toxins changes are on, or
                // else the saved native text. In Extra mode the Plating text is appended after a
                // blank line.
                if (toxinsEnabled.Value || (platingEnabled.Value && !choice)) SurvivorSettings.SetText(prefabBody.GetComponent<SkillLocator>().passiveSkill.skillDescriptionToken, () => (toxinsEnabled.Value ? ToxinsDescription() : nativePassiveDescription) + (platingEnabled.Value && !choice ? "\n\n" + PlatingDescription() : ""));
                if (platingEnabled.Value) SurvivorSettings.SetText(PlatingToken, PlatingDescription);
                // Apply runs once now and again on every effective-settings change, so config
                // edits reach definitions and live bodies without a restart.
                ConfigManager.EffectiveSettingsChanged += Apply; Apply();
            } catch (Exception e) { Log.Warning("REX changes could not be loaded: " + e); }
        }

        /// <summary>
        /// True when a state type belongs to skill index i. It matches either the Attacks entry by
        /// name or one of the alternative phase states, for example ChargeSonicBoom for index 3 or
        /// AimMortar for index 2.
        /// </summary>
        private static bool Matches(int i, Type type) {
            string name = type?.Name;
            return name == State(Attacks[i])?.Name || (i == 2 && name is "AimMortar" or "FireMortar2") || (i == 3 && name == "ChargeSonicBoom") || (i == 4 && name == "ChargePlantSonicBoom") || (i == 6 && name == "TreebotPrepFruitSeed") || (i == 7 && name is "PrepFlower2" or "FireFlower2" or "AimFlower" or "CreatePounder");
        }
        /// <summary>
        /// Integer percentage entry limited to 0–100. The native value is appended to the
        /// description text.
        /// </summary>
        private static ConfigEntry<int> Percent(string section, string key, int value, int native, string description) => ConfigManager.Bind(section, key, value, new ConfigDescription(description + " Vanilla: " + native + ".", new AcceptableValueRange<int>(0, 100)));

        /// <summary>
        /// Binds every config entry of one skill, using values read from the native state sample
        /// and projectile as defaults. Damage and proc are gathered into totals so that the later
        /// per-instance code can reset native multipliers to 1 and use the configured number as the
        /// whole value.
        /// </summary>
        private static void Bind(Profile p) {
            var skill = p.Skill; int i = p.Index; var sample = skill.Sample;
            skill.Bind(i == 3 ? 4.5f : i == 5 ? 30f : null);
            p.Projectile = SurvivorSettings.Read(sample, "projectilePrefab") as GameObject;
            // Damage is the state's coefficient in percent, for example 0.8 becomes 80. When the
            // state has no procCoefficient, proc comes from the projectile controller, and
            // otherwise it is 1.
            float damage = SurvivorSettings.Value(sample, "damageCoefficient", 0f) * 100f, proc = SurvivorSettings.Value(sample, "procCoefficient", p.Projectile && p.Projectile.GetComponent<ProjectileController>() ? p.Projectile.GetComponent<ProjectileController>().procCoefficient : 1f);
            // For Seed Barrage, Harvest and Tangling Growth, the blast coefficients are folded in,
            // for example 100% × 2 gives a default of 200%. ConfigureProjectile later sets
            // blastDamageCoefficient to 1, so the configured percentage is the full hit.
            if (i is 2 or 6 or 7) {
                var explosion = p.Projectile ? p.Projectile.GetComponent<ProjectileExplosion>() : null;
                if (explosion) { damage *= explosion.blastDamageCoefficient; proc *= explosion.blastProcCoefficient; }
            }
            if (i == 0) {
                p.FinalProjectile = SurvivorSettings.Read(sample, "finalProjectilePrefab") as GameObject;
                burst = SurvivorSettings.Int(skill.Section, "Burst Size", 3, (int)SurvivorSettings.Value(sample, "projectileCount", 3), "Shots fired per burst.", 1);
                allShots = SurvivorSettings.Bool(skill.Section, "Apply Healing And Weaken To All Shots", true, false, "Allow every shot to heal and apply the skill's Weaken effect.");
                injectWeaken = SurvivorSettings.Bool(skill.Section, "Weaken On Hit", false, true, "Make healing shots inflict Weaken independently of Natural Toxins.");
                // The native healing fraction is read from the final syringe projectile and only
                // serves as the shown vanilla value. The fallback is 60 when the component is
                // absent.
                var healing = p.FinalProjectile ? p.FinalProjectile.GetComponent<ProjectileHealOwnerOnDamageInflicted>() : null;
                injectHeal = SurvivorSettings.Float(skill.Section, "Heal Amount (%)", 40f, healing ? healing.fractionOfDamage * 100f : 60f, "Healing as a percentage of damage dealt by each healing shot.");
            }
            if (i == 1) {
                // The zone's own damage and proc multipliers are folded in here, because
                // ConfigureProjectile sets them to 1 on each spawned drill.
                var zone = p.Projectile.GetComponent<ProjectileDotZone>();
                damage *= zone.damageCoefficient; proc *= zone.overlapProcCoefficient;
                // The default interval is the inverse of resetFrequency, for example 4 resets per
                // second gives 0.25 s. The minimum is 0.001 so the later 1/interval stays finite.
                skill.Interval = SurvivorSettings.Float(skill.Section, "Damage Interval", 1 / zone.resetFrequency, 1 / zone.resetFrequency, "Seconds between damage ticks.", .001f);
                skill.Duration = SurvivorSettings.Float(skill.Section, "AOE Duration", 3.2f, zone.lifetime, "Drill duration in seconds. -1 lasts until its normal end condition.", -1f);
                // NativeRadius is measured from the prefab's hitbox so that drills can be scaled
                // by configured ÷ native. The default setting is 1.5 times the native radius.
                p.NativeRadius = RadiusOf(p.Projectile); skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", p.NativeRadius * 1.5f, p.NativeRadius, "Drill radius in metres.", 0f);
                p.Limit = SurvivorSettings.Int(skill.Section, "Max Instances Of AOE", -1, -1, "Maximum active drills per player. Recasting removes the oldest drill. -1 is unlimited.", -1);
            }
            if (i is 3 or 4) skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", SurvivorSettings.Value(sample, "maxDistance", 0f), SurvivorSettings.Value(sample, "maxDistance", 0f), "Maximum distance reached by the shockwave, in metres.");
            if (i == 4) brambleHeal = SurvivorSettings.Float(skill.Section, "Health Healed On Hit (%)", 10f, 10f, "Health restored per enemy hit, as a percentage of that enemy's maximum health. Vanilla uses REX's maximum health.");
            if (i == 5) BindFlowers(p);
            if (i == 6) {
                var pack = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Treebot/TreebotFruitPack.prefab").WaitForCompletion(); fruitHeal = SurvivorSettings.Float(skill.Section, "Healing Fruits Recovery (%)", 25f, pack.GetComponentInChildren<HealthPickup>(true).fractionalHealing * 100f, "Maximum health restored by each healing fruit.");
            }
            if (i == 7) {
                // A throwaway state instance, created only to read the native radius, duration and
                // pulse counts.
                var state = EntityStateCatalog.InstantiateState(State("TreebotFlower.TreebotFlower2Projectile"));
                skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", SurvivorSettings.Value(state, "radius", 0f), SurvivorSettings.Value(state, "radius", 0f), "Rooting radius in metres.");
                skill.Duration = SurvivorSettings.Float(skill.Section, "AOE Duration", SurvivorSettings.Value(state, "duration", 0f), SurvivorSettings.Value(state, "duration", 0f), "Root duration in seconds. -1 lasts until the flower is removed.", -1f);
                // The default heal interval is the duration divided by the heal pulse count, for
                // example 5 s over 10 pulses gives 0.5 s. Max(1, …) avoids dividing by zero when
                // the count is missing.
                float interval = SurvivorSettings.Value(state, "duration", 0f) / Math.Max(1f, SurvivorSettings.Value(state, "healPulseCount", 0f)); skill.Interval = SurvivorSettings.Float(skill.Section, "Healing Interval", interval, interval, "Seconds between healing pulses.", .001f);
                // The native root cadence is kept so that GrowthRootInterval can hold roots at the
                // native spacing when the duration or heal interval is changed.
                p.NativeRootInterval = SurvivorSettings.Value(state, "duration", 0f) / Math.Max(1f, SurvivorSettings.Value(state, "rootPulseCount", 0f));
                // The native yield is shown per second, for example a 0.1 fraction over 5 s gives
                // 2%/s. The 0.001 floor prevents division by zero.
                growthHeal = SurvivorSettings.Float(skill.Section, "Health Per Target (% Per Second)", 2f, SurvivorSettings.Value(state, "healthFractionYieldPerHit", 0f) * 100f / Math.Max(.001f, SurvivorSettings.Value(state, "duration", 0f)), "Health restored each second as a percentage of each rooted target's maximum health. Vanilla uses REX's maximum health.");
                healDead = SurvivorSettings.Bool(skill.Section, "Continue Healing After Target Dies", false, true, "Continue receiving healing from targets that die while rooted.");
                growthKill = SurvivorSettings.Float(skill.Section, "Health Gained On Kill (%)", 20f, 0f, "Health restored when a rooted target dies, as a percentage of its maximum health.");
                p.Limit = SurvivorSettings.Int(skill.Section, "Max Instances Of AOE", -1, -1, "Maximum active growths per player. Recasting removes the oldest growth. -1 is unlimited.", -1);
            }
            // Disperse (3) and Proliferation (5) skip this; Proliferation binds its damage in
            // BindFlowers. Inject and Bramble Volley get a default proc of 1, and the final flag
            // is set only for Drill.
            if (i is not 3 and not 5) skill.BindDamage(damage, i is 0 or 1 ? 100 : i == 6 ? 600 : i == 7 ? 330 : null, i == 0 || i == 4 ? 1 : proc, i == 1);
            // A projectile speed entry is only offered when the projectile has a component with a
            // positive desiredForwardSpeed, or the state has a positive projectileMaxSpeed. Drill
            // is excluded.
            if (p.Projectile && i != 1 && (p.Projectile.GetComponents<Component>().Any(c => c && SurvivorSettings.Read(c, "desiredForwardSpeed") is float speed && speed > 0f) || SurvivorSettings.Value(sample, "projectileMaxSpeed", -1f) > 0f))
                skill.BindProjectileSpeed(p.Projectile);
            if (i is 2 or 4 or 5 or 7) {
                float percent = i == 2 ? 15f : i == 4 ? 20f : i == 5 ? 30f : 25f;
                // Health cost is a fraction of current health. BeforeState writes it into
                // healthCostFraction, and BeforeDamage turns the resulting self-damage into this
                // share of combined health.
                p.Cost = ConfigManager.Bind(skill.Section, "Health Cost (%)", percent, new ConfigDescription("Current health spent to use the skill, before damage reduction. Vanilla description: " + SurvivorSettings.Number(percent) + "%.", new AcceptableValueRange<float>(0, 100)));
            }
            if (i is 2 or 6) {
                var explosion = p.Projectile ? p.Projectile.GetComponent<ProjectileExplosion>() : null;
                // Seed Barrage and Harvest get radius and falloff entries only when their
                // projectile explodes. ConfigureProjectile applies both through skill.Area.
                if (explosion) { skill.Radius = SurvivorSettings.Float(skill.Section, "AOE Radius", explosion.blastRadius, explosion.blastRadius, "Explosion radius in metres."); skill.Area = ConfigManager.Bind(skill.Section, "AOE Damage Falloff", SurvivorSettings.AreaFalloff.None, "Damage falloff from the centre. Vanilla: None."); }
            }
        }

        /// <summary>
        /// Finds the component on the Proliferation projectile that spawns the flower. It records
        /// its type and spawn method for InstallFlowers, its deployable slot, and the flower's
        /// master and body prefabs. Any missing piece throws, so index 5 gets no profile and
        /// InstallFlowers never runs.
        /// </summary>
        private static void BindFlowers(Profile p) {
            var skill = p.Skill; string section = skill.Section;
            var spawner = FindFlowerSpawner(p.Projectile, new());
            if (!spawner) throw new MissingMemberException("Proliferation projectile has no supported flower spawner.");
            flowerSpawnerType = spawner.GetType(); flowerSpawnMethod = spawner is ProjectileSpawnMaster ? "SpawnMaster" : "SpawnDeployableMaster";
            if (SurvivorSettings.Read(spawner, "deployableSlot") is not DeployableSlot slot) throw new MissingMemberException("Proliferation deployable slot is unavailable.");
            flowerSlot = slot;
            GameObject masterPrefab = SurvivorSettings.Read(spawner, "characterMasterPrefabToSpawn") as GameObject;
            // When there is no direct prefab reference, the master prefab is loaded from the
            // spawner's addressable reference, provided its RuntimeKey is non-empty, and otherwise
            // taken from a spawn card.
            if (!masterPrefab && SurvivorSettings.Read(spawner, "characterMasterPrefabToSpawnAddress") is object address && SurvivorSettings.Read(address, "RuntimeKey") is object key && !string.IsNullOrEmpty(key.ToString())) masterPrefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            if (!masterPrefab) {
                var card = (SurvivorSettings.Read(spawner, "spawnCard") ?? SurvivorSettings.Read(spawner, "deployableSpawnCard")) as SpawnCard;
                if (card) masterPrefab = card.prefab;
            }
            var master = masterPrefab ? masterPrefab.GetComponent<CharacterMaster>() : null;
            if (!master || !master.bodyPrefab) throw new MissingMemberException("Proliferation flower master or body prefab is unavailable.");
            flowerPrefab = master.bodyPrefab.GetComponent<CharacterBody>();
            if (!flowerPrefab) throw new MissingMemberException("Proliferation flower body has no CharacterBody.");
            var native = EntityStateCatalog.InstantiateState(typeof(EntityState).Assembly.GetType("EntityStates.ProliferationFlowerTurret.FireShot"));
            // Flower damage comes from the turret's FireShot coefficient. BeforeFlowerShot writes
            // it back into that state, and BeforeState skips index 5.
            p.Skill.BindDamage(SurvivorSettings.Value(native, "damageCoefficient", 0f) * 100f, 200);
            // Flower Damage and Damage Per Level default to REX's own values and are bound in the
            // flower stats section before the Stats object for that section is created.
            if (flowerStatsEnabled.Value) { SurvivorSettings.Float("Survivor-Stats - 08 REX Flower", "Damage", prefabBody.baseDamage, flowerPrefab.baseDamage, "Base damage."); SurvivorSettings.Float("Survivor-Stats - 08 REX Flower", "Damage Per Level", prefabBody.levelDamage, flowerPrefab.levelDamage, "Damage gained per level."); flowerStats = new("Survivor-Stats - 08 REX Flower", flowerPrefab); }
            inheritItems = SurvivorSettings.Bool(section, "Inherits Items", true, false, "Flowers inherit the items you hold when planted.");
            baseFlowers = SurvivorSettings.Int(section, "Base Flowers", 2, 2, "Flowers that can be active at base. Each extra utility stock adds one flower.", 0);
            maxFlowers = ConfigManager.Bind(section, "Maximum Flowers", 3, new ConfigDescription("Absolute maximum active flowers per player. Vanilla: No absolute maximum.", new AcceptableValueRange<int>(0, int.MaxValue)));
            // The native flower range is the largest finite maxDistance among AI drivers that use
            // a skill slot. It is 60 when there are none.
            float aiRange = master.GetComponents<RoR2.CharacterAI.AISkillDriver>().Where(d => d.skillSlot != RoR2.SkillSlot.None && !float.IsInfinity(d.maxDistance)).Select(d => d.maxDistance).DefaultIfEmpty(60).Max();
            flowerRange = SurvivorSettings.Float(section, "Flower Range", 90f, aiRange, "Maximum range at which flowers attack, in metres.", 0f);
            var prefabTurret = prefabBody.GetComponent(Native("TurretTracking"));
            // The tracking field name is read exactly as spelled, with 20 as the fallback.
            teleportRange = SurvivorSettings.Float(section, "Teleport Range", 80f, SurvivorSettings.Value(prefabTurret, "maxTrackingDisance", 20f), "Maximum distance to target a flower for teleportation, in metres.", 0f);
            teleportCooldown = SurvivorSettings.Float(section, "Teleport Cooldown", 5.5f, 0f, "Seconds between flower teleports. Separate from Proliferation's cooldown.", 0f);
            teleportDamage = ConfigManager.Bind(section, "Damage On Teleport (%)", 30f, new ConfigDescription("Flower's maximum health lost when used for teleportation. 100 destroys it. Vanilla: 100.", new AcceptableValueRange<float>(0, 100)));
            var nativeTeleport = EntityStateCatalog.InstantiateState(State("ProliferationTeleport"));
            teleportHeal = SurvivorSettings.Float(section, "Heal On Teleport (%)", 10f, SurvivorSettings.Value(nativeTeleport, "percentToHeal", 0f) * 100f, "Maximum health restored when teleporting. Negative values deal damage instead.", -100f);
            alliedFlowers = SurvivorSettings.Bool(section, "Can Teleport To Allied Flowers", true, true, "Allow teleportation to flowers planted by other allied REX players.");
            SurvivorSettings.SetText("MELREVEX_REX_TELEPORT_DESCRIPTION", TeleportDescription);
            // The teleport description is also set on the definition's targetDescription token
            // when one exists, so both tokens show the same text.
            SurvivorSettings.SetText(SurvivorSettings.Read(p.Skill.Definition, "targetDescription") as string ?? "MELREVEX_REX_TELEPORT_DESCRIPTION", TeleportDescription);
            if (teleportDefinition) Tweaks.ModCompatibility.LookingGlassSkillStats.Register(teleportDefinition, () => "\nTeleport Range: <style=cIsUtility>" + SurvivorSettings.Number(ConfigManager.Get(teleportRange)) + "m</style>", null, null);
        }

        /// <summary>
        /// Depth-first search. It first checks every component of this prefab and its children for
        /// a supported spawner, then follows childrenProjectilePrefab or childProjectilePrefab
        /// fields into child projectiles. The seen set stops cycles between prefabs.
        /// </summary>
        private static Component FindFlowerSpawner(GameObject prefab, HashSet<GameObject> seen) {
            if (!prefab || !seen.Add(prefab)) return null;
            var components = prefab.GetComponentsInChildren<Component>(true);
            foreach (var c in components) if (c && (c is ProjectileSpawnMaster || c.GetType().Name == "ProjectileSpawnDeployableImpact")) return c;
            foreach (var c in components) {
                if (!c) continue;
                foreach (string field in new[] { "childrenProjectilePrefab", "childProjectilePrefab" }) if (SurvivorSettings.Read(c, field) is GameObject child) { var found = FindFlowerSpawner(child, seen); if (found) return found; }
            }
            return null;
        }
        /// <summary>
        /// Registers the prefab and, recursively, any child projectiles named on its root
        /// components. Sub-projectiles then resolve to the same Profile in ProjectileProfile.
        /// </summary>
        private static void RegisterProjectile(GameObject prefab, Profile p, HashSet<GameObject> seen) {
            if (!prefab || !seen.Add(prefab)) return;
            projectiles[prefab] = p;
            foreach (var c in prefab.GetComponents<Component>()) {
                if (!c) continue;
                foreach (string field in new[] { "childrenProjectilePrefab", "childProjectilePrefab" }) if (SurvivorSettings.Read(c, field) is GameObject child) RegisterProjectile(child, p, seen);
            }
        }

        /// <summary>
        /// Pushes current settings into shared objects: plating icon, teleport cooldown, body
        /// stats, skill definitions and keywords. It then re-applies every existing body and marks
        /// its stats dirty so changes show at once. It does nothing before Load has found the
        /// prefab.
        /// </summary>
        private static void Apply() {
            if (!prefabBody) return;
            if (platingDefinition && addedSkillIcon) platingDefinition.icon = addedSkillIcon;
            if (teleportDefinition && teleportCooldown != null) teleportDefinition.baseRechargeInterval = ConfigManager.Get(teleportCooldown);
            stats?.Apply(prefabBody); flowerStats?.Apply(flowerPrefab);
            foreach (var p in profiles.Values) {
                p.Skill.ApplyDefinition();
                // The Weak keyword shows on Inject only when Weaken On Hit is on, and always on
                // Disperse.
                bool weaken = p.Index == 0 ? ConfigManager.Get(injectWeaken) : p.Index == 3;
                p.Skill.SetKeyword("KEYWORD_WEAK", weaken);
                p.Skill.SetKeyword("KEYWORD_WEAKEN", false);
            }
            foreach (var body in CharacterBody.readOnlyInstancesList) { ApplyBody(body); body.MarkAllStatsDirty(); }
            if (platingDefinition) LanguageAPI.Add(PlatingToken, PlatingDescription());
        }
        private static void AfterBody(CharacterBody __instance) => ApplyBody(__instance);
        /// <summary>
        /// Shared by the Awake postfix and Apply. A REX body gets a PlatingMonitor whenever plating
        /// is enabled, and the monitor itself checks whether plating is selected. Flowers get their
        /// stats and a vision distance equal to Flower Range.
        /// </summary>
        private static void ApplyBody(CharacterBody body) {
            if (IsRex(body)) {
                stats?.Apply(body);
                if (platingEnabled.Value && !body.GetComponent<PlatingMonitor>()) body.gameObject.AddComponent<PlatingMonitor>();
            }
            if (IsFlower(body)) { flowerStats?.Apply(body); body.baseVisionDistance = ConfigManager.Get(flowerRange); }
        }
        /// <summary>
        /// In Choice mode plating counts only when some skill slot on the body holds
        /// platingDefinition. In Extra mode every REX uses it.
        /// </summary>
        private static bool UsesPlating(CharacterBody body) => IsRex(body) && platingEnabled.Value && (!choice || body.GetComponents<GenericSkill>().Any(s => s.skillDef == platingDefinition));
        /// <summary>
        /// In Choice mode Toxins needs the toxins definition selected, unless platingDefinition was
        /// never created. Then there is no passive choice and Toxins applies to every REX.
        /// </summary>
        private static bool UsesToxins(CharacterBody body) => IsRex(body) && toxinsEnabled.Value && (!choice || platingDefinition == null || body.GetComponents<GenericSkill>().Any(s => s.skillDef == toxinsDefinition));
        private static int PlatingSteps(CharacterBody body) => body && body.healthComponent && body.healthComponent.alive ? MissingSteps(body.healthComponent.health, body.healthComponent.fullHealth, ConfigManager.Get(missingInterval)) : 0;
        /// <summary>
        /// Counts whole intervals of missing health. For example, 70 of 100 health with a 10%
        /// interval gives 30 / 10 = 3. The missing percent is clamped to 0–100, the interval to at
        /// least 1, and the 0.0001 keeps 29.99997 from flooring to 2. A maximum of zero or less
        /// gives 0.
        /// </summary>
        internal static int MissingSteps(float health, float maximum, int interval) => maximum <= 0 ? 0 : (int)Math.Floor(Math.Max(0, Math.Min(100, 100 * (1 - health / maximum))) / Math.Max(1, interval) + .0001f);
        /// <summary>
        /// Runs after native stat calculation and writes through the property setters. For example,
        /// 3 steps at 1 armour and 1% gives +3 armour and damage × 1.03.
        /// </summary>
        private static void AfterStats(CharacterBody __instance) {
            if (!UsesPlating(__instance)) return;
            int steps = PlatingSteps(__instance);
            typeof(CharacterBody).Property("armor").SetValue(__instance, __instance.armor + steps * ConfigManager.Get(platingArmour));
            typeof(CharacterBody).Property("damage").SetValue(__instance, __instance.damage * (1 + steps * ConfigManager.Get(platingDamage) / 100f));
        }
        /// <summary>
        /// These three replace the native Weak constants inside RecalculateStats. Each receives the
        /// native constant plus the body and returns the configured value only when the body has
        /// Weak, for example 1 − 25/100 = 0.75 as the damage multiplier.
        /// </summary>
        private static float WeakArmour(float original, CharacterBody body) => body.HasBuff(RoR2Content.Buffs.Weak) ? ConfigManager.Get(weakenArmour) : original;
        private static float WeakDamage(float original, CharacterBody body) => body.HasBuff(RoR2Content.Buffs.Weak) ? 1 - ConfigManager.Get(weakenDamage) / 100f : original;
        private static float WeakMovement(float original, CharacterBody body) => body.HasBuff(RoR2Content.Buffs.Weak) ? 1 - ConfigManager.Get(weakenMovement) / 100f : original;
        /// <summary>
        /// Scans RecalculateStats for loads of a static field named Weak. Within the next 50
        /// instructions, the first float 30 is followed by a WeakArmour call, and the next two
        /// floats 0.6 by WeakDamage and then WeakMovement. Each call pops the constant and argument
        /// 0 and pushes the result. After three matches, kind stops matching until another Weak
        /// load resets it.
        /// </summary>
        private static IEnumerable<CodeInstruction> WeakenStatsIL(IEnumerable<CodeInstruction> instructions) {
            var codes = instructions.ToList(); int end = -1, kind = 0;
            for (int i = 0; i < codes.Count; i++) {
                var code = codes[i];
                if (code.opcode == OpCodes.Ldsfld && code.operand is FieldInfo buff && buff.Name == "Weak") { end = i + 50; kind = 0; }
                yield return code;
                if (i <= end && code.opcode == OpCodes.Ldc_R4 && code.operand is float value && ((kind == 0 && value == 30f) || (kind > 0 && kind < 3 && value == .6f))) {
                    yield return new(OpCodes.Ldarg_0); yield return new(OpCodes.Call, typeof(REX).Method(kind == 0 ? nameof(WeakArmour) : kind == 1 ? nameof(WeakDamage) : nameof(WeakMovement))); kind++;
                }
            }
        }

        /// <summary>
        /// Saved context for one hooked call: the previous activeState, and the original values of
        /// any static fields Set changed. EndScope restores them in reverse order.
        /// </summary>
        private sealed class Scope {
            internal EntityState Previous;
            internal readonly List<KeyValuePair<FieldInfo, object>> Fields = new();
        }
        private sealed class CostScope {
            internal CharacterBody Previous;
        }
        internal enum PassiveMode { Choice, Extra }
        /// <summary>
        /// One loaded skill: its index, bound settings, native projectiles, and the health cost,
        /// native radius, area limit and root interval that only some indices use.
        /// </summary>
        private sealed class Profile {
            internal int Index;
            internal SurvivorSettings.Skill Skill;
            internal GameObject Projectile, FinalProjectile;
            internal ConfigEntry<float> Cost;
            internal float NativeRadius;
            internal ConfigEntry<int> Limit;
            internal float NativeRootInterval;
        }
        private sealed class PassiveRow {
            internal object Row;
        }
        /// <summary>
        /// Used on REX's utility slot. Original is the native Proliferation definition, and Active
        /// tells whether the teleport override is applied. The context object also serves as the
        /// override's source key.
        /// </summary>
        private sealed class FlowerContext {
            internal SkillDef Original;
            internal bool Active;
        }
        private sealed class TeleportClock {
            internal float ReadyAt;
        }
        /// <summary>
        /// Added to each REX projectile it configures. Origin is the spawn point used for
        /// bullet-falloff distance, and areas holds these markers to count live areas.
        /// </summary>
        private sealed class Marker : MonoBehaviour {
            internal Profile Profile;
            internal Vector3 Origin;
        }
        /// <summary>
        /// Targets holds each rooted body's full health from the moment it was first seen rooted,
        /// and healing is computed from those values. Paid makes the on-kill heal happen once per
        /// victim for this growth.
        /// </summary>
        private sealed class GrowthData {
            internal CharacterBody Owner;
            internal readonly Dictionary<CharacterBody, float> Targets = new();
            internal readonly HashSet<CharacterBody> Paid = new();
        }
        /// <summary>
        /// Builds the context teleport skill from the native Proliferation definition. It copies
        /// the teleport target name and icon when present, the state machine and the interrupt
        /// priority, and uses a single stock. The 5.5 s recharge is replaced by Teleport Cooldown
        /// in Apply.
        /// </summary>
        private sealed class TeleportContent : IContentPackProvider {
            private readonly ContentPack content = new();
            public string identifier => "quameTia.sybeVia.REXTeleport";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
                var body = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Treebot/TreebotBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                var native = body.GetComponents<GenericSkill>()
                    .Where(s => s.skillFamily)
                    .SelectMany(s => s.skillFamily.variants.Select(v => v.skillDef))
                    .FirstOrDefault(d => d && d.activationState.stateType == State("Proliferation"));
                // Without a native Proliferation, teleportDefinition stays null and
                // BeforeUtilityUpdate returns at once, so no teleport override is applied.
                if (!native) { Log.Warning("REX teleport could not be registered: Proliferation is unavailable."); args.ReportProgress(1); yield break; }
                teleportDefinition = ScriptableObject.CreateInstance<SkillDef>();
                teleportDefinition.name = teleportDefinition.skillName = "MELREVEXRexFlowerTeleport";
                teleportDefinition.skillNameToken = SurvivorSettings.Read(native, "targetNameToken") as string ?? "MELREVEX_REX_TELEPORT_NAME";
                teleportDefinition.skillDescriptionToken = "MELREVEX_REX_TELEPORT_DESCRIPTION";
                teleportDefinition.icon = SurvivorSettings.Read(native, "targetIcon") as Sprite ?? native.icon;
                teleportDefinition.activationState = new SerializableEntityStateType(State("EnterProliferationTeleport"));
                teleportDefinition.activationStateMachineName = native.activationStateMachineName;
                teleportDefinition.interruptPriority = native.interruptPriority;
                teleportDefinition.baseRechargeInterval = 5.5f;
                teleportDefinition.baseMaxStock = teleportDefinition.stockToConsume = teleportDefinition.requiredStock = teleportDefinition.rechargeStock = 1;
                teleportDefinition.fullRestockOnAssign = false;
                teleportDefinition.dontAllowPastMaxStocks = true;
                teleportDefinition.cancelSprintingOnActivation = teleportDefinition.canceledFromSprinting = false;
                teleportDefinition.isCombatSkill = false;
                teleportDefinition.keywordTokens = Array.Empty<string>();
                LanguageAPI.Add("MELREVEX_REX_TELEPORT_NAME", "Teleport");
                content.skillDefs.Add(new[] { teleportDefinition });
                args.ReportProgress(1);
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(content, args.output); args.ReportProgress(1); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1); yield break; }
        }
        /// <summary>
        /// Creates the two passive SkillDefs and a skill family for them, and adds a new
        /// GenericSkill slot to the REX prefab so the loadout can choose between them.
        /// </summary>
        private sealed class PassiveContent : IContentPackProvider {
            private readonly ContentPack content = new();
            public string identifier => "quameTia.sybeVia.REXPassives";
            private static SkillDef Passive(string name, string title, string description, Sprite icon) {
                var def = ScriptableObject.CreateInstance<SkillDef>(); def.name = def.skillName = name; def.skillNameToken = title; def.skillDescriptionToken = description; def.icon = icon;
                def.activationState = new(typeof(Idle)); def.activationStateMachineName = "";
                // With zero max stock and one required stock, the passive never meets its stock
                // requirement.
                def.baseMaxStock = 0; def.requiredStock = 1; def.stockToConsume = def.rechargeStock = 0; def.isCombatSkill = false;
                // Only the Natural Toxins passive lists the Weak keyword.
                def.keywordTokens = name.EndsWith("NaturalToxins", StringComparison.Ordinal) ? new[] { "KEYWORD_WEAK" } : Array.Empty<string>();
                return def;
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(content, args.output); args.ReportProgress(1); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1); yield break; }
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
                var body = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Treebot/TreebotBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
                var locator = body.GetComponent<SkillLocator>(); var original = locator.passiveSkill;
                // Toxins keeps the native name token and icon. Its description uses the modded
                // token only when toxins changes are on.
                toxinsDefinition = Passive("MELREVEXRexNaturalToxins", original.skillNameToken, toxinsEnabled.Value ? ToxinsToken : original.skillDescriptionToken, original.icon);
                platingDefinition = Passive("MELREVEXRexAdaptivePlating", "MELREVEX_REX_PLATING_NAME", PlatingToken, AdaptivePlatingIcon(original.icon));
                LanguageAPI.Add("MELREVEX_REX_PLATING_NAME", "Adaptive Plating"); LanguageAPI.Add(PassiveTitle, "Passive");
                if (toxinsEnabled.Value) SurvivorSettings.SetText(ToxinsToken, ToxinsDescription);
                SurvivorSettings.SetText(PlatingToken, PlatingDescription);
                passiveFamily = ScriptableObject.CreateInstance<SkillFamily>(); passiveFamily.name = "MELREVEXRexPassiveFamily";
                passiveFamily.variants = new[] { new SkillFamily.Variant { skillDef = toxinsDefinition }, new SkillFamily.Variant { skillDef = platingDefinition } };
                var slot = body.gameObject.AddComponent<GenericSkill>(); slot.skillName = "Passive"; slot.loadoutTitleToken = PassiveTitle; slot.hideInCharacterSelect = false;
                // The slot's family is stored in a private field, so reflection sets it. allSkills
                // is then refreshed so the locator includes the new slot.
                typeof(GenericSkill).Field("_skillFamily").SetValue(slot, passiveFamily);
                typeof(SkillLocator).Field("allSkills").SetValue(locator, body.GetComponents<GenericSkill>());
                // The native passive entry is disabled, because the new slot now presents the
                // passive.
                locator.passiveSkill.enabled = false;
                content.skillDefs.Add(new[] { toxinsDefinition, platingDefinition }); content.skillFamilies.Add(new[] { passiveFamily });
                InstallPassiveUI(); args.ReportProgress(1);
                yield break;
            }
        }
        /// <summary>
        /// Marks stats dirty only when the plating step count changes, so RecalculateStats and
        /// AfterStats run again. It does nothing while the count stays the same, and the count
        /// drops to 0 when plating is unused.
        /// </summary>
        private sealed class PlatingMonitor : MonoBehaviour {
            private CharacterBody body;
            private int previous = -1;
            private void Awake() => body = GetComponent<CharacterBody>();
            private void FixedUpdate() {
                int value = UsesPlating(body) ? PlatingSteps(body) : 0;
                if (value == previous) return; previous = value; body.MarkAllStatsDirty();
            }
        }
        /// <summary>
        /// Added to an excess area. On its first Start, the server destroys the networked object.
        /// </summary>
        private sealed class RemoveArea : MonoBehaviour {
            private void Start() { if (NetworkServer.active) NetworkServer.Destroy(gameObject); }
        }

        private sealed class Payment { internal int Cost; }
        private static Sprite addedSkillIcon;
        private static void AfterSkillIcon(SkillDef __instance, ref Sprite __result) { if (__instance == platingDefinition && addedSkillIcon) __result = addedSkillIcon; }
        /// <summary>
        /// Recolours the native icon once and caches it. It falls back to the original sprite when
        /// the source is null or conversion throws.
        /// </summary>
        private static Sprite AdaptivePlatingIcon(Sprite original) {
            if (addedSkillIcon) return addedSkillIcon;
            if (!original) return original;
            try { return addedSkillIcon = SurvivorSettings.RecolourIcon(original, "MELREVEXAdaptivePlatingIcon", .79f, true, true); }
            catch (Exception e) { Log.Warning("MELREVEXAdaptivePlatingIcon: retaining original icon because conversion failed: " + e.Message); return original; }
        }
        /// <summary>
        /// RequireAll makes the skill usable only when every stock is charged.
        /// </summary>
        private static void AfterRequired(SkillDef __instance, GenericSkill skillSlot, ref bool __result) { if (definitions.TryGetValue(__instance, out var p) && p.Skill.RequireAll && skillSlot.stock < skillSlot.maxStock) __result = false; }
        /// <summary>
        /// RechargeAll makes one recharge refill all stocks.
        /// </summary>
        private static void AfterRecharge(SkillDef __instance, GenericSkill skillSlot, ref int __result) { if (definitions.TryGetValue(__instance, out var p) && p.Skill.RechargeAll) __result = skillSlot.maxStock; }
        /// <summary>
        /// CooldownAfterDuration freezes the cooldown (deltaTime 0) while any state machine on the
        /// body runs a state of this profile, or a live area marker of this profile remains. The
        /// cooldown therefore starts only when the skill's effect ends.
        /// </summary>
        private static void BeforeSkillUpdate(SkillDef __instance, GenericSkill skillSlot, ref float deltaTime) {
            if (definitions.TryGetValue(__instance, out var p) && p.Skill.CooldownAfterDuration && skillSlot.characterBody && (
                skillSlot.characterBody.GetComponents<EntityStateMachine>().Any(m => ForState(m.state) == p)
                || areas.TryGetValue(skillSlot.characterBody.gameObject, out var markers) && markers.Any(m => m && m.Profile == p))) deltaTime = 0;
        }
        /// <summary>
        /// Before Load binds weakenDuration, the text falls back to 3 seconds.
        /// </summary>
        private static string ToxinsDescription() => "Damage dealt has a <style=cIsDamage>" + ConfigManager.Get<int>(toxinsChance) + "%</style> chance to <style=cIsUtility>Weaken</style> enemies for <style=cIsUtility>" + SurvivorSettings.Number(weakenDuration == null ? 3 : ConfigManager.Get(weakenDuration)) + " seconds</style>.";
        private static string PlatingDescription() => "Gain <style=cIsHealing>" + ConfigManager.Get<int>(platingArmour) + " armour</style> and <style=cIsDamage>" + ConfigManager.Get<int>(platingDamage) + "% damage</style> for every <style=cIsHealth>" + ConfigManager.Get<int>(missingInterval) + "% missing health</style>.";
        private static string TeleportDescription() => "Teleport to a flower, restoring <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(teleportHeal)) + "% health</style> and costing the flower <style=cIsHealth>" + SurvivorSettings.Number(ConfigManager.Get(teleportDamage)) + "% health</style>.";
        /// <summary>
        /// Builds each skill's description from the current settings, so text updates with config
        /// changes. Only Drill passes its tick interval to DamageText.
        /// </summary>
        private static string Description(Profile p) {
            var s = p.Skill;
            string damage = s.Damage == null ? "" : SurvivorSettings.DamageText(ConfigManager.Get(s.Damage), s.Interval != null && p.Index == 1 ? ConfigManager.Get(s.Interval) : 0, p.Index == 1);
            string cost = p.Cost == null ? "" : "<style=cIsHealth>" + SurvivorSettings.Number(ConfigManager.Get(p.Cost)) + "% HP.</style> ";
            string effect = p.Index == 0 ? "Fire " + ConfigManager.Get(burst) + " syringes for " + damage + " each. " + (ConfigManager.Get(allShots) ? "Each syringe" : "The final syringe") + " heals for <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(injectHeal)) + "% of damage dealt</style>" + (ConfigManager.Get(injectWeaken) ? " and <style=cIsUtility>Weakens</style> enemies" : "") + "." : p.Index == 1 ? "Launch a series of seed bullets, dealing " + damage + " for <style=cIsUtility>" + Duration(s) + "</style>." : p.Index == 2 ? "Launch a mortar into the sky, dealing " + damage + "." : p.Index == 3 ? "Fire a sonic boom that pushes and <style=cIsUtility>Weakens</style> enemies, pushing you backwards if airborne." : p.Index == 4 ? "Fire a sonic boom that damages enemies for " + damage + ". Heal for <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(brambleHeal)) + "% of each enemy's maximum health</style>." : p.Index == 5 ? "Plant an offshoot that " + (ConfigManager.Get(inheritItems) ? "<style=cIsUtility>inherits all your items</style> and " : "") + "attacks nearby enemies for " + damage + ". Can place up to <style=cIsUtility>" + ConfigManager.Get(baseFlowers) + "</style>. Aim at a flower to <style=cIsUtility>teleport</style> to it." : p.Index == 6 ? "Fire a seed for " + damage + " that marks an enemy. Killing the marked enemy drops healing fruits that restore <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(fruitHeal)) + "% health</style> each." : "Fire a flower that <style=cIsUtility>roots</style> enemies, dealing " + damage + " on impact and again when pulling them in. Heal for <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(growthHeal)) + "% of each target's maximum health per second</style>" + (ConfigManager.Get(growthKill) > 0 ? ", plus <style=cIsHealing>" + SurvivorSettings.Number(ConfigManager.Get(growthKill)) + "%</style> when a rooted enemy dies" : "") + ".";
            return s.AgileText + cost + effect;
        }
        /// <summary>
        /// A negative duration means the area lasts until its own end condition.
        /// </summary>
        private static string Duration(SurvivorSettings.Skill skill) => ConfigManager.Get(skill.Duration) < 0 ? "as long as it remains active" : SurvivorSettings.Number(ConfigManager.Get(skill.Duration)) + " seconds";
        /// <summary>
        /// Extra stat lines for LookingGlass: radius and projectile speed when bound, flower and
        /// teleport values for index 5, and duration and healing interval for index 7.
        /// </summary>
        private static string Extra(Profile p) {
            StringBuilder b = new(); Action<string, string> line = (label, value) => b.Append("\n").Append(label).Append(": <style=cIsUtility>").Append(value).Append("</style>");
            if (p.Skill.Radius != null) line("Radius", SurvivorSettings.Number(ConfigManager.Get(p.Skill.Radius)) + "m");
            if (p.Skill.ProjectileSpeed != null) line("Projectile Speed", SurvivorSettings.Number(ConfigManager.Get(p.Skill.ProjectileSpeed)) + "m/s");
            if (p.Index == 5) { line("Flower Range", SurvivorSettings.Number(ConfigManager.Get(flowerRange)) + "m"); line("Teleport Range", SurvivorSettings.Number(ConfigManager.Get(teleportRange)) + "m"); line("Teleport Cooldown", SurvivorSettings.Number(ConfigManager.Get(teleportCooldown)) + "s"); line("Maximum Flowers", ConfigManager.Get<int>(maxFlowers) + ""); }
            if (p.Index == 7) { line("Duration", Duration(p.Skill)); line("Healing Interval", SurvivorSettings.Number(ConfigManager.Get(p.Skill.Interval)) + "s"); }
            return b.ToString();
        }
        /// <summary>
        /// Flower and teleport hooks. They cover swapping the utility slot to teleport, the flower
        /// count limit, item inheritance, flower targeting and range, the teleport cooldown, and
        /// the teleport's damage and healing.
        /// </summary>
        private static void InstallFlowers() {
            Patch(typeof(GenericSkill), "ManagedFixedUpdate", nameof(BeforeUtilityUpdate));
            Patch(typeof(SkillDef), "OnExecute", null, nameof(AfterContextTeleport));
            Patch(typeof(SkillDef), "CanExecute", null, nameof(AfterContextReady));
            Patch(typeof(EntityState).Assembly.GetType("EntityStates.ProliferationFlowerTurret.FireShot"), "OnEnter", nameof(BeforeFlowerShot), null, nameof(EndScope));
            Patch(typeof(CharacterMaster), "GetDeployableSameSlotLimit", null, nameof(AfterFlowerLimit));
            Patch(typeof(CharacterMaster), "IsDeployableLimited", null, nameof(AfterLimited));
            Patch(typeof(CharacterMaster), "AddDeployable", null, nameof(AfterDeployable));
            Patch(flowerSpawnerType, flowerSpawnMethod, nameof(BeforeFlowerSpawn), null, nameof(AfterFlowerSpawn));
            var tracking = Native("TurretTracking");
            Patch(tracking, "SearchForTarget", nameof(BeforeFlowerSearch));
            var skillType = Native("Skills.TreebotProliferateSkillDef");
            Patch(skillType, "CanExecute", null, nameof(AfterTeleportReady)); Patch(skillType, "IsReady", null, nameof(AfterTeleportReady));
            Patch(skillType, "OnExecute", nameof(BeforeTeleportExecute), nameof(AfterTeleportExecute));
            Patch(State("ProliferationTeleport"), "DestroyTurretServer", nameof(BeforeTeleportDamage));
            Patch(State("ProliferationTeleport"), "HandleHealingServer", nameof(BeforeTeleportHeal));
            Patch(typeof(BulletAttack), "Fire", nameof(BeforeFlowerBullet));
        }
        /// <summary>
        /// Returns the flower limit for REX's flower slot. While teleport overrides the utility,
        /// the stock count comes from the original Proliferation definition plus bonus stock. The
        /// result is min(Maximum Flowers, Base Flowers + extra stocks); for example, base 2 with 3
        /// stocks gives 4, capped by a maximum of 3 to 3.
        /// </summary>
        private static void AfterFlowerLimit(CharacterMaster __instance, DeployableSlot slot, ref int __result) {
            var body = __instance.GetBody();
            if (slot != flowerSlot || !IsRex(body) || !body.skillLocator.utility) return;
            var utility = body.skillLocator.utility; SkillDef original = utility.skillDef == teleportDefinition && flowerContexts.TryGetValue(utility, out var context) ? context.Original : utility.skillDef;
            if (!original || !definitions.TryGetValue(original, out Profile p) || p.Index != 5) return;
            int max = utility.skillDef == teleportDefinition ? original.GetMaxStock(utility) + (original.dontAllowPastMaxStocks ? 0 : utility.bonusStockFromBody) : utility.maxStock;
            __result = Math.Min(ConfigManager.Get<int>(maxFlowers), ConfigManager.Get<int>(baseFlowers) + Math.Max(0, max - 1));
        }
        /// <summary>
        /// During a REX flower spawn with a positive limit, the slot is reported as not limited, so
        /// the spawn is not refused.
        /// </summary>
        private static void AfterLimited(CharacterMaster __instance, DeployableSlot slot, ref bool __result) { if (spawningFlower == __instance && slot == flowerSlot && __instance.GetDeployableSameSlotLimit(slot) > 0) __result = false; }
        /// <summary>
        /// Saves the previous spawningFlower, and sets it only when the spawner's projectile
        /// carries a Proliferation marker. AfterFlowerSpawn runs as a finalizer, so the value is
        /// restored even when spawning throws.
        /// </summary>
        private static void BeforeFlowerSpawn(Component __instance, out CharacterMaster __state) {
            __state = spawningFlower;
            var p = __instance.GetComponent<ProjectileController>() ?? __instance.GetComponentInParent<ProjectileController>();
            if (p && p.GetComponent<Marker>()?.Profile.Index == 5) spawningFlower = p.owner.GetComponent<CharacterBody>().master;
        }
        private static Exception AfterFlowerSpawn(CharacterMaster __state, Exception __exception) { spawningFlower = __state; return __exception; }
        /// <summary>
        /// Server only. Copies the owner's items when Inherits Items is on, makes undeploying kill
        /// the flower if it is still alive, applies flower stats, and sets every skill-using AI
        /// driver's range to Flower Range.
        /// </summary>
        private static void AfterDeployable(CharacterMaster __instance, Deployable deployable, DeployableSlot slot) {
            if (!NetworkServer.active || slot != flowerSlot || !IsRex(__instance.GetBody())) return;
            var flower = deployable.GetComponent<CharacterMaster>(); if (!flower || !flower.bodyPrefab || !IsFlower(flower.bodyPrefab.GetComponent<CharacterBody>())) return;
            if (ConfigManager.Get<bool>(inheritItems) && __instance.inventory) flower.inventory.CopyItemsFrom(__instance.inventory);
            // onUndeploy is created first if the deployable has none, so the listener can always
            // be attached.
            deployable.onUndeploy ??= new(); deployable.onUndeploy.AddListener(() => { if (flower && flower.GetBody() && flower.GetBody().healthComponent.alive) flower.TrueKill(); });
            var body = flower.GetBody(); if (body) { ApplyBody(body); body.MarkAllStatsDirty(); }
            foreach (var driver in flower.GetComponents<RoR2.CharacterAI.AISkillDriver>()) if (driver.skillSlot != RoR2.SkillSlot.None) driver.maxDistance = ConfigManager.Get<float>(flowerRange);
        }
        /// <summary>
        /// damageCoefficient may be static on FireShot. Set records it in the Scope so EndScope
        /// restores it after OnEnter.
        /// </summary>
        private static void BeforeFlowerShot(EntityState __instance, out Scope __state) {
            __state = new() { Previous = activeState };
            if (IsFlower(Body(__instance))) Set(__state, __instance, "damageCoefficient", ConfigManager.Get<float>(profiles[5].Skill.Damage) / 100);
        }
        /// <summary>
        /// Flower bullets take Flower Range as maximum distance, plus the configured proc and
        /// falloff. The falloff setting maps to None, DefaultBullet or Buckshot.
        /// </summary>
        private static void BeforeFlowerBullet(BulletAttack __instance) {
            if (!__instance.owner || !IsFlower(__instance.owner.GetComponent<CharacterBody>())) return;
            __instance.maxDistance = ConfigManager.Get<float>(flowerRange); __instance.procCoefficient = ConfigManager.Get<float>(profiles[5].Skill.Proc);
            var falloff = ConfigManager.Get<SurvivorSettings.BulletFalloff>(profiles[5].Skill.Falloff);
            __instance.falloffModel = falloff == SurvivorSettings.BulletFalloff.None ? BulletAttack.FalloffModel.None : falloff == SurvivorSettings.BulletFalloff.Default ? BulletAttack.FalloffModel.DefaultBullet : BulletAttack.FalloffModel.Buckshot;
        }
        /// <summary>
        /// Runs every fixed update on REX's utility slot. It switches the slot to the teleport
        /// skill while tracking finds a flower, and back when none is found. Original is refreshed
        /// whenever the native Proliferation definition is in place, so the revert branch always
        /// has it.
        /// </summary>
        private static void BeforeUtilityUpdate(GenericSkill __instance, float deltaTime) {
            var body = __instance.characterBody; if (!teleportDefinition || !IsRex(body) || !body.skillLocator || body.skillLocator.utility != __instance) return;
            var context = flowerContexts.GetOrCreateValue(__instance);
            bool native = definitions.TryGetValue(__instance.skillDef, out var p) && p.Index == 5;
            if (native) context.Original = __instance.skillDef;
            bool wanted = (native || context.Active) && HasFlowerTarget(__instance);
            // Turning the override on also enables the tracking behaviour, so the target keeps
            // being searched.
            if (wanted && !context.Active) { __instance.SetSkillOverride(context, teleportDefinition, GenericSkill.SkillOverridePriority.Contextual); context.Active = true; if (__instance.GetComponent(Native("TurretTracking")) is Behaviour tracking) tracking.enabled = true; }
            else if (!wanted && context.Active) { bool full = context.Original.fullRestockOnAssign; try { context.Original.fullRestockOnAssign = false; __instance.UnsetSkillOverride(context, teleportDefinition, GenericSkill.SkillOverridePriority.Contextual); } finally { context.Original.fullRestockOnAssign = full; } context.Active = false; }
            // While teleport is shown, the hidden Proliferation still recharges, unless its
            // cooldown is paused during the Proliferation state. Teleport's stock and stopwatch
            // come from the body's TeleportClock; for example, a 5.5 s interval with 2 s left
            // gives stock 0 and stopwatch 3.5.
            if (context.Active && __instance.skillDef == teleportDefinition) {
                if (!profiles[5].Skill.CooldownAfterDuration || !body.GetComponents<EntityStateMachine>().Any(m => m.state?.GetType() == State("Proliferation"))) __instance.RechargeBaseSkill(deltaTime);
                float wait = Math.Max(0, teleports.GetOrCreateValue(body).ReadyAt - Time.fixedTime); __instance.stock = wait > 0 ? 0 : 1; __instance.rechargeStopwatch = wait > 0 ? Math.Max(0, __instance.CalculateFinalRechargeInterval() - wait) : 0;
            }
        }
        /// <summary>
        /// The teleport override can only run with a living flower targeted and the body's teleport
        /// clock elapsed.
        /// </summary>
        private static void AfterContextReady(SkillDef __instance, GenericSkill skillSlot, ref bool __result) { if (__instance == teleportDefinition) __result &= HasFlowerTarget(skillSlot) && Time.fixedTime >= teleports.GetOrCreateValue(skillSlot.characterBody).ReadyAt; }
        /// <summary>
        /// Starts the teleport clock from the slot's final recharge interval, which Apply sets from
        /// Teleport Cooldown.
        /// </summary>
        private static void AfterContextTeleport(SkillDef __instance, GenericSkill skillSlot) { if (__instance == teleportDefinition) teleports.GetOrCreateValue(skillSlot.characterBody).ReadyAt = Time.fixedTime + skillSlot.CalculateFinalRechargeInterval(); }
        /// <summary>
        /// Replaces the native tracking search for REX. It takes the nearest target in line of
        /// sight within Teleport Range and the native tracking angle, on REX's own team and
        /// excluding REX. It must be a living flower, owned by this master unless allied flowers
        /// are allowed. The result goes into _trackedTarget, and false skips the native search.
        /// </summary>
        private static bool BeforeFlowerSearch(Component __instance, Ray aimRay) {
            var body = __instance.GetComponent<CharacterBody>(); if (!IsRex(body)) return true;
            var search = new BullseyeSearch { searchOrigin = aimRay.origin, searchDirection = aimRay.direction, maxDistanceFilter = ConfigManager.Get<float>(teleportRange), maxAngleFilter = SurvivorSettings.Value(__instance, "maxTrackingAngle", 20f), sortMode = BullseyeSearch.SortMode.Distance, filterByLoS = true };
            var team = TeamMask.none; team.AddTeam(body.teamComponent.teamIndex); search.teamMaskFilter = team; search.RefreshCandidates(); search.FilterOutGameObject(body.gameObject);
            var target = search.GetResults().FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive && IsFlower(h.healthComponent.body) && (ConfigManager.Get<bool>(alliedFlowers) || h.healthComponent.body.master.GetComponent<Deployable>()?.ownerMaster == body.master));
            __instance.GetType().Field("_trackedTarget").SetValue(__instance, target); return false;
        }
        /// <summary>
        /// True only when the slot's tracking component holds a living HurtBox target.
        /// </summary>
        private static bool HasFlowerTarget(GenericSkill slot) => slot && slot.GetComponent(Native("TurretTracking")) is Component tracking && SurvivorSettings.Read(tracking, "_trackedTarget") is HurtBox target && target && target.healthComponent.alive;
        /// <summary>
        /// The native Proliferation definition also has a teleport path while aiming at a flower,
        /// and that path also waits for the teleport clock.
        /// </summary>
        private static void AfterTeleportReady(SkillDef __instance, GenericSkill skillSlot, ref bool __result) { if (definitions.TryGetValue(__instance, out Profile p) && p.Index == 5 && IsRex(skillSlot.characterBody) && HasFlowerTarget(skillSlot)) __result &= Time.fixedTime >= teleports.GetOrCreateValue(skillSlot.characterBody).ReadyAt; }
        /// <summary>
        /// Blocks execution, by returning false, when a flower is targeted but the clock is still
        /// running. __state tells the postfix whether a teleport actually went ahead, and only then
        /// does the cooldown start.
        /// </summary>
        private static bool BeforeTeleportExecute(SkillDef __instance, GenericSkill skillSlot, out bool __state) {
            __state = definitions.TryGetValue(__instance, out Profile p) && p.Index == 5 && IsRex(skillSlot.characterBody) && HasFlowerTarget(skillSlot);
            if (__state && Time.fixedTime < teleports.GetOrCreateValue(skillSlot.characterBody).ReadyAt) { __state = false; return false; }
            return true;
        }
        private static void AfterTeleportExecute(GenericSkill skillSlot, bool __state) { if (__state) teleports.GetOrCreateValue(skillSlot.characterBody).ReadyAt = Time.fixedTime + ConfigManager.Get<float>(teleportCooldown); }
        /// <summary>
        /// Replaces the flower's destruction with armour-bypassing damage equal to Damage On
        /// Teleport of its full health. At 100 or more the native destroy runs instead. For non-REX
        /// owners the native code always runs.
        /// </summary>
        private static bool BeforeTeleportDamage(EntityState __instance) {
            if (!IsRex(Body(__instance))) return true;
            if (SurvivorSettings.Read(__instance, "trackedTarget") is CharacterBody target && target && target.healthComponent.alive && !target.currentVehicle) {
                if (ConfigManager.Get<float>(teleportDamage) >= 100) return true;
                target.healthComponent.TakeDamage(new DamageInfo { damage = target.healthComponent.fullHealth * ConfigManager.Get<float>(teleportDamage) / 100, damageType = DamageType.BypassArmor, procCoefficient = 0, position = target.corePosition });
            }
            return false;
        }
        /// <summary>
        /// A non-negative percent is written into percentToHeal and the native heal runs. A
        /// negative percent deals non-lethal self-damage instead, for example −10% of 500 is 50
        /// damage, with payingBody set so it adds no permanent curse.
        /// </summary>
        private static bool BeforeTeleportHeal(EntityState __instance) {
            var owner = Body(__instance); if (!IsRex(owner)) return true;
            float percent = ConfigManager.Get<float>(teleportHeal);
            if (percent >= 0) { SurvivorSettings.Write(__instance, "percentToHeal", percent / 100); return true; }
            var previous = payingBody; try { payingBody = owner; owner.healthComponent.TakeDamage(new DamageInfo { damage = owner.healthComponent.fullHealth * -percent / 100, damageType = DamageType.NonLethal, procCoefficient = 0, position = owner.corePosition }); } finally { payingBody = previous; }
            return false;
        }
        /// <summary>
        /// Only growth states whose projectile carries a Tangling Growth marker are changed. A
        /// negative duration becomes float.MaxValue. The heal pulse count is duration ÷ interval,
        /// for example 6 s ÷ 0.5 s = 12 pulses.
        /// </summary>
        private static void BeforeGrowth(EntityState __instance, out Scope __state) {
            __state = new() { Previous = activeState };
            var projectile = __instance.outer ? __instance.outer.GetComponent<ProjectileController>() : null;
            if (!projectile || !projectile.GetComponent<Marker>() || projectile.GetComponent<Marker>().Profile.Index != 7) return;
            var skill = profiles[7].Skill; float duration = ConfigManager.Get<float>(skill.Duration), interval = ConfigManager.Get<float>(skill.Interval);
            Set(__state, __instance, "duration", duration < 0 ? float.MaxValue : Math.Max(.001f, duration));
            Set(__state, __instance, "radius", ConfigManager.Get<float>(skill.Radius));
            Set(__state, __instance, "healPulseCount", (duration < 0 ? float.MaxValue : Math.Max(.001f, duration)) / interval);
        }
        /// <summary>
        /// Replace the pulse spacing computed in FixedUpdate, but only for growths registered in
        /// growths. For those, heal pulses use the configured interval and roots keep the native
        /// spacing. Other states keep the computed quotient.
        /// </summary>
        private static float GrowthHealInterval(float original, EntityState state) => growths.TryGetValue(state, out _) ? ConfigManager.Get<float>(profiles[7].Skill.Interval) : original;
        private static float GrowthRootInterval(float original, EntityState state) => growths.TryGetValue(state, out _) ? profiles[7].NativeRootInterval : original;
        /// <summary>
        /// Inserts argument 0 and a call to GrowthHealInterval or GrowthRootInterval after each
        /// division whose divisor is loaded from the static healPulseCount or rootPulseCount field.
        /// </summary>
        private static IEnumerable<CodeInstruction> GrowthIntervalsIL(IEnumerable<CodeInstruction> instructions) {
            var codes = instructions.ToList();
            for (int i = 0; i < codes.Count; i++) {
                yield return codes[i];
                if (i > 0 && codes[i].opcode == OpCodes.Div && codes[i - 1].opcode == OpCodes.Ldsfld && codes[i - 1].operand is FieldInfo pulses && pulses.Name is "healPulseCount" or "rootPulseCount") {
                    yield return new(OpCodes.Ldarg_0);
                    yield return new(OpCodes.Call, typeof(REX).Method(pulses.Name == "healPulseCount" ? nameof(GrowthHealInterval) : nameof(GrowthRootInterval)));
                }
            }
        }
        /// <summary>
        /// Registers a Tangling Growth state with its owner's body after OnEnter and adds it to
        /// activeGrowths. Dead or detached entries are pruned first.
        /// </summary>
        private static void AfterGrowth(EntityState __instance) {
            var projectile = __instance.outer ? __instance.outer.GetComponent<ProjectileController>() : null;
            if (!projectile || !projectile.GetComponent<Marker>() || projectile.GetComponent<Marker>().Profile.Index != 7) return;
            growths.Remove(__instance); growths.Add(__instance, new() { Owner = projectile.owner.GetComponent<CharacterBody>() });
            activeGrowths.RemoveAll(w => !w.TryGetTarget(out var s) || s.outer == null); activeGrowths.Add(new(__instance));
        }
        /// <summary>
        /// Records each newly rooted body's full health the first time it is seen. Later changes to
        /// that body's maximum health do not alter the recorded value.
        /// </summary>
        private static void AfterRoot(EntityState __instance) {
            if (!growths.TryGetValue(__instance, out var data)) return;
            if (SurvivorSettings.Read(__instance, "rootedBodies") is IEnumerable<CharacterBody> targets) foreach (var target in targets) if (target && !data.Targets.ContainsKey(target)) data.Targets[target] = target.healthComponent.fullHealth;
        }
        /// <summary>
        /// Replaces the native heal pulse for tracked growths, on every peer, but heals only on the
        /// server. Rooted targets are refreshed first. Heal = sum of recorded full health × %/s ÷
        /// 100 × interval; for example, (1000 + 500) × 2 / 100 × 0.5 = 15.
        /// </summary>
        private static bool BeforeGrowthHeal(EntityState __instance) {
            if (!growths.TryGetValue(__instance, out var data)) return true;
            AfterRoot(__instance);
            if (NetworkServer.active && data.Owner && data.Owner.healthComponent.alive) {
                float amount = data.Targets.Where(p => ConfigManager.Get<bool>(healDead) || (p.Key && p.Key.healthComponent.alive)).Sum(p => p.Value);
                Heal(data.Owner, __instance.outer.transform.position, amount * ConfigManager.Get<float>(growthHeal) / 100 * ConfigManager.Get<float>(profiles[7].Skill.Interval));
            }
            return false;
        }
        /// <summary>
        /// For each live growth, refreshes its roots and pays the kill heal once per victim, as
        /// recorded full health × Health Gained On Kill ÷ 100. Iterating backwards lets stale
        /// entries be removed in place.
        /// </summary>
        private static void OnDeath([HarmonyArgument(0)] DamageReport report) {
            if (!NetworkServer.active || !profiles.ContainsKey(7) || !report.victimBody) return;
            for (int i = activeGrowths.Count - 1; i >= 0; i--) {
                if (!activeGrowths[i].TryGetTarget(out var state) || !state.outer || state.outer.state != state || !growths.TryGetValue(state, out var data)) { activeGrowths.RemoveAt(i); continue; }
                AfterRoot(state);
                if (data.Owner && data.Targets.TryGetValue(report.victimBody, out float amount) && data.Paid.Add(report.victimBody)) Heal(data.Owner, report.victimBody.corePosition, amount * ConfigManager.Get<float>(growthKill) / 100);
            }
        }
        /// <summary>
        /// Healing arrives as a HealOrb flying from origin to the owner. It is skipped for a dead
        /// owner or a non-positive amount.
        /// </summary>
        private static void Heal(CharacterBody owner, Vector3 origin, float amount) { if (owner && owner.healthComponent.alive && amount > 0) OrbManager.instance.AddOrb(new HealOrb { origin = origin, target = owner.mainHurtBox, healValue = amount, overrideDuration = .3f }); }
        /// <summary>
        /// ConsumeAll temporarily sets the shared definition's stockToConsume to the slot's current
        /// stock. AfterPayment runs as a finalizer and restores the saved value even if execution
        /// throws.
        /// </summary>
        private static void BeforePayment(SkillDef __instance, GenericSkill skillSlot, out Payment __state) {
            __state = null;
            if (definitions.TryGetValue(__instance, out var p) && p.Skill.ConsumeAll) { __state = new() { Cost = __instance.stockToConsume }; __instance.stockToConsume = skillSlot.stock; }
        }
        private static Exception AfterPayment(SkillDef __instance, Payment __state, Exception __exception) { if (__state != null) __instance.stockToConsume = __state.Cost; return __exception; }
        /// <summary>
        /// Prefix for every hooked REX state method. It saves activeState, then for a REX state of
        /// a loaded profile it writes the configured damage, proc, health cost, burst count,
        /// shockwave range and Weaken duration into the state's fields. Index 5 damage is excluded
        /// because flower shots set their own.
        /// </summary>
        private static void BeforeState(EntityState __instance, out Scope __state) {
            __state = new() { Previous = activeState };
            var p = ForState(__instance); if (p == null || !IsRex(Body(__instance))) return;
            activeState = __instance;
            var skill = p.Skill;
            if (skill.Damage != null && p.Index != 5) Set(__state, __instance, "damageCoefficient", ConfigManager.Get<float>(skill.Damage) / 100);
            if (skill.Proc != null) Set(__state, __instance, "procCoefficient", ConfigManager.Get<float>(skill.Proc));
            if (p.Cost != null) Set(__state, __instance, "healthCostFraction", ConfigManager.Get<float>(p.Cost) / 100);
            // With a single syringe the yaw spread is zeroed, so the only shot flies straight.
            if (p.Index == 0) { Set(__state, __instance, "projectileCount", ConfigManager.Get<int>(burst)); if (ConfigManager.Get<int>(burst) == 1) Set(__state, __instance, "totalYawSpread", 0); }
            if (p.Index == 3 || p.Index == 4) { Set(__state, __instance, "maxDistance", ConfigManager.Get<float>(skill.Radius)); Set(__state, __instance, "slowDuration", ConfigManager.Get<float>(weakenDuration)); }
        }
        /// <summary>
        /// Converts the value to the field's type, for example an int burst into a float field.
        /// Static fields are saved first so the Scope can restore them. A missing field is ignored.
        /// </summary>
        private static void Set(Scope scope, object instance, string name, object value) {
            var field = instance.GetType().Field(name);
            if (field == null) return;
            if (field.IsStatic) scope.Fields.Add(new(field, field.GetValue(null)));
            field.SetValue(field.IsStatic ? null : instance, Convert.ChangeType(value, field.FieldType));
        }
        /// <summary>
        /// Finalizer. It restores saved statics in reverse, so a field set twice ends at its first
        /// saved value, then restores activeState. Returning __exception passes any exception on
        /// unchanged.
        /// </summary>
        private static Exception EndScope(Scope __state, Exception __exception) {
            if (__state != null) { for (int i = __state.Fields.Count - 1; i >= 0; i--) __state.Fields[i].Key.SetValue(null, __state.Fields[i].Value); activeState = __state.Previous; }
            return __exception;
        }
        /// <summary>
        /// Inserted after a sub then conv.r4 that feed a div in the syringe FixedUpdate. It raises
        /// a divisor of 0, as with one syringe where count − 1 = 0, to 1.
        /// </summary>
        private static float SpreadDivisor(float value) => Math.Max(1, value);
        /// <summary>
        /// Catches up syringes that fell behind, for example when a larger burst must fit in the
        /// same fire duration. Target = min(burst, 1 + floor(fixedAge ÷ fireDuration × burst)); for
        /// example, burst 3, duration 0.6, age 0.25 gives 2. FixedUpdate is invoked until that
        /// count is reached or a call fires nothing. The flag blocks recursion.
        /// </summary>
        private static void AfterSyringeUpdate(EntityState __instance) {
            if (catchingUpSyringes || !IsRex(Body(__instance)) || ForState(__instance)?.Index != 0 || __instance.outer.state != __instance) return;
            float duration = SurvivorSettings.Value(__instance, "fireDuration", 0f); if (duration <= 0) return;
            int target = Math.Min(ConfigManager.Get<int>(burst), 1 + (int)Math.Floor(SurvivorSettings.Value(__instance, "fixedAge", 0f) / duration * ConfigManager.Get<int>(burst)));
            try { catchingUpSyringes = true; while (SurvivorSettings.Value(__instance, "projectilesFired", 0f) < target) { float before = SurvivorSettings.Value(__instance, "projectilesFired", 0f); __instance.GetType().Method("FixedUpdate").Invoke(__instance, null); if (SurvivorSettings.Value(__instance, "projectilesFired", 0f) <= before) break; } } finally { catchingUpSyringes = false; }
        }
        private static IEnumerable<CodeInstruction> SyringeSpreadIL(IEnumerable<CodeInstruction> instructions) {
            var codes = instructions.ToList();
            for (int i = 0; i < codes.Count; i++) { yield return codes[i]; if (i > 0 && i + 1 < codes.Count && codes[i].opcode == OpCodes.Conv_R4 && codes[i - 1].opcode == OpCodes.Sub && codes[i + 1].opcode == OpCodes.Div) yield return new(OpCodes.Call, typeof(REX).Method(nameof(SpreadDivisor))); }
        }
        /// <summary>
        /// Recognises a health cost as NonLethal self-damage with no attacker or inflictor, taken
        /// by the REX body of a running cost state. The damage becomes combined health × cost%, for
        /// example 400 × 15 / 100 = 60. BypassArmor is cleared so armour reduces it, and payingBody
        /// is set until AfterDamage.
        /// </summary>
        private static void BeforeDamage(HealthComponent __instance, DamageInfo damageInfo, out CostScope __state) {
            __state = new() { Previous = payingBody };
            bool cost = activeState is not null and var active && ForState(active) is Profile costProfile && costProfile.Cost != null && IsRex(__instance.body) && Body(active) == __instance.body && !damageInfo.attacker && !damageInfo.inflictor && HasFlag(damageInfo, DamageType.NonLethal);
            if (cost) { payingBody = __instance.body; damageInfo.damage = __instance.combinedHealth * ConfigManager.Get<float>(ForState(activeState).Cost) / 100; damageInfo.damageType &= ~DamageType.BypassArmor; }
            var marker = damageInfo.inflictor ? damageInfo.inflictor.GetComponent<Marker>() : null;
            // The falloff source is the inflictor's Marker, or, for Bramble Volley, a hit on
            // another body by the REX running that state.
            var profile = marker ? marker.Profile : ForState(activeState)?.Index == 4 && damageInfo.attacker && damageInfo.attacker != __instance.gameObject && Body(activeState)?.gameObject == damageInfo.attacker ? ForState(activeState) : null;
            // Default falloff scales damage from 1 down to 0.5 between 25 and 60 m (42.5 m gives
            // 0.75). Buckshot scales from 1 down to 0.25 between 7 and 25 m. Distance is measured
            // from the marker's origin or REX's core.
            if (profile?.Skill.Falloff != null) { var falloff = ConfigManager.Get<SurvivorSettings.BulletFalloff>(profile.Skill.Falloff); float distance = Vector3.Distance(marker ? marker.Origin : Body(activeState).corePosition, damageInfo.position); if (falloff == SurvivorSettings.BulletFalloff.Default) damageInfo.damage *= Mathf.Lerp(1, .5f, Mathf.InverseLerp(25, 60, distance)); if (falloff == SurvivorSettings.BulletFalloff.Buckshot) damageInfo.damage *= Mathf.Lerp(1, .25f, Mathf.InverseLerp(7, 25, distance)); }
        }
        private static Exception AfterDamage(CostScope __state, Exception __exception) { payingBody = __state.Previous; return __exception; }
        /// <summary>
        /// Server only, for accepted damage above zero dealt by another object to a living body.
        /// The Natural Toxins roll uses the attacker master's luck and inflicts Weak for the
        /// configured duration. Self-damage never qualifies.
        /// </summary>
        private static void AfterDamageHit(HealthComponent __instance, DamageInfo damageInfo) {
            if (!NetworkServer.active || damageInfo.rejected || damageInfo.damage <= 0 || !damageInfo.attacker || damageInfo.attacker == __instance.gameObject || !__instance.body || !__instance.alive) return;
            var attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            if (UsesToxins(attacker) && Util.CheckRoll(ConfigManager.Get<int>(toxinsChance), attacker.master)) __instance.body.AddTimedBuff(RoR2Content.Buffs.Weak, ConfigManager.Get<float>(weakenDuration));
        }
        /// <summary>
        /// Returning false skips the buff only for PermanentCurse on the body that is currently
        /// paying a health cost, and only while the setting is on.
        /// </summary>
        private static bool BeforeUnmanagedBuff(CharacterBody __instance, BuffDef buffDef) => !ConfigManager.Get<bool>(noPermanentDamage) || payingBody != __instance || buffDef != RoR2Content.Buffs.PermanentCurse;
        /// <summary>
        /// Marks this OnHitEnemy call when the attacker is REX or the hit has WeakOnHit, so any
        /// Weak timed buff applied during it gets the configured duration. The previous flag is
        /// saved and AfterHit restores it.
        /// </summary>
        private static void BeforeHit(DamageInfo damageInfo, GameObject victim, out bool __state) {
            __state = weakHit; weakHit = false;
            if (!NetworkServer.active || damageInfo.rejected || damageInfo.damage <= 0 || !victim || damageInfo.attacker == victim || !damageInfo.attacker) return;
            var attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            weakHit = IsRex(attacker) || HasFlag(damageInfo, DamageType.WeakOnHit);
        }
        private static Exception AfterHit(bool __state, Exception __exception) { weakHit = __state; return __exception; }
        private static void BeforeTimedBuff(BuffDef buffDef, ref float duration) { if (weakHit && buffDef == RoR2Content.Buffs.Weak) duration = ConfigManager.Get<float>(weakenDuration); }
        /// <summary>
        /// Rewrites the launch speed of REX's registered projectiles from the configured speed. It
        /// leaves Seed Barrage alone when no speed override was given.
        /// </summary>
        private static void BeforeProjectile(ref FireProjectileInfo fireProjectileInfo) {
            if (!fireProjectileInfo.owner || !IsRex(fireProjectileInfo.owner.GetComponent<CharacterBody>()) || !projectiles.TryGetValue(fireProjectileInfo.projectilePrefab, out Profile p)) return;
            if (p.Skill.ProjectileSpeed != null && !(p.Index == 2 && fireProjectileInfo.speedOverride == 0)) fireProjectileInfo.speedOverride = p.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);
        }
        private static void AfterProjectileInitialized(ProjectileController projectileController) => ConfigureProjectile(projectileController);
        private static void BeforeProjectileStart(ProjectileController __instance) => ConfigureProjectile(__instance);
        /// <summary>
        /// Matches a REX-owned projectile to a registered prefab by catalog index, or by the
        /// "(Clone)" instance name. When there is no match, FirstOrDefault yields a default pair
        /// whose Value is null.
        /// </summary>
        private static Profile ProjectileProfile(ProjectileController pc) => pc && pc.owner && IsRex(pc.owner.GetComponent<CharacterBody>()) ? projectiles.FirstOrDefault(pair => (pc.catalogIndex >= 0 && pair.Key.GetComponent<ProjectileController>() && pair.Key.GetComponent<ProjectileController>().catalogIndex == pc.catalogIndex) || pc.gameObject.name == pair.Key.name + "(Clone)").Value : null;
        /// <summary>
        /// Called from both InitializeProjectile and Start. An existing Marker means the projectile
        /// is already set up, so each projectile is configured once.
        /// </summary>
        private static void ConfigureProjectile(ProjectileController pc) {
            if (!pc || pc.GetComponent<Marker>()) return;
            Profile p = ProjectileProfile(pc); if (p == null) return;
            var marker = pc.gameObject.AddComponent<Marker>(); marker.Profile = p; marker.Origin = pc.transform.position;
            if (p.Skill.Proc != null) pc.procCoefficient = ConfigManager.Get<float>(p.Skill.Proc);
            if (p.Index == 0) {
                // A shot counts as the final syringe by name or catalog index. With Apply Healing
                // And Weaken To All Shots on, every shot gets the healing component and the
                // optional WeakOnHit. Otherwise non-final shots have their healing set to 0.
                bool finalShot = pc.gameObject.name == p.FinalProjectile.name + "(Clone)" || (pc.catalogIndex >= 0 && pc.catalogIndex == p.FinalProjectile.GetComponent<ProjectileController>().catalogIndex), added = ConfigManager.Get<bool>(allShots) || finalShot;
                var heal = pc.GetComponent<ProjectileHealOwnerOnDamageInflicted>();
                if (added && !heal) heal = pc.gameObject.AddComponent<ProjectileHealOwnerOnDamageInflicted>(); if (heal) heal.fractionOfDamage = added ? ConfigManager.Get<float>(injectHeal) / 100 : 0;
                // The native Weak-on-hit component is disabled here and also skipped by
                // BeforeProjectileBuff. Weaken then comes only from WeakOnHit, when Weaken On Hit
                // is on.
                var weaken = pc.GetComponent<ProjectileInflictTimedBuff>(); if (weaken && weaken.buffDef == RoR2Content.Buffs.Weak) weaken.enabled = false;
                var damage = pc.GetComponent<ProjectileDamage>(); if (damage) { damage.damageType &= ~DamageType.WeakOnHit; if (added && ConfigManager.Get<bool>(injectWeaken)) damage.damageType |= DamageType.WeakOnHit; }
            }
            if (p.Index == 1) {
                // The zone's coefficients are set to 1 because they are already folded into the
                // configured damage. Resets happen once per configured interval, fire frequency is
                // raised to at least match, and a negative duration sets lifetime to 0.
                var zone = pc.GetComponent<ProjectileDotZone>(); if (zone) { zone.overlapProcCoefficient = zone.damageCoefficient = 1; zone.resetFrequency = 1 / ConfigManager.Get<float>(p.Skill.Interval); zone.fireFrequency = Math.Max(zone.fireFrequency, zone.resetFrequency); zone.lifetime = ConfigManager.Get<float>(p.Skill.Duration) < 0 ? 0 : ConfigManager.Get<float>(p.Skill.Duration); }
                // Hitboxes are scaled by configured ÷ native radius, for example 1.5× by default.
                ScaleRadius(pc.gameObject, ConfigManager.Get<float>(p.Skill.Radius) / Math.Max(.001f, p.NativeRadius));
            }
            if (p.Skill.Area != null && pc.GetComponent<ProjectileExplosion>() is ProjectileExplosion area) { area.blastRadius = ConfigManager.Get<float>(p.Skill.Radius); area.falloffModel = Area(ConfigManager.Get<SurvivorSettings.AreaFalloff>(p.Skill.Area)); }
            // Blast proc and, for 2, 6 and 7, blast damage are set to 1, because Bind folded the
            // native multipliers into the configured totals. Tangling Growth also gets a children
            // coefficient of 1.
            if (pc.GetComponent<ProjectileExplosion>() is ProjectileExplosion explosion) { explosion.blastProcCoefficient = 1; if (p.Index is 2 or 6 or 7) explosion.blastDamageCoefficient = 1; if (p.Index == 7) explosion.childrenDamageCoefficient = explosion.blastDamageCoefficient = 1; }
            // Server only. Each area joins its owner's list, and when more than Max Instances Of
            // AOE of this profile are alive, the oldest extras get RemoveArea; for example, 3 live
            // with a max of 2 removes the first. A maximum of −1 skips this.
            if (p.Limit != null && NetworkServer.active) { var list = areas.GetOrCreateValue(pc.owner); list.RemoveAll(m => !m); list.Add(marker); int max = ConfigManager.Get<int>(p.Limit); if (max >= 0) foreach (var old in list.Where(m => m && m.Profile == p).ToArray().Take(list.Count(m => m && m.Profile == p) - max)) old.gameObject.AddComponent<RemoveArea>(); }
        }
        /// <summary>
        /// Scales each hitbox's local scale by the factor, so the effective radius follows the
        /// configured value.
        /// </summary>
        private static void ScaleRadius(GameObject obj, float scale) { var group = obj.GetComponent<HitBoxGroup>(); if (group) foreach (var box in group.hitBoxes) if (box) box.transform.localScale *= scale; }
        /// <summary>
        /// Native radius from the first hitbox's collider times its world x scale: sphere radius,
        /// half the box size, or capsule radius. With no collider it falls back to half the scale.
        /// It throws when there is no hitbox, so the Drill profile fails to load.
        /// </summary>
        private static float RadiusOf(GameObject obj) { var group = obj.GetComponent<HitBoxGroup>(); if (!group || group.hitBoxes.Length == 0) throw new MissingMemberException("REX area hitbox unavailable."); var box = group.hitBoxes[0]; var sphere = box.GetComponent<SphereCollider>(); if (sphere) return sphere.radius * box.transform.lossyScale.x; var boxCollider = box.GetComponent<BoxCollider>(); if (boxCollider) return boxCollider.size.x * box.transform.lossyScale.x * .5f; var capsule = box.GetComponent<CapsuleCollider>(); return capsule ? capsule.radius * box.transform.lossyScale.x : box.transform.lossyScale.x * .5f; }
        private static RoR2.BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff value) => value == SurvivorSettings.AreaFalloff.Linear ? RoR2.BlastAttack.FalloffModel.Linear : value == SurvivorSettings.AreaFalloff.HalfLinear ? RoR2.BlastAttack.FalloffModel.HalfLinear : value == SurvivorSettings.AreaFalloff.QuarterLinear ? RoR2.BlastAttack.FalloffModel.QuarterLinear : value == SurvivorSettings.AreaFalloff.SweetSpot ? RoR2.BlastAttack.FalloffModel.SweetSpot : RoR2.BlastAttack.FalloffModel.None;
        /// <summary>
        /// Remembers which enemy Bramble Volley just debuffed, so the heal orb sent right after can
        /// scale from that enemy's maximum health. The native method always runs.
        /// </summary>
        private static bool BeforeBrambleHeal(EntityState __instance, CharacterBody body) {
            var owner = Body(__instance); if (!profiles.ContainsKey(4)) return true; if (IsRex(owner)) brambleTarget = body; return true;
        }
        /// <summary>
        /// While a Bramble Volley state is active, the next HealOrb heals by the stored enemy's
        /// full health × Health Healed On Hit ÷ 100. The target is then cleared so later orbs are
        /// not changed.
        /// </summary>
        private static void BeforeHealOrb(Orb orb) { if (orb is HealOrb heal && activeState != null) { if (ForState(activeState)?.Index == 4 && brambleTarget) { heal.healValue = brambleTarget.healthComponent.fullHealth * ConfigManager.Get<float>(brambleHeal) / 100; brambleTarget = null; } } }
        /// <summary>
        /// Healing fruit packs are recognised by their base object's name prefix. Their heal
        /// fraction is set to the configured percent just before pickup.
        /// </summary>
        private static void BeforeFruitPickup(HealthPickup __instance) { if (__instance.baseObject && __instance.baseObject.name.StartsWith("TreebotFruitPack", StringComparison.Ordinal)) __instance.fractionalHealing = ConfigManager.Get<float>(fruitHeal) / 100; }
        /// <summary>
        /// Skips the native Weak buff for Directive Inject projectiles. Other projectiles and other
        /// buffs run normally.
        /// </summary>
        private static bool BeforeProjectileBuff(ProjectileInflictTimedBuff __instance) {
            var marker = __instance.GetComponent<Marker>();
            return !(marker && marker.Profile.Index == 0) || __instance.buffDef != RoR2Content.Buffs.Weak;
        }
    }
}
