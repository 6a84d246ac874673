/*
 * Makes Repulsion Armor Plate's flat damage reduction and minimum damage configurable inside
 * HealthComponent.TakeDamageProcess, and rewrites the description.
 */
using BepInEx.Configuration;
using Config;
namespace Tweaks.Items.Common;
internal static class RepulsionArmorPlate {
 static VanillaCommonConfig settings;
 /// <summary>
 /// The reduction pairs with the native 5 at scale 1 because the settings are flat values. The
 /// minimum-damage setting replaces the native literal 1 registered under armorPlate.
 /// </summary>
 internal static void Init(){settings=new("Repulsion Armor Plate");v0=settings.Number("Damage Reduction",5,"Flat damage reduction from one plate. Vanilla: 5.");v1=settings.Number("Damage Reduction Per Stack",5,"Additional reduction per stack. Vanilla: 5.");v2=settings.Number("Minimum Damage",1,"Minimum incoming damage after plate reduction. Vanilla: 1.");settings.Count("RoR2.HealthComponent","TakeDamageProcess","armorPlate",5,v0,v1,1);settings.Literal("RoR2.HealthComponent","TakeDamageProcess",1,()=>ConfigManager.Get(v2),"armorPlate",0,35);settings.Describe("ITEM_ARMORPLATE_DESC",()=>$"<style=cIsHealing>Reduce incoming damage</style> by <style=cIsHealing>{ConfigManager.Get(v0)}</style> <style=cStack>(+{ConfigManager.Get(v1)} per stack)</style>, to a minimum of <style=cIsUtility>{ConfigManager.Get(v2)} damage</style>.");}
 static ConfigEntry<float> v0,v1,v2;
}
