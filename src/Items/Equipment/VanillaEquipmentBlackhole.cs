/*
 * At load, exposes the Blackhole equipment through the shared defaults, registering its GravSphere
 * projectile prefab and keeping the vanilla text rewritten from current values.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace Tweaks.Items.Equipment {
internal static class VanillaEquipmentBlackhole{internal static void Init()=>RoR2Application.onLoad+=Load;
private static void Load(){var c=VanillaEquipmentDefaults.Create("Blackhole");if(c==null)return;var v=new EquipmentNativeConfig(c.Values,c.Id);v.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/GravSphere"));VanillaEquipmentDefaults.PreserveText(c,v);}}
}
