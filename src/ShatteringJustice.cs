/*
 * Reworks pulverize stacking: each qualifying hit counts toward a pulverize on the victim, and
 * once the victim is pulverized, further hits deepen its armour loss and can refresh the timer.
 * Init registers settings and replaces the 60 in RecalculateStats with the configured reduction.
 * When the item is enabled, Init also creates a "Deep Pulverize" buff, hooks the hit handler,
 * subtracts that buff's count from armour while the victim is pulverized, and zeroes it once
 * pulverize ends. Per-victim hit progress lives in a weak table, so entries disappear with their
 * bodies.
 */
using System;using System.Runtime.CompilerServices;using RoR2;using Tweaks.Items.Uncommon;using UnityEngine;namespace Tweaks.Items.Legendary{static class ShatteringJustice{static UncommonConfig c;static readonly ConditionalWeakTable<CharacterBody,Progress>progress=new();static BuffDef deep;sealed class Progress{internal float Hits;}internal static void Init(){c=RareItemSupport.Config("Shattering Justice","ArmorReductionOnHit",true);c.Pair("Hits Required",5,0,"Hits required to pulverize. Vanilla: 5.",0);c.Pair("Armour Reduction",60,0,"Initial armour reduction. Vanilla: 60.",0);c.Pair("Duration",8,0,"Pulverize duration in seconds. Vanilla: 8 per stack.",0);c.B("Hits Deepen Armour Reduction",true,"Hits on pulverized targets increase armour reduction.");c.Pair("Additional Armour Reduction Per Hit",2,2,"Extra armour removed by each hit on an already pulverized target. Vanilla: 0.",0);c.B("Reset Duration On Hit",true,"Refresh pulverize duration when hitting a pulverized target. Vanilla: false.");c.Pair("Trigger Chance (%)",100,0,"Chance for a qualifying hit to contribute to pulverize. Vanilla: 100%.",0);
// The patched literal covers only the base reduction, so the armour-reduction setting's stacked
// excess must be carried by the deep buff.
c.Suppress("RoR2.HealthComponent","TakeDamageProcess");c.Literal("RoR2.CharacterBody","RecalculateStats",60,()=>c.F("Armour Reduction"),"Pulverized",0,35);
if(c.Enabled.Value){deep=UncommonItemSupport.Buff("Deep Pulverize",true,()=>RoR2Content.Buffs.Pulverized,()=>"Additional armour removed by Shattering Justice.");UncommonItemSupport.Ensure();UncommonItemSupport.Hit+=Hit;UncommonItemSupport.Stats+=b=>{if(c.Active&&deep&&b.HasBuff(RoR2Content.Buffs.Pulverized))UncommonItemSupport.Add(b,"armor",-b.GetBuffCount(deep));};UncommonItemSupport.Tick+=b=>{if(deep&&!b.HasBuff(RoR2Content.Buffs.Pulverized)&&b.HasBuff(deep))b.SetBuffCount(deep.buffIndex,0);};}c.Text(()=>"Hit an enemy "+c.V("Hits Required","","cIsUtility")+" times to reduce its armour by "+c.V("Armour Reduction","","cIsDamage")+" for "+c.V("Duration","s","cIsUtility")+"."+(c.B("Hits Deepen Armour Reduction")?" Further hits remove "+c.V("Additional Armour Reduction Per Hit","","cIsDamage")+" additional armour.":""),()=>"Repeated hits reduce enemy armour.");}
/// <summary>
/// A hit counts only if the attacker holds the item, the victim exists and is alive, the hit has a
/// positive proc coefficient, and the stacked trigger chance roll succeeds.
/// </summary>
static void Hit(DamageReport r){int a=c.Count(r.attackerBody);CharacterBody b=r.victimBody;if(a==0||!b||!b.healthComponent.alive||r.damageInfo.procCoefficient<=0||!UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",a),r.attackerBody))return;
bool pulverized=b.HasBuff(RoR2Content.Buffs.Pulverized);
// With reset turned off, deepening leaves the running timer alone.
if(pulverized){if(c.B("Hits Deepen Armour Reduction"))b.SetBuffCount(deep.buffIndex,b.GetBuffCount(deep)+Mathf.RoundToInt(c.Total("Additional Armour Reduction Per Hit",a)));if(!c.B("Reset Duration On Hit"))return;}
else{var p=progress.GetOrCreateValue(b);p.Hits++;if(p.Hits<c.Total("Hits Required",a))return;p.Hits=0;b.SetBuffCount(deep.buffIndex,Mathf.RoundToInt(c.Total("Armour Reduction",a)-c.F("Armour Reduction")));}
// Clearing before adding refreshes the single pulverize instance instead of stacking timers.
b.ClearTimedBuffs(RoR2Content.Buffs.Pulverized);b.AddTimedBuff(RoR2Content.Buffs.Pulverized,c.Total("Duration",a));}}}
