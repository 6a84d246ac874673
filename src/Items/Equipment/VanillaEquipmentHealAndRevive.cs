/*
 * At load, exposes the HealAndRevive equipment through the shared defaults, with no extra settings
 * and its vanilla text kept.
 */
using RoR2;
namespace Tweaks.Items.Equipment {
internal static class VanillaEquipmentHealAndRevive{internal static void Init()=>RoR2Application.onLoad+=Load;
private static void Load(){var c=VanillaEquipmentDefaults.Create("HealAndRevive");if(c==null)return;var v=new EquipmentNativeConfig(c.Values,c.Id);VanillaEquipmentDefaults.PreserveText(c,v);}}
}
