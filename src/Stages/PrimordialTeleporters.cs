/*
 * On the server, just before SceneDirector places the teleporter, swaps its spawn card for the one
 * loaded under the "iscLunarTeleporter" key, on Stage-type scenes once five stages have been
 * cleared.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using RaldaLio;
using RoR2;
using UnityEngine.Networking;

namespace Tweaks.Stages
{
	using Config;

	internal static class PrimordialTeleporters
	{
		private static ConfigEntry<bool> enabled;

		internal static void Init()
		{
			enabled = ConfigManager.BindBool("Stages - General - Primordial Teleporter", "Enabled", true,
				"Use the Primordial Teleporter on every normal stage from stage 6 onwards, allowing you to travel to the moon or continue looping.");

			Harmony harmony = new Harmony("quameTia.sybeVia.Stages.PrimordialTeleporters");
			harmony.Patch(ReflectionTools.Method(typeof(SceneDirector), "PlaceTeleporter", null, null),
				prefix: new HarmonyMethod(typeof(PrimordialTeleporters), "BeforePlaceTeleporter"));
		}

		/// <summary>
		/// Harmony prefix: stageClearCount &lt; 5 skips stages one to five, so the swap starts on
		/// the sixth stage, when five clears have been counted.
		/// </summary>
		private static void BeforePlaceTeleporter(SceneDirector __instance)
		{
			if (!NetworkServer.active || !Run.instance || !ConfigManager.Get(enabled) ||
				Run.instance.stageClearCount < 5 || !__instance || !__instance.teleporterSpawnCard) return;
			SceneDef scene = SceneCatalog.mostRecentSceneDef;
			if (!scene || scene.sceneType != SceneType.Stage) return;
			try
			{
				// If loading throws or yields no card or prefab, the director keeps its own card;
				// exceptions are logged.
				SpawnCard primordial = StageFeatureSpawnHelper.LoadSpawnCard("iscLunarTeleporter");
				if (primordial && primordial.prefab) __instance.teleporterSpawnCard = primordial;
			}
			catch (Exception ex) { Log.Warning("Could not use the Primordial Teleporter on this stage: " + ex); }
		}
	}
}
