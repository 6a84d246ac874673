/*
 * Reworks the free-chest item so the number of delivery chests and the tier weights of their drop
 * table come from config. After the scene director populates a scene, Spawn adds up each master's
 * delivery count and spawns that many free chests at random placements. Weights writes the three
 * configured tier weights into each drop table when its selection is rebuilt. Both patches are
 * installed only if Enabled was set at startup, and each hook also checks Active at run time.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Linq;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using Tweaks.ModCompatibility;
using Tweaks.Items.Common;

namespace Tweaks.Items.Uncommon;

static class ShippingRequestForm{
 static UncommonConfig c;
 internal static void Init(){c=new("Shipping Request Form","FreeChest",false);
  c.Pair("Deliveries",1,0,"Delivery chests per item holder each stage. Vanilla: 1 per holder.");
  c.N("Common Weight",79,"Common-item reward weight. Vanilla: 79.");c.N("Uncommon Weight",20,"Uncommon weight multiplied by team item count. Vanilla: 20.",min:0);c.N("Legendary Weight",1,"Legendary weight multiplied by the square of team item count. Vanilla: 1.",min:0);
  c.Suppress("RoR2.SceneDirector","PopulateScene");
  if(c.Enabled.Value){UncommonItemSupport.Patch(typeof(SceneDirector),nameof(SceneDirector.PopulateScene),typeof(ShippingRequestForm),null,nameof(Spawn));
   UncommonItemSupport.Patch(typeof(FreeChestDropTable),nameof(FreeChestDropTable.RebuildSelection),typeof(ShippingRequestForm),"Weights",null);}
  c.Text(()=>$"Receive {c.V("Deliveries","","cIsUtility")} <style=cIsUtility>delivery chests</style> each stage. More item stacks improve the contents.",()=>"Receive a <style=cIsUtility>delivery</style> each stage.");}

 /// <summary>
 /// Spawns only on the server. Masters without an inventory or without the item add nothing.
 /// </summary>
 static void Spawn(){if(!c.Active||!NetworkServer.active||!Run.instance)return;int total=0;
  foreach(CharacterMaster master in CharacterMaster.readOnlyInstancesList){if(master&&master.inventory)
    {int count=master.inventory.GetItemCountEffective(c.Item);if(count>0)total+=Mathf.Max(0,Mathf.FloorToInt(c.Total("Deliveries",count)));}}
  SpawnCard card=LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscFreeChest");
  // Every chest draws from the stage RNG with random placement, and a failed spawn is not retried.
  for(int i=0;i<total;i++)DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card,new(){placementMode=DirectorPlacementRule.PlacementMode.Random},Run.instance.stageRng));}
 /// <summary>
 /// Writes the private tier fields by reflection, so the configured weights replace whatever the
 /// table held.
 /// </summary>
 static void Weights(FreeChestDropTable __instance){if(!c.Active)return;
  RaldaLio.ReflectionTools.Field(typeof(FreeChestDropTable),"tier1Weight").SetValue(__instance,c.F("Common Weight"));
  RaldaLio.ReflectionTools.Field(typeof(FreeChestDropTable),"tier2Weight").SetValue(__instance,c.F("Uncommon Weight"));
  RaldaLio.ReflectionTools.Field(typeof(FreeChestDropTable),"tier3Weight").SetValue(__instance,c.F("Legendary Weight"));}
}
