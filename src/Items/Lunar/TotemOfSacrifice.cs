/*
 * Registers configurable settings for the SpawnAltar equipment by binding prefab fields. These
 * come from three places: the placement holder's `SpawnAltarPlacementHandler`, the altar object's
 * zone controller and holdout zone, and each of the altar's drop tables. `Configure` stops without
 * binding anything further if the holder prefab, its handler or the altar object cannot be found.
 */
namespace Tweaks.Items.Lunar;
internal static class TotemOfSacrifice {
    internal static void Init()=>LunarConfigSupport.RegisterEquipment("SpawnAltar",Configure);
    private static void Configure(LunarConfig c) {
        UnityEngine.GameObject holder=RoR2.LegacyResourcesAPI.Load<UnityEngine.GameObject>("Prefabs/NetworkedObjects/BodyAttachments/SpawnAltarPlacementHolder"); if(!holder)return;
        RoR2.SpawnAltarPlacementHandler handler=holder.GetComponent<RoR2.SpawnAltarPlacementHandler>(); if(!handler)return;
        c.PrefabField(handler,"placementMaxUp","Placement Maximum Height");
        c.PrefabField(handler,"placementMaxDown","Placement Maximum Drop");
        c.PrefabField(handler,"placementForwardDistance","Placement Distance");
        // The altar prefab is read through reflection from the handler's `altarObject` field.
        UnityEngine.GameObject altar=RaldaLio.ReflectionTools.Field(typeof(RoR2.SpawnAltarPlacementHandler),"altarObject").GetValue(handler) as UnityEngine.GameObject; if(!altar)return;
        RoR2.SpawnAltarZoneController zone=altar.GetComponent<RoR2.SpawnAltarZoneController>();
        c.PrefabField(zone,"basePointsPerLevel","Points Per Reward Level");
        c.PrefabField(zone,"levelsForAltar","Maximum Reward Level",1,1,3);
        c.PrefabField(zone,"ghostAliveDuration","Ghost Duration");
        RoR2.HoldoutZoneController holdout=altar.GetComponent<RoR2.HoldoutZoneController>();
        c.PrefabField(holdout,"baseRadius","Radius");
        c.PrefabField(holdout,"baseChargeDuration","Duration");
        // The tables are enumerated as a plain `IEnumerable`, so any collection type works. An
        // entry that is not a `PickupDropTable` is passed on as null.
        var tables=RaldaLio.ReflectionTools.Field(typeof(RoR2.SpawnAltarZoneController),"altarDropTables").GetValue(zone) as System.Collections.IEnumerable;
        if(tables!=null)foreach(object t in tables)c.DropTable(t as RoR2.PickupDropTable);
    }
}
