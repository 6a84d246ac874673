/*
 * Adds a boss-tier printer to two Distant Roost scenes, "blackbeach" and "blackbeach2". Each gets
 * its own config section and coordinate values. Both register the same spawn callback, which
 * places the DuplicatorWild prefab with the Boss tier. The rng argument the helper passes to the
 * callback is ignored.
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
    internal static class DistantRoost
    {
        private const string Section = "Stages - Stage 1 - Distant Roost - Boss Printer";
        private const string Section2 = "Stages - Stage 1 - Distant Roost Alternate - Boss Printer";
        internal static void Init()
        {
            var primary = StageFeatureSpawnHelper.BindPrinter(Section, "blackbeach", "Distant Roost Boss Printer",
                200.9f, -118.2f, -107.4f, -0.6f, -0.79f, 0f);
            StageFeatureSpawnHelper.Register(primary, (settings, rng) => StageFeatureSpawnHelper.SpawnPrinter(
                settings, "RoR2/Base/DuplicatorWild/DuplicatorWild.prefab", ItemTier.Boss));

            // The alternate variant is bound and registered separately, so either printer can be
            // configured on its own.
            var alternate = StageFeatureSpawnHelper.BindPrinter(Section2, "blackbeach2",
                "Distant Roost Alternate Boss Printer", -131.3f, 47f, -96.3f, 0.91f, 0.39f, 0f);
            StageFeatureSpawnHelper.Register(alternate, (settings, rng) => StageFeatureSpawnHelper.SpawnPrinter(
                settings, "RoR2/Base/DuplicatorWild/DuplicatorWild.prefab", ItemTier.Boss));
        }
    }
}
