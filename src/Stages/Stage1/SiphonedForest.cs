/*
 * Adds a legendary printer to the "snowyforest" scene. It binds the settings with fixed coordinate
 * values, then registers a callback that places the DuplicatorMilitary prefab with the Tier3 item
 * tier.
 */
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Mecanim;
using Config;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Stages.Stage1
{
    internal static class SiphonedForest
    {
        private const string Section = "Stages - Stage 1 - Siphoned Forest - Legendary Printer";

        internal static void Init()
        {
            var settings = StageFeatureSpawnHelper.BindPrinter(Section, "snowyforest", "Siphoned Forest Legendary Printer",
                -65.23f, 81.02f, -186.54f, 0.45f, 0.89f, 0f);
            // The callback ignores the rng and depends only on the bound settings.
            StageFeatureSpawnHelper.Register(settings, (spawn, rng) => StageFeatureSpawnHelper.SpawnPrinter(
                spawn, "RoR2/Base/DuplicatorMilitary/DuplicatorMilitary.prefab", ItemTier.Tier3));
        }
    }
}
