/*
 * Registers only a Newt Altar guarantee point for this scene, then reads two settings kept only
 * under the same section.
 */
using Tweaks.ModCompatibility.Stages;
using Tweaks.Stages;
using UnityEngine;
using Config;
using ModdedStageFeatures = Tweaks.ModCompatibility.Stages.ModdedStageFeatures;

namespace Tweaks.ModCompatibility.Stages.wormsworms;

internal static class DesolateCoast
{
    internal const string SceneName = "coast_wormsworms";
    private const string Section = "Mod Compatibility - Stages - Desolate Coast";

    internal static void Init()
    {
        ModdedStageFeatures.RegisterNewt(Section, SceneName, "S1 (Cave Pillar Newt)",
            new Vector3(5.870251f, -1.815239f, -230.2827f), new Vector3(0f, 167.1377f, 0f));
        // Retired settings.
        ConfigManager.ReadRetiredValue(Section, "Extra Interactable Credits", 0);
        ConfigManager.ReadRetiredValue(Section, "Scale Bonus With Stage Budget", false);
    }
}
