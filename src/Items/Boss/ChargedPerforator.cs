/*
 * Configures the lightning-strike-on-hit item and wires its settings into
 * GlobalEventManager.ProcessHitEnemy. The trigger chance replaces a numeric literal there, and the
 * outgoing proc coefficient is reassigned. The damage pair is tied to a native item count. Each
 * value is computed from the stack count of UncommonNative.Body.
 */
using System;
using HarmonyLib;
using RoR2;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
namespace Tweaks.Items.Boss {
internal static class ChargedPerforator {
 internal static Tweaks.Items.Uncommon.UncommonConfig c;
 internal static void Init(){
  c=BossItemSupport.Config("Charged Perforator","LightningStrikeOnHit",true);
  c.Pair("Trigger Chance (%)",10,0,"Chance on hit, scaled by incoming proc coefficient. Vanilla: 10%.");
  c.Pair("Damage (%)",500,500,"TOTAL damage per strike. Vanilla: 500% +500% per stack.");
  c.Pair("Proc Coefficient",0,0,"Outgoing proc coefficient. Vanilla: 1.");c.NativeCount("RoR2.GlobalEventManager","ProcessHitEnemy",5,"Damage (%)",100);
  // The lambda is evaluated when the value is needed, not once at startup, so later config edits
  // and stack changes both carry through.
  c.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",10,()=>c.Total("Trigger Chance (%)",c.Count(Tweaks.Items.Uncommon.UncommonNative.Body)),"LightningStrikeOnHit",0,55);
  c.Assign("RoR2.GlobalEventManager","ProcessHitEnemy","procCoefficient",()=>c.Total("Proc Coefficient",c.Count(Tweaks.Items.Uncommon.UncommonNative.Body)),"LightningStrikeOnHit");
  c.Text(()=>c.V("Trigger Chance (%)","%","cIsDamage")+" chance on hit to call down a lightning strike, dealing "+c.V("Damage (%)","%","cIsDamage")+" TOTAL damage.",()=>"Chance on hit to call down a lightning strike.");
 }
}}
