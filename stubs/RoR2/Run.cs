// Stand-in for the game's RoR2.Run: plain values, no game rules.
using System;
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public struct FixedTimeStamp : IComparable<FixedTimeStamp>
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : Time.fixedTime);
            public float timeSince => now.t - t;
            public bool isInfinity => float.IsInfinity(t);
            public int CompareTo(FixedTimeStamp other) => t.CompareTo(other.t);
            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);
            public static FixedTimeStamp operator -(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t - b);
            public static float operator -(FixedTimeStamp a, FixedTimeStamp b) => a.t - b.t;
            public static bool operator <(FixedTimeStamp a, FixedTimeStamp b) => a.t < b.t;
            public static bool operator >(FixedTimeStamp a, FixedTimeStamp b) => a.t > b.t;
            public static bool operator <=(FixedTimeStamp a, FixedTimeStamp b) => a.t <= b.t;
            public static bool operator >=(FixedTimeStamp a, FixedTimeStamp b) => a.t >= b.t;
        }

        public static Run instance;
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;
        public static event Action<Run> onAvailablePickupsModified;

        public float fixedTime;
        public ulong seed;
        public int stageClearCount;
        public int loopClearCount;
        public float difficultyCoefficient = 1f;
        public GameModeIndex gameModeIndex;
        public RuleBook ruleBook = new RuleBook();
        public SceneDef nextStageScene;
        public SceneCollection startingSceneGroup;
        public SceneDef[] startingScenes = Array.Empty<SceneDef>();
        public SceneDef[] blacklistedScenesForFirstScene = Array.Empty<SceneDef>();
        public Xoroshiro128Plus nextStageRng = new Xoroshiro128Plus(1);
        public Xoroshiro128Plus stageRng = new Xoroshiro128Plus(2);
        public Xoroshiro128Plus treasureRng = new Xoroshiro128Plus(3);
        public Xoroshiro128Plus bossRewardRng = new Xoroshiro128Plus(4);
        private readonly HashSet<string> eventFlags = new HashSet<string>();
        private float runStopwatch;
        public bool isRunStopwatchPaused { get; set; }
        public bool preventGameOver { get; set; }
        /// <summary>
        /// Counts every registered player, alive or dead, while the game's count includes only
        /// living players.
        /// </summary>
        public int livingPlayerCount => PlayerCharacterMasterController.instances.Count;
        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;
        public int effectiveStageClearCount => stageClearCount;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableBossDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarEquipmentDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarCombinedDropList = new List<PickupIndex>();
        public List<PickupIndex> availableEquipmentDropList = new List<PickupIndex>();
        public List<PickupIndex> availableVoidTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableVoidTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableVoidTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableVoidBossDropList = new List<PickupIndex>();
        public List<PickupIndex> availableFoodTierDropList = new List<PickupIndex>();
        public List<PickupIndex> availablePowerShapeItemsDropList = new List<PickupIndex>();
        public List<PickupIndex> availableCursedTierDropList = new List<PickupIndex>();
        public List<PickupIndex> availableHexTierDropList = new List<PickupIndex>();
        public List<PickupIndex> availablePageTierDropList = new List<PickupIndex>();
        public List<PickupIndex> availableRemoteOpDroneList = new List<PickupIndex>();
        public Dictionary<ItemTier, List<PickupIndex>> allAvailableTierDroplists = new Dictionary<ItemTier, List<PickupIndex>>();
        private readonly HashSet<ItemIndex> availableItems = new HashSet<ItemIndex>();

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public void Start() => onRunStartGlobal?.Invoke(this);

        private void OnDestroy() => onRunDestroyGlobal?.Invoke(this);

        /// <summary>
        /// Only raises the event here, so the drop lists stay as they are unless filled from
        /// outside; the game's version rebuilds them first.
        /// </summary>
        public void BuildDropTable() => onAvailablePickupsModified?.Invoke(this);

        public void EnableItemDrop(ItemIndex itemIndex) => availableItems.Add(itemIndex);

        public bool IsItemAvailable(ItemIndex itemIndex) => availableItems.Contains(itemIndex);

        public bool IsPickupAvailable(PickupIndex pickupIndex) => PickupCatalog.GetPickupDef(pickupIndex) is PickupDef def && (def.itemIndex == ItemIndex.None || IsItemAvailable(def.itemIndex));

        /// <summary>
        /// Any non-null def counts as enabled here, while the game checks the run's rule book.
        /// </summary>
        public bool IsExpansionEnabled(ExpansionDef expansionDef) => expansionDef;

        public bool GetEventFlag(string name) => eventFlags.Contains(name);

        public void SetEventFlag(string name) => eventFlags.Add(name);

        public float GetRunStopwatch() => runStopwatch;

        /// <summary>
        /// Both overloads return the base cost unchanged, while the game's versions raise the cost
        /// with the difficulty coefficient.
        /// </summary>
        public int GetDifficultyScaledCost(int baseCost) => baseCost;

        public int GetDifficultyScaledCost(int baseCost, float difficultyCoefficient) => baseCost;

        /// <summary>
        /// Returns the given position unchanged, while the game's version searches the node graph
        /// for a safe spot.
        /// </summary>
        public Vector3 FindSafeTeleportPositionSimplified(HullClassification hullClassification, Vector3 position, float minDistance, float maxDistance) => position;

        public bool CanPickStage(SceneDef sceneDef) => sceneDef;

        public void PickNextStageScene(WeightedSelection<SceneDef> choices)
        {
            if (choices.Count > 0) nextStageScene = choices.Evaluate(nextStageRng.nextNormalizedFloat);
        }

        /// <summary>
        /// Only counts the clear here, while the game's version also moves the run to the next
        /// scene.
        /// </summary>
        public void AdvanceStage(SceneDef nextScene) => stageClearCount++;

        public void BeginGameOver(GameEndingDef gameEndingDef) => onServerGameOver?.Invoke(this, gameEndingDef);

        protected bool ShouldUpdateRunStopwatch() => !isRunStopwatchPaused;

        /// <summary>
        /// Fixed at 1 here, while the game derives the coefficient from run time and player count.
        /// </summary>
        protected void RecalculateDifficultyCoefficentInternal() => difficultyCoefficient = 1f;
    }
}
