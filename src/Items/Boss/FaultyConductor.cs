/*
 * Retunes the drone energizing-pulse item through config-driven overrides. In
 * DroneShockDamageBodyBehavior it overrides the field values for pulse interval, per-stack
 * interval factor, radius and buff duration. It also overrides the buff duration in
 * ShockDamageAuraOrb. Two 0.3 literals in CharacterBody.RecalculateStats are replaced, so the
 * energized buff's movement and attack speed follow the config. Every override is a lambda, so it
 * reads the current setting rather than a value captured during Init.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
namespace Tweaks.Items.Boss {
internal static class FaultyConductor {
 internal static void Init(){
  Tweaks.Items.Uncommon.UncommonConfig c=BossItemSupport.Config("Faulty Conductor","ShockDamageAura",false);
  c.N("Pulse Interval (Seconds)",15,"Seconds between pulses. Vanilla: 15, with 20% shorter intervals per stack.",0.01f);
  c.N("Pulse Interval Reduction Per Stack (%)",20,"Interval reduction for each additional stack. Vanilla: 20%.");
  c.N("Pulse Radius (Metres)",45,"Radius of the energizing pulse. Vanilla: 45 metres.");
  c.N("Buff Duration (Seconds)",7,"Duration of the energized buff. Vanilla: 7 seconds.");
  c.N("Attack Speed Bonus (%)",30,"Attack speed granted by the energized buff. Vanilla: 30%.");
  c.N("Movement Speed Bonus (%)",30,"Movement speed granted by the energized buff. Vanilla: 30%.");
  c.Field("RoR2.Items.DroneShockDamageBodyBehavior","get_duration","durationBase",()=>c.F("Pulse Interval (Seconds)"));
  // The percentage is turned into a factor: the default 20 gives 0.8, 0 gives 1 and 100 gives 0.
  c.Field("RoR2.Items.DroneShockDamageBodyBehavior","get_duration","durationStack",()=>1-c.F("Pulse Interval Reduction Per Stack (%)")/100f);
  c.Field("RoR2.Items.DroneShockDamageBodyBehavior","TriggerEnergize","radius",()=>c.F("Pulse Radius (Metres)"));
  c.Field("RoR2.Items.DroneShockDamageBodyBehavior","TriggerEnergize","buffDuration",()=>c.F("Buff Duration (Seconds)"));
  c.Field("RoR2.Orbs.ShockDamageAuraOrb","OnArrival","buffDuration",()=>c.F("Buff Duration (Seconds)"));
  // Both speed bonuses target the same 0.3 literal under the ShockDamageEnergized context, and the
  // index (0, then 1) picks which occurrence each call replaces. The value is divided by 100, so
  // the default 30 reproduces 0.3.
  c.Literal("RoR2.CharacterBody","RecalculateStats",0.3f,()=>c.F("Movement Speed Bonus (%)")/100f,"ShockDamageEnergized",0,100);
  c.Literal("RoR2.CharacterBody","RecalculateStats",0.3f,()=>c.F("Attack Speed Bonus (%)")/100f,"ShockDamageEnergized",1,130);
  c.Text(()=>"Periodically energize nearby allies, increasing their <style=cIsUtility>attack speed</style> by "+c.V("Attack Speed Bonus (%)","%","cIsUtility")+" and <style=cIsUtility>movement speed</style> by "+c.V("Movement Speed Bonus (%)","%","cIsUtility")+".",()=>"Periodically energize nearby allies.");
 }
}}
