/*
 * Retunes Razorwire inside HealthComponent.TakeDamageProcess. Constant replacements near the
 * thorns field set damage, proc coefficient and radius. A transpiler routes the native target
 * count through TargetCount, which also applies the trigger chance. Both read the stack count from
 * UncommonNative.Body.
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
internal static class Razorwire {
 static UncommonConfig c;
 internal static void Init(){
  c=new UncommonConfig("Razorwire","Thorns",true);
  c.Pair("Damage (%)",160,40,"Damage per retaliatory razor. Vanilla: 160%, no damage stacking.");
  c.Pair("Targets",5,2,"Maximum targets per trigger. Vanilla: 5 +2 per stack.");
  c.Pair("Radius",25,10,"Search radius in metres. Vanilla: 25 +10 per stack.");
  c.Pair("Proc Coefficient",0,0,"Outgoing razor proc coefficient. Vanilla: 0.5.");
  c.Pair("Trigger Chance (%)",100,0,"Chance after taking damage. Vanilla: 100%.");
  c.Literal("RoR2.HealthComponent","TakeDamageProcess",1.6f,()=>c.Total("Damage (%)",c.Count(UncommonNative.Body))/100,"thorns",0,100);
  c.Literal("RoR2.HealthComponent","TakeDamageProcess",.5f,()=>c.Total("Proc Coefficient",c.Count(UncommonNative.Body)),"thorns",0,350);
  c.Literal("RoR2.HealthComponent","TakeDamageProcess",25,()=>c.F("Radius"),"thorns",0,100);
  c.Literal("RoR2.HealthComponent","TakeDamageProcess",10,()=>c.F("Radius Per Stack"),"thorns",0,100);
  if(c.Enabled.Value)UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(HealthComponent),"TakeDamageProcess"),transpiler:new HarmonyMethod(typeof(Razorwire),"Targets"));
  c.Text(()=>"Taking damage fires <style=cIsDamage>razors</style> at up to "+c.V("Targets","","cIsUtility")+" enemies within "+c.V("Radius","m","cIsUtility")+" for "+c.V("Damage (%)","%","cIsDamage")+" damage.",()=>"Taking damage fires <style=cIsDamage>razors</style> at nearby enemies.");
 }
 /// <summary>
 /// While inactive, the native count passes through. While active, a failed roll returns 0 so no
 /// razors fire, and otherwise the configured total is floored, so 6.9 becomes 6.
 /// </summary>
 static int TargetCount(int native)=>c.Active?UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",c.Count(UncommonNative.Body)),UncommonNative.Body)?Mathf.FloorToInt(c.Total("Targets",c.Count(UncommonNative.Body))):0:native;
 /// <summary>
 /// Finds the first instruction whose operand is a field named thorns, then scans up to 12
 /// instructions ahead for an add and inserts a call after it. The summed native count becomes
 /// TargetCount's argument, and its return value replaces that count on the stack. If there is no
 /// thorns reference, or no add within that window after the first one, patching throws rather than
 /// applying part of the change.
 /// </summary>
 static IEnumerable<CodeInstruction> Targets(IEnumerable<CodeInstruction> input){List<CodeInstruction> list=new List<CodeInstruction>(input);for(int i=0;i<list.Count;i++){FieldInfo f=list[i].operand as FieldInfo;if(f!=null&&f.Name=="thorns"){for(int j=i;j<Math.Min(i+12,list.Count);j++)if(list[j].opcode==OpCodes.Add){list.Insert(j+1,new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(Razorwire),nameof(TargetCount))));return list;}break;}}throw new InvalidOperationException("Razorwire target-count anchor missing.");}
}}
