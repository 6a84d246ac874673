/*
 * At load, exposes the Lightning equipment with damage and proc settings tied to literals in
 * FireLightning. The damage percent of 3000 maps to the native coefficient of 30 through a unit of
 * 100.
 */
using RoR2;
namespace Tweaks.Items.Equipment {
internal static class VanillaEquipmentLightning{internal static void Init()=>RoR2Application.onLoad+=Load;
private static void Load(){var c=VanillaEquipmentDefaults.Create("Lightning");if(c==null)return;var v=new EquipmentNativeConfig(c.Values,c.Id);
VanillaEquipmentDefaults.Number(c,"Damage (%)",3000,"Damage per lightning strike.","FireLightning",30f,100);
VanillaEquipmentDefaults.Number(c,"Proc Coefficient",1,"Proc coefficient per lightning strike.","FireLightning",1);
VanillaEquipmentDefaults.PreserveText(c,v);}}
}
