/*
 * Binds configurable placement settings for a Scrapper in the skymeadow scene and registers a
 * callback that spawns it through the shared stage-feature helper, with no expansion check before
 * spawning.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Stages.Stage5
{
    internal static class SkyMeadow
    {
        internal static void Init()
        {
            const string group = "Stages - Stage 5 - Sky Meadow - Scrapper";
            var spawn = StageFeatureSpawnHelper.Bind(group, "skymeadow", "Sky Meadow Scrapper",
                -116.37f, -87.85f, -119.87f, 0f, 1f, 0f, true, true);
            StageFeatureSpawnHelper.Register(spawn, (settings, rng) => StageFeatureSpawnHelper.Spawn(settings,
                StageInteractableAssets.Interactable("Scrapper", "RoR2.ScrapperController")));
        }
    }
}
