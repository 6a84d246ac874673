/*
 * Adds a Shrine of Compulsion to the "lakes" scene. It binds coordinates and two extra flags set
 * to true, then registers a callback that spawns the shrine from those settings alone.
 */
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Mecanim;
using Config;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Transform = UnityEngine.Transform;

namespace Tweaks.Stages.Stage1
{
    internal static class VerdantFalls
    {
        internal static void Init()
        {
            var settings = StageFeatureSpawnHelper.Bind("Stages - Stage 1 - Verdant Falls - Compulsion Shrine",
                "lakes", "Verdant Falls Shrine of Compulsion", -160.93f, 1.03f, -81.49f, 0f, 1f, 0f, true, true);
            StageFeatureSpawnHelper.Register(settings, (spawn, rng) =>
                StageFeatureSpawnHelper.SpawnCompulsionShrine(spawn));
        }
    }
}
