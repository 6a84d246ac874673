/*
 * Adds an uncommon printer to both Titanic Plains scenes, "golemplains" and "golemplains2". Each
 * has its own config section and coordinate values. Both callbacks place the DuplicatorLarge
 * prefab with the Tier2 tier and ignore the rng the helper supplies.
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
    internal static class TitanicPlains
    {
        private const string Section = "Stages - Stage 1 - Titanic Plains - Uncommon Printer";
        private const string AlternateSection = "Stages - Stage 1 - Titanic Plains Alternate - Uncommon Printer";
        internal static void Init()
        {
            var settings = StageFeatureSpawnHelper.BindPrinter(Section, "golemplains", "Titanic Plains Uncommon Printer",
                -102.5f, -131.8f, -425.6f, 0.15f, 0.98f, 0f);
            StageFeatureSpawnHelper.Register(settings, (spawn, rng) => StageFeatureSpawnHelper.SpawnPrinter(
                spawn, "RoR2/Base/DuplicatorLarge/DuplicatorLarge.prefab", ItemTier.Tier2));

            // The alternate scene is bound separately, so disabling or moving one printer leaves
            // the other untouched.
            var alternate = StageFeatureSpawnHelper.BindPrinter(AlternateSection, "golemplains2",
                "Titanic Plains Alternate Uncommon Printer", 65.2f, 67.8f, 11.6f, 0.84f, -0.54f, 0f);
            StageFeatureSpawnHelper.Register(alternate, (spawn, rng) => StageFeatureSpawnHelper.SpawnPrinter(
                spawn, "RoR2/Base/DuplicatorLarge/DuplicatorLarge.prefab", ItemTier.Tier2));
        }
    }
}
