/*
 * Replaces the built-in PhasingBodyBehavior update for Old War Stealthkit with its own activation.
 * In rework mode, a hit taken rolls a chance that grows with the hit's size. In normal mode, a
 * per-tick check fires below a health threshold. Both paths call Activate, which applies cloak, a
 * custom haste buff and a cooldown buff whose presence blocks further activations. The stats hook
 * turns the haste buff into movement speed, and the stat display reports the stacked cooldown
 * rather than the raw setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using RaldaLio;
using R2API;
using BepInEx;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace Tweaks.Items.Uncommon {
internal static class OldWarStealthkit {
 /// <summary>
 /// haste carries the speed bonus read by the stats hook, and cooldown is the activation lock. Both
 /// are created in Init.
 /// </summary>
 static UncommonConfig c;static BuffDef haste,cooldown;
 internal static void Init(){
  c=new UncommonConfig("Old War Stealthkit","Phasing",true);
  c.B("Rework",true,"Trigger on taking damage with a chance that grows with the hit size, instead of automatically at low health.");
  c.Pair("Trigger Chance (%)",5,0,"Base chance after taking damage in rework mode. Vanilla: automatic at low health.");
  c.N("Guaranteed Hit Size (%)",70,"A hit dealing this percentage of maximum combined health guarantees activation. Chance scales linearly up to this size.",0,100);
  c.N("Guaranteed Hit Size (%) Per Stack",0,"Change to the guaranteed-hit threshold per additional item. Negative values lower the threshold.",-100,100);
  c.N("Cooldown",10,"Recharge seconds after activation. Vanilla: 30.");
  c.N("Cooldown Reduction Per Stack (%)",50,"Multiplicative cooldown reduction per extra item. Vanilla: 50%.",0,100);
  c.Pair("Duration",5,0,"Invisibility and speed duration. Vanilla: 5 seconds.");
  c.Pair("Movement Speed (%)",40,0,"Speed during invisibility. Vanilla: 40%.");
  c.N("Low Health Threshold (%)",25,"Normal-mode activation threshold. Vanilla: 25%.",0,100);
  if(c.Enabled.Value)UncommonItemSupport.Patch(typeof(CharacterBody).Assembly.GetType("RoR2.Items.PhasingBodyBehavior",true),"FixedUpdate",typeof(OldWarStealthkit),"Native");
  haste=UncommonItemSupport.Buff("Stealthkit Haste",false,()=>RoR2Content.Buffs.CloakSpeed,()=>"Increased <style=cIsUtility>movement speed</style> while cloaked.");
  // canStack is false, so adding the cooldown again does not pile up stacks.
  cooldown=UncommonItemSupport.Buff("Stealthkit Cooldown",false,()=>RoR2Content.Buffs.CloakSpeed,()=>"Old War Stealthkit is recharging.");cooldown.canStack=false;
  UncommonItemSupport.Ensure();UncommonItemSupport.Hit+=Hit;UncommonItemSupport.Tick+=Tick;
  UncommonItemSupport.Stats+=b=>{int n=c.Count(b);if(n>0&&b.HasBuff(haste)){UncommonItemSupport.Scale(b,"moveSpeed",c.Total("Movement Speed (%)",n));}};
  c.StatValue=(key,n,value)=>key=="Cooldown"?UncommonCalculations.StackCooldown(c.F("Cooldown"),c.F("Cooldown Reduction Per Stack (%)"),n):key=="Guaranteed Hit Size (%)"?Mathf.Max(0,value):value;
  c.ShowStat=key=>c.B("Rework")?!key.StartsWith("Low Health Threshold"):!key.StartsWith("Trigger Chance")&&!key.StartsWith("Guaranteed Hit Size");
  c.Text(()=>c.B("Rework")?"Taking damage has a "+c.V("Trigger Chance (%)","%","cIsUtility")+" chance to <style=cIsUtility>cloak</style> you for "+c.V("Duration","s","cIsUtility")+" and increase movement speed by "+c.V("Movement Speed (%)","%","cIsUtility")+". Larger hits increase the chance, guaranteed at "+c.V("Guaranteed Hit Size (%)","%","cIsHealth")+" of maximum health. Recharges in "+c.V("Cooldown","s","cIsUtility")+" <style=cStack>(-"+c.F("Cooldown Reduction Per Stack (%)")+"% per stack)</style>.":"Falling below "+c.V("Low Health Threshold (%)","%","cIsHealth")+" health cloaks you and increases movement speed for "+c.V("Duration","s","cIsUtility")+". Recharges in "+c.V("Cooldown","s","cIsUtility")+".",()=>c.B("Rework")?"Taking damage can <style=cIsUtility>cloak</style> you and increase movement speed. Larger hits are more likely to trigger it.":"Cloak and move faster at <style=cIsHealth>low health</style>.");
 }
 /// <summary>
 /// Bool prefix on FixedUpdate. It returns false while the tweak is active so the native low-health
 /// trigger does not also fire.
 /// </summary>
 static bool Native()=>!c.Active;
 /// <summary>
 /// The cooldown check comes first so an active cloak is not refreshed. The lock duration is
 /// clamped to at least 0.01 seconds, so a zero or negative computed cooldown still applies the
 /// buff.
 /// </summary>
 static void Activate(CharacterBody b,int n){if(b.HasBuff(cooldown))return;b.AddTimedBuff(RoR2Content.Buffs.Cloak,c.Total("Duration",n));b.AddTimedBuff(haste,c.Total("Duration",n));b.AddTimedBuff(cooldown,Mathf.Max(.01f,UncommonCalculations.StackCooldown(c.F("Cooldown"),c.F("Cooldown Reduction Per Stack (%)"),n)));}
 /// <summary>
 /// f is the hit as a fraction of full combined health, with the divisor held at 1 or more. g is
 /// the guaranteed size as a fraction, kept above zero even for 0 or negative settings. Example: a
 /// 35-point hit on 100 health with the default 70% gives f 0.35 and g 0.7. Dead victims and
 /// holders on cooldown are skipped before any roll.
 /// </summary>
 static void Hit(DamageReport r){CharacterBody a=r.victimBody;int n=c.Count(a);if(n<=0||!c.B("Rework")||a.HasBuff(cooldown)||!a.healthComponent.alive)return;float f=r.damageDealt/Mathf.Max(1,a.healthComponent.fullCombinedHealth),g=Mathf.Max(.0001f,c.Total("Guaranteed Hit Size (%)",n)/100),h=UncommonCalculations.StealthChance(c.Total("Trigger Chance (%)",n),f,g);if(UncommonItemSupport.Roll(h,a))Activate(a,n);}
 /// <summary>
 /// Runs each tick, but Activate returns early while cooldown is present, so a body that stays low
 /// reactivates only after each cooldown ends. The comparison is inclusive, so exactly 25% health
 /// triggers it.
 /// </summary>
 static void Tick(CharacterBody b){int n=c.Count(b);if(n>0&&!c.B("Rework")&&b.healthComponent.alive&&b.healthComponent.combinedHealth/b.healthComponent.fullCombinedHealth<=c.F("Low Health Threshold (%)")/100)Activate(b,n);}
}}
