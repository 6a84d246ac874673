/*
 * Makes Personal Shield Generator's shield, a percentage of maximum health, configurable per first
 * and extra stack against the native .08 PersonalShield constant in RecalculateStats. It uses
 * scale 100 since 8% / 100 = .08, and rewrites the description.
 */
using BepInEx.Configuration;
using Config;
namespace Tweaks.Items.Common;
internal static class PersonalShieldGenerator {
 static VanillaCommonConfig settings;
 internal static void Init(){settings=new("Personal Shield Generator");v0=settings.Number("Shield (%)",8,"First-stack bonus. Vanilla: 8.");v1=settings.Number("Shield Per Stack (%)",8,"Bonus per additional stack. Vanilla: 8.");settings.Count("RoR2.CharacterBody","RecalculateStats","PersonalShield",.08f,v0,v1,100);settings.Describe("ITEM_PERSONALSHIELD_DESC",()=>$"Gain a <style=cIsHealing>shield</style> equal to <style=cIsHealing>{ConfigManager.Get(v0)}%</style> <style=cStack>(+{ConfigManager.Get(v1)}% per stack)</style> maximum health.");}
 static ConfigEntry<float> v0,v1;
}
