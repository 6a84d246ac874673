/*
 * Makes Medkit's flat healing, percentage healing and healing delay configurable by tying the
 * settings to native constants in CharacterBody.RemoveBuffInternal and
 * HealthComponent.UpdateLastHitTime, and rewrites the description to match.
 */
using BepInEx.Configuration;
using Config;
namespace Tweaks.Items.Common;
internal static class Medkit {
 static VanillaCommonConfig settings;
 internal static void Init(){settings=new("Medkit");v0=settings.Number("Flat Healing",20,"Flat healing after taking damage. Vanilla: 20.");v1=settings.Number("Flat Healing Per Stack",0,"Additional flat healing per stack. Vanilla: 0.");v2=settings.Number("Healing (%)",5,"First-stack maximum-health healing. Vanilla: 5%.");v3=settings.Number("Healing Per Stack (%)",5,"Additional percentage healing per stack. Vanilla: 5%.");v4=settings.Number("Delay",2,"Seconds without another hit before healing. Vanilla: 2.");
 // The flat amount depends on stacks, so the replacement for the native 20 is a lambda that counts
 // Medkit on VanillaCommonSupport.Body each time it is evaluated.
 settings.Literal("RoR2.CharacterBody","RemoveBuffInternal",20,()=>CommonItemSupport.Linear(CommonItemSupport.Count(VanillaCommonSupport.Body,RoR2.RoR2Content.Items.Medkit),ConfigManager.Get(v0),ConfigManager.Get(v1)),"Medkit",0,30);
 // The native .05 pairs with scale 100 because the settings are percentages: 5% / 100 = .05.
 settings.Count("RoR2.CharacterBody","RemoveBuffInternal","Medkit",.05f,v2,v3,100);settings.Literal("RoR2.HealthComponent","UpdateLastHitTime",2,()=>ConfigManager.Get(v4),"MedkitHeal",0,10);settings.Describe("ITEM_MEDKIT_DESC",()=>$"After <style=cIsUtility>{ConfigManager.Get(v4)} seconds</style> without another damaging hit, <style=cIsHealing>heal</style> for <style=cIsHealing>{ConfigManager.Get(v0)}</style> <style=cStack>(+{ConfigManager.Get(v1)} per stack)</style> plus <style=cIsHealing>{ConfigManager.Get(v2)}%</style> <style=cStack>(+{ConfigManager.Get(v3)}% per stack)</style> maximum health.");}
 static ConfigEntry<float> v0,v1,v2,v3,v4;
}
