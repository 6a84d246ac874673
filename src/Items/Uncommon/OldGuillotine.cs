/*
 * Gives Old Guillotine two modes chosen by the Rework setting. In rework mode a pre-damage hook
 * raises outgoing damage against low-health targets. Otherwise the per-body stats hook writes the
 * elite-execute health fraction, and it writes 0 whenever the item is absent or rework is on. The
 * stat display converts the amplification setting so tooltips show the same fraction the stats
 * hook applies.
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
using Tweaks.Items.Common;
namespace Tweaks.Items.Uncommon {
internal static class OldGuillotine {
 static UncommonConfig c;
 internal static void Init(){
  c=new UncommonConfig("Old Guillotine","ExecuteLowHealthElite",true);
  c.B("Rework",true,"Deal bonus damage against low-health enemies instead of executing elites.");
  c.Pair("Damage Bonus (%)",50,25,"Extra damage in rework mode. Vanilla: 0%.");
  c.Pair("Damage Threshold (%)",50,0,"Target combined health must be below this percentage. Vanilla: not applicable.");
  c.Pair("Elite Execute Threshold (%)",13,13,"Elite execute amplification in normal mode, converted to a health fraction. Vanilla: 13% per stack.");
  c.Suppress("RoR2.CharacterBody","OnInventoryChanged");
  UncommonItemSupport.Ensure();
  UncommonItemSupport.BeforeDamage+=Damage;
  // The amplification percentage goes through the game's conversion to a normalized health
  // fraction before it is stored on the body.
  UncommonItemSupport.Stats+=b=>{int n=c.Count(b);if(c.Active)CommonItemSupport.Set(b,"executeEliteHealthFraction",n>0&&!c.B("Rework")?Util.ConvertAmplificationPercentageIntoReductionNormalized(c.Total("Elite Execute Threshold (%)",n)):0);};
  c.StatValue=(key,n,value)=>key=="Elite Execute Threshold (%)"?100*Util.ConvertAmplificationPercentageIntoReductionNormalized(value):value;
  // Only one mode's keys are shown. Rework hides the Elite Execute entries, and normal mode shows
  // only those entries.
  c.ShowStat=key=>c.B("Rework")?!key.StartsWith("Elite Execute"):key.StartsWith("Elite Execute");
  c.Text(()=>c.B("Rework")?"Deal "+c.V("Damage Bonus (%)","%","cIsDamage")+" bonus damage to enemies below "+c.V("Damage Threshold (%)","%","cIsHealth")+" health.":"Instantly kill <style=cIsDamage>elite monsters</style> below <style=cIsHealth>"+(100*Util.ConvertAmplificationPercentageIntoReductionNormalized(c.F("Elite Execute Threshold (%)"))).ToString("0.#")+"% health</style>.",()=>c.B("Rework")?"Deal bonus <style=cIsDamage>damage</style> to low-health enemies.":"Instantly kill low-health <style=cIsDamage>elite monsters</style>.");
 }
 static void Damage(HealthComponent target,DamageInfo info){
  CharacterBody a=info.attacker?info.attacker.GetComponent<CharacterBody>():null;int n=c.Count(a);
  // Both sides are fractions. If the totals come to 50 and 50, a target at 40% combined health has
  // its damage multiplied by 1.5, and a target at 60% is untouched.
  if(n>0&&c.B("Rework")&&target.combinedHealth/target.fullCombinedHealth<c.Total("Damage Threshold (%)",n)/100)info.damage*=1+c.Total("Damage Bonus (%)",n)/100;
 }
}}
