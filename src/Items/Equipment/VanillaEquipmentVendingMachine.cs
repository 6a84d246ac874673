/*
 * At load, exposes the VendingMachine equipment through the shared defaults, registering its
 * VendingMachineProjectile prefab and keeping the vanilla text rewritten from current values.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace Tweaks.Items.Equipment {
internal static class VanillaEquipmentVendingMachine{internal static void Init()=>RoR2Application.onLoad+=Load;
private static void Load(){var c=VanillaEquipmentDefaults.Create("VendingMachine");if(c==null)return;var v=new EquipmentNativeConfig(c.Values,c.Id);v.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/VendingMachineProjectile"));VanillaEquipmentDefaults.PreserveText(c,v);}}
}
