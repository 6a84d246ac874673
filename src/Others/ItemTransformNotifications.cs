/*
 * Suppresses item transformation popups that lack a valid master or either pickup by vetoing
 * CharacterMasterNotificationQueue.SendTransformNotificationInternal through a Harmony prefix.
 */
using HarmonyLib;using RoR2;using UnityEngine;using System;using Config;
namespace Tweaks.Others
{
 internal static class ItemTransformNotifications
 {
  internal static void Init()
  {
   if(!ConfigManager.BindStartupBool("Others - Item Transformation Notifications","Enabled",true,"Prevent invalid transformation popups when an item is removed without a replacement. Restart to apply.").Value)return;
   new Harmony("com.quametia.vanillatweaks.itemtransformnotifications").Patch(AccessTools.Method(typeof(CharacterMasterNotificationQueue),"SendTransformNotificationInternal"),prefix:new HarmonyMethod(typeof(ItemTransformNotifications),nameof(BeforeSend)));
  }
  private static bool BeforeSend(CharacterMaster characterMaster,PickupIndex oldIndex,PickupIndex newIndex)
  {
   // Returning false skips the original, so no notification is queued when the master or either
   // PickupCatalog lookup is null.
   if(!characterMaster)return false;
   PickupDef oldPickup=PickupCatalog.GetPickupDef(oldIndex);
   PickupDef newPickup=PickupCatalog.GetPickupDef(newIndex);
   return oldPickup!=null&&newPickup!=null;
  }
 }
}
