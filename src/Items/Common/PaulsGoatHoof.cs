/*
 * Makes Pauls Goat Hoof movement speed configurable per first and extra stack against the native
 * .14 Hoof constant in RecalculateStats. It uses scale 100 since 14% / 100 = .14, and rewrites the
 * description.
 */
using BepInEx.Configuration;
using Config;
namespace Tweaks.Items.Common;
internal static class PaulsGoatHoof {
 static VanillaCommonConfig settings;
 internal static void Init(){settings=new("Pauls Goat Hoof");v0=settings.Number("Movement Speed (%)",14,"First-stack bonus. Vanilla: 14.");v1=settings.Number("Movement Speed Per Stack (%)",14,"Bonus per additional stack. Vanilla: 14.");settings.Count("RoR2.CharacterBody","RecalculateStats","Hoof",.14f,v0,v1,100);settings.Describe("ITEM_HOOF_DESC",()=>$"Increase <style=cIsUtility>movement speed</style> by <style=cIsUtility>{ConfigManager.Get(v0)}%</style> <style=cStack>(+{ConfigManager.Get(v1)}% per stack)</style>.");}
 static ConfigEntry<float> v0,v1;
}
