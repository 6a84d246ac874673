/*
 * Registers the Newt Altar guarantee point and a Scrapper for this scene, with the Scrapper under
 * a section of its own.
 */
using RoR2;
using Tweaks.Stages;
using UnityEngine;

namespace Tweaks.ModCompatibility.Stages.wormsworms;

internal static class FrozenSummit
{
    internal const string SceneName = "hollowsummitnight_wormsworms";
    private const string Section = "Mod Compatibility - Stages - Frozen Summit";

    internal static void Init()
    {
        ModdedStageFeatures.RegisterNewt(Section, SceneName, "S2 (Cave Newt)",
            new Vector3(40.22293f, 44.72532f, -101.9833f), new Vector3(322.7715f, 101.0924f, 353.2357f));
        ModdedStageFeatures.RegisterScrapper(Section + " - Scrapper", SceneName,
            "Frozen Summit Scrapper", new Vector3(-82.21f, 193.51f, -3.02f));
    }
}
