using RoR2;
using UnityEngine;
using Tweaks.Stages;
using Tweaks.Stages.Stage3;

/// <summary>
/// Fogbound Lagoon: adds a newt altar and registers the scene with Rallypoint Delta.
/// </summary>
namespace Tweaks.ModCompatibility.Stages.JaceDaDorito {
    internal static class FogboundLagoon {
        internal const string SceneName = "FBLScene";
        const    string Section   = "Mod Compatibility - Stages - Fogbound Lagoon";

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S4 (NewtStatue4)",
                new Vector3(211.2339f, 268.2957f, 411.0209f),
                new Vector3(3.479926f, 9.146982f, 2.849785f));
            // Only registers the scene with Rallypoint Delta. No chest poses or spawn callback are
            // added here.
            RallypointDelta.RegisterScene(SceneName);
        }
    }
}
