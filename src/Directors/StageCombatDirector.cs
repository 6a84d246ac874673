/*
 * Adjusts monster spawning on server-side normal stages in two steps. A prefix on
 * SceneDirector.PopulateScene sets the monster team's soft character limit and scales the credits
 * spent on the monsters placed at stage entry. After population, ConfigureAmbientDirectors changes
 * the wave size and spawn intervals of the stage's ordinary roaming combat directors.
 */
namespace Tweaks.Directors;

using BepInEx.Configuration;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Linq;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

internal static class StageCombatDirector {
    private const string Section = "Directors - Stage Combat";
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> startingCreditsMultiplier;
    private static ConfigEntry<int> maximumLivingMonsters;
    private static ConfigEntry<int> maximumSpawnsPerWave;
    private static ConfigEntry<float> spawnRateMultiplier;
    internal static void Init() {
        enabled = ConfigManager.BindBool(Section, "Enabled", true, "Adjust initial enemies and regular enemy spawning on normal stages.");
        startingCreditsMultiplier = ConfigManager.Bind(Section, "Initial Monster Credits Multiplier", 1.2f, new ConfigDescription("Multiplies the credits used to place enemies when entering a stage. Vanilla: 1.", new AcceptableValueRange<float>(0f, 10f)));
        maximumLivingMonsters = ConfigManager.Bind(Section, "Maximum Living Monsters", 60, new ConfigDescription("Maximum monsters alive at once before ordinary monster spawns are blocked. Special spawns can exceed this limit. Vanilla: 40.", new AcceptableValueRange<int>(1, 500)));
        maximumSpawnsPerWave = ConfigManager.Bind(Section, "Maximum Spawns Per Wave", 8, new ConfigDescription("Maximum enemies the regular director attempts to spawn in one wave. Vanilla: 6.", new AcceptableValueRange<int>(1, 100)));
        spawnRateMultiplier = ConfigManager.Bind(Section, "Spawn Rate Multiplier", 1f, new ConfigDescription("How quickly the regular director attempts to spend its credits. Higher is faster; it does not grant extra credits. Vanilla: 1.", new AcceptableValueRange<float>(0.1f, 10f)));
        var harmony = new Harmony("quameTia.sybeVia.Directors.StageCombat");
        harmony.Patch(AccessTools.Method(typeof(SceneDirector), "PopulateScene"), prefix: new(typeof(StageCombatDirector), nameof(BeforePopulateScene)));
        SceneDirector.onPostPopulateSceneServer += ConfigureAmbientDirectors;
    }

    private static bool NormalStage(SceneDirector sceneDirector) {
        if (!NetworkServer.active || !Run.instance || !sceneDirector || !SceneInfo.instance) return false;
        var scene = SceneInfo.instance.sceneDef;
        return scene && scene.sceneType == SceneType.Stage && scene.baseSceneName is not ("meridian" or "moon2");
    }
    /// <summary>
    /// The living-monster limit is written to the monster TeamDef before the normal-stage check, so
    /// it applies on every scene populated while this is enabled, not only on normal stages.
    /// </summary>
    private static void BeforePopulateScene(SceneDirector __instance, ref int ___monsterCredit) {
        if (ConfigManager.Get(enabled) && NetworkServer.active && Run.instance) {
            var monsters = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            if (monsters != null) monsters.softCharacterLimit = ConfigManager.Get(maximumLivingMonsters);
        }
        if (!ConfigManager.Get(enabled) || !NormalStage(__instance)) return;
        // ___monsterCredit is the director's private field, injected by Harmony. At the default
        // 1.2, 150 credits become 180, rounded to a whole number and floored at 0.
        ___monsterCredit = Mathf.Max(0, Mathf.RoundToInt(___monsterCredit * ConfigManager.Get(startingCreditsMultiplier)));
    }
    private static void ConfigureAmbientDirectors(SceneDirector sceneDirector) {
        if (!ConfigManager.Get(enabled) || !NormalStage(sceneDirector)) return;
        float rate = Mathf.Max(0.1f, ConfigManager.Get(spawnRateMultiplier));
        int maximum = ConfigManager.Get(maximumSpawnsPerWave);
        foreach (var director in Object.FindObjectsOfType<CombatDirector>()) {
            // Skips directors in other scenes, any on the SceneDirector's own object, single-wave,
            // non-monster or non-player-targeting ones, and any under a teleporter or holdout
            // zone.
            if (!director || director.gameObject.scene != sceneDirector.gameObject.scene || director.GetComponent<SceneDirector>() || director.shouldSpawnOneWave || director.teamIndex != TeamIndex.Monster || !director.targetPlayers || director.GetComponentInParent<TeleporterInteraction>() || director.GetComponentInParent<HoldoutZoneController>()) continue;
            director.maximumNumberToSpawnBeforeSkipping = maximum;
            // Dividing all four intervals speeds up spawn attempts without adding credits. At rate
            // 2, a 10 second interval becomes 5. The 0.1 floor keeps the divisor above zero.
            director.minSeriesSpawnInterval /= rate;
            director.maxSeriesSpawnInterval /= rate;
            director.minRerollSpawnInterval /= rate;
            director.maxRerollSpawnInterval /= rate;
        }
    }
}
