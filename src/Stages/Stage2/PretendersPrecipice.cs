/*
 * Adds a drone scrapper and a drone combiner at fixed, configurable spots on the "nest" scene.
 * Each spawns only when the "DLC3" expansion is enabled.
 */
using UnityEngine;
using RoR2;

namespace Tweaks.Stages.Stage2
{
    internal static class PretendersPrecipice
    {
        internal static void Init()
        {
            var scrapper = StageFeatureSpawnHelper.Bind("Stages - Stage 2 - Pretenders Precipice - Drone Scrapper", "nest", "Pretenders Precipice Drone Scrapper", -137.95f, 126.81f, -61.31f, 0f, 1f, 0f);
            // Approximately tolerates float rounding in the saved config when matching the earlier
            // default of (-268.99, 98.54, -125.13).
            if (Mathf.Approximately(scrapper.X.Value, -268.99f) && Mathf.Approximately(scrapper.Y.Value, 98.54f) && Mathf.Approximately(scrapper.Z.Value, -125.13f))
            {
                // Replace only the old default position, not a customized one.
                scrapper.X.Value = -137.95f;
                scrapper.Y.Value = 126.81f;
                scrapper.Z.Value = -61.31f;
            }

            StageFeatureSpawnHelper.Register(scrapper, (settings, rng) =>
            {
                // The expansion check runs at spawn time, so the config entries exist even without
                // the expansion.
                if (SpawnRequirements.ExpansionEnabled("DLC3")) StageFeatureSpawnHelper.Spawn(settings, StageInteractableAssets.Interactable("DroneScrapper", "RoR2.DroneScrapperController"));
            });

            var combiner = StageFeatureSpawnHelper.Bind("Stages - Stage 2 - Pretenders Precipice - Drone Combiner", "nest", "Pretenders Precipice Drone Combiner", 254.63f, 145.02f, 47.99f, 0f, 1f, 0f);
            StageFeatureSpawnHelper.Register(combiner, (settings, rng) =>
            {
                if (SpawnRequirements.ExpansionEnabled("DLC3")) StageFeatureSpawnHelper.Spawn(settings, StageInteractableAssets.Interactable("DroneCombiner", "RoR2.DroneCombinerController"));
            });
        }
    }
}
