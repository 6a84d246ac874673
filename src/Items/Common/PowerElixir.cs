/*
 * Gives Power Elixir a configurable trigger. When enabled, Init adds a healingPotion entry to
 * CommonItemSupport.Suppressed that is true while the tweak is active, and subscribes Hit to
 * CommonItemSupport.Hit. Hit consumes elixirs and grants healing and barrier once the victim is at
 * or under the threshold.
 */
using BepInEx.Configuration;
using RoR2;
using Config;
namespace Tweaks.Items.Common;
internal static class PowerElixir {
 static ConfigEntry<bool> enabled;
 /// <summary>
 /// The threshold setting is passed a 0–100 range, and the consumption setting a range starting at
 /// 1.
 /// </summary>
 internal static void Init(){string section=CommonItemSupport.Section("Power Elixir");enabled=CommonItemSupport.Enable(section);heal=CommonItemSupport.Num(section,"Health Restored (%)",25,"Health restored when consumed. Vanilla: 75%.");healStack=CommonItemSupport.Num(section,"Health Restored Per Stack (%)",0,"Extra healing for each additional held elixir.");barrier=CommonItemSupport.Num(section,"Barrier Gained (%)",50,"Barrier based on maximum combined health. Vanilla: 0%.");barrierStack=CommonItemSupport.Num(section,"Barrier Gained Per Stack (%)",0,"Extra barrier per additional held elixir.");threshold=CommonItemSupport.Num(section,"Consume Threshold (%)",25,"Consume after taking damage while at or below this combined health and shield percentage. Vanilla: 25%.",0,100);consume=CommonItemSupport.Int(section,"Items Consumed Per Trigger",1,"Elixirs consumed by one trigger. Vanilla: 1.",1,10000);if(!enabled.Value)return;CommonItemSupport.Ensure();CommonItemSupport.Suppressed["healingPotion"]=()=>CommonItemSupport.Active(enabled);CommonItemSupport.Hit+=Hit;CommonItemSupport.Text("ITEM_HEALINGPOTION_DESC",()=>$"When damaged below <style=cIsHealth>{ConfigManager.Get(threshold)}% health</style>, <style=cIsUtility>consume</style> an elixir to restore <style=cIsHealing>{ConfigManager.Get(heal)}% health</style> and gain <style=cIsHealing>{ConfigManager.Get(barrier)}%</style> maximum combined health as <style=cIsHealing>barrier</style>.");}
 static ConfigEntry<float> heal,healStack,barrier,barrierStack,threshold;static ConfigEntry<int> consume;
 /// <summary>
 /// The threshold compares combinedHealth with a share of fullCombinedHealth: at 200 full health
 /// and 25%, it fires at 50 or below. The stack count is read before Consume, so healing and
 /// barrier scale with the elixirs held when the hit landed. Percentages are divided by 100 because
 /// HealFraction takes a fraction.
 /// </summary>
 static void Hit(DamageReport r){var b=r.victimBody;if(!CommonItemSupport.Active(enabled)||!b)return;int c=CommonItemSupport.Count(b,DLC1Content.Items.HealingPotion);if(c<=0||b.healthComponent.combinedHealth>b.healthComponent.fullCombinedHealth*ConfigManager.Get(threshold)/100)return;CommonItemSupport.Consume(b,DLC1Content.Items.HealingPotion,DLC1Content.Items.HealingPotionConsumed,ConfigManager.Get(consume));b.healthComponent.HealFraction(CommonItemSupport.Total(heal,healStack,c)/100,default);b.healthComponent.AddBarrier(b.healthComponent.fullCombinedHealth*CommonItemSupport.Total(barrier,barrierStack,c)/100);}
}
