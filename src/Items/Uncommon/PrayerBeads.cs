/*
 * Retunes Prayer Beads through three routes. A patch on CharacterMaster.TrackBeadExperience scales
 * the experience the beads absorb. Constant replacements change the stored-stat fractions in
 * CharacterBody methods whose names contain CalculateAppliedBeadStats. An onLoad handler rewrites
 * the item's tags once the item definitions exist. The native 0.25 and 0.025 experience constants
 * are replaced with 0, so the stacking and per-consumed-level factors come from Experience
 * instead.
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
internal static class PrayerBeads {
 static UncommonConfig c;
 internal static void Init(){
  c=new UncommonConfig("Prayer Beads","ExtraStatsOnLevelUp",true);
  c.N("Experience Modifier Per Stack (%)",25,"Extra bead experience per additional stack. Vanilla: 25%.");
  c.Pair("Stats Stored (%)",20,10,"Percentage of level-up health, shield, regeneration and damage stored. Vanilla: 20 +5 per stack.");
  c.N("Experience Reduction Per Consumed Buff (%)",0,"Experience reduction for each previously consumed bead level. Vanilla: 2.5%.",0,100);
  c.B("Prioritize At Printers",false,"Consume Prayer Beads before other eligible green items when a printer would otherwise pick randomly. Vanilla: false.");
  if(c.Enabled.Value){UncommonItemSupport.Patch(typeof(CharacterMaster),"TrackBeadExperience",typeof(PrayerBeads),"Experience");}
  c.Literal("RoR2.CharacterMaster","TrackBeadExperience",.25f,()=>0f,null);
  c.Literal("RoR2.CharacterMaster","TrackBeadExperience",.025f,()=>0f,null);
RoR2Application.onLoad+=()=>{
 if(!c.Enabled.Value||!c.Item)return;
 // Removing AIBlacklist lets AI-controlled holders receive the item. PriorityScrap is added or
 // removed so the printer setting applies in both directions.
 var t=new List<ItemTag>(c.Item.tags);t.Remove(ItemTag.AIBlacklist);
 if(c.B("Prioritize At Printers")){if(!t.Contains(ItemTag.PriorityScrap))t.Add(ItemTag.PriorityScrap);}else t.Remove(ItemTag.PriorityScrap);
 c.Item.tags=t.ToArray();
};
  // The substring match catches every non-public instance method with that name fragment. Each one
  // gets 0.2 and 0.05 replaced by the configured base and per-stack percentages over 100.
  if(c.Enabled.Value)foreach(MethodInfo m in typeof(CharacterBody).GetMethods(BindingFlags.Instance|BindingFlags.NonPublic))if(m.Name.Contains("CalculateAppliedBeadStats")){UncommonNative.AddLiteral(c,"RoR2.CharacterBody",m.Name,.2f,()=>c.F("Stats Stored (%)")/100);UncommonNative.AddLiteral(c,"RoR2.CharacterBody",m.Name,.05f,()=>c.F("Stats Stored (%) Per Stack")/100);}
  c.Text(()=>"Absorb experience to store "+c.V("Stats Stored (%)","%","cIsUtility")+" of level-up stats. Gain all stored <style=cIsHealth>health and regeneration</style> and <style=cIsDamage>damage</style> when the beads are removed.",()=>"Store <style=cIsUtility>stats</style> as you gain experience. Removing the beads grants the stored stats.");
 }
 /// <summary>
 /// Example: 3 stacks at 25% per stack gives m = 1.5, and 4 consumed bead levels at 2.5% each lower
 /// it to 1.4. m never falls below 0.2, and the product is capped at ulong.MaxValue before the cast
 /// back.
 /// </summary>
 static void Experience(CharacterMaster __instance,ref ulong amount){if(!c.Active||!__instance.inventory)return;int n=__instance.inventory.GetItemCountEffective(c.Item);if(n<=0)return;float m=1+c.F("Experience Modifier Per Stack (%)")*(n-1)/100;int k=(int)ReflectionTools.Field(typeof(CharacterMaster),"numberOfBeadStatsGained_XPGainNerf").GetValue(__instance);m=Mathf.Max(.2f,m-k*c.F("Experience Reduction Per Consumed Buff (%)")/100);amount=(ulong)Math.Min(ulong.MaxValue,(double)amount*m);}
}}
