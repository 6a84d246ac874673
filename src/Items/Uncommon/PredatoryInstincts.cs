/*
 * Moves Predatory Instincts onto custom hooks. The native OnCrit and RecalculateStats handling is
 * suppressed, a hit hook grants a custom speed buff on critical hits, and the stats hook adds flat
 * critical chance plus attack speed for each buff stack held.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using RaldaLio;
using R2API;
using BepInEx;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace Tweaks.Items.Uncommon {
internal static class PredatoryInstincts {
 static UncommonConfig c;static BuffDef speed;
 internal static void Init(){
  c=new UncommonConfig("Predatory Instincts","AttackSpeedOnCrit");
  c.Pair("Critical Chance (%)",5,0,"Critical chance. Vanilla: 5%, no stacking.");c.Pair("Attack Speed Per Buff (%)",12,0,"Attack speed per buff stack. Vanilla: 12%.");
  c.Pair("Maximum Buff Stacks",3,2,"Maximum buff stacks. Vanilla: 3 +2 per stack.");c.Pair("Duration",3,0,"Buff duration in seconds, scaled by the hit's proc coefficient. Vanilla: 3.");
  c.Pair("Trigger Chance (%)",100,0,"Chance on a critical hit. Vanilla: 100%.");
  speed=UncommonItemSupport.Buff("Predatory Instincts",false,()=>RoR2Content.Buffs.AttackSpeedOnCrit,()=>"Each stack increases <style=cIsDamage>attack speed</style>.");
  c.Suppress("RoR2.GlobalEventManager","OnCrit");c.Suppress("RoR2.CharacterBody","RecalculateStats");
  UncommonItemSupport.Ensure();UncommonItemSupport.Hit+=Hit;
  // Attack speed is the buff count times the per-buff total, so 3 stacks at 12% each pass 36 to
  // Scale.
  UncommonItemSupport.Stats+=b=>{int n=c.Count(b);if(n>0){UncommonItemSupport.Add(b,"crit",c.Total("Critical Chance (%)",n));UncommonItemSupport.Scale(b,"attackSpeed",b.GetBuffCount(speed)*c.Total("Attack Speed Per Buff (%)",n));}};
  c.Text(()=>"Gain "+c.V("Critical Chance (%)","%","cIsDamage")+" <style=cIsDamage>critical chance</style>. Critical strikes increase <style=cIsDamage>attack speed</style> by "+c.V("Attack Speed Per Buff (%)","%","cIsDamage")+" for "+c.V("Duration","s","cIsUtility")+", up to "+c.V("Maximum Buff Stacks","","cIsUtility")+" times.",()=>"Critical strikes increase <style=cIsDamage>attack speed</style>. Gain critical chance.");
 }
 /// <summary>
 /// Hits with no proc coefficient never grant buffs, and the duration scales with the coefficient,
 /// so a 0.5-coefficient hit gives 1.5 seconds at the default 3. At the cap, all timed stacks are
 /// cleared and max fresh ones are added, which refreshes the set instead of exceeding it. max is
 /// rounded and never below 1.
 /// </summary>
 static void Hit(DamageReport r){CharacterBody a=r.attackerBody;int n=c.Count(a);if(n==0||!r.damageInfo.crit||r.damageInfo.procCoefficient<=0||!UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",n),a))return;int found=a.GetBuffCount(speed),max=Mathf.Max(1,Mathf.RoundToInt(c.Total("Maximum Buff Stacks",n)));if(found>=max){a.ClearTimedBuffs(speed);for(int i=0;i<max;i++)a.AddTimedBuff(speed,c.Total("Duration",n)*r.damageInfo.procCoefficient);}else a.AddTimedBuff(speed,c.Total("Duration",n)*r.damageInfo.procCoefficient);}
}}
