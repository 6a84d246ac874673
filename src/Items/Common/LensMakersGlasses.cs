/*
 * Exposes Lens-Makers Glasses crit chance as first-stack and per-stack settings, ties them to the
 * native CritGlasses constant 10 in CharacterBody.RecalculateStats, and rewrites the description
 * from them.
 */
using BepInEx.Configuration;
using Config;
namespace Tweaks.Items.Common;
internal static class LensMakersGlasses {
 static VanillaCommonConfig settings;
 /// <summary>
 /// Scale 1 is used because the setting defaults already equal the native 10.
 /// </summary>
 internal static void Init(){settings=new("Lens-Makers Glasses");v0=settings.Number("Critical Chance (%)",10,"First-stack bonus. Vanilla: 10.");v1=settings.Number("Critical Chance Per Stack (%)",10,"Bonus per additional stack. Vanilla: 10.");settings.Count("RoR2.CharacterBody","RecalculateStats","CritGlasses",10,v0,v1,1);settings.Describe("ITEM_CRITGLASSES_DESC",()=>$"Gain <style=cIsDamage>{ConfigManager.Get(v0)}%</style> <style=cStack>(+{ConfigManager.Get(v1)}% per stack)</style> <style=cIsDamage>critical strike chance</style>.");}
 static ConfigEntry<float> v0,v1;
}
