/*
 * Registers one newt altar for the tropics_wormsworms scene with ModdedStageFeatures under its own
 * config section. The object name and both vectors go straight to RegisterNewt.
 */
using Tweaks.Stages;
using UnityEngine;

/// <summary>
/// Adds a newt altar to the Sunset Tropics variant.
/// </summary>
namespace Tweaks.ModCompatibility.Stages.wormsworms {
    internal static class SunsetTropics {
        internal const string SceneName = "tropics_wormsworms";
        const string Section = "Mod Compatibility - Stages - Sunset Tropics";

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S4 (Conch Newt)",
                new Vector3(116.73610f, 57.607800f, 104.14730f),
                new Vector3(22.431670f, 22.311580f, 359.35600f));
        }
    }
}
