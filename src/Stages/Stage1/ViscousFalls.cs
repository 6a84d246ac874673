/*
 * Adds a Shrine of Compulsion to "lakesnight". The flags and coordinates are passed in the same
 * form as the Verdant Falls binding, and the spawn callback ignores its rng.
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
    internal static class ViscousFalls
    {
        internal static void Init()
        {
            var settings = StageFeatureSpawnHelper.Bind("Stages - Stage 1 - Viscous Falls - Compulsion Shrine",
                "lakesnight", "Viscous Falls Shrine of Compulsion", 13.39f, -49.78f, 130.88f, 0f, 1f, 0f, true, true);
            StageFeatureSpawnHelper.Register(settings, (spawn, rng) => StageFeatureSpawnHelper.SpawnCompulsionShrine(spawn));
        }
    }
}
