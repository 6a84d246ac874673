/*
 * Adds optional effects to consumed Power Elixirs: permission to scrap them, a
 * CommonItemSupport.Regenerate call from the consumed to the unconsumed item at each stage start,
 * and a chance on each damaging hit to heal and grant barrier scaled by the consumed count. Each
 * effect has its own toggle, read when the effect runs, on top of the section's enabled check. The
 * description gains the regeneration sentence only while that toggle is on.
 */
using BepInEx.Configuration;
using RoR2;
using Config;
using UnityEngine;
namespace Tweaks.Items.Common;
internal static class PowerElixirConsumed {
 static ConfigEntry<bool> enabled,scrap,regen,onHit;
 /// <summary>
 /// The stage handler is added once and checks both switches on every stage start, so turning
 /// regeneration off later takes effect without rebinding.
 /// </summary>
 internal static void Init(){string section=CommonItemSupport.Section("Power Elixir (Consumed)");enabled=CommonItemSupport.Enable(section);scrap=ConfigManager.BindBool(section,"Can Scrap",true,"Allow consumed elixirs to become Common Scrap.");regen=ConfigManager.BindBool(section,"Regenerate At Start Of Stage",true,"Restore permanent consumed elixirs at the start of each stage.");onHit=ConfigManager.BindBool(section,"Health And Barrier On Taking Damage",true,"Grant the configured healing and barrier after each accepted damaging hit.");heal=CommonItemSupport.Num(section,"Health Restored (%)",.5f,"Healing per hit from the first consumed elixir. Vanilla: 0%.");healStack=CommonItemSupport.Num(section,"Health Restored Per Stack (%)",.5f,"Extra healing per additional consumed elixir.");barrier=CommonItemSupport.Num(section,"Barrier Gained (%)",1,"Combined-health barrier per hit from the first consumed elixir.");barrierStack=CommonItemSupport.Num(section,"Barrier Gained Per Stack (%)",1,"Extra combined-health barrier per additional consumed elixir.");chance=CommonItemSupport.Num(section,"Trigger Chance (%)",100,"Chance per accepted damaging hit.",0,100);chanceStack=CommonItemSupport.Num(section,"Trigger Chance Per Stack (%)",0,"Extra chance per additional consumed elixir.",0,100);if(!enabled.Value)return;CommonItemSupport.Ensure();CommonItemSupport.ScrapAllowed["HealingPotionConsumed"]=()=>CommonItemSupport.Active(enabled)&&ConfigManager.Get(scrap);Stage.onStageStartGlobal+=s=>{if(CommonItemSupport.Active(enabled)&&ConfigManager.Get(regen))CommonItemSupport.Regenerate(DLC1Content.Items.HealingPotionConsumed,DLC1Content.Items.HealingPotion);};CommonItemSupport.Hit+=Hit;CommonItemSupport.Text("ITEM_HEALINGPOTIONCONSUMED_DESC",()=>$"Taking damage <style=cIsHealing>restores</style> <style=cIsHealing>{ConfigManager.Get(heal)}%</style> <style=cStack>(+{ConfigManager.Get(healStack)}% per stack)</style> health and grants <style=cIsHealing>{ConfigManager.Get(barrier)}%</style> <style=cStack>(+{ConfigManager.Get(barrierStack)}% per stack)</style> maximum combined health as <style=cIsHealing>barrier</style>."+(ConfigManager.Get(regen)?" <style=cIsUtility>Regenerates</style> each stage.":""));}
 static ConfigEntry<float> heal,healStack,barrier,barrierStack,chance,chanceStack;
 /// <summary>
 /// Victims that are no longer alive are skipped. The roll uses Util.CheckRoll with the
 /// stack-scaled chance in percent, zero luck and the body's master. Barrier is a share of
 /// fullCombinedHealth: a total of 3 on 400 combined health gives 12.
 /// </summary>
 static void Hit(DamageReport r){var b=r.victimBody;if(!(CommonItemSupport.Active(enabled)&&ConfigManager.Get(onHit)&&b)||!b.healthComponent.alive)return;int c=CommonItemSupport.Count(b,DLC1Content.Items.HealingPotionConsumed);if(c<=0||!Util.CheckRoll(CommonItemSupport.Total(chance,chanceStack,c),0,b.master))return;b.healthComponent.HealFraction(CommonItemSupport.Total(heal,healStack,c)/100,default);b.healthComponent.AddBarrier(b.healthComponent.fullCombinedHealth*CommonItemSupport.Total(barrier,barrierStack,c)/100);}
}
