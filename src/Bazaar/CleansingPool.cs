/*
 * Spawns a Cleansing Pool in Bazaar on the server, once per Stage instance. Init binds its config
 * settings and registers AfterStageStart by name with BazaarSpawnHelper. That method receives the
 * starting Stage and defers the settings roll and the spawn to the next frame.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Bazaar
{
    /// <summary>
    /// Adds an optional Cleansing Pool to Bazaar at a configured position.
    /// </summary>
    internal static class CleansingPool
    {
        private static BazaarSpawnHelper.Settings settings;
        private static Stage lastStage;

        internal static void Init()
        {
            settings = BazaarSpawnHelper.Bind(
                "Bazaar - 05 Extra Interactables - 07 Cleansing Pool",
                "07 Cleansing Pool", "RoR2/Base/ShrineCleanse/ShrineCleanse.prefab",
                20.0f, -65.0f, -22.7f, -18.0f, -0.54f, 0.0f, 0.88f,
                true, true, 0.0f, null, null, null, "Enabled", null);
            BazaarSpawnHelper.Register(typeof(CleansingPool), nameof(CleansingPool), "AfterStageStart");
        }

        private static void AfterStageStart(Stage __instance)
        {
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || __instance == lastStage) return;
            // The stage is recorded before the coroutine starts, so a second call for the same
            // Stage returns early instead of spawning a second pool.
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, () =>
            {
                if (BazaarSpawnHelper.Roll(settings)) BazaarSpawnHelper.Spawn(settings, settings.Path, settings.Name, settings.Position, settings.Forward);
            }));
        }
    }
}
