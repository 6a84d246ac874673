/*
 * Registers this scene's Newt Altar guarantee point and places a chest through the Iron Alluvium
 * chest helper.
 */
using RoR2;
using UnityEngine;

namespace Tweaks.ModCompatibility.Stages.wormsworms;

internal static class BroadcastPerch
{
    internal const string SceneName = "broadcastperch_wormsworms";
    private const string Section = "Mod Compatibility - Stages - Broadcast Perch";

    internal static void Init()
    {
        ModdedStageFeatures.RegisterNewt(Section, SceneName, "S2 (Rescue Newt)",
            new Vector3(26.77475f, 198.5023f, 78.45654f), new Vector3(349.022f, 223.4561f, 348.9559f));
        // Turning world forward by a yaw of 41.95° gives a horizontal facing, whose x and z are
        // passed on.
        var direction = Quaternion.Euler(0f, 41.95f, 0f) * Vector3.forward;
        Tweaks.Stages.Stage3.IronAlluvium.RegisterChest(Section + " - Command Chest", SceneName,
            "Broadcast Perch", new Vector3(-122.06f, 132.49f, -92.78f),
            direction.x, direction.z, false, false);
    }
}
