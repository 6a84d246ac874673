/*
 * Registers one newt altar for the tropicsnight_wormsworms scene with ModdedStageFeatures under
 * its own config section. The object name and both vectors go straight to RegisterNewt.
 */
using Tweaks.Stages;
using UnityEngine;

/// <summary>
/// Adds a newt altar to the Midnight Tropics variant.
/// </summary>
namespace Tweaks.ModCompatibility.Stages.wormsworms {
    internal static class MidnightTropics {
        internal const string SceneName = "tropicsnight_wormsworms";
        const string Section = "Mod Compatibility - Stages - Midnight Tropics";

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S3 (Ramp Newt)",
                new Vector3(6.7658840f, 1.2978020f, 175.68730f),
                new Vector3(0f, 284.13070f, 0f));
        }
    }
}
