/*
 * Reworks the chain-lightning item. Native constants in hit processing are replaced with per-stack
 * config values, and each Ukulele lightning orb gets its range and bounce count set when it
 * begins.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using R2API;
using Config;
using Tweaks.Items.Common;
using Tweaks.ModCompatibility;
using UnityEngine;
using Object=UnityEngine.Object;

namespace Tweaks.Items.Uncommon;
static class Ukulele{
 static UncommonConfig c;
 internal static void Init(){c=new("Ukulele","ChainLightning",false);c.Pair("Damage (%)",80,0,"Lightning total damage. Vanilla: 80%.");c.Pair("Trigger Chance (%)",25,0,"Chance on hit. Vanilla: 25%.");c.Pair("Targets",3,2,"Maximum lightning targets. Vanilla: 3 +2 per stack.");c.Pair("Range",20,2,"Bounce range in metres. Vanilla: 20 +2 per stack.");c.Pair("Proc Coefficient",.2f,0,"Lightning proc coefficient. Vanilla: 0.2.");
  // Each Literal swaps a native constant for a value computed from the hitting body's stack count.
  // Damage is divided by 100 because the native value is a fraction: 80% becomes 0.8.
  c.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",25,()=>c.Total("Trigger Chance (%)",c.Count(UncommonNative.Body)),"ChainLightning",0,40);
  c.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",.8f,()=>c.Total("Damage (%)",c.Count(UncommonNative.Body))/100,"ChainLightning",0,100);
  c.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",.2f,()=>c.Total("Proc Coefficient",c.Count(UncommonNative.Body)),"ChainLightning",0,150);
  if(c.Enabled.Value)UncommonItemSupport.Patch(typeof(LightningOrb),nameof(LightningOrb.Begin),typeof(Ukulele),"Orb",null);
  c.Text(()=>$"{c.V("Trigger Chance (%)","%")} chance on hit to fire <style=cIsDamage>chain lightning</style> for {c.V("Damage (%)","%")} TOTAL damage, striking up to {c.V("Targets","","cIsUtility")} enemies within {c.V("Range","m","cIsUtility")}.",()=>"Chance on hit to fire <style=cIsDamage>chain lightning</style>.");}
 static void Orb(LightningOrb __instance){var o=__instance;if(o.lightningType!=LightningOrb.LightningType.Ukulele)return;var attacker=o.attacker?o.attacker.GetComponent<CharacterBody>():null;int n=c.Count(attacker);
  // Range is set on every orb, but bounces only when nothing has been bounced yet, so later hops
  // don't reset the chain. The first target is not a bounce: 3 targets give 2 bounces.
  if(n>0){o.range=c.Total("Range",n);if(o.bouncedObjects!=null&&o.bouncedObjects.Count==0)o.bouncesRemaining=Mathf.Max(0,Mathf.FloorToInt(c.Total("Targets",n))-1);}}
}
