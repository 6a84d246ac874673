/*
 * Rebalances Will-o'-the-wisp's on-kill explosion. Damage, radius, delay and proc coefficient
 * become settings; they are written into GlobalEventManager.OnCharacterDeath and a DelayBlast
 * FixedUpdate hook, and the item text follows them.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Common;
using UnityEngine;

namespace Tweaks.Items.Uncommon {
internal static class WillOTheWisp {
 static UncommonConfig c;
 /// <summary>
 /// The damage literal 3.5 is replaced by the total damage percentage divided by 100*(1+0.8 per
 /// extra stack): a total of 350 at one stack gives 3.5, and at two stacks the divisor is 180.
 /// Radius and maxTimer come from the settings, and the hook is patched only when enabled.
 /// </summary>
 internal static void Init(){UncommonItemSupport.Ensure();c=new UncommonConfig("Will-o'-the-wisp","ExplodeOnDeath",true,"02 Uncommon");c.Pair("Damage (%)",350,280,"Explosion base damage. Vanilla: 350% +280% per stack.",0);c.Pair("Radius",12,2.4f,"Explosion radius in metres. Vanilla: 12 +2.4 per stack.",0);c.Pair("Proc Coefficient",0,0,"Explosion proc coefficient. Vanilla: 1.",0);c.N("Explosion Delay",.5f,"Seconds before the explosion. Vanilla: 0.5.",0,100000);c.Literal(typeof(GlobalEventManager).FullName,"OnCharacterDeath",3.5f,()=>{int s=c.Count(UncommonNative.Source);return c.Total("Damage (%)",s)/(100*(1+.8f*Math.Max(0,s-1)));},"ExplodeOnDeath",0,100);c.Assign(typeof(GlobalEventManager).FullName,"OnCharacterDeath","radius",()=>c.Total("Radius",c.Count(UncommonNative.Source)),"ExplodeOnDeath");c.Assign(typeof(GlobalEventManager).FullName,"OnCharacterDeath","maxTimer",()=>c.F("Explosion Delay"),"ExplodeOnDeath");if(c.Enabled.Value)UncommonItemSupport.Patch(typeof(DelayBlast),"FixedUpdate",typeof(WillOTheWisp),"Blast");c.Text(()=>"On killing an enemy, spawn a <style=cIsDamage>lava pillar</style> in a "+c.V("Radius","m","cIsUtility")+" radius for "+c.V("Damage (%)","%","cIsDamage")+" base damage.",()=>"Detonate enemies on kill.");}
 /// <summary>
 /// Only delay blasts whose name starts with WilloWispDelay are changed. The proc coefficient is
 /// set from the attacker's stack count, and blasts whose attacker holds none keep their own.
 /// </summary>
 static void Blast(DelayBlast __instance){if(!__instance.name.StartsWith("WilloWispDelay"))return;int n=c.Count(__instance.attacker?__instance.attacker.GetComponent<CharacterBody>():null);if(n>0)__instance.procCoefficient=c.Total("Proc Coefficient",n);}
}
}
