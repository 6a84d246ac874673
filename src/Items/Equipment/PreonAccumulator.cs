/*
 * Configures the preon equipment. Damage, proc, lightning and charge settings are registered at
 * init. Radius and lightning targeting settings are added at load, with defaults read from the
 * BeamSphere projectile prefab. A patch on ProjectileController.Start copies the current values
 * onto each BeamSphere projectile as it starts. Charge time also drives the slot's subcooldown,
 * and the description is built from the live values.
 */
using System;
using System.Linq;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Tweaks.Survivors;
using static RaldaLio.ReflectionTools;
using static Config.ConfigManager;
namespace Tweaks.Items.Equipment {
internal static class PreonAccumulator{private static EquipmentConfig c;internal static void Init(){c=new EquipmentConfig("Preon Accumulator","BFG",true,120);
c.N("Damage (%)",8000,"Explosion damage. Native effective damage: 8000%.");
c.N("Proc Coefficient",2,"Explosion proc coefficient. Vanilla: 2.");
c.N("Lightning Interval",0.25f,"Seconds between lightning bolts. Vanilla: 0.1.",0.01f);
c.N("Lightning Damage (%)",300,"Damage per lightning bolt. Native effective damage: 1200%.");
c.N("Lightning Proc Coefficient",0.5f,"Proc coefficient per lightning bolt. Vanilla: 0.1.");
c.N("Charge Time",2,"Seconds before launching the projectile. Vanilla: 2.",0.01f);
// The native charge time of 2 seconds inside FireBfg is exposed through the Charge Time key.
c.Literal("FireBfg",2,"Charge Time",1);
// The subcooldown follows charge time plus 0.2 seconds, so the default 2 gives 2.2.
c.Values.Assign("RoR2.EquipmentSlot","FireBfg","subcooldownTimer",()=>c.F("Charge Time")+0.2f);
// These keys exist only after this callback has run and found the matching components, which is
// why Start checks for Explosion Radius before touching anything.
RoR2Application.onLoad+=()=>{var fx=LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/BeamSphere");if(!fx)return;var e=fx.GetComponent<ProjectileExplosion>();var l=fx.GetComponent<ProjectileProximityBeamController>();
if(e)c.N("Explosion Radius",e.blastRadius,"Explosion radius in metres. Default read from native projectile.");
if(l){c.N("Lightning Range",l.attackRange,"Lightning search radius in metres. Default read from native projectile.");
c.N("Lightning Targets Per Interval",l.attackFireCount,"Bolts fired per interval. Default read from native projectile.",1);
c.N("Lightning Target Reset Interval",l.listClearInterval,"Seconds until previous targets may be struck again. Default read from native projectile.",0.01f);}};
c.Patch(typeof(ProjectileController),"Start",typeof(PreonAccumulator),"Start");
c.Text(()=>"Fires preon tendrils, zapping enemies within <style=cIsDamage>"+c.F("Lightning Range")+"m</style> for "+c.V("Lightning Damage (%)","%","cIsDamage")+" damage every "+c.V("Lightning Interval"," seconds","cIsUtility")+". On contact, detonate in a <style=cIsDamage>"+c.F("Explosion Radius")+"m radius</style> for "+c.V("Damage (%)","%","cIsDamage")+" damage.",()=>"Fire a powerful ball of energy that zaps nearby enemies.");}
private static void Start(ProjectileController __instance){if(!c.Active||!__instance.name.StartsWith("BeamSphere",StringComparison.Ordinal)||!c.Values.Numbers.ContainsKey("Explosion Radius"))return;
// Damage percent is divided by 200, so the default 8000 gives a blast coefficient of 40. The
// explosion's own proc coefficient is pinned to 1, while the projectile's comes from config.
var e=__instance.GetComponent<ProjectileExplosion>();if(e){e.blastDamageCoefficient=c.F("Damage (%)")/200f;e.blastProcCoefficient=1;e.blastRadius=c.F("Explosion Radius");}
__instance.procCoefficient=c.F("Proc Coefficient");
// Lightning damage uses the same divide-by-200 rule, so 300 gives 1.5 per bolt. The target count
// is rounded to a whole number.
var l=__instance.GetComponent<ProjectileProximityBeamController>();if(l){l.attackInterval=c.F("Lightning Interval");l.damageCoefficient=c.F("Lightning Damage (%)")/200f;l.procCoefficient=c.F("Lightning Proc Coefficient");l.attackRange=c.F("Lightning Range");l.attackFireCount=Mathf.RoundToInt(c.F("Lightning Targets Per Interval"));l.listClearInterval=c.F("Lightning Target Reset Interval");}}}
}
