/*
 * Makes the Radar Scanner configurable. Init binds a startup enable switch and a cooldown; if the
 * switch is off, nothing else is registered. When it is on, the load callback reads the scanner
 * prefab, binds reveal settings defaulting to its values, applies the cooldown, sets the
 * description and patches ChestRevealer.FixedUpdate. That prefix writes the current settings onto
 * each scanner clone on every physics step, so changes reach scanners already in the world.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using RoR2;
using static Config.ConfigManager;
using HarmonyLib;
using static RaldaLio.ReflectionTools;
using Tweaks.Survivors;
namespace Tweaks.Items.Equipment{
internal static class RadarScanner{
 const string Section="Items - Equipment - Radar Scanner";
 /// <summary>
 /// originalCooldown holds the equipment cooldown as read at load, so the override can be undone.
 /// lifetime stays null when the prefab has no DestroyOnTimer.
 /// </summary>
 static ConfigEntry<bool> enabled; static ConfigEntry<float> cooldown,radius,speed,reveal,interval,lifetime,visual; static float originalCooldown; static GameObject prefab;
 internal static void Init(){
  enabled=Config.ConfigManager.BindStartupBool(Section,"Enabled",true,"Enable configurable Radar Scanner. Restart to apply.");
  cooldown=Number("Cooldown",20f,"Base equipment cooldown in seconds. Vanilla: 45.",.01f);
  if(!enabled.Value)return;RoR2Application.onLoad+=Load;}
 /// <summary>
 /// Each value is limited to the range from min to 100000.
 /// </summary>
 static ConfigEntry<float> Number(string key,float value,string description,float min=0)=>Config.ConfigManager.Bind(Section,key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,100000)));
 static void Load(){
  prefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/ChestScanner");
  // A missing prefab or revealer stops loading with an exception, because every later default is
  // read from them.
  if(!prefab)throw new InvalidOperationException("Radar Scanner prefab unavailable.");
  var r=prefab.GetComponent<ChestRevealer>();if(!r)throw new InvalidOperationException("Radar Scanner has no ChestRevealer.");
  radius=Number("Scan Radius",r.radius,"Maximum reveal radius in metres. Default read from the vanilla scanner prefab.");
  speed=Number("Pulse Travel Speed",r.pulseTravelSpeed,"Reveal wave travel speed in metres per second. Vanilla: 10.",.01f);
  reveal=Number("Reveal Duration",r.revealDuration,"How long each revealed marker remains visible, in seconds. Vanilla: 10.");
  interval=Number("Pulse Interval",r.pulseInterval,"Seconds between repeated reveal pulses. Vanilla: 1.",.02f);
  visual=Number("Pulse Effect Scale",r.pulseEffectScale,"Visual pulse scale multiplier. Vanilla: 1.");
  var timer=prefab.GetComponent<DestroyOnTimer>();if(timer)lifetime=Number("Scanner Duration",timer.duration,"Lifetime of the scanner in seconds. Default read from the vanilla prefab.",0.02f);
  // The original is captured before the first ApplyCooldown overwrites it, and the handler
  // reapplies the cooldown on each settings change.
  originalCooldown=RoR2Content.Equipment.Scanner.cooldown;ApplyCooldown();Config.ConfigManager.EffectiveSettingsChanged+=ApplyCooldown;
  SurvivorSettings.SetText("EQUIPMENT_SCANNER_DESC",()=>"<style=cIsUtility>Reveal</style> all interactables within <style=cIsUtility>"+Config.ConfigManager.Get<float>(radius)+"m</style> for <style=cIsUtility>"+Config.ConfigManager.Get<float>(reveal)+" seconds</style>.");
  var h=new Harmony("quameTia.sybeVia.RadarScanner");
  h.Patch(Method(typeof(ChestRevealer),"FixedUpdate"),prefix:new HarmonyMethod(typeof(RadarScanner),nameof(BeforeStart)));}
 static void ApplyCooldown()=>RoR2Content.Equipment.Scanner.cooldown=Config.ConfigManager.Get<bool>(enabled)?Config.ConfigManager.Get<float>(cooldown):originalCooldown;
 static void BeforeStart(ChestRevealer __instance){
  // Only clones of the scanner prefab are changed, matched by the "(Clone)" suffix Unity gives
  // instantiated objects.
  if(!Config.ConfigManager.Get<bool>(enabled)||!prefab||__instance.gameObject.name!=prefab.name+"(Clone)")return;
  __instance.Networkradius=Config.ConfigManager.Get<float>(radius);__instance.pulseTravelSpeed=Config.ConfigManager.Get<float>(speed);
  __instance.revealDuration=Config.ConfigManager.Get<float>(reveal);__instance.pulseInterval=Config.ConfigManager.Get<float>(interval);
  __instance.pulseEffectScale=Config.ConfigManager.Get<float>(visual);var d=__instance.GetComponent<DestroyOnTimer>();
  // Lifetime is applied only when both the component and the setting exist.
  if(d&&lifetime!=null)d.duration=Config.ConfigManager.Get<float>(lifetime);}}
}
