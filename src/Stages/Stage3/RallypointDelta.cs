/*
 * Changes the timed chest in frozenwall and in any scenes added through RegisterScene, using
 * Harmony patches installed by Init. For players whose network user holds the BFG equipment's
 * unlockable, the chest's timer can count from stage entry, and its reward can be replaced with a
 * random pick from configured categories. Toggle groups that hold only timed chest locations can
 * enable more than one chest, and frozenwall's chests can be moved by per-location offsets.
 * BeforeOpen records chests opened only thanks to the arrival timer in ExtendedOpenings. The
 * Opening update prefix then acts on those chests, and the set is cleared when the run ends or a
 * scene unloads.
 */
using HarmonyLib;
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using EntityStates.TimedChest;
using Config;
using Tweaks.ModCompatibility.Stages;
using RaldaLio;

namespace Tweaks.Stages.Stage3
{
    internal static class RallypointDelta
    {
        static ConfigEntry<bool> timer, reward, extra;
        static ConfigEntry<float> window, second, third;
        static ConfigEntry<string> rewards;
        /// <summary>
        /// Holds the last reward setting text that caused a warning, so an unrecognised entry is
        /// logged once per distinct setting rather than on every opening.
        /// </summary>
        static string invalidRewardText;
        private sealed class Vector3Config
        {
            internal ConfigEntry<float> X, Y, Z;
            /// <summary>
            /// The three entries are read on each access, so edited offsets apply the next time a
            /// toggle group wakes.
            /// </summary>
            internal Vector3 Value => new Vector3(ConfigManager.Get(X), ConfigManager.Get(Y), ConfigManager.Get(Z));
        }
        static readonly Vector3Config[] Offsets = new Vector3Config[3];
        /// <summary>
        /// Chests opened after their normal lock time under the arrival timer; BeforeOpeningUpdate
        /// acts only on these.
        /// </summary>
        static readonly HashSet<GameObject> ExtendedOpenings = new HashSet<GameObject>();
        /// <summary>
        /// Extra scene names match case-insensitively, while frozenwall is compared exactly.
        /// </summary>
        static readonly HashSet<string> AdditionalScenes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal const string TimedChestAddress = "RoR2/Base/TimedChest/TimedChest.prefab";

        internal static void Init()
        {
            timer = ConfigManager.BindBool("Stages - Stage 3 - Rallypoint Delta - Timed Chest", "Stage Arrival Timer", true,
                "After completing [REDACTED], the chest's timer starts when you enter the stage.");
            window = ConfigManager.Bind("Stages - Stage 3 - Rallypoint Delta - Timed Chest", "Time Limit (Seconds)", 60f,
                new ConfigDescription("Time to open the chest after entering the stage once [REDACTED] is completed.", new AcceptableValueRange<float>(1, 3600)));
            reward = ConfigManager.BindBool("Stages - Stage 3 - Rallypoint Delta - Timed Chest", "Replace Reward After Challenge", true,
                "Replace the Preon Accumulator reward for players who have completed [REDACTED].");
            rewards = ConfigManager.Bind("Stages - Stage 3 - Rallypoint Delta - Timed Chest", "Reward Categories", "Random Green",
                "Random Equipment, Random Green, Random White, Random Yellow, Random Red. Separate multiple choices with commas; one is selected at random.");
            extra = ConfigManager.BindBool("Stages - Stage 3 - Rallypoint Delta - Timed Chest", "Additional Timed Chests", true,
                "Keep one timed chest and roll for more at the remaining locations.");
            second = StageFeatureSpawnHelper.Percent("Stages - Stage 3 - Rallypoint Delta - Timed Chest", "Second Chest Chance (%)", 60f,
                "Chance to add a second chest. If this fails, no more chests are added.");
            third = StageFeatureSpawnHelper.Percent("Stages - Stage 3 - Rallypoint Delta - Timed Chest", "Third Chest Chance (%)", 30f,
                "Chance to add a third chest after the second chest spawns.");
            for (int i = 0; i < Offsets.Length; i++)
            {
                // The offset sections are named Location A, B and C from the loop index.
                var section = "Stages - Stage 3 - Rallypoint Delta - Timed Chest - Location " + (char)('A' + i);
                Offsets[i] = new Vector3Config {
                    X = ConfigManager.Bind(section, "Position Offset X", 0f, "X offset from this chest's normal location."),
                    Y = ConfigManager.Bind(section, "Position Offset Y", 0f, "Height offset from this chest's normal location."),
                    Z = ConfigManager.Bind(section, "Position Offset Z", 0f, "Z offset from this chest's normal location.")};
            }
            var h = new HarmonyLib.Harmony("quameTia.sybeVia.Stages.RallypointDelta");
            h.Patch(ReflectionTools.Method(typeof(SceneObjectToggleGroup), "Awake"), new HarmonyMethod(typeof(RallypointDelta), nameof(BeforeToggleAwake)));
            h.Patch(ReflectionTools.Method(typeof(TimedChestController), "GetInteractability"), new HarmonyMethod(typeof(RallypointDelta), nameof(BeforeInteractability)));
            // Postfix on the possibly non-public getter of remainingTime, so the displayed time
            // can be replaced after the original computes it.
            h.Patch(ReflectionTools.Property(typeof(TimedChestController), "remainingTime").GetGetMethod(true), postfix: new HarmonyMethod(typeof(RallypointDelta), nameof(AfterRemainingTime)));
            h.Patch(ReflectionTools.Method(typeof(TimedChestController), "OnInteractionBegin"), new HarmonyMethod(typeof(RallypointDelta), nameof(BeforeOpen)));
            h.Patch(ReflectionTools.Method(typeof(Opening), "FixedUpdate"), new HarmonyMethod(typeof(RallypointDelta), nameof(BeforeOpeningUpdate)));
            Run.onRunDestroyGlobal += delegate { ExtendedOpenings.Clear(); };
            SceneManager.sceneUnloaded += delegate { ExtendedOpenings.Clear(); };
        }

        internal static void RegisterScene(string scene) => AdditionalScenes.Add(scene);

        /// <summary>
        /// Returns 1 unless there are at least two positions, extra chests are enabled and the
        /// second roll succeeds; the third roll is made only after that, and only with three or
        /// more positions, so a failed second roll uses one rng draw and stops.
        /// </summary>
        internal static int ChestCount(int positions, Xoroshiro128Plus rng)
        {
            if (positions < 2 || !ConfigManager.Get(extra) || !StageFeatureSpawnHelper.Roll(ConfigManager.Get(second), rng)) return 1;
            return positions >= 3 && StageFeatureSpawnHelper.Roll(ConfigManager.Get(third), rng) ? 3 : 2;
        }

        static bool Relevant(TimedChestController chest) => Run.instance && chest &&
            (chest.gameObject.scene.name == "frozenwall" || AdditionalScenes.Contains(chest.gameObject.scene.name));

        /// <summary>
        /// Null when the BFG definition is not loaded; Completed then returns false and the display
        /// postfix does nothing.
        /// </summary>
        static RoR2.UnlockableDef ChallengeUnlock => RoR2Content.Equipment.BFG ? RoR2Content.Equipment.BFG.unlockableDef : null;

        static bool Completed(Interactor activator)
        {
            // Follows interactor, body, master, player controller and network user; any missing
            // link gives false, so only player characters qualify.
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var user = body && body.master && body.master.playerCharacterMasterController ? body.master.playerCharacterMasterController.networkUser : null;
            return user && ChallengeUnlock && user.unlockables.Contains(ChallengeUnlock);
        }

        /// <summary>
        /// Configured window minus seconds since stage entry; a 60 s window at 45 s gives 15, and
        /// the result goes negative once it expires.
        /// </summary>
        static float Remaining() => ConfigManager.Get(window) - (Stage.instance ? Stage.instance.entryTime.timeSince : 0);

        static void AfterRemainingTime(TimedChestController __instance, ref int __result)
        {
            if (!Relevant(__instance) || !ConfigManager.Get(timer) || !ChallengeUnlock) return;
            // The displayed time depends on local user profiles, not on who interacts; the first
            // local profile with the unlockable switches the display, rounded up, so 14.2 shows as
            // 15.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user?.userProfile != null && user.userProfile.HasUnlockable(ChallengeUnlock))
                { __result = Mathf.CeilToInt(Remaining()); break; }
        }

        /// <summary>
        /// Returning false replaces the original check entirely for relevant chests.
        /// </summary>
        static bool BeforeInteractability(TimedChestController __instance, Interactor activator, ref Interactability __result)
        {
            if (!Relevant(__instance)) return true;
            // Unlocked players under the arrival timer use Remaining; everyone else uses the lock
            // time against the run stopwatch, truncated to an int, so less than one second left
            // already counts as locked.
            var active = ConfigManager.Get(timer) && Completed(activator) ? Remaining() > 0 : (int)(__instance.lockTime - Run.instance.GetRunStopwatch()) > 0;
            __result = __instance.purchased || activator.isRemoteOp ? Interactability.Disabled : active ? Interactability.Available : Interactability.ConditionsNotMet;
            return false;
        }

        /// <summary>
        /// Runs before Awake so the changed min and max counts are in place when the group chooses
        /// which objects to enable.
        /// </summary>
        static void BeforeToggleAwake(SceneObjectToggleGroup __instance)
        {
            if (!Run.instance || __instance.toggleGroups == null) return;
            var scene = __instance.gameObject.scene.name;
            var frozenWall = scene == "frozenwall";
            if (!frozenWall && !AdditionalScenes.Contains(scene)) return;
            if (frozenWall) ApplyRallypointOffsets(__instance);
            // Extra chests are decided on the server only; the offsets above are applied on every
            // peer.
            if (!NetworkServer.active || !ConfigManager.Get(extra)) return;
            for (var i = 0; i < __instance.toggleGroups.Length; i++)
            {
                var group = __instance.toggleGroups[i];
                // Only groups made up entirely of timed chest locations are changed; mixed groups
                // keep their own counts.
                if (group.objects == null || group.objects.Length == 0 || Array.Exists(group.objects, obj => !IsTimedChestLocation(obj))) continue;
                // Setting min and max to the same value enables exactly the rolled number of
                // chests.
                group.minEnabled = group.maxEnabled = ChestCount(group.objects.Length, Run.instance.stageRng);
                __instance.toggleGroups[i] = group;
            }
        }

        static bool IsTimedChestLocation(GameObject obj) => obj && (obj.GetComponentInChildren<TimedChestController>(true) ||
            ModdedStageFeatures.HasAddressableSpawner(obj, TimedChestAddress));

        /// <summary>
        /// Offsets are matched to chests by their order in the group, Location A first; a group
        /// with any object lacking a timed chest is skipped, and chests past the third get no
        /// offset.
        /// </summary>
        static void ApplyRallypointOffsets(SceneObjectToggleGroup toggle)
        {
            foreach (var group in toggle.toggleGroups)
            {
                if (group.objects == null || group.objects.Length == 0) continue;
                var chests = new List<TimedChestController>();
                foreach (var obj in group.objects)
                {
                    var chest = obj ? obj.GetComponentInChildren<TimedChestController>(true) : null;
                    if (!chest) { chests.Clear(); break; }
                    chests.Add(chest);
                }
                if (chests.Count == 0) continue;
                for (var i = 0; i < chests.Count && i < Offsets.Length; i++) chests[i].transform.position += Offsets[i].Value;
            }
        }

        /// <summary>
        /// Entries ignore case and spaces, so " Random Green" becomes randomgreen; each pool keeps
        /// only pickups the run allows, and empty pools are dropped. A repeated category adds its
        /// pool twice, so "Random Green, Random Green, Random Red" picks green two times in three.
        /// </summary>
        static List<List<PickupIndex>> RewardPools()
        {
            var pools = new List<List<PickupIndex>>();
            var selected = ConfigManager.Get(rewards);
            foreach (var raw in selected.Split(','))
            {
                List<PickupIndex> source;
                switch (raw.Trim().Replace(" ", "").ToLowerInvariant())
                {
                    case "randomequipment": source = Run.instance.availableEquipmentDropList; break;
                    case "randomgreen": source = Run.instance.availableTier2DropList; break;
                    case "randomwhite": source = Run.instance.availableTier1DropList; break;
                    case "randomyellow": source = Run.instance.availableBossDropList; break;
                    case "randomred": source = Run.instance.availableTier3DropList; break;
                    // An unknown entry is skipped and the rest of the list is still read.
                    default: if (invalidRewardText != selected) { Log.Warning("Timed chest: unrecognised reward category: " + raw.Trim()); invalidRewardText = selected; } continue;
                }
                var available = new List<PickupIndex>();
                foreach (var p in source) if (Run.instance.IsPickupAvailable(p)) available.Add(p);
                if (available.Count > 0) pools.Add(available);
            }
            return pools;
        }

        static void BeforeOpeningUpdate(Opening __instance)
        {
            if (!NetworkServer.active) return;
            var state = __instance as EntityStates.EntityState;
            // gameObject and fixedAge are read through reflection, trying fixedAge as a property
            // first and then as a field.
            var gameObject = ReflectionTools.Property(typeof(EntityStates.EntityState), "gameObject")?.GetValue(state, null) as GameObject;
            if (!gameObject || !ExtendedOpenings.Contains(gameObject)) return;
            var fixedAge = ReflectionTools.Property(typeof(EntityStates.EntityState), "fixedAge")?.GetValue(state, null) ?? ReflectionTools.Field(typeof(EntityStates.EntityState), "fixedAge")?.GetValue(state);
            // Nothing happens until the state has run at least Opening.delayUntilUnlockAchievement
            // seconds.
            if (!(fixedAge is float age) || age < Opening.delayUntilUnlockAchievement) return;
            // Sets hasGrantedAchievement, then enables every pickup controller under the chest,
            // including inactive ones.
            ReflectionTools.Field(typeof(Opening), "hasGrantedAchievement")?.SetValue(__instance, true);
            foreach (var pickup in gameObject.GetComponentsInChildren<GenericPickupController>(true)) pickup.enabled = true;
        }

        static bool BeforeOpen(TimedChestController __instance, Interactor activator)
        {
            if (!NetworkServer.active || !Relevant(__instance)) return true;
            // The patched interactability check runs first; if the chest is not available, the
            // original open is skipped entirely.
            if (__instance.GetInteractability(activator) != Interactability.Available) return false;
            var completed = Completed(activator);
            // Recorded only when the run stopwatch is already past lockTime, meaning the chest
            // opened only because of the arrival timer.
            if (completed && ConfigManager.Get(timer) && Run.instance.GetRunStopwatch() >= __instance.lockTime) ExtendedOpenings.Add(__instance.gameObject);
            if (!ConfigManager.Get(reward) || !completed) return true;
            try
            {
                var pools = RewardPools();
                if (pools.Count == 0) { Log.Warning("Timed chest: no configured rewards are available; keeping the Preon reward."); return true; }
                // A fresh generator is seeded from one treasureRng draw. A category is then picked
                // uniformly, and then an item within it, so every category has equal odds whatever
                // its size.
                var rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
                var pool = pools[rng.RangeInt(0, pools.Count)];
                var pickup = pool[rng.RangeInt(0, pool.Count)];
                // Every pickup controller under the chest, inactive ones included, receives the
                // same replacement pickup.
                foreach (var controller in __instance.GetComponentsInChildren<GenericPickupController>(true))
                    Stage3SpawnHelper.SetMember(controller, "pickup", new UniquePickup(pickup));
            }
            catch (Exception ex) { Log.Warning("Timed chest reward failed: " + ex.Message); }
            return true;
        }
    }
}
