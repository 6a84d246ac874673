/*
 * Registers a newt altar for the scene and ties the altar skeleton to WetlandAspect. One toggle
 * gates both WetlandAspect's handling of this scene and a spawn callback. When the toggle is on,
 * the callback places the skeleton prefab at a fixed pose if the scene has none.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Config;
using Tweaks.Stages;
using Tweaks.Stages.Stage2;

/// <summary>
/// Adds a newt altar to Wetland Downpour and, when enabled, restores the altar
/// skeleton used by the Wetland Aspect hex reward if the scene has none.
/// </summary>
namespace Tweaks.ModCompatibility.Stages.wormsworms {
    internal static class WetlandDownpour {
        internal const string SceneName = "foggyswampdownpour";
        const    string Section   = "Mod Compatibility - Stages - Wetland Downpour";
        const    string SkeletonAddress = "RoR2/Base/AltarSkeleton/AltarSkeletonBody.prefab";
        static   ConfigEntry<bool> skeleton;

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S3 (Perched Newt)",
                new Vector3(-820.7783f, 166.36190f, -2051.539f),
                new Vector3(0f, 144.75870f, 0f));
            // This single toggle feeds both the WetlandAspect gate and EnsureSkeleton.
            skeleton = ConfigManager.BindBool(Section, "Nkuhana Altar Skeleton", true, "Ensure the altar skeleton appears and use the Wetland Aspect hex reward settings.");
            WetlandAspect.RegisterScene(SceneName, () => ConfigManager.Get(skeleton));
            StageFeatureSpawnHelper.RegisterScene(SceneName, "Nkuhana Altar Skeleton",
                _ => EnsureSkeleton());
        }

        static void EnsureSkeleton() {
            if (!ConfigManager.Get(skeleton)) return;
            Scene scene = SceneManager.GetSceneByName(SceneName);
            // Includes inactive objects and checks only this scene, so an existing skeleton, even
            // a disabled one, stops a second one from spawning.
            foreach (CharacterDeathBehavior deathBehavior in
                     UnityEngine.Object.FindObjectsOfType<CharacterDeathBehavior>(true))
                if (deathBehavior.gameObject.scene == scene
                    && WetlandAspect.IsSkeletonDeath(deathBehavior))
                    return;
            // Fixed position and rotation for the spawned skeleton.
            const float X = -918.352f, Y = -3.862644f, Z = -2127.793f;
            const float Qx = 0.44411418f, Qy = -0.5502387f, Qz = -0.5502387f, Qw = -0.44411418f;
            Vector3    pos = new(X, Y, Z);
            Quaternion rot = new(Qx, Qy, Qz, Qw);
            GameObject prefab = StageFeatureSpawnHelper.LoadPrefab(SkeletonAddress);
            // The callback sets the spawned instance's local scale to 0.7 on every axis.
            ModdedStageFeatures.SpawnInScene(scene, prefab, pos, rot,
                instance => instance.transform.localScale = Vector3.one * 0.7f);
            RaldaLio.Log.Info("Wetland Downpour: restored the altar skeleton at its authored site.");
        }
    }
}
