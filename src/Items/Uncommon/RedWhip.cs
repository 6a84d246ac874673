/*
 * Gives Red Whip a constant movement speed bonus through the stats hook, rescales the native
 * out-of-combat bonus from the configured percentage, and replaces the out-of-combat delay
 * constant.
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
internal static class RedWhip {
 static UncommonConfig c;
 internal static void Init(){
  c=new UncommonConfig("Red Whip","SprintOutOfCombat",true);
  c.Pair("Movement Speed (%)",10,0,"Unconditional movement speed. Vanilla: 0%.");c.Pair("Out Of Combat Speed (%)",30,30,"Additional movement speed out of combat. Vanilla: 30% per stack.");
  c.N("Out Of Combat Delay",5,"Seconds without using a combat skill. Vanilla: 5.");
  c.NativeCount("RoR2.CharacterBody","RecalculateStats",.3f,"Out Of Combat Speed (%)",100);
  // The delay constant is shared by every body, so only holders get the configured delay, and
  // everyone else keeps the native 5 seconds.
  c.Literal("RoR2.CharacterBody","UpdateOutOfCombatAndDanger",5,()=>c.Count(UncommonNative.Body)>0?c.F("Out Of Combat Delay"):5,null);
  // Unlike the other stats hooks, this one does not check the count first, so Total is also called
  // with 0 for bodies without the item.
  UncommonItemSupport.Ensure();UncommonItemSupport.Stats+=b=>UncommonItemSupport.Scale(b,"moveSpeed",c.Total("Movement Speed (%)",c.Count(b)));
  c.Text(()=>"Increase <style=cIsUtility>movement speed</style> by "+c.V("Movement Speed (%)","%","cIsUtility")+". After "+c.V("Out Of Combat Delay","s","cIsUtility")+" out of combat, gain an additional "+c.V("Out Of Combat Speed (%)","%","cIsUtility")+" movement speed.",()=>"Move faster, with <style=cIsUtility>additional speed out of combat</style>.");
 }
}}
