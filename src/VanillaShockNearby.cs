/*
 * Adjusts the vanilla lightning-on-nearby item: its settings register under "ShockNearby". A
 * transpiler rewrites the bounce count set in the item's FixedUpdate. The vanilla interval, timer,
 * damage, proc and range values are exposed as adjustable literals.
 */
using HarmonyLib;using System.Collections.Generic;using System.Reflection;using System.Reflection.Emit;using RaldaLio;using Tweaks.Items.Uncommon;using UnityEngine;namespace Tweaks.Items.Legendary{using RoR2.Items;static class VanillaShockNearby{const string Body="RoR2.CharacterBody";const string Health="RoR2.HealthComponent";const string Events="RoR2.GlobalEventManager";static LegendaryConfig tesla;internal static void Init()=>LegendaryConfigSupport.Register("ShockNearby",Configure);
/// <summary>
/// The transpiler is applied only when the item is enabled.
/// </summary>
static void Configure(LegendaryConfig c){var v=c.Values;tesla=c;c.Pair("Targets",3,2,"Maximum targets per lightning chain.",1);if(v.Enabled.Value)UncommonItemSupport.Harmony.Patch(typeof(ShockNearbyBodyBehavior).Method("FixedUpdate"),transpiler:new(typeof(VanillaShockNearby),nameof(TeslaIL)));
c.InstanceField("RoR2.Items.ShockNearbyBodyBehavior","teslaResetListInterval",.5f,"RoR2.Items.ShockNearbyBodyBehavior|FixedUpdate");c.Literal("RoR2.Items.ShockNearbyBodyBehavior","FixedUpdate",10,"Fixed Update - teslaBuffRollTimer",1,0,null,int.MaxValue);c.Literal("RoR2.Items.ShockNearbyBodyBehavior","FixedUpdate",1/12f,"Fixed Update - teslaFireTimer",1,0,null,int.MaxValue);c.Literal("RoR2.Items.ShockNearbyBodyBehavior","FixedUpdate",2,"Fixed Update - damageValue",1,0,null,int.MaxValue);c.Literal("RoR2.Items.ShockNearbyBodyBehavior","FixedUpdate",.3f,"Fixed Update - procCoefficient",1,0,null,int.MaxValue);c.Literal("RoR2.Items.ShockNearbyBodyBehavior","FixedUpdate",35,"Fixed Update - range",1,0,null,int.MaxValue);c.Assets("RoR2.Items.ShockNearbyBodyBehavior");}
/// <summary>
/// Before each store to a field named bouncesRemaining, this inserts a call that takes the value
/// about to be stored and returns its replacement, so the field receives TeslaBounces' result.
/// </summary>
static IEnumerable<CodeInstruction> TeslaIL(IEnumerable<CodeInstruction> input){foreach(CodeInstruction ins in input){if(ins.opcode==OpCodes.Stfld&&ins.operand is FieldInfo{Name:"bouncesRemaining"})yield return new(OpCodes.Call,typeof(VanillaShockNearby).Method(nameof(TeslaBounces)));yield return ins;}}
/// <summary>
/// The bounce count is one less than the configured target count, floored at zero. Half the vanilla
/// value, at least 1, is used as the stack count. For example, native 4 gives a count of 2, and a
/// total of 3 gives 2 bounces. When inactive, the vanilla value passes through unchanged.
/// </summary>
static int TeslaBounces(int native)=>tesla.Values.Active?Mathf.Max(0,Mathf.RoundToInt(tesla.Values.Total("Targets",Mathf.Max(1,native/2)))-1):native;}}
