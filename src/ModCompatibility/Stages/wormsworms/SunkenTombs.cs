/*
 * Registers one newt altar for the sunkentombs_wormsworms scene with ModdedStageFeatures under its
 * own config section. The object name and both vectors go straight to RegisterNewt.
 */
using Tweaks.Stages;
using UnityEngine;

/// <summary>
/// Adds a newt altar to the Sunken Tombs variant.
/// </summary>
namespace Tweaks.ModCompatibility.Stages.wormsworms {
    internal static class SunkenTombs {
        internal const string SceneName = "sunkentombs_wormsworms";
        const string Section = "Mod Compatibility - Stages - Sunken Tombs";

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S1 (Kelp Newt)",
                new Vector3(-45.010130f, 11.580540f, -5.9043180f),
                new Vector3(0f, 53.109180f, 0f));
        }
    }
}
