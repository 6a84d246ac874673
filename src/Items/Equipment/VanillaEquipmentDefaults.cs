/*
 * Shared helpers for vanilla equipment, plus the BossHunter and FireBallDash loaders that use
 * them. Each loader waits for game load, asks Create for a config, wraps its values in an
 * EquipmentNativeConfig and calls PreserveText. Number adds a setting tied to a literal in a named
 * method.
 */
using R2API;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using EntityStates.Drone.DroneWeapon;
using UnityEngine.Networking;
using static RaldaLio.ReflectionTools;
using static Config.ConfigManager;
using BepInEx.Configuration;
using Tweaks.Items.Uncommon;
using Tweaks.Survivors;
namespace Tweaks.Items.Equipment {
internal static class VanillaEquipmentBossHunter{internal static void Init()=>RoR2Application.onLoad+=Load;
private static void Load(){var c=VanillaEquipmentDefaults.Create("BossHunter");if(c==null)return;var v=new EquipmentNativeConfig(c.Values,c.Id);VanillaEquipmentDefaults.PreserveText(c,v);}}
internal static class VanillaEquipmentDefaults{
internal static EquipmentConfig Create(string id){
 EquipmentConfig.MarkLoaded();
 // Null is returned for unknown ids, equipment that cannot drop, or equipment with a passive buff,
 // and callers then skip setup.
 var definition=EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(id));if(!definition||!definition.canDrop||definition.passiveBuffDef)return null;
 return new EquipmentConfig(Language.GetString(definition.nameToken),id,false);
}
internal static void PreserveText(EquipmentConfig c,EquipmentNativeConfig values){
 // Both strings are captured once here. The description lambda rewrites that captured text on each
 // call, while the pickup text stays fixed.
 var d=c.Def;var old=Language.GetString(d.descriptionToken);var pickup=Language.GetString(d.pickupToken);
 c.Text(()=>values.Rewrite(old),()=>pickup);
}
internal static void Number(EquipmentConfig c,string key,float native,string description,string method,float coefficient,float unit=1){
 // Callers pass a native value equal to coefficient times unit, such as 30 × 100 = 3000 for
 // lightning damage.
 c.N(key,native,description+" Vanilla: "+native+".",0);
 c.Literal(method,coefficient,key,unit,0);
}}
internal static class VanillaEquipmentFireBallDash{internal static void Init()=>RoR2Application.onLoad+=Load;
private static void Load(){var c=VanillaEquipmentDefaults.Create("FireBallDash");if(c==null)return;var v=new EquipmentNativeConfig(c.Values,c.Id);v.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/FireballVehicle"));VanillaEquipmentDefaults.PreserveText(c,v);}}
}
