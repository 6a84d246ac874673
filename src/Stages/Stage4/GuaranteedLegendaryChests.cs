/*
 * Makes legendary chests placed in the scene, as opposed to director-spawned ones, drop a
 * configured number of items per player on stage-4 stages. Chests present in the scene are
 * captured when it loads and before population. After population those that look legendary are
 * marked fixed, while director spawns are tracked separately so they are never marked. A Harmony
 * prefix temporarily raises dropCount for fixed chests, and the postfix restores it through the
 * shared __state value. All sets are pruned per unloaded scene, and cleared when the run ends.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using RaldaLio;
using Tweaks.DebugStuff;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Stages.Stage4
{
	internal static class GuaranteedLegendaryChests
	{
		private static ConfigEntry<bool> enabled, reopensPerPlayer;
		private static ConfigEntry<int> itemsPerPlayer;

		// Only preserved scene chests count; director spawned copies do not.
		private static readonly HashSet<ChestBehavior> FixedChests = new HashSet<ChestBehavior>();
		/// <summary>
		/// Filled from onSpawnInteractableServer, and checked in BeforeDrop so a director chest is
		/// never marked fixed there.
		/// </summary>
		private static readonly HashSet<ChestBehavior> DirectorChests = new HashSet<ChestBehavior>();
		/// <summary>
		/// Ensures one log line per chest, and is cleared only when the run ends.
		/// </summary>
		private static readonly HashSet<ChestBehavior> ReportedChests = new HashSet<ChestBehavior>();
		/// <summary>
		/// A chest's first boosted drop adds it here, and any later drop counts as a reopen.
		/// </summary>
		private static readonly HashSet<ChestBehavior> OpenedChests = new HashSet<ChestBehavior>();
		/// <summary>
		/// Keyed by Scene.handle, holding every chest found in a qualifying scene.
		/// </summary>
		private static readonly Dictionary<int, List<ChestBehavior>> SceneChests = new Dictionary<int, List<ChestBehavior>>();
		internal static void Init()
		{
			enabled = ConfigManager.BindBool("Stages - Stage 4 - General - Guaranteed Legendary Chests", "Enabled", true, "Guaranteed legendary chests drop an item for each player. Random legendary chests are unaffected.");
			itemsPerPlayer = ConfigManager.Bind("Stages - Stage 4 - General - Guaranteed Legendary Chests", "Items Per Player", 1, new ConfigDescription("Items per player from a guaranteed legendary chest. Sale Star adds its usual bonus drops.", new AcceptableValueRange<int>(1, 100)));
			reopensPerPlayer = ConfigManager.BindBool("Stages - Stage 4 - General - Guaranteed Legendary Chests", "Reopens Drop Per Player", false, "Also give the per-player items when a guaranteed legendary chest is reopened, such as by Sale Star with RetroactiveMacro. When off, a reopen drops its normal amount.");
			// Capture can run twice per scene, and the Contains check keeps each chest listed
			// once.
			SceneManager.sceneLoaded += (scene, mode) => CaptureSceneChests(scene);
			SceneDirector.onPrePopulateSceneServer += director =>
			{
				if (director) CaptureSceneChests(director.gameObject.scene);
			};
			SceneDirector.onPostPopulateSceneServer += ClassifySceneChests;
			SceneDirector.onSpawnInteractableServer += (director, spawned, card) =>
			{
				if (spawned && spawned.TryGetComponent<ChestBehavior>(out var chest)) DirectorChests.Add(chest);
			};
			SceneManager.sceneUnloaded += scene =>
			{
				SceneChests.Remove(scene.handle);
				FixedChests.RemoveWhere(chest => !chest || chest.gameObject.scene == scene);
				DirectorChests.RemoveWhere(chest => !chest || chest.gameObject.scene == scene);
				OpenedChests.RemoveWhere(chest => !chest || chest.gameObject.scene == scene);
			};
			Run.onRunDestroyGlobal += run => { FixedChests.Clear(); DirectorChests.Clear(); ReportedChests.Clear(); OpenedChests.Clear(); SceneChests.Clear(); };

			var harmony = new Harmony("quameTia.sybeVia.Stages.GuaranteedLegendaryChests");
			harmony.Patch(original: ReflectionTools.Method(typeof(ChestBehavior), "ItemDrop"),
				prefix: new HarmonyMethod(typeof(GuaranteedLegendaryChests), nameof(BeforeDrop)),
				postfix: new HarmonyMethod(typeof(GuaranteedLegendaryChests), nameof(AfterDrop)));
		}

		private static void CaptureSceneChests(Scene scene)
		{
			if (!ConfigManager.Get(enabled) || !NetworkServer.active || !Run.instance) return;
			var sceneDef = SceneCatalog.FindSceneDef(scene.name);
			// A scene qualifies if its stageOrder is 4 or stageClearCount % 5 is 3 (e.g. 3 or 8
			// stages cleared), and it must also pass SpawnRequirements.
			if (!sceneDef || sceneDef.sceneType != SceneType.Stage ||
				(sceneDef.stageOrder != 4 && Run.instance.stageClearCount % 5 != 3) ||
				!SpawnRequirements.SceneAllowed(sceneDef)) return;
			if (!SceneChests.TryGetValue(scene.handle, out var chests)) SceneChests.Add(scene.handle, chests = new List<ChestBehavior>());
			// Passing true includes inactive chests as well.
			foreach (var chest in UnityEngine.Object.FindObjectsOfType<ChestBehavior>(true))
				if (chest.gameObject.scene == scene && !chests.Contains(chest)) chests.Add(chest);
		}

		private static void ClassifySceneChests(SceneDirector director)
		{
			if (!ConfigManager.Get(enabled) || !NetworkServer.active || !Run.instance || !director ||
				!SceneChests.TryGetValue(director.gameObject.scene.handle, out var chests)) return;
			int fixedChests = 0;
			foreach (var chest in chests)
				if (IsLegendaryCandidate(chest) && FixedChests.Add(chest)) fixedChests++;
			Log.Info($"Stage 4 legendary chests: recognised {fixedChests} fixed chest location(s) on {director.gameObject.scene.name}.");
		}

		/// <summary>
		/// A chest is legendary if its object name has a known prefix or its drop table has a known
		/// name, ignoring case.
		/// </summary>
		private static bool IsLegendaryCandidate(ChestBehavior chest)
		{
			if (!chest) return false;
			string name = chest.gameObject.name;
			if (name.StartsWith("GoldChest", StringComparison.OrdinalIgnoreCase) ||
				name.StartsWith("Chest3", StringComparison.OrdinalIgnoreCase)) return true;
			string dropTable = chest.dropTable ? chest.dropTable.name : "";
			return string.Equals(dropTable, "dtTier3", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(dropTable, "dtGoldChest", StringComparison.OrdinalIgnoreCase);
		}

		private static int RewardPlayerCount()
		{
			// Counts at least one player even when none are participating.
			int count = Mathf.Max(1, Run.instance.participatingPlayerCount);
			// When ExtraPlayers is active, the count is raised to player masters plus
			// ExtraPlayers.Count if that is larger.
			if (ExtraPlayers.Active) count = Mathf.Max(count, PlayerCharacterMasterController.instances.Count + ExtraPlayers.Count);
			return count;
		}

		private static void BeforeDrop(ChestBehavior __instance, out int? __state)
		{
			__state = null;
			// A legendary chest in a captured scene that missed classification is marked fixed on
			// its first drop, unless the director spawned it.
			if (NetworkServer.active && __instance && IsLegendaryCandidate(__instance) &&
				SceneChests.ContainsKey(__instance.gameObject.scene.handle) && !DirectorChests.Contains(__instance))
				FixedChests.Add(__instance);
			if (NetworkServer.active && Run.instance && __instance && IsLegendaryCandidate(__instance) && ReportedChests.Add(__instance))
				Log.Info($"Legendary chest drop: {__instance.gameObject.scene.name}/{__instance.name}, fixed={FixedChests.Contains(__instance)}, director spawned={DirectorChests.Contains(__instance)}, players={RewardPlayerCount()}, base drops={__instance.dropCount}.");
			if (!NetworkServer.active || !Run.instance || !ConfigManager.Get(enabled) ||
				!FixedChests.Contains(__instance) || __instance.dropCount < 1) return;
			// A reopen keeps its normal drop count unless the per-player reopen option is on.
			if (!OpenedChests.Add(__instance) && !ConfigManager.Get(reopensPerPlayer)) return;
			int players = RewardPlayerCount();
			// The original count is saved so AfterDrop can restore it and later drops start from
			// the unmodified value.
			__state = __instance.dropCount;
			// Adds per-player items on top of the base drops, less the one they replace: base 1
			// with 3 players and 2 items each gives 1 + 6 - 1 = 6, and base 2 gives 7.
			__instance.dropCount += players * ConfigManager.Get(itemsPerPlayer) - 1;
		}

		private static void AfterDrop(ChestBehavior __instance, int? __state)
		{
			// A null state means BeforeDrop left the count alone, so nothing is restored.
			if (__state.HasValue && __instance) __instance.dropCount = __state.Value;
		}
	}
}
