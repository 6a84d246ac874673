/*
 * Binds configurable placement settings for a Scrapper in the helminthroost scene and registers a
 * spawn callback that places it through the shared stage-feature helper.
 */
using BepInEx.Configuration;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Stages.Stage5
{
    internal static class HelminthHatchery
    {
        internal static void Init()
        {
            const string group = "Stages - Stage 5 - Helminth Hatchery - Scrapper";
            var spawn = StageFeatureSpawnHelper.Bind(group, "helminthroost", "Helminth Hatchery Scrapper",
                -718.62f, -150.04f, 385.5f, 0f, 1f, 0f, true, true);
            StageFeatureSpawnHelper.Register(spawn, (settings, rng) =>
            {
                // The callback spawns nothing unless ExpansionEnabled reports DLC2, so the
                // Scrapper stays absent otherwise.
                if (!SpawnRequirements.ExpansionEnabled("DLC2")) return;
                StageFeatureSpawnHelper.Spawn(settings,
                    StageInteractableAssets.Interactable("Scrapper", "RoR2.ScrapperController"));
            });
        }
    }
}
