/*
 * Each class tunes one Common item from its own settings section. Init creates the
 * VanillaCommonConfig, binds the numbers and registers a description builder for the item's token.
 * It then changes the game's own code: Count and Literal point at a constant inside a named game
 * method and supply the value to use for it, while Elusive Antlers patches AddTimedBuff instead.
 * The text and value delegates read the settings each time they are called, not once at Init.
 */
using BepInEx.Configuration;
using Config;
namespace Tweaks.Items.Common;
// The Common modules that the pickup texts and the LookingGlass stats look up by name.
internal static class EclipseLite {
 /// <summary>
 /// Created in Init; the text and count rule registered there both go through it.
 /// </summary>
 static VanillaCommonConfig settings;
 /// <summary>
 /// The text is registered before the count rule, whose anchor is in the game's own recharge code.
 /// </summary>
 internal static void Init(){settings=new("Eclipse Lite");barrier=settings.Number("Barrier Per Cooldown Second (%)",1,"First-stack barrier per second of the recharged skill's cooldown, as a percentage of maximum health. Vanilla: 1%.");extra=settings.Number("Barrier Per Cooldown Second Per Stack (%)",1,"Bonus per additional stack. Vanilla: 1%.");settings.Describe("ITEM_BARRIERONCOOLDOWN_DESC",()=>$"Whenever a skill <style=cIsUtility>recharges</style>, gain a <style=cIsHealing>temporary barrier</style> for <style=cIsHealing>{ConfigManager.Get(barrier)}%</style> <style=cStack>(+{ConfigManager.Get(extra)}% per stack)</style> of your maximum health for every second of its cooldown.");settings.Count("RoR2.GenericSkill","RunRecharge","BarrierOnCooldown",.01f,barrier,extra,100);}
 /// <summary>
 /// The default 1, divided by the last Count argument of 100, equals the constant 0.01 named in
 /// that call.
 /// </summary>
 static ConfigEntry<float> barrier,extra;
}
internal static class ElusiveAntlers {
 static VanillaCommonConfig settings;
 /// <summary>
 /// The text shows the configured cap and the per-stack cap, not the total for a given count.
 /// </summary>
 internal static void Init(){settings=new("Elusive Antlers");cap=settings.Integer("Maximum Buffs",6,"Maximum movement speed buffs at one item stack. Vanilla: 6.",1,10000);capStack=settings.Integer("Maximum Buffs Per Stack",3,"Additional maximum buffs per extra item stack. Vanilla: 3.",0,10000);settings.Describe("ITEM_SPEEDBOOSTPICKUP_DESC",()=>$"Occasionally spawn <style=cIsUtility>antler orbs</style> nearby. Picking one up grants a temporary <style=cIsUtility>movement speed</style> buff, up to <style=cIsUtility>{ConfigManager.Get(cap)}</style> <style=cStack>(+{ConfigManager.Get(capStack)} per stack)</style> buffs.");
  // Patched only when the section is enabled at Init. The three parameter types pick the
  // AddTimedBuff overload taking a BuffDef, a float and an int, and that int is the maxStacks
  // argument that Cap rewrites by name.
  if(settings.Enabled.Value)CommonItemSupport.Patch(CommonItemSupport.Harmony("ElusiveAntlers"),typeof(RoR2.CharacterBody),"AddTimedBuff",typeof(ElusiveAntlers),nameof(Cap),null,null,new[]{typeof(RoR2.BuffDef),typeof(float),typeof(int)});}
 /// <summary>
 /// cap is the limit at one stack and capStack the extra per additional stack; both are whole
 /// numbers because maxStacks is an int.
 /// </summary>
 static ConfigEntry<int> cap,capStack;
 /// <summary>
 /// The antler buff's stack limit follows the holder's item count: 3 stacks give 6 + 2 × 3 = 12.
 /// </summary>
 static void Cap(RoR2.CharacterBody __instance,RoR2.BuffDef buffDef,ref int maxStacks){if(settings.Active&&buffDef&&buffDef==RoR2.DLC2Content.Buffs.ElusiveAntlersBuff)maxStacks=(int)CommonItemSupport.Linear(CommonItemSupport.Count(__instance,RoR2.DLC2Content.Items.SpeedBoostPickup),ConfigManager.Get(cap),ConfigManager.Get(capStack));}
}
internal static class EnergyDrink {
 static VanillaCommonConfig settings;
 /// <summary>
 /// Count gets the constant 0.25 from RecalculateStats; the default 25 divided by the last argument
 /// of 100 equals it, so the defaults reproduce that constant.
 /// </summary>
 internal static void Init(){settings=new("Energy Drink");v0=settings.Number("Sprint Speed (%)",25,"First-stack sprint speed bonus. Vanilla: 25%.");v1=settings.Number("Sprint Speed Per Stack (%)",25,"Bonus per additional stack. Vanilla: 25%.");settings.Count("RoR2.CharacterBody","RecalculateStats","SprintBonus",.25f,v0,v1,100);settings.Describe("ITEM_SPRINTBONUS_DESC",()=>$"<style=cIsUtility>Sprint speed</style> is improved by <style=cIsUtility>{ConfigManager.Get(v0)}%</style> <style=cStack>(+{ConfigManager.Get(v1)}% per stack)</style>.");}
 static ConfigEntry<float> v0,v1;
}
internal static class FocusCrystal {
 static VanillaCommonConfig settings;
 /// <summary>
 /// The same pattern in TakeDamageProcess: 20 / 100 = 0.2. The 13m range in the text is fixed and
 /// has no setting.
 /// </summary>
 internal static void Init(){settings=new("Focus Crystal");v0=settings.Number("Damage Bonus (%)",20,"First-stack damage bonus against nearby enemies. Vanilla: 20%.");v1=settings.Number("Damage Bonus Per Stack (%)",20,"Bonus per additional stack. Vanilla: 20%.");settings.Count("RoR2.HealthComponent","TakeDamageProcess","NearbyDamageBonus",.2f,v0,v1,100);settings.Describe("ITEM_NEARBYDAMAGEBONUS_DESC",()=>$"Increase damage to enemies within <style=cIsDamage>13m</style> by <style=cIsDamage>{ConfigManager.Get(v0)}%</style> <style=cStack>(+{ConfigManager.Get(v1)}% per stack)</style>.");}
 static ConfigEntry<float> v0,v1;
}
internal static class Gasoline {
 static VanillaCommonConfig settings;
 /// <summary>
 /// The native radius is 8 + 4 × count, so 8 becomes the first-stack radius less the per-stack
 /// radius. The native burn is (1 + count) × 0.75 × damage, so 0.75 becomes the configured total
 /// divided by (1 + count).
 /// </summary>
 internal static void Init(){settings=new("Gasoline");v0=settings.Number("Explosion Damage (%)",150,"First-stack explosion base damage. Vanilla: 150%.");v1=settings.Number("Explosion Damage Per Stack (%)",0,"Additional explosion damage per stack. Vanilla: 0%.");v2=settings.Number("Burn Damage (%)",150,"First-stack burn base damage. Vanilla: 150%.");v3=settings.Number("Burn Damage Per Stack (%)",75,"Additional burn damage per stack. Vanilla: 75%.");v4=settings.Number("Radius",12,"First-stack radius in metres. Vanilla: 12.");v5=settings.Number("Radius Per Stack",4,"Additional radius per stack. Vanilla: 4.");
  // Four constants of ProcIgniteOnKill are replaced by delegates. With the defaults, 12 and 4 give
  // 8 and 4, so the radius stays 12 at one stack and 16 at two. The explosion, 150 plus 0 per
  // stack, gives 1.5 at every count. The burn at two stacks is 150 + 75 = 225%, and 2.25 / (1 + 2)
  // = 0.75, so the native (1 + count) × factor again totals 2.25.
  const string type="RoR2.GlobalEventManager",method="ProcIgniteOnKill";settings.Literal(type,method,8,()=>ConfigManager.Get(v4)-ConfigManager.Get(v5));settings.Literal(type,method,4,()=>ConfigManager.Get(v5));settings.Literal(type,method,1.5f,()=>CommonItemSupport.Linear(Count(),ConfigManager.Get(v0),ConfigManager.Get(v1))/100);settings.Literal(type,method,.75f,()=>CommonItemSupport.Linear(Count(),ConfigManager.Get(v2),ConfigManager.Get(v3))/100/(1+Count()));
  // The text repeats the configured first-stack and per-stack values, not the totals for a given
  // count.
  settings.Describe("ITEM_IGNITEONKILL_DESC",()=>$"Killing an enemy <style=cIsDamage>ignites</style> all enemies within <style=cIsDamage>{ConfigManager.Get(v4)}m</style> <style=cStack>(+{ConfigManager.Get(v5)}m per stack)</style> for <style=cIsDamage>{ConfigManager.Get(v0)}%</style> <style=cStack>(+{ConfigManager.Get(v1)}% per stack)</style> base damage. Additionally, enemies <style=cIsDamage>burn</style> for <style=cIsDamage>{ConfigManager.Get(v2)}%</style> <style=cStack>(+{ConfigManager.Get(v3)}% per stack)</style> base damage.");}
 /// <summary>
 /// Counts the item on VanillaCommonSupport.Body and never returns less than 1, so the burn divisor
 /// 1 + Count() is at least 2 and Linear always sees at least one stack.
 /// </summary>
 static int Count()=>System.Math.Max(1,CommonItemSupport.Count(VanillaCommonSupport.Body,RoR2.RoR2Content.Items.IgniteOnKill));
 /// <summary>
 /// v0 and v1 are the explosion values, v2 and v3 the burn values, and v4 and v5 the radius values,
 /// each given as a first-stack and a per-stack amount.
 /// </summary>
 static ConfigEntry<float> v0,v1,v2,v3,v4,v5;
}
