/*
 * Registers the Newt Altar guarantee point and a Scrapper for this scene, each under its own
 * config section.
 */
using RoR2;
using Tweaks.Stages;
using UnityEngine;

namespace Tweaks.ModCompatibility.Stages.wormsworms;

internal static class AncientObservatory
{
    internal const string SceneName = "observatory_wormsworms";
    private const string Section = "Mod Compatibility - Stages - Ancient Observatory";

    internal static void Init()
    {
        ModdedStageFeatures.RegisterNewt(Section, SceneName, "S2 (Small Ruins Newt)",
            new Vector3(232.2791f, 167.7412f, 283.3561f), new Vector3(0f, 226.481f, 0f));
        // The " - Scrapper" suffix gives the Scrapper settings a section separate from the Newt
        // toggle.
        ModdedStageFeatures.RegisterScrapper(Section + " - Scrapper", SceneName,
            "Ancient Observatory Scrapper", new Vector3(0f, 30f, 0f));
    }
}
