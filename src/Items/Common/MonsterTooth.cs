/*
 * Makes the Monster Tooth healing orb's flat and percentage healing configurable in
 * GlobalEventManager.OnCharacterDeath, and rewrites the description to match.
 */
using BepInEx.Configuration;
using Config;
namespace Tweaks.Items.Common;
internal static class MonsterTooth {
 static VanillaCommonConfig settings;
 /// <summary>
 /// The flat value depends on stacks, so the native flat 8 is replaced by a lambda that counts
 /// Tooth on VanillaCommonSupport.Body on each evaluation. The native .02 fraction pairs with scale
 /// 100 to the percentage settings: 2% / 100 = .02.
 /// </summary>
 internal static void Init(){settings=new("Monster Tooth");v0=settings.Number("Flat Healing",8,"Flat health restored by the first-stack orb. Vanilla: 8.");v1=settings.Number("Flat Healing Per Stack",0,"Additional flat health per stack. Vanilla: 0.");v2=settings.Number("Healing (%)",2,"Maximum health restored by the first-stack orb. Vanilla: 2%.");v3=settings.Number("Healing Per Stack (%)",2,"Additional percentage healing per stack. Vanilla: 2%.");settings.Literal("RoR2.GlobalEventManager","OnCharacterDeath",8,()=>CommonItemSupport.Linear(CommonItemSupport.Count(VanillaCommonSupport.Body,RoR2.RoR2Content.Items.Tooth),ConfigManager.Get(v0),ConfigManager.Get(v1)),"Tooth",0,110);settings.Count("RoR2.GlobalEventManager","OnCharacterDeath","Tooth",.02f,v2,v3,100);settings.Describe("ITEM_TOOTH_DESC",()=>$"Killing an enemy drops a <style=cIsHealing>healing orb</style> that restores <style=cIsHealing>{ConfigManager.Get(v0)}</style> <style=cStack>(+{ConfigManager.Get(v1)} per stack)</style> health plus <style=cIsHealing>{ConfigManager.Get(v2)}%</style> <style=cStack>(+{ConfigManager.Get(v3)}% per stack)</style> maximum health.");}
 static ConfigEntry<float> v0,v1,v2,v3;
}
