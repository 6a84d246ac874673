/*
 * On game load, creates Gateway's configuration, gives its native configuration the Zipline
 * networked prefab loaded by legacy resource path, and keeps the game's text. It stops if creation
 * returns null.
 */
using RoR2;
using UnityEngine;

namespace Tweaks.Items.Equipment;

/// <summary>Gateway: adds the native zipline prefab while retaining the vanilla operation.</summary>
internal static class VanillaEquipmentGateway
{
    internal static void Init() => RoR2Application.onLoad += Load;

    private static void Load()
    {
        EquipmentConfig c = VanillaEquipmentDefaults.Create("Gateway");
        if (c == null) return;
        var native = new EquipmentNativeConfig(c.Values, c.Id);
        native.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/Zipline"));
        VanillaEquipmentDefaults.PreserveText(c, native);
    }
}
