/*
 * Configures the sprint-wisp item by overriding values in SprintWispBodyBehavior: per-wisp damage
 * coefficient and search radius in Fire, fire rate in FixedUpdate, and the proc coefficient
 * assigned in Fire. Damage and proc use the stack count of UncommonNative.Body.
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
internal static class LittleDisciple {
 internal static Tweaks.Items.Uncommon.UncommonConfig c;
 internal static void Init(){
  c=BossItemSupport.Config("Little Disciple","SprintWisp",true);
  c.Pair("Damage (%)",300,300,"Damage per wisp. Vanilla: 300% +300% per stack.");
  c.Pair("Proc Coefficient",0,0,"Outgoing proc coefficient. Vanilla: 1.");
  c.N("Search Radius",40,"Targeting range in metres. Vanilla: 40.");
  c.N("Fire Rate At 7 Movement Speed",.6f,"Wisps per second at 7 movement speed. Scales with current speed. Vanilla: 0.6.");
  // Divides the configured total by 100 and by the stack count, with a minimum of 1. If Total
  // yields 600 for two stacks, the field becomes 600 / (100 × 2) = 3.
  c.Field("RoR2.Items.SprintWispBodyBehavior","Fire","damageCoefficient",()=>c.Total("Damage (%)",c.Count(Tweaks.Items.Uncommon.UncommonNative.Body))/(100*Mathf.Max(1,c.Count(Tweaks.Items.Uncommon.UncommonNative.Body))));
  c.Field("RoR2.Items.SprintWispBodyBehavior","Fire","searchRadius",()=>c.F("Search Radius"));
  // Stored per unit of movement speed: 0.6 / 7 ≈ 0.0857, so the setting equals the wisp rate at a
  // speed of 7.
  c.Field("RoR2.Items.SprintWispBodyBehavior","FixedUpdate","fireRate",()=>c.F("Fire Rate At 7 Movement Speed")/7);
  c.Assign("RoR2.Items.SprintWispBodyBehavior","Fire","procCoefficient",()=>c.Total("Proc Coefficient",c.Count(Tweaks.Items.Uncommon.UncommonNative.Body)));
  c.Text(()=>"Fire <style=cIsDamage>tracking wisps</style> while sprinting, dealing "+c.V("Damage (%)","%","cIsDamage")+" damage. Fire rate increases with movement speed.",()=>"Fire tracking wisps while sprinting.");
 }
}}
