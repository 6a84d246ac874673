/*
 * Lets Recycler cool down quickly while the run stopwatch is paused. At load, a transpiler on
 * EquipmentSlot.OnEquipmentExecuted inserts checks so paused Recycler uses fire no activation
 * events or use effects. An UpdateEquipment patch then caps each Recycler slot's remaining
 * cooldown. The cap runs only when the transpiler found every guard point, which procGuardReady
 * records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using Config;
using Tweaks;
using Tweaks.Items.Uncommon;
using static RaldaLio.ReflectionTools;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
namespace Tweaks.Items.Equipment {
internal static class VanillaEquipmentRecycle{
static EquipmentConfig c;
/// <summary>
/// Set by the transpiler only when all three guard points were rewritten; otherwise it stays false
/// and the cooldown cap stays off.
/// </summary>
static bool procGuardReady;
internal static void Init()=>RoR2Application.onLoad+=Load;
private static void Load(){
EquipmentConfig.MarkLoaded();
c=new EquipmentConfig("Recycler","Recycle",true);
c.Flag("Short Cooldown While Time Is Paused",true,"Limit Recycler's cooldown while the run timer is paused. These uses do not trigger equipment-use effects. Vanilla: false.");
c.N("Paused Timer Cooldown",1,"Maximum remaining cooldown in seconds while the run timer is paused. Shorter cooldowns are preserved. Vanilla: uses the normal equipment cooldown.",0.01f);
var v=new EquipmentNativeConfig(c.Values,c.Id);VanillaEquipmentDefaults.PreserveText(c,v);
c.Patch(typeof(Inventory),"UpdateEquipment",typeof(VanillaEquipmentRecycle),null,"ShortenPausedCooldown");
if(c.Values.Enabled.Value)UncommonItemSupport.Harmony.Patch(Method(typeof(EquipmentSlot),"OnEquipmentExecuted",new[]{typeof(EquipmentLocation).MakeByRefType(),typeof(EquipmentIndex)}),
 transpiler:new HarmonyMethod(typeof(VanillaEquipmentRecycle),nameof(GuardEquipmentProcs)));}
/// <summary>
/// Checked on every call, so pausing or unpausing the stopwatch takes effect immediately.
/// </summary>
static bool PausedMode=>c!=null&&c.Active&&Run.instance&&Run.instance.isRunStopwatchPaused&&c.B("Short Cooldown While Time Is Paused");
static bool SuppressProcs(EquipmentIndex index)=>PausedMode&&RoR2Content.Equipment.Recycle&&index==RoR2Content.Equipment.Recycle.equipmentIndex;
/// <summary>
/// Replacing the loaded event delegate with null hides all its subscribers for this one use.
/// </summary>
static T FilterActivationEvent<T>(T handler,EquipmentIndex index) where T:class=>SuppressProcs(index)?default(T):handler;
static bool PreventUseEffects(bool original,EquipmentIndex index)=>original||SuppressProcs(index);
static IEnumerable<CodeInstruction> GuardEquipmentProcs(IEnumerable<CodeInstruction> instructions){
 var result=new List<CodeInstruction>();int events=0,effects=0;
 foreach(var instruction in instructions){
  result.Add(instruction);
  if(!(instruction.operand is System.Reflection.FieldInfo field))continue;
  if(instruction.opcode==System.Reflection.Emit.OpCodes.Ldsfld&&field.DeclaringType==typeof(EquipmentSlot)&&(field.Name=="onServerEquipmentActivated"||field.Name=="onServerEquipmentActivatedDetailed"||field.Name=="m_onServerEquipmentActivated"||field.Name=="m_onServerEquipmentActivatedDetailed")){
   // Argument 2 is the EquipmentIndex, coming after this and the ref location.
   result.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2));
   // The generic is closed over the field's delegate type, so the type on the stack stays
   // unchanged.
   result.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Call,Method(typeof(VanillaEquipmentRecycle),nameof(FilterActivationEvent)).MakeGenericMethod(field.FieldType)));events++;
  }else if(instruction.opcode==System.Reflection.Emit.OpCodes.Ldfld&&field.Name=="dontActivateOnEquipmentUseEffects"){
   result.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2));
   // The loaded flag is ORed with suppression, so a paused Recycler use counts as having no use
   // effects.
   result.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Call,Method(typeof(VanillaEquipmentRecycle),nameof(PreventUseEffects))));effects++;
  }
 }
 // Exactly two event loads and one flag load are expected. Any other count leaves the guard off
 // and throws, so the patch fails.
 procGuardReady=events==2&&effects==1;if(!procGuardReady)throw new InvalidOperationException("Recycler: equipment-use proc guards were not found; paused-timer cooldown disabled.");
 return result;
}
private static void ShortenPausedCooldown(Inventory __instance){
 if(!NetworkServer.active||!procGuardReady||!PausedMode)return;
 var def=RoR2Content.Equipment.Recycle;if(!def)return;
 // Example: with a 1-second cap, a Recycler due 45 seconds from now is reset to now plus 1, while
 // one due in 0.5 seconds, or one with infinite charge time, is left alone.
 Run.FixedTimeStamp maximum=Run.FixedTimeStamp.now+c.F("Paused Timer Cooldown");
 for(uint slot=0;slot<__instance.equipmentSlotCount;slot++)
  for(uint set=0;set<__instance.equipmentSetCount;set++){
   var location=new EquipmentLocation{slot=slot,set=set};
   var state=__instance.GetEquipment(ref location);
   if(state.equipmentIndex!=def.equipmentIndex||state.chargeFinishTime.isInfinity||state.chargeFinishTime<=maximum)continue;
   var shortened=new EquipmentState(state.equipmentIndex,maximum,state.charges,false);__instance.SetEquipment(ref shortened,ref location);}
}
}}
