/*
 * Changes Void Fields (the scene whose baseSceneName is "arena") through Harmony patches and event
 * handlers. These can shorten the mission to 3 or 5 rounds, resize cells and change their charge
 * time, heal players when a cell starts, turn enemy kills into cell charge, scale loot credits and
 * control the run stopwatch. Per-mission state is kept in a MissionSettings component on the
 * mission controller, and per-cell state in a CellSettings component on each holdout zone. Kill
 * charge goes from EnemyKilled into PendingCharge and is added to the zone's charge when the zone
 * calls ApplyKills through calcAccumulatedCharge.
 */
using UnityEngine;
using System;
using System.Reflection;
using RoR2;
using Log = RaldaLio.Log;
using ReflectionTools = RaldaLio.ReflectionTools;
using Config;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.Networking;
using NullWardActive = EntityStates.Missions.Arena.NullWard.Active;
namespace Tweaks.Stages {
    internal static class VoidFields {
        private static ConfigEntry<bool> enabled, loot, stopTime, fullSpeed;
        private static ConfigEntry<int> rounds;
        private static ConfigEntry<float> healing, credits, killCharge, radius, duration;
        /// <summary>
        /// Set only while BeforeRound invokes AddItemStack itself. This lets the BeforeAddItems
        /// prefix allow that call through while blocking the original's own calls in short mode.
        /// </summary>
        [ThreadStatic] private static bool grantingItems;
        /// <summary>
        /// Short becomes true only after PrepareMission has validated and rewritten the round
        /// arrays; BeforeRound and BeforeAddItems read it.
        /// </summary>
        internal sealed class MissionSettings : MonoBehaviour { internal bool Short; }
        /// <summary>
        /// Charging is true between cell activation and closing, and PendingCharge collects kill
        /// charge until the zone next computes its charge.
        /// </summary>
        internal sealed class CellSettings : MonoBehaviour {
            internal HoldoutZoneController Zone;
            internal bool Charging;
            internal float PendingCharge;
            /// <summary>
            /// Pending charge is dropped while not charging; otherwise it is added and clamped to
            /// 0..1. For example, 0.95 plus 0.1 gives 1.
            /// </summary>
            internal void ApplyKills(ref float charge) { if (!Charging) PendingCharge = 0f; else { charge = Mathf.Clamp01(charge + PendingCharge); PendingCharge = 0f; } }
            /// <summary>
            /// Unsubscribes so the zone stops calling a destroyed component.
            /// </summary>
            private void OnDestroy() { if (Zone) Zone.calcAccumulatedCharge -= ApplyKills; }
        }
        internal static void Init() {
            enabled = ConfigManager.BindBool("Stages - Void Fields", "Enabled", true, "Enable Void Fields changes.");
            // Only 3, 5 and 9 are accepted; 9 leaves Short false and the mission unchanged.
            rounds = ConfigManager.Bind("Stages - Void Fields", "Void Cells", 5, new ConfigDescription("Number of cells to complete. 3: one common, one uncommon and one legendary reward. 5: two common, two uncommon and one legendary reward. In these modes, enemies gain 5 common stacks in common rounds, 3 uncommon stacks in uncommon rounds and 1 legendary stack in the final round. 9: vanilla progression.", new AcceptableValueList<int>(3, 5, 9)));
            healing = Number("Health On Activation (%)", 25f, 0f, 100f, "Restore this percentage of each living player's maximum health when a cell is activated. Vanilla: 0.");
            loot = ConfigManager.BindBool("Stages - Void Fields", "Spawn Loot", true, "Allow loot to spawn in Void Fields. Vanilla: True.");
            credits = Number("Loot Credits Multiplier", .5f, 0f, 100f, "Multiply the credits available to spawn loot. Vanilla: 1.");
            stopTime = ConfigManager.BindBool("Stages - Void Fields", "Stop Time", true, "Stop the run timer throughout Void Fields. Vanilla: True");
            killCharge = Number("Charge Per Kill (%)", 1f, 0f, 100f, "Charge added to the active cell when the player team kills an enemy. Vanilla: 0.");
            radius = Number("Cell Radius", 20f, 1f, 1000f, "Radius of an active cell in metres. Vanilla: 20.");
            duration = Number("Cell Charge Time", 60f, 1f, 3600f, "Seconds required to fully charge a cell at full speed. Vanilla: 60.");
            fullSpeed = ConfigManager.BindBool("Stages - Void Fields", "Full Speed With One Player", true, "Charge at full speed with at least one player inside the cell. Vanilla: False.");
            Harmony harmony = new Harmony("quameTia.sybeVia.Stages.VoidFields");
            Patch(harmony, typeof(ArenaMissionController), "Awake", postfix: nameof(PrepareMission));
            Patch(harmony, typeof(ArenaMissionController), "BeginRound", prefix: nameof(BeforeRound));
            Patch(harmony, typeof(ArenaMissionController), "AddItemStack", prefix: nameof(BeforeAddItems));
            Patch(harmony, typeof(NullWardActive), "OnEnter", postfix: nameof(AfterCellActivated));
            Patch(harmony, typeof(NullWardActive), "OnExit", prefix: nameof(BeforeCellClosed));
            Patch(harmony, typeof(Run), "ShouldUpdateRunStopwatch", prefix: nameof(UpdateStopwatch));
            SceneDirector.onPrePopulateSceneServer += ConfigureLoot;
            // The event is looked up by reflection. If it is missing, OnCharacterDeath is
            // postfixed instead, and EnemyKilled takes its DamageReport as __0 so that one method
            // fits both paths.
            EventInfo death = typeof(GlobalEventManager).GetEvent("onCharacterDeathServer");
            if (death != null) death.AddEventHandler(null, (Action<DamageReport>)EnemyKilled);
            else Patch(harmony, typeof(GlobalEventManager), "OnCharacterDeath", postfix: nameof(EnemyKilled));
        }
        private static ConfigEntry<float> Number(string key, float value, float minimum, float maximum, string description) {
            return ConfigManager.Bind("Stages - Void Fields", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum)));
        }
        /// <summary>
        /// Only the hooks that are named get attached; the others are passed as null.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string method, string prefix = null, string postfix = null) {
            harmony.Patch(ReflectionTools.Method(type, method), prefix != null ? new HarmonyMethod(typeof(VoidFields), prefix) : null, postfix != null ? new HarmonyMethod(typeof(VoidFields), postfix) : null);
        }
        /// <summary>
        /// Gate used by every handler except BeforeRound, BeforeAddItems and BeforeCellClosed.
        /// </summary>
        private static bool Active => ConfigManager.Get(enabled) && Run.instance && SceneCatalog.mostRecentSceneDef && SceneCatalog.mostRecentSceneDef.baseSceneName == "arena";

        /// <summary>
        /// Runs on every peer, so the rewritten arrays match between peers; only the director check
        /// is limited to the server. Any failed check drops back to vanilla progression by clearing
        /// Short.
        /// </summary>
        private static void PrepareMission(ArenaMissionController __instance) {
            if (!Active) return;
            int total = ConfigManager.Get(rounds);
            MissionSettings settings = __instance.gameObject.AddComponent<MissionSettings>();
            settings.Short = total == 3 || total == 5;
            if (!settings.Short) return;
            // Tiers read index 0, Length-2 and Length-1, so at least 3 entries are needed, plus
            // one null ward per round.
            if (__instance.nullWards.Length < total || __instance.playerRewardOrder.Length < 3 || __instance.monsterItemStackOrder.Length < 3) {
                settings.Short = false; Log.Warning("Could not configure Void Fields rounds; using vanilla progression.");
            } else if (NetworkServer.active && !EnsureDirectors(__instance, total)) {
                settings.Short = false;
            } else {
                __instance.totalRoundsMax = total;
                PickupDropTable[] tables = __instance.playerRewardOrder;
                ArenaMissionController.MonsterItemStackData[] stacks = __instance.monsterItemStackOrder;
                PickupDropTable[] roundTables = new PickupDropTable[total];
                ArenaMissionController.MonsterItemStackData[] roundStacks = new ArenaMissionController.MonsterItemStackData[total];
                // Tier 0 takes the first table and 5 stacks, tier 1 the second-to-last table and 3
                // stacks, and tier 2 the last table and 1 stack.
                for (int i = 0; i < total; i++) {
                    int tier = TierForRound(total, i);
                    int lootIndex = tier == 0 ? 0 : tier == 1 ? tables.Length - 2 : tables.Length - 1;
                    int stackIndex = tier == 0 ? 0 : tier == 1 ? stacks.Length - 2 : stacks.Length - 1;
                    roundTables[i] = tables[lootIndex];
                    roundStacks[i] = new ArenaMissionController.MonsterItemStackData {
                        dropTable = stacks[stackIndex].dropTable,
                        stacks = tier == 0 ? 5 : tier == 1 ? 3 : 1
                    };
                }
                __instance.playerRewardOrder = roundTables;
                __instance.monsterItemStackOrder = roundStacks;
            }
        }

        /// <summary>
        /// With 5 rounds, (5-1)/2 = 2, so indices 0 and 1 are tier 0, indices 2 and 3 are tier 1,
        /// and index 4 is tier 2. With 3 rounds the tiers are 0, 1, 2.
        /// </summary>
        internal static int TierForRound(int count, int index) { return index == count - 1 ? 2 : index < (count - 1) / 2 ? 0 : 1; }

        /// <summary>
        /// Fills combatDirectors up to count by cloning the first non-null director; it fails only
        /// when there is no director to copy.
        /// </summary>
        private static bool EnsureDirectors(ArenaMissionController mission, int count) {
            CombatDirector[] directors = mission.combatDirectors; CombatDirector template = null;
            if (directors != null && directors.Length >= count) return true;
            if (directors != null) foreach (CombatDirector existing in directors) if (existing) { template = existing; break; }
            if (!template) { Log.Warning("Could not configure Void Fields enemy types; using vanilla progression."); return false; }
            int original = directors == null ? 0 : directors.Length; Array.Resize(ref directors, count);
            for (int i = original; i < count; i++) {
                GameObject holder = new GameObject("melreVex Void Fields Enemy Director " + (i + 1));
                // The holder stays inactive until the serialized fields are copied, so Unity
                // delays Awake on the new component until its values are in place.
                holder.SetActive(false); holder.transform.SetParent(mission.transform, false);
                CombatDirector clone = holder.AddComponent<CombatDirector>();
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(template), clone);
                // Clones start disabled and with no monster credit.
                clone.enabled = false; clone.monsterCredit = 0f; directors[i] = clone; holder.SetActive(true);
            }
            mission.combatDirectors = directors;
            return true;
        }

        /// <summary>
        /// Server only, and only in short mode. AddMonsterType is called when currentRound is odd,
        /// and AddItemStack is called every round.
        /// </summary>
        private static void BeforeRound(ArenaMissionController __instance) {
            if (!NetworkServer.active) return;
            MissionSettings settings = __instance.GetComponent<MissionSettings>();
            if (!settings || !settings.Short) return;
            if ((__instance.currentRound & 1) != 0) ReflectionTools.Method(typeof(ArenaMissionController), "AddMonsterType").Invoke(__instance, null);
            bool wasGrantingItems = grantingItems;
            try {
                grantingItems = true;
                ReflectionTools.Method(typeof(ArenaMissionController), "AddItemStack").Invoke(__instance, null);
            } finally { grantingItems = wasGrantingItems; }
        }
        private static bool BeforeAddItems(ArenaMissionController __instance) {
            MissionSettings settings = __instance.GetComponent<MissionSettings>();
            // Returning false skips the original, which happens only in short mode when the call
            // does not come from BeforeRound.
            return !settings || !settings.Short || grantingItems;
        }
        /// <summary>
        /// For example, 301 credits at 0.5 gives 150 after flooring; with loot off the credit
        /// becomes 0.
        /// </summary>
        private static void ConfigureLoot(SceneDirector director) {
            if (!NetworkServer.active || !Active) return;
            director.interactableCredit = ConfigManager.Get(loot) ? Mathf.FloorToInt(director.interactableCredit * ConfigManager.Get(credits)) : 0;
        }
        private static bool UpdateStopwatch(Run __instance, ref bool __result) {
            // In the arena the stopwatch runs only when Stop Time is off and at least one player
            // is alive.
            if (!Active) return true; __result = !ConfigManager.Get(stopTime) && __instance.livingPlayerCount > 0; return false;
        }

        /// <summary>
        /// Radius, duration and player-count scaling are applied on every peer; kill tracking and
        /// healing are server only.
        /// </summary>
        private static void AfterCellActivated(HoldoutZoneController ___holdoutZoneController) {
            if (!Active) return;
            HoldoutZoneController zone = ___holdoutZoneController; if (!zone) return;
            zone.baseRadius = ConfigManager.Get(radius);
            zone.baseChargeDuration = ConfigManager.Get(duration);
            if (ConfigManager.Get(fullSpeed)) zone.playerCountScaling = 0f;
            if (!NetworkServer.active) return;
            CellSettings settings = zone.GetComponent<CellSettings>();
            // Subscribes only when the component is first created, so a reactivated zone does not
            // collect duplicate handlers.
            if (!settings) { settings = zone.gameObject.AddComponent<CellSettings>(); settings.Zone = zone; zone.calcAccumulatedCharge += settings.ApplyKills; }
            // Reactivation resets the state, so kills from earlier charging periods are not
            // carried over.
            settings.Charging = true; settings.PendingCharge = 0f;
            // For example, a setting of 25 heals each living player body by a quarter of its
            // maximum health.
            float heal = ConfigManager.Get(healing) / 100f; if (heal <= 0f) return;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances) {
                CharacterBody body = player && player.master ? player.master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive) body.healthComponent.HealFraction(heal, default);
            }
        }

        /// <summary>
        /// Stops counting kills and drops uncredited charge once the cell closes; on peers without
        /// CellSettings it does nothing.
        /// </summary>
        private static void BeforeCellClosed(HoldoutZoneController ___holdoutZoneController) {
            CellSettings settings = ___holdoutZoneController ? ___holdoutZoneController.GetComponent<CellSettings>() : null;
            if (settings) { settings.Charging = false; settings.PendingCharge = 0f; }
        }

        /// <summary>
        /// Counts only kills by the player team on Monster or Void team victims. Each kill credits
        /// the first null ward whose cell is charging, enabled and below full charge. For example,
        /// a setting of 1 adds 0.01 to PendingCharge.
        /// </summary>
        private static void EnemyKilled(DamageReport __0) {
            DamageReport report = __0;
            if (!NetworkServer.active || !Active || report == null || report.attackerTeamIndex != TeamIndex.Player ||
                (report.victimTeamIndex != TeamIndex.Monster && report.victimTeamIndex != TeamIndex.Void)) return;
            ArenaMissionController mission = ArenaMissionController.instance; if (!mission) return;
            foreach (GameObject wardObject in mission.nullWards) {
                CellSettings settings = wardObject ? wardObject.GetComponent<CellSettings>() : null;
                if (settings && settings.Charging && settings.Zone && settings.Zone.enabled && settings.Zone.charge < 1f) {
                    settings.PendingCharge += ConfigManager.Get(killCharge) / 100f;
                    break;
                }
            }
        }
    }
}
