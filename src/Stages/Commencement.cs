/*
 * Reworks the final-stage pillar mission through Harmony patches and config entries bound in Init.
 * When a scene named "moon2" is generated on the server, AfterGenerate picks which pillar and
 * cauldron toggle objects stay active, and AfterMissionAwake attaches a Mission component holding
 * the required count, the required-type mask and the set of charged zones. BeforePillarCharged
 * replaces the controller's charge handling: it counts each zone once, drops rewards, and calls
 * Unlock once both the count and the type mask are met; AfterPopulate first lowers those
 * requirements when too few pillars survived generation. Holdout components reapply radius, charge
 * time and player scaling on start and on every update. BeforeEnemySpawn blocks ambient and
 * idle-pillar spawns between unlock and escape, and the frog patches redirect a spawned portal
 * only for the duration of one Pet call.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Stages {
    using Config;

    internal static class Commencement {
        /// <summary>
        /// Each entry is read through ConfigManager.Get at the point of use rather than copied into
        /// a field.
        /// </summary>
        private static ConfigEntry<bool> enabled, rewards, keepPillars, balanced, eachType, stopEnemies, frog, cauldrons;
        private static ConfigEntry<int> required, maximum, minimumCauldrons, maximumCauldrons;
        private static ConfigEntry<bool> scalePillarCredits;
        private static ConfigEntry<float> pillarCreditIncrease, extraPillarScaling;
        /// <summary>
        /// Index 0 is uncommon, 1 legendary and 2 common, matching the values CauldronKind returns
        /// and the bucket order SelectCauldrons receives.
        /// </summary>
        private static readonly ConfigEntry<int>[] guaranteedCauldrons = new ConfigEntry<int>[3];
        /// <summary>
        /// Indexed by holdout kind: 0 to 3 follow the Names order, and 4 is used for any holdout
        /// whose kind Kind cannot find, which is the "Ship Holdout" section.
        /// </summary>
        private static readonly ConfigEntry<float>[] radius = new ConfigEntry<float>[5], duration = new ConfigEntry<float>[5];
        private static readonly ConfigEntry<bool>[] fullSpeed = new ConfigEntry<bool>[5];
        /// <summary>
        /// The position of each name is its kind index and its bit in the Types and RequiredTypes
        /// masks (Mass is bit 0, Blood is bit 3), so reordering it changes both the type mask and
        /// which config section a pillar reads.
        /// </summary>
        internal static readonly string[] Names = new[] { "Mass", "Design", "Soul", "Blood" };

        /// <summary>
        /// All entries must be bound before the patches are applied, because the patched methods
        /// dereference them as soon as they run.
        /// </summary>
        internal static void Init() {
            enabled = ConfigManager.BindBool("Stages - Commencement", "Enabled", true, "Enable Commencement changes.");
            rewards = ConfigManager.BindBool("Stages - Commencement", "Pillar Rewards", true, "Completed pillars drop a random item. Vanilla: False.");
            CommencementRewards.Bind("Stages - Commencement");
            keepPillars = ConfigManager.BindBool("Stages - Commencement", "Pillars Remain Available", true, "Allow unfinished pillars to be activated after the jump pads unlock. Vanilla: False.");
            // Count limits both values to 0..16; the Required property later raises the effective
            // minimum to 4 when each type is required.
            required = Count("Stages - Commencement", "Pillars Required", 4, "Pillars needed to activate the jump pads. Also sets the minimum number spawned. Vanilla: 4.");
            maximum = Count("Stages - Commencement", "Maximum Pillars", 8, "Maximum number of pillars to spawn, up to 16. Cannot be lower than the number required. Vanilla: 7.");
            balanced = ConfigManager.BindBool("Stages - Commencement", "Equally Distribute Pillars", true, "Spawn one of each pillar type before repeating types. Vanilla: False.");
            eachType = ConfigManager.BindBool("Stages - Commencement", "Require Each Pillar Type", true, "Complete at least one of each pillar type to activate the jump pads. Ensures at least four pillars spawn and are required. Vanilla: False.");
            stopEnemies = ConfigManager.BindBool("Stages - Commencement", "Stop Enemies After Pillars", true, "Stop ambient and pillar enemies from spawning once the jump pads unlock. Boss encounters and the escape sequence are unaffected. Vanilla: False.");
            frog = ConfigManager.BindBool("Stages - Commencement", "Frog Leads To Void Locus", true, "The Glass Frog's portal leads to Void Locus. Vanilla: False.");
            scalePillarCredits = ConfigManager.BindBool("Stages - Commencement", "Scale Pillar Enemy Credits", true, "Increase enemy spawning credits for each subsequent pillar. Only affects that pillar's encounter. Vanilla: False.");
            pillarCreditIncrease = ConfigManager.Bind(
                "Stages - Commencement", "Enemy Credit Increase Per Pillar (%)", 25f,
                new ConfigDescription("Additional percentage of the first pillar's credit budget per subsequent pillar. Vanilla: 0.", new AcceptableValueRange<float>(0f, 1000f)));
            extraPillarScaling = ConfigManager.Bind(
                "Stages - Commencement", "Extra Pillar Credit Increase Multiplier", 2f,
                new ConfigDescription("Multiply the per-pillar increase for each pillar beyond the required count. 2 doubles the increase; 1 keeps the normal increase.", new AcceptableValueRange<float>(1f, 100f)));

            cauldrons = ConfigManager.BindBool("Stages - Commencement - Cauldrons", "Enabled", true, "Enable Commencement cauldron changes.");
            minimumCauldrons = CauldronCount("Stages - Commencement - Cauldrons", "Minimum Cauldrons", 6, 24, "Minimum number of cauldrons to spawn. Raised to fit the guaranteed numbers of each type. Vanilla: 5.");
            maximumCauldrons = CauldronCount("Stages - Commencement - Cauldrons", "Maximum Cauldrons", 12, 24, "Maximum number of cauldrons to spawn. Cannot be lower than the minimum or the guaranteed total. Vanilla: 5.");
            guaranteedCauldrons[0] = CauldronCount("Stages - Commencement - Cauldrons", "Guaranteed Uncommon Cauldrons", 3, 12, "Minimum number of cauldrons that give uncommon items.");
            guaranteedCauldrons[1] = CauldronCount("Stages - Commencement - Cauldrons", "Guaranteed Legendary Cauldrons", 2, 10, "Minimum number of cauldrons that give legendary items.");
            guaranteedCauldrons[2] = CauldronCount("Stages - Commencement - Cauldrons", "Guaranteed Common Cauldrons", 1, 2, "Minimum number of cauldrons that give common items.");

            // These three arrays run in parallel with the radius, duration and fullSpeed arrays,
            // so index i here is the holdout kind used by Holdout.Configure.
            var names = new[] { "Pillar Of Mass", "Pillar Of Design", "Pillar Of Soul", "Pillar Of Blood", "Ship Holdout" };
            var holdoutRadius = new[] { 30f, 20f, 20f, 20f, 60f };
            var holdoutDuration = new[] { 60f, 30f, 30f, 10f, 60f };
            for (int i = 0; i < names.Length; i++) {
                var section = "Stages - Commencement - " + names[i];
                radius[i] = ConfigManager.Bind(section, "Radius", holdoutRadius[i], new ConfigDescription("Holdout radius in metres. Vanilla: " + (i == 4 ? "40" : "20") + ".", new AcceptableValueRange<float>(1f, 1000f)));
                duration[i] = ConfigManager.Bind(section, "Charge Time", holdoutDuration[i], new ConfigDescription("Seconds required to fully charge at full speed. Vanilla: " + holdoutDuration[i].ToString(System.Globalization.CultureInfo.InvariantCulture) + ".", new AcceptableValueRange<float>(0.1f, 3600f)));
                // Defaults to true for the four pillars and false for the ship holdout (i == 4).
                fullSpeed[i] = ConfigManager.BindBool(section, "Full Speed With One Player", i != 4, "Charge at full speed with at least one player inside the holdout. Vanilla: False.");
            }

            var harmony = new Harmony("quameTia.sybeVia.Stages.Commencement");
            // Arguments after the method name are prefix, postfix and finalizer, so null here
            // means postfix only.
            Patch(harmony, typeof(SceneObjectToggleGroup), nameof(SceneObjectToggleGroup.Generate), null, nameof(AfterGenerate));
            Patch(harmony, typeof(MoonBatteryMissionController), "Awake", null, nameof(AfterMissionAwake));
            // The prefix returns false on the handled path, so the original OnBatteryCharged does
            // not run for this mission.
            Patch(harmony, typeof(MoonBatteryMissionController), nameof(MoonBatteryMissionController.OnBatteryCharged), nameof(BeforePillarCharged));
            Patch(harmony, typeof(HoldoutZoneController), "Start", nameof(ConfigureHoldout));
            Patch(harmony, typeof(HoldoutZoneController), nameof(HoldoutZoneController.DoUpdate), nameof(BeforeHoldoutUpdate));
            Patch(harmony, typeof(CombatDirector), nameof(CombatDirector.AttemptSpawnOnTarget), nameof(BeforeEnemySpawn));
            Patch(harmony, typeof(EntityStates.Missions.Moon.MoonBatteryActive), "OnEnter", null, nameof(PillarStarted));
            Patch(harmony, typeof(EntityStates.Missions.Moon.MoonBatteryActive), "OnExit", nameof(PillarEnded));
            Patch(harmony, typeof(EscapeSequenceController.EscapeSequenceMainState), "OnEnter", null, nameof(EscapeStarted));
            // Pet gets all three hooks so the temporary portal handler is removed both on a normal
            // return and when Pet throws.
            Patch(harmony, typeof(FrogController), nameof(FrogController.Pet), nameof(BeforePet), nameof(AfterPet), nameof(EndPet));
            // Population is hooked through the scene director's event rather than a patch.
            SceneDirector.onPostPopulateSceneServer += AfterPopulate;
        }

        private static ConfigEntry<int> Count(string section, string key, int value, string description) =>
            ConfigManager.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(0, 16)));
        private static ConfigEntry<int> CauldronCount(string section, string key, int value, int limit, string description) =>
            ConfigManager.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(0, limit)));

        /// <summary>
        /// Methods are resolved by name through ReflectionTools, which lets non-public targets such
        /// as "Awake" and "Start" be patched; no transpiler is ever passed.
        /// </summary>
        private static void Patch(Harmony harmony, System.Type type, string method, string prefix = null, string postfix = null, string finalizer = null) =>
            harmony.Patch(ReflectionTools.Method(type, method),
                prefix == null ? null : new HarmonyMethod(typeof(Commencement), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Commencement), postfix),
                null, finalizer == null ? null : new HarmonyMethod(typeof(Commencement), finalizer));

        /// <summary>
        /// Read and Write look the field up on the object's runtime type by name, so a renamed
        /// field makes them fail at the call.
        /// </summary>
        private static T Read<T>(object obj, string field) => (T)ReflectionTools.Field(obj.GetType(), field).GetValue(obj);
        private static void Write(object obj, string field, object value) => ReflectionTools.Field(obj.GetType(), field).SetValue(obj, value);
        /// <summary>
        /// Uses Unity's boolean test on the object, so a destroyed object counts as absent, and
        /// also needs a live run and the Enabled entry on.
        /// </summary>
        private static bool Apply(GameObject obj) => obj && obj.scene.name == "moon2" && Run.instance && ConfigManager.Get(enabled);
        /// <summary>
        /// Example: "Pillars Required" 2 with each type required gives max(2, 4) = 4; 6 gives 6; 0
        /// with each type off gives 0.
        /// </summary>
        private static int Required {
            get => Mathf.Clamp(System.Math.Max(ConfigManager.Get(required), ConfigManager.Get(eachType) ? 4 : 0), 0, 16);
        }

        /// <summary>
        /// Walks from the object up to the root and inspects only names containing "MoonBattery" or
        /// "Pillar"; the first Names entry found in such a name wins, so a name containing both
        /// "Mass" and "Soul" yields 0. Returns -1 for a null object or when no ancestor matches.
        /// </summary>
        internal static int Kind(GameObject obj) {
            for (var tr = obj ? obj.transform : null; tr; tr = tr.parent) {
                var name = tr.name;
                if (name.IndexOf("MoonBattery", System.StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("Pillar", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                for (int i = 0; i < Names.Length; i++) if (name.IndexOf(Names[i], System.StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// Includes inactive children because toggle objects may be disabled when generation runs,
        /// and returns the kind of the first holdout zone that has one.
        /// </summary>
        private static int CandidateKind(GameObject obj) {
            if (!obj) return -1;
            foreach (var zone in obj.GetComponentsInChildren<HoldoutZoneController>(true)) {
                int kind = Kind(zone.gameObject);
                if (kind >= 0) return kind;
            }
            return -1;
        }

        /// <summary>
        /// Runs after the toggle group has chosen its activations and overwrites entries for
        /// cauldron and pillar candidates only, leaving every other toggle object as Generate set
        /// it.
        /// </summary>
        private static void AfterGenerate(SceneObjectToggleGroup __instance) {
            if (!NetworkServer.active || !Apply(__instance.gameObject)) return;
            var objects = Read<GameObject[]>(__instance, "allToggleableObjects");
            var activations = Read<bool[]>(__instance, "activations");
            // Cauldrons are handled first on the same arrays, so they keep their changes even when
            // no pillar candidates exist below.
            ConfigureCauldrons(objects, activations);
            // One list of toggle indices per pillar kind, in Names order.
            var buckets = new List<int>[4];
            for (int i = 0; i < 4; i++) buckets[i] = new List<int>();
            for (int i = 0; i < objects.Length; i++) {
                int kind = CandidateKind(objects[i]);
                if (kind < 0) continue;
                buckets[kind].Add(i);
            }
            int available = buckets.Sum(list => list.Count);
            if (available == 0) return;
            var rng = Run.instance.stageRng;
            // Example: Required 4, maximum 8 and 6 candidates give minimum 4 and maximumAvailable
            // min(max(4, 8), 6) = 6, so count falls between 4 and 6; a maximum below Required is
            // raised to the minimum.
            int minimum = System.Math.Min(Required, available);
            int maximumAvailable = System.Math.Min(System.Math.Max(minimum, ConfigManager.Get(maximum)), available);
            int count = rng.RangeInt(minimum, maximumAvailable + 1);
            var selected = SelectPillars(buckets, count, ConfigManager.Get(balanced), ConfigManager.Get(eachType), rng);
            // The selected set holds toggle indices, so every candidate not chosen is switched
            // off.
            foreach (var list in buckets) foreach (var i in list) activations[i] = selected.Contains(i);
        }

        /// <summary>
        /// Works on shuffled copies so the caller's buckets stay unchanged, and returns fewer than
        /// count indices when every pool runs out.
        /// </summary>
        internal static HashSet<int> SelectPillars(List<int>[] buckets, int count, bool distribute, bool requireEach, Xoroshiro128Plus rng) {
            var pools = buckets.Select(list => new List<int>(list)).ToArray();
            foreach (var pool in pools) Stage3SpawnHelper.Shuffle(pool, rng);
            var selected = new HashSet<int>();
            while (selected.Count < count) {
                var available = Enumerable.Range(0, pools.Length).Where(i => pools[i].Count > 0).ToList();
                if (available.Count == 0) break;
                Stage3SpawnHelper.Shuffle(available, rng);
                // Without distribution, one random draw from all remaining pools fills the rest.
                // When each type is required, the first pass still takes one per type, so the
                // random draw only fills the remainder.
                if (!distribute && (!requireEach || selected.Count != 0)) {
                    var all = pools.SelectMany(list => list).ToList();
                    Stage3SpawnHelper.Shuffle(all, rng);
                    // Indices taken in earlier passes were removed from their pools, so this draw
                    // cannot repeat them.
                    foreach (var i in all.Take(count - selected.Count)) selected.Add(i);
                    break;
                }
                // One index per non-empty type in a freshly shuffled type order. Example: count 6
                // with four types of 3 each takes 4 on the first pass and 2 from two random types
                // on the second, so per-type counts never differ by more than one.
                foreach (var i in available) {
                    if (selected.Count >= count) break;
                    // Taking from the end keeps removal cheap, and the pool was already shuffled,
                    // so the last element is random.
                    int last = pools[i].Count - 1;
                    selected.Add(pools[i][last]);
                    pools[i].RemoveAt(last);
                }
            }
            return selected;
        }

        /// <summary>
        /// Only ancestors whose name contains "Cauldron" are inspected; name markers decide first,
        /// and the terminal's item tier is the fallback. The return values follow the
        /// guaranteedCauldrons order.
        /// </summary>
        private static int CauldronKind(GameObject obj) {
            if (!obj) return -1;
            foreach (var behavior in obj.GetComponentsInChildren<ShopTerminalBehavior>(true)) {
                for (var tr = behavior.transform; tr; tr = tr.parent) {
                    string name = tr.name;
                    if (name.IndexOf("Cauldron", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (name.IndexOf("ToGreen", System.StringComparison.OrdinalIgnoreCase) >= 0) return 0;
                    if (name.IndexOf("ToRed", System.StringComparison.OrdinalIgnoreCase) >= 0) return 1;
                    if (name.IndexOf("ToWhite", System.StringComparison.OrdinalIgnoreCase) >= 0) return 2;
                    if (behavior.itemTier == ItemTier.Tier2) return 0;
                    if (behavior.itemTier == ItemTier.Tier3) return 1;
                    if (behavior.itemTier == ItemTier.Tier1) return 2;
                }
            }
            return -1;
        }

        /// <summary>
        /// Does nothing when the cauldron section is disabled or no cauldron candidates exist,
        /// leaving Generate's choice untouched.
        /// </summary>
        private static void ConfigureCauldrons(GameObject[] objects, bool[] activations) {
            if (!ConfigManager.Get(cauldrons)) return;
            var buckets = new[] { new List<int>(), new List<int>(), new List<int>() };
            for (int i = 0; i < objects.Length; i++) {
                int kind = CauldronKind(objects[i]);
                if (kind >= 0) buckets[kind].Add(i);
            }
            if (buckets.All(list => list.Count == 0)) return;
            var guarantees = guaranteedCauldrons.Select(entry => ConfigManager.Get(entry)).ToArray();
            // A guarantee larger than its bucket is only logged; SelectCauldrons clamps it to what
            // exists.
            if (Enumerable.Range(0, 3).Any(i => guarantees[i] > buckets[i].Count))
                Log.Warning("Commencement: fewer cauldron locations are available than requested; using all available locations of the affected types.");
            var selected = SelectCauldrons(buckets, ConfigManager.Get(minimumCauldrons), ConfigManager.Get(maximumCauldrons), guarantees, Run.instance.stageRng);
            foreach (var list in buckets) foreach (var i in list) activations[i] = selected.Contains(i);
        }

        /// <summary>
        /// Guaranteed cauldrons of each type are taken first, then a random total between the
        /// adjusted bounds is filled from the leftovers of all types. Example: buckets of 4, 3 and
        /// 2 with guarantees 3, 2 and 1 select 6 and leave 3 optional; minimum 6 and maximum 12
        /// become 6 and 9, so 0 to 3 extra are added.
        /// </summary>
        internal static HashSet<int> SelectCauldrons(List<int>[] buckets, int minimum, int maximum, int[] guarantees, Xoroshiro128Plus rng) {
            var pools = buckets.Select(list => new List<int>(list)).ToArray();
            var selected = new HashSet<int>();
            for (int i = 0; i < pools.Length; i++) {
                Stage3SpawnHelper.Shuffle(pools[i], rng);
                // Negative guarantees count as 0, and a guarantee never takes more than its bucket
                // holds.
                int guaranteed = System.Math.Min(System.Math.Max(0, guarantees[i]), pools[i].Count);
                for (int j = 0; j < guaranteed; j++) selected.Add(pools[i][j]);
                pools[i].RemoveRange(0, guaranteed);
            }
            var optional = pools.SelectMany(list => list).ToList();
            int available = selected.Count + optional.Count;
            // The minimum is raised to the guaranteed count, and both bounds are capped at the
            // available total, so target is never below selected.Count and the Take below is never
            // negative.
            int actualMinimum = System.Math.Min(available, System.Math.Max(selected.Count, minimum));
            int actualMaximum = System.Math.Min(available, System.Math.Max(actualMinimum, maximum));
            int target = rng.RangeInt(actualMinimum, actualMaximum + 1);
            Stage3SpawnHelper.Shuffle(optional, rng);
            foreach (var i in optional.Take(target - selected.Count)) selected.Add(i);
            return selected;
        }

        /// <summary>
        /// Has no server check, so clients also get a Mission, which their FixedUpdate uses to
        /// correct the displayed requirement.
        /// </summary>
        private static void AfterMissionAwake(MoonBatteryMissionController __instance) {
            if (!Apply(__instance.gameObject)) return;
            var state = __instance.gameObject.AddComponent<Mission>();
            state.Owner = __instance;
            state.Zones = Read<HoldoutZoneController[]>(__instance, "batteryHoldoutZones");
            state.Pillars = Read<EntityStateMachine[]>(__instance, "batteryStateMachines");
            state.Elevators = Read<EntityStateMachine[]>(__instance, "elevatorStateMachines");
            state.Needed = Required;
            // 0b1111 sets a bit for each of the four pillar kinds.
            state.RequiredTypes = ConfigManager.Get(eachType) ? 0b1111 : 0;
            // Keeps the controller's own required count in line with the configured one from the
            // start.
            Write(__instance, "_numRequiredBatteries", state.Needed);
        }

        /// <summary>
        /// Server only. This runs after the toggle groups have applied their activations, so the
        /// active zones are the ones that really spawned.
        /// </summary>
        private static void AfterPopulate(SceneDirector director) {
            if (!NetworkServer.active || !Apply(director.gameObject)) return;
            var mission = MoonBatteryMissionController.instance;
            var state = mission ? mission.GetComponent<Mission>() : null;
            if (!state) return;
            var zones = state.Zones.Where(zone => zone && zone.gameObject.activeInHierarchy).ToArray();
            int types = 0;
            foreach (var zone in zones) {
                int kind = Kind(zone.gameObject);
                if (kind >= 0) types |= 1 << kind;
            }
            // Example: all four types required but only Mass, Soul and Blood present (mask 0b1101)
            // leaves RequiredTypes at 0b1101, so progress is not blocked by a missing type.
            if ((state.RequiredTypes & types) != state.RequiredTypes) {
                state.RequiredTypes &= types;
                Log.Warning("Commencement: a required pillar type is unavailable; only the available types will be required.");
            }
            if (state.Needed > zones.Length) {
                state.Needed = zones.Length;
                Write(mission, "_numRequiredBatteries", state.Needed);
                Log.Warning("Commencement: fewer pillar locations are available than requested; required count was reduced to avoid blocking progress.");
            }
            // With nothing left to require, the jump pads unlock at once instead of waiting for a
            // charge that never triggers it.
            if (state.Needed == 0 && state.RequiredTypes == 0) Unlock(state);
            // Includes inactive holdouts, so zones enabled later already carry the configured
            // values.
            foreach (var holdout in Object.FindObjectsOfType<HoldoutZoneController>(true))
                if (holdout.gameObject.scene == director.gameObject.scene) ConfigureHoldout(holdout);
        }

        /// <summary>
        /// The first time a zone becomes active it gets the next encounter index (0 for the first
        /// pillar); re-entering the same zone keeps its original index.
        /// </summary>
        private static void PillarStarted(EntityStates.Missions.Moon.MoonBatteryActive __instance) {
            if (!NetworkServer.active || !Apply(__instance.gameObject)) return;
            var mission = MoonBatteryMissionController.instance;
            var state = mission ? mission.GetComponent<Mission>() : null;
            var zone = __instance.GetComponent<HoldoutZoneController>();
            if (!state || !zone) return;
            if (!state.EncounterOrder.TryGetValue(zone, out int previous)) {
                previous = state.EncounterOrder.Count;
                state.EncounterOrder.Add(zone, previous);
            }
            // The required count is captured at start, so later changes to Needed do not alter
            // this pillar's scaling.
            int needed = state.Needed;
            foreach (var director in zone.GetComponentsInChildren<CombatDirector>(true))
                HoldoutDirectorScaling.Begin(director, () => Apply(zone.gameObject) && ConfigManager.Get(scalePillarCredits)
                    ? HoldoutDirectorScaling.Multiplier(previous, needed, ConfigManager.Get(pillarCreditIncrease), ConfigManager.Get(extraPillarScaling))
                    : 1f);
        }

        /// <summary>
        /// Has no Apply check, so scaling is ended for directors under any pillar leaving its
        /// active state.
        /// </summary>
        private static void PillarEnded(EntityStates.Missions.Moon.MoonBatteryActive __instance) {
            if (!NetworkServer.active) return;
            foreach (var director in __instance.gameObject.GetComponentsInChildren<CombatDirector>(true))
                HoldoutDirectorScaling.End(director);
        }

        /// <summary>
        /// Returning true lets the original run when no Mission exists or Apply fails. Otherwise
        /// the original is always skipped, including on clients and for a zone that has already
        /// charged.
        /// </summary>
        private static bool BeforePillarCharged(MoonBatteryMissionController __instance, HoldoutZoneController __0) {
            var state = __instance.GetComponent<Mission>();
            if (!state || !Apply(__instance.gameObject)) return true;
            // HashSet.Add returns false for a duplicate, so a zone that reports charging twice is
            // counted once.
            if (!NetworkServer.active || !__0 || !state.Completed.Add(__0)) return false;
            int kind = Kind(__0.gameObject);
            if (kind >= 0) state.Types |= 1 << kind;
            // The charged count shown is the number of distinct completed zones, not how many
            // times the event fired.
            __instance.Network_numChargedBatteries = state.Completed.Count;
            if (ConfigManager.Get(rewards)) {
                // A failing reward is logged and does not stop the count or the unlock below.
                try {
                    CommencementRewards.Drop(__0.transform.position);
                } catch (System.Exception exception) {
                    Log.Warning("Commencement pillar reward failed: " + exception.Message);
                }
            }
            // Counts required kinds with no completed pillar. Example: RequiredTypes 0b1111 and
            // Types 0b0101 give 2.
            int stillRequired = Enumerable.Range(0, 4).Count(i => (state.RequiredTypes & (1 << i)) != 0 && (state.Types & (1 << i)) == 0);
            bool eligible = state.Completed.Count >= state.Needed && stillRequired == 0;
            // Before unlock, the shown requirement grows to what is really needed. Example: Needed
            // 4 with 4 completed but 2 types missing shows 6.
            Write(__instance, "_numRequiredBatteries", eligible || state.Unlocked ? state.Needed : System.Math.Max(state.Needed, state.Completed.Count + stillRequired));
            if (eligible && !state.Unlocked) Unlock(state);
            return false;
        }

        /// <summary>
        /// Guarded by the Unlocked flag, so calls from AfterPopulate and BeforePillarCharged open
        /// the elevators only once.
        /// </summary>
        private static void Unlock(Mission state) {
            if (state.Unlocked) return;
            state.Unlocked = true;
            foreach (var elevator in state.Elevators)
                if (elevator) elevator.SetNextState(new EntityStates.MoonElevator.InactiveToReady());
            // Unless pillars stay available, every pillar not yet completed and not already in its
            // complete state is disabled.
            if (!ConfigManager.Get(keepPillars))
                foreach (var pillar in state.Pillars)
                    if (pillar && !state.Completed.Contains(pillar.GetComponent<HoldoutZoneController>()) && !(pillar.state is EntityStates.Missions.Moon.MoonBatteryComplete))
                        pillar.SetNextState(new EntityStates.Missions.Moon.MoonBatteryDisabled());
        }

        /// <summary>
        /// Has no Apply check; it depends on a Mission existing. Setting Escaping ends the spawn
        /// block in BeforeEnemySpawn.
        /// </summary>
        private static void EscapeStarted() {
            if (!NetworkServer.active) return;
            var mission = MoonBatteryMissionController.instance;
            var state = mission ? mission.GetComponent<Mission>() : null;
            if (!state) return;
            state.Escaping = true;
            foreach (var director in state.PausedAmbient)
                if (director) director.enabled = true;
            state.PausedAmbient.Clear();
        }

        /// <summary>
        /// Limits the block to directors under a named pillar, or sharing an object with the scene
        /// director or the moon mission controller; any other director spawns normally.
        /// </summary>
        private static bool AmbientOrPillar(CombatDirector director) =>
            director && director.gameObject.scene.name == "moon2" &&
            (Kind(director.gameObject) >= 0 || director.GetComponent<SceneDirector>() || director.GetComponent<MoonMissionController>());

        /// <summary>
        /// True when the director sits on or under a pillar that is currently active and not yet
        /// completed, so a pillar started after unlock keeps its own spawns.
        /// </summary>
        private static bool ActivePillarDirector(Mission mission, CombatDirector director) =>
            mission.Pillars.Any(pillar => pillar && ((director.transform == pillar.transform || director.transform.IsChildOf(pillar.transform))
                && pillar.state is EntityStates.Missions.Moon.MoonBatteryActive && !mission.Completed.Contains(pillar.GetComponent<HoldoutZoneController>())));

        /// <summary>
        /// Returning false with __result set to false skips the original spawn attempt and reports
        /// it as failed.
        /// </summary>
        private static bool BeforeEnemySpawn(CombatDirector __instance, ref bool __result) {
            if (!NetworkServer.active || !Apply(__instance.gameObject) || !ConfigManager.Get(stopEnemies) || !AmbientOrPillar(__instance)) return true;
            var mission = MoonBatteryMissionController.instance;
            var state = mission ? mission.GetComponent<Mission>() : null;
            if (state && state.Unlocked && !state.Escaping && !ActivePillarDirector(state, __instance)) {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used both as the Start prefix and from AfterPopulate; the Holdout component is added
        /// once, with an unknown kind mapped to 4, the ship holdout entries.
        /// </summary>
        private static void ConfigureHoldout(HoldoutZoneController __instance) {
            if (!Apply(__instance.gameObject)) return;
            var state = __instance.GetComponent<Holdout>();
            if (!state) {
                state = __instance.gameObject.AddComponent<Holdout>();
                state.Zone = __instance;
                int kind = Kind(__instance.gameObject);
                state.Kind = kind >= 0 ? kind : 4;
            }
            state.Configure();
        }

        /// <summary>
        /// Reapplies on every update, so the zone always uses the current config values.
        /// </summary>
        private static void BeforeHoldoutUpdate(HoldoutZoneController __instance) {
            var state = __instance.GetComponent<Holdout>();
            if (state) state.Configure();
        }

        /// <summary>
        /// Keeps the exact delegate that was added, since removing an event handler needs the same
        /// delegate instance.
        /// </summary>
        internal sealed class FrogVisit {
            internal PortalSpawner Spawner;
            internal System.Action<GameObject> Handler;
            /// <summary>
            /// Clearing Handler makes a second Close, from the postfix and then the finalizer, do
            /// nothing.
            /// </summary>
            internal void Close() {
                // The event is found by reflection; if it is absent the null-conditional call does
                // nothing.
                if (Spawner && Handler != null) typeof(PortalSpawner).GetEvent("onPortalSpawnedServer")?.RemoveEventHandler(Spawner, Handler);
                Handler = null;
            }
        }

        /// <summary>
        /// Harmony injects the private portalSpawner field as ___portalSpawner and passes __state
        /// on to the postfix and finalizer. It stays null unless every condition holds, so those
        /// hooks then do nothing.
        /// </summary>
        private static void BeforePet(FrogController __instance, PortalSpawner ___portalSpawner, out FrogVisit __state) {
            __state = null;
            if (NetworkServer.active && Apply(__instance.gameObject) && ConfigManager.Get(frog) && ___portalSpawner &&
                SpawnRequirements.ExpansionEnabled("DLC1")) {
                var destination = SceneCatalog.FindSceneDef("voidstage");
                if (!SpawnRequirements.SceneAllowed(destination)) return;
                __state = new FrogVisit {
                    Spawner = ___portalSpawner,
                    Handler = portal => {
                        var exit = portal ? portal.GetComponent<SceneExitController>() : null;
                        if (!exit) return;
                        exit.useRunNextStageScene = false;
                        exit.destinationScene = destination;
                    }
                };
                // Subscribed just before the original Pet runs and removed right after, so only
                // portals spawned during this call are redirected.
                typeof(PortalSpawner).GetEvent("onPortalSpawnedServer")?.AddEventHandler(__state.Spawner, __state.Handler);
            }
        }

        private static void AfterPet(FrogVisit __state) {
            __state?.Close();
        }

        /// <summary>
        /// Returns the exception unchanged, so Harmony rethrows it after the handler has been
        /// removed.
        /// </summary>
        private static System.Exception EndPet(System.Exception __exception, FrogVisit __state) {
            __state?.Close();
            return __exception;
        }

        /// <summary>
        /// Per-mission state kept on the controller's object. Types and RequiredTypes are bit masks
        /// in Names order, and Needed is the count of distinct charged zones required.
        /// </summary>
        internal sealed class Mission : MonoBehaviour {
            internal MoonBatteryMissionController Owner;
            internal HoldoutZoneController[] Zones;
            internal EntityStateMachine[] Pillars, Elevators;
            internal int Types, Needed, RequiredTypes;
            internal bool Unlocked, Escaping;
            internal readonly Dictionary<HoldoutZoneController, int> EncounterOrder = new Dictionary<HoldoutZoneController, int>();
            internal readonly HashSet<HoldoutZoneController> Completed = new HashSet<HoldoutZoneController>();
            internal readonly List<CombatDirector> PausedAmbient = new List<CombatDirector>();

            /// <summary>
            /// Runs only on clients, because it returns when the server is active. It rebuilds the
            /// completed-type mask from pillars in their complete state and applies the server's
            /// formula for the shown requirement.
            /// </summary>
            private void FixedUpdate() {
                if (NetworkServer.active || !Owner || !Apply(gameObject)) return;
                int types = 0;
                foreach (var pillar in Pillars) {
                    if (!pillar || !(pillar.state is EntityStates.Missions.Moon.MoonBatteryComplete)) continue;
                    int kind = Kind(pillar.gameObject);
                    if (kind >= 0) types |= 1 << kind;
                }
                int stillRequired = Enumerable.Range(0, 4).Count(i => (RequiredTypes & (1 << i)) != 0 && (types & (1 << i)) == 0);
                // Example: Needed 4, 3 charged and 2 required types missing give max(4, 5) = 5.
                Write(Owner, "_numRequiredBatteries", System.Math.Max(Needed, Owner.numChargedBatteries + stillRequired));
            }
        }

        /// <summary>
        /// Kind indexes the radius, duration and fullSpeed arrays, 0 to 3 for pillars and 4 for
        /// others.
        /// </summary>
        internal sealed class Holdout : MonoBehaviour {
            internal int Kind;
            internal HoldoutZoneController Zone;
            internal void Configure() {
                if (!Apply(gameObject)) return;
                Zone.baseRadius = ConfigManager.Get(radius[Kind]);
                Zone.baseChargeDuration = ConfigManager.Get(duration[Kind]);
                // 0 when the full-speed entry is on, which that entry describes as full-speed
                // charging with one player inside; 1 otherwise.
                Zone.playerCountScaling = ConfigManager.Get(fullSpeed[Kind]) ? 0f : 1f;
                // The field is looked up by name, and the null-conditional skips the write when it
                // does not exist.
                ReflectionTools.Field(typeof(HoldoutZoneController), "ignorePlayersInRadiusForCharging")?.SetValue(Zone, false);
            }
        }
    }
}
