/*
 * Reworks The Back-up. A prefix on EquipmentSlot.FireDroneBackup spawns the strike drones itself,
 * capped per owner through a weak table of living summons. A prefix and finalizer around
 * FireTurret.OnEnter swap the turret's static burst and damage values only while a back-up drone
 * fires. A thread-static flag set in that window lets the BulletAttack.Fire patch change the proc
 * coefficient for just those bullets.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using EntityStates.Drone.DroneWeapon;
using Config;
using static RaldaLio.ReflectionTools;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using static Config.ConfigManager;
using Tweaks.Items.Uncommon;
using Tweaks.Survivors;
namespace Tweaks.Items.Equipment {
internal static class TheBackUp {
 static EquipmentConfig c;
 /// <summary>
 /// Keyed by owner master. The weak table does not keep owners alive, and each list is pruned of
 /// dead drones before counting.
 /// </summary>
 static readonly ConditionalWeakTable<CharacterMaster,List<CharacterMaster>> drones=new ConditionalWeakTable<CharacterMaster,List<CharacterMaster>>();
 /// <summary>
 /// True only between Begin and End for a back-up drone's burst. The previous value is saved and
 /// restored, so nested entries unwind correctly.
 /// </summary>
 [ThreadStatic]
 static bool firing;
 internal static void Init(){
  c=new EquipmentConfig("The Back-up", "DroneBackup", true);
  c.Flag("Ignore Ally Cap",true,"Allow strike drones to spawn at the normal team ally limit. A separate per-owner limit still applies.");
  c.N("Maximum Back-up Allies",4,"Maximum living strike drones summoned by this equipment per owner.",1);
  c.N("Drones Per Use",4,"Drones summoned per activation, up to the per-owner limit. Vanilla: 4.",1);
  c.N("Drone Duration",25,"Base drone lifetime in seconds. Vanilla: 25.",0.01f);
  c.N("Random Extra Duration",3,"Maximum random extra lifetime in seconds. Vanilla: 3.");
  c.N("Strike Drone Primary Burst",4,"Base bullets in each Enfilade burst. Vanilla: 4.",1);
  c.N("Strike Drone Primary Damage (%)",75,"Damage per Enfilade bullet. Vanilla: 50%.");
  c.N("Strike Drone Primary Proc Coefficient",1,"Proc coefficient per bullet. Vanilla: 1.");
  c.Patch(typeof(EquipmentSlot),"FireDroneBackup",typeof(TheBackUp),"Spawn");
  if(c.Values.Enabled.Value)
   UncommonItemSupport.Harmony.Patch(Method(typeof(EntityStates.Drone.DroneWeapon.FireTurret),"OnEnter"),
    prefix:new HarmonyMethod(typeof(TheBackUp),nameof(Begin)),finalizer:new HarmonyMethod(typeof(TheBackUp),nameof(End)));
  c.Patch(typeof(BulletAttack),"Fire",typeof(TheBackUp),"Bullet");
  c.Text(()=>"Call "+c.V("Drones Per Use","","cIsUtility")+" <style=cIsDamage>Strike Drones</style> to fight for you. Lasts "+
    c.V("Drone Duration"," seconds","cIsUtility")+". Up to "+c.V("Maximum Back-up Allies"," drones","cIsUtility")+" at once.",
   ()=>"Call drones for backup. Lasts "+c.F("Drone Duration")+" seconds.");
 }
 static bool Spawn(EquipmentSlot __instance,ref bool __result){
  // When the config is inactive, the vanilla method runs. Otherwise the prefix sets its own result
  // and skips the original, and only the server spawns drones.
  if(!c.Active)return true;
  __result=false;if(!NetworkServer.active||!__instance.characterBody||!__instance.characterBody.master)return false;
  var body=__instance.characterBody;List<CharacterMaster> list=drones.GetOrCreateValue(body.master);
  // A drone is dropped when destroyed, or when its body exists but is dead; masters without a body
  // are kept.
  list.RemoveAll(m=>!m||(m.GetBody()&&m.GetBody().healthComponent&&!m.GetBody().healthComponent.alive));
  // Example: 4 per use, a limit of 4 and 3 living drones gives min(4, 1) = 1 drone.
  int count=Mathf.Min(Mathf.RoundToInt(c.F("Drones Per Use")),Mathf.RoundToInt(c.F("Maximum Back-up Allies"))-list.Count);
  GameObject master=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/DroneBackupMaster");if(!master||count<=0)return false;
  for(int i=0;i<count;i++){
   // Drones are spread evenly around the owner's facing. With 4 drones, the yaw offsets are 0, 90,
   // 180 and 270 degrees, each 3 metres out.
   var rotation=Quaternion.Euler(0,body.transform.eulerAngles.y+360f*i/count,0);
   var summoned=new MasterSummon{masterPrefab=master,position=body.corePosition+rotation*Vector3.forward*3,rotation=rotation,summonerBodyObject=body.gameObject,
    ignoreTeamMemberLimit=c.B("Ignore Ally Cap"),useAmbientLevel=true}.Perform();if(!summoned)continue;
   // Lifetime is the base duration plus a random 0 to extra seconds. The result turns true once
   // any drone spawns.
   list.Add(summoned);summoned.gameObject.AddComponent<MasterSuicideOnTimer>().lifeTimer=c.F("Drone Duration")+UnityEngine.Random.Range(0,c.F("Random Extra Duration"));__result=true;}
  return false;
 }
 static void Begin(EntityStates.Drone.DroneWeapon.FireTurret __instance,out object[] __state){
  __state=null;
  if(!c.Active||!__instance.characterBody||!__instance.characterBody.name.StartsWith("DroneBackupBody",StringComparison.Ordinal))return;
  // Both values are statics shared by every FireTurret, so the old ones are saved, along with the
  // old flag, for End to put back.
  __state=new object[]{EntityStates.Drone.DroneWeapon.FireTurret.bulletCount,EntityStates.Drone.DroneWeapon.FireTurret.damageCoefficient,firing};
  EntityStates.Drone.DroneWeapon.FireTurret.bulletCount=Mathf.RoundToInt(c.F("Strike Drone Primary Burst"));
  EntityStates.Drone.DroneWeapon.FireTurret.damageCoefficient=c.F("Strike Drone Primary Damage (%)")/100;firing=true;
 }
 /// <summary>
 /// As a finalizer, this runs even when OnEnter throws, and returning the exception keeps it
 /// thrown.
 /// </summary>
 static Exception End(object[] __state,Exception __exception){
  if(__state!=null){EntityStates.Drone.DroneWeapon.FireTurret.bulletCount=(int)__state[0];
   EntityStates.Drone.DroneWeapon.FireTurret.damageCoefficient=(float)__state[1];firing=(bool)__state[2];}return __exception;
 }
 static void Bullet(BulletAttack __instance){if(firing)__instance.procCoefficient=c.F("Strike Drone Primary Proc Coefficient");}
}
}
