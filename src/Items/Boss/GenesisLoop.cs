/*
 * Makes the low-health nova item configurable by temporarily overwriting static tuning fields of
 * its entity states. Bind runs after the game loads. It registers settings whose defaults are read
 * from those static fields, then patches OnEnter of the recharge, charge and detonate states. A
 * prefix saves and replaces fields scaled by the body's stack count, and a finalizer writes the
 * saved values back. The ready state's FixedUpdate and OnDamaged have their low-health reads
 * redirected to methods using the configured threshold. The description is built from live values
 * once settings exist, falling back to the game's own text.
 */
using System;
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
namespace Tweaks.Items.Boss {
internal static class GenesisLoop {
 /// <summary>
 /// Static fields, public or not, because the state tuning values are static fields read and
 /// written by reflection.
 /// </summary>
 static Tweaks.Items.Uncommon.UncommonConfig c;const BindingFlags Fields=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static;
 static Type recharge,charge,detonate,ready;static string vanillaDescription;
 internal static void Init(){
  c=BossItemSupport.Config("Genesis Loop","NovaOnLowHealth",false);Type core=typeof(CharacterBody);
  // throwOnError is true, so a missing state type fails in Init instead of later.
  recharge=core.Assembly.GetType("EntityStates.VagrantNovaItem.RechargeState",true);charge=core.Assembly.GetType("EntityStates.VagrantNovaItem.ChargeState",true);
  detonate=core.Assembly.GetType("EntityStates.VagrantNovaItem.DetonateState",true);ready=core.Assembly.GetType("EntityStates.VagrantNovaItem.ReadyState",true);
  // Bind waits for RoR2Application.onLoad because it needs c.Item and language strings. Three
  // settings are hidden from the stat display.
  RoR2Application.onLoad+=Bind;c.ShowStat=key=>key!="Recharge Scaling Per Stack (%)"&&key!="Recovery Time"&&key!="Knockback Force";
  // For "Recharge Time", the displayed value for n stacks comes from RechargeTime(n) rather than
  // the raw value.
  c.StatValue=(key,n,value)=>key=="Recharge Time"?RechargeTime(n):value;
  c.Text(Description,()=>"Falling to low health causes you to explode.");
 }
 /// <summary>
 /// Reads a static field of the state type and converts it to float.
 /// </summary>
 static float Native(Type type,string field)=>Convert.ToSingle(type.GetField(field,Fields).GetValue(null));
 static void Bind(){
  // Captures the game's description text before any settings exist, as Description's fallback.
  if(!c.Item)return;vanillaDescription=Language.GetString(c.Item.descriptionToken);
  c.Pair("Damage (%)",Native(detonate,"blastDamageCoefficient")*100,0,"Nova damage as a percentage of base damage. Vanilla value is read from the loaded item state.");
  c.Pair("Proc Coefficient",Native(detonate,"blastProcCoefficient"),0,"Outgoing nova proc coefficient. Vanilla value is read from the loaded item state.");
  c.Pair("Explosion Radius",Native(detonate,"blastRadius"),0,"Explosion radius in metres. Vanilla value is read from the loaded item state.");
  c.Pair("Knockback Force",Native(detonate,"blastForce"),0,"Outward explosion force. Vanilla value is read from the loaded item state.");
  c.Pair("Charge Time",Native(charge,"baseDuration"),0,"Seconds before the nova, before attack-speed scaling. Vanilla value is read from the loaded item state.");
  // The default halves the base duration, matching the described vanilla rule of dividing by count
  // plus one at one stack.
  c.N("Recharge Time",Native(recharge,"baseDuration")/2,"First-stack recharge time in seconds. Vanilla uses the state's base duration divided by item count plus one.",0.01f);
  c.N("Recharge Scaling Per Stack (%)",50,"Additional recharge-rate scaling per extra item. Recharge time is divided by 1 plus this fraction per extra stack. Vanilla: 50%.");
  c.Pair("Health Threshold (%)",25,0,"Trigger at or below this percentage of combined health. Vanilla: 25%.");
  c.Pair("Recovery Time",Native(detonate,"baseDuration"),0,"Seconds after detonation before entering recharge. Vanilla value is read from the loaded item state.");
  // Settings are registered even when disabled; only the patches are skipped.
  if(!c.Enabled.Value)return;
  foreach(Type type in new[]{recharge,charge,detonate})Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(type,"OnEnter"),new HarmonyMethod(typeof(GenesisLoop),nameof(BeforeState)),null,null,new HarmonyMethod(typeof(GenesisLoop),nameof(AfterState)));
  // Transpiler only. ThresholdIL throws unless it rewrites exactly one anchor, so patching fails
  // instead of silently leaving the vanilla threshold.
  foreach(string name in new[]{"FixedUpdate","OnDamaged"})Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(ready,name),null,null,new HarmonyMethod(typeof(GenesisLoop),nameof(ThresholdIL)));
 }
 /// <summary>
 /// Example: with Recharge Time 10 and 50% scaling, 3 stacks gives 10 / (1 + 50 × 2 / 100) = 5. A
 /// single stack or fewer gives 10.
 /// </summary>
 static float RechargeTime(int count)=>c.F("Recharge Time")/(1+c.F("Recharge Scaling Per Stack (%)")*Math.Max(0,count-1)/100);
 /// <summary>
 /// Tries an attachedBody property first, then a NetworkedBodyAttachment on the state's GameObject.
 /// Returns null if neither yields a body.
 /// </summary>
 static CharacterBody Body(object state){var p=RaldaLio.ReflectionTools.Property(state.GetType(),"attachedBody");if(p!=null&&p.GetValue(state,null) is CharacterBody b&&(bool)b)return b;var es=state as EntityStates.EntityState;var attachment=(bool)es?.gameObject?es.gameObject.GetComponent<NetworkedBodyAttachment>():null;return attachment?attachment.attachedBody:null;}
 static void BeforeState(object __instance,out Dictionary<FieldInfo,object> __state){
  // A count of 0 is raised to 1, so first-stack values still apply.
  __state=null;if(!c.Active)return;__state=new Dictionary<FieldInfo,object>();int n=Math.Max(1,c.Count(Body(__instance)));
  // Multiplying by n + 1 offsets the division by count plus one described for the game. For
  // example, with n = 1 and RechargeTime 10, 20 is stored and 20 / 2 = 10 results.
  if(__instance.GetType()==recharge)Set(__state,recharge,"baseDuration",RechargeTime(n)*(n+1));
  // Entering the charge state also sets the detonate blast radius, and the finalizer restores it
  // at the end of the charge state's OnEnter.
  if(__instance.GetType()==charge){Set(__state,charge,"baseDuration",c.Total("Charge Time",n));Set(__state,detonate,"blastRadius",c.Total("Explosion Radius",n));}
  if(__instance.GetType()==detonate){Set(__state,detonate,"blastDamageCoefficient",c.Total("Damage (%)",n)/100);Set(__state,detonate,"blastProcCoefficient",c.Total("Proc Coefficient",n));Set(__state,detonate,"blastRadius",c.Total("Explosion Radius",n));Set(__state,detonate,"blastForce",c.Total("Knockback Force",n));Set(__state,detonate,"baseDuration",c.Total("Recovery Time",n));}
 }
 /// <summary>
 /// Records the field's current value before overwriting it, so AfterState can write it back.
 /// </summary>
 static void Set(Dictionary<FieldInfo,object> saved,Type type,string name,float value){var f=type.GetField(name,Fields);saved[f]=f.GetValue(null);f.SetValue(null,value);}
 /// <summary>
 /// Returning __exception rethrows any error from OnEnter after the fields are restored; null means
 /// there was none.
 /// </summary>
 static Exception AfterState(Dictionary<FieldInfo,object> __state,Exception __exception){if(__state!=null)foreach(var pair in __state)pair.Key.SetValue(null,pair.Value);return __exception;}
 /// <summary>
 /// Stands in for the isHealthLow getter, taking the HealthComponent already on the stack. With
 /// threshold 25, a combined fraction of 0.2 returns true. The clamp caps the threshold at 100%,
 /// where any health qualifies.
 /// </summary>
 static bool LowHealth(HealthComponent health){if(!c.Active)return health.isHealthLow;int n=Math.Max(1,c.Count(health.body));return health.combinedHealthFraction<=Mathf.Clamp01(c.Total("Health Threshold (%)",n)/100);}
 /// <summary>
 /// Stands in for the hitLowHealth field read on the same report reference. Example: full 1000, 400
 /// before and 200 dealt gives 200 &lt;= 250, so true. A missing victim returns false.
 /// </summary>
 static bool HitLowHealth(DamageReport report){
  if(!c.Active)return report.hitLowHealth;if(!report.victim)return false;int n=Math.Max(1,c.Count(report.victimBody));
  return report.combinedHealthBeforeDamage-report.damageDealt<=report.victim.fullCombinedHealth*Mathf.Clamp01(c.Total("Health Threshold (%)",n)/100);
 }
 static IEnumerable<CodeInstruction> ThresholdIL(IEnumerable<CodeInstruction> input){
  var list=System.Linq.Enumerable.ToList(input);int count=0;
  // Instructions are edited in place, keeping their labels, and both anchor kinds add to the same
  // count.
  foreach(var instruction in list){MethodInfo method=instruction.operand as MethodInfo;if(method!=null&&method.DeclaringType==typeof(HealthComponent)&&method.Name=="get_isHealthLow"){instruction.opcode=OpCodes.Call;instruction.operand=RaldaLio.ReflectionTools.Method(typeof(GenesisLoop),nameof(LowHealth));count++;continue;}FieldInfo field=instruction.operand as FieldInfo;if(field!=null&&field.DeclaringType==typeof(DamageReport)&&field.Name=="hitLowHealth"){instruction.opcode=OpCodes.Call;instruction.operand=RaldaLio.ReflectionTools.Method(typeof(GenesisLoop),nameof(HitLowHealth));count++;}}
  if(count!=1)throw new InvalidOperationException("Genesis Loop health threshold anchor changed: "+count);return list;
 }
 /// <summary>
 /// Until numbers are registered, returns the captured game text or an empty string. The per-stack
 /// recharge suffix is omitted when scaling is 0.
 /// </summary>
 static string Description(){if(c.Numbers.Count==0)return vanillaDescription??"";return "Falling below <style=cIsHealth>"+c.F("Health Threshold (%)").ToString("0.##")+"% health</style> causes you to explode, dealing "+c.V("Damage (%)","%","cIsDamage")+" base damage. Recharges every <style=cIsUtility>"+c.F("Recharge Time").ToString("0.##")+" seconds</style>"+(c.F("Recharge Scaling Per Stack (%)")==0?"":" <style=cStack>(+"+c.F("Recharge Scaling Per Stack (%)").ToString("0.##")+"% per stack)</style>")+".";}
}}
