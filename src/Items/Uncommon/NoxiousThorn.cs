/*
 * Reconfigures Noxious Thorn by registering its targets, range, copied-stack percentage and
 * trigger chance, rewriting constants inside CharacterBody.TriggerEnemyDebuffs to those settings,
 * and gating that method with a per-kill check. Init must run first because it assigns c, and
 * every lambda reads c later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
internal static class NoxiousThorn {
 static UncommonConfig c;
 internal static void Init(){
  c=new UncommonConfig("Noxious Thorn","TriggerEnemyDebuffs");
  c.Pair("Targets",1,1,"Nearby enemies that receive debuffs from a defeated enemy. Vanilla: 1 per stack.");
  c.Pair("Range",20,5,"Debuff spread range. Vanilla: 20 +5 metres per stack.");
  c.N("Debuff Stacks Copied (%)",33,"Percentage of each debuff's stacks copied, rounded up. Vanilla: 33%.",0,100000);
  c.N("Trigger Chance (%)",100,"Chance on kill to spread debuffs. Vanilla: 100%.",0,100000);
  // The setting is divided by 100 so the replaced 0.33 constant stays a fraction, for example 50
  // becomes 0.5.
  c.Literal("RoR2.CharacterBody","TriggerEnemyDebuffs",.33f,()=>c.F("Debuff Stacks Copied (%)")/100,null);
  c.Literal("RoR2.CharacterBody","TriggerEnemyDebuffs",20,()=>c.F("Range"),null);
  c.Literal("RoR2.CharacterBody","TriggerEnemyDebuffs",5,()=>c.F("Range Per Stack"),null);
  if(c.Enabled.Value)UncommonItemSupport.Patch(typeof(CharacterBody),"TriggerEnemyDebuffs",typeof(NoxiousThorn),"Trigger");
  NoxiousSupport.Register(c);
  c.Text(()=>"Killing an enemy spreads "+c.V("Debuff Stacks Copied (%)","%","cIsUtility")+" of its debuff stacks to "+c.V("Targets","","cIsUtility")+" enemies within "+c.V("Range","m","cIsUtility")+".",()=>"Killing enemies <style=cIsUtility>spreads their debuffs</style> to nearby enemies.");
 }
 /// <summary>
 /// Harmony-style bool prefix on the body being killed. While the tweak is inactive it returns true
 /// and the native spread runs unchanged. Otherwise the spread runs only if the holder's stack
 /// count gives a positive target total and the chance roll succeeds.
 /// </summary>
 static bool Trigger(CharacterBody __instance)=>!c.Active||c.Total("Targets",c.Count(__instance))>0&&UncommonItemSupport.Roll(c.F("Trigger Chance (%)"),__instance);
}}
