/*
 * Makes Mocha's attack-speed and movement-speed bonuses configurable per first and extra stack,
 * and rewrites the description from the same four settings.
 */
using BepInEx.Configuration;
using Config;
namespace Tweaks.Items.Common;
internal static class Mocha {
 static VanillaCommonConfig settings;
 /// <summary>
 /// Both Count registrations target the same AttackSpeedAndMoveSpeed count in RecalculateStats.
 /// They differ only in the native constant, .075 for attack speed and .07 for movement speed, each
 /// with scale 100 to match the percentage settings.
 /// </summary>
 internal static void Init(){settings=new("Mocha");v0=settings.Number("Attack Speed (%)",7.5f,"First-stack attack-speed bonus. Vanilla: 7.5%.");v1=settings.Number("Attack Speed Per Stack (%)",7.5f,"Bonus per additional stack. Vanilla: 7.5%.");v2=settings.Number("Movement Speed (%)",7,"First-stack movement-speed bonus. Vanilla: 7%.");v3=settings.Number("Movement Speed Per Stack (%)",7,"Bonus per additional stack. Vanilla: 7%.");settings.Count("RoR2.CharacterBody","RecalculateStats","AttackSpeedAndMoveSpeed",.075f,v0,v1,100);settings.Count("RoR2.CharacterBody","RecalculateStats","AttackSpeedAndMoveSpeed",.07f,v2,v3,100);settings.Describe("ITEM_ATTACKSPEEDANDMOVESPEED_DESC",()=>$"Increase <style=cIsDamage>attack speed</style> by <style=cIsDamage>{ConfigManager.Get(v0)}%</style> <style=cStack>(+{ConfigManager.Get(v1)}% per stack)</style> and <style=cIsUtility>movement speed</style> by <style=cIsUtility>{ConfigManager.Get(v2)}%</style> <style=cStack>(+{ConfigManager.Get(v3)}% per stack)</style>.");}
 static ConfigEntry<float> v0,v1,v2,v3;
}
