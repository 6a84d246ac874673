/*
 * At load, exposes LifestealOnHit with one Buff Duration setting tied to the native 8-second
 * literal in FireLifeStealOnHit, then keeps its text.
 */
using RoR2;
namespace Tweaks.Items.Equipment {
internal static class VanillaEquipmentLifestealOnHit{internal static void Init()=>RoR2Application.onLoad+=Load;
private static void Load(){var c=VanillaEquipmentDefaults.Create("LifestealOnHit");if(c==null)return;var v=new EquipmentNativeConfig(c.Values,c.Id);
VanillaEquipmentDefaults.Number(c,"Buff Duration",8,"Lifesteal duration, in seconds.","FireLifeStealOnHit",8,1);
VanillaEquipmentDefaults.PreserveText(c,v);}}
}
