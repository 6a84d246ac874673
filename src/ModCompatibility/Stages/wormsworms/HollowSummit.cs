/*
 * Registers a newt altar and a scrapper for the hollowsummit_wormsworms scene with
 * ModdedStageFeatures. The scrapper gets its own config section, formed by adding " - Scrapper" to
 * the stage section.
 */
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Tweaks.Stages;

/// <summary>
/// Adds a newt altar and a scrapper to the Hollow Summit variant.
/// </summary>
namespace Tweaks.ModCompatibility.Stages.wormsworms {
    internal static class HollowSummit {
        internal const string SceneName = "hollowsummit_wormsworms";
        const string Section = "Mod Compatibility - Stages - Hollow Summit";

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S3 (Spiky Newt)",
                new Vector3(68.362930f, 148.99230f, 89.076683f),
                new Vector3(6.4747610f, 342.97900f, 341.17320f));
            // Only a position is passed for the scrapper, with no rotation.
            ModdedStageFeatures.RegisterScrapper(
                $"{Section} - Scrapper", SceneName,
                "Hollow Summit Scrapper",
                new Vector3(-82.21f, 193.51f, -3.02f));
        }
    }
}
