/*
 * Replaces the world Lunar Coin drop chance with configured values. Init binds the settings and
 * patches PlayerCharacterMasterController.Awake with a prefix that writes the configured starting
 * chance into the private lunarCoinChanceMultiplier field. It then scans the controller and its
 * nested types for code that multiplies that field by a constant and stores it back, and gives
 * each such method an ILHook that routes the constant through Reduction. The hooks stay installed,
 * and the settings are read on every call, so toggling Enabled takes effect without reinstalling
 * anything.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using RoR2;
using Config;
using UnityEngine.Networking;
using UnityEngine;
using RaldaLio;
namespace Tweaks.Other {
 internal static class LunarCoins {
  /// <summary>
  /// Null when the field does not exist; Init then binds the settings but installs no hook, and the
  /// Awake prefix checks it again.
  /// </summary>
  private static readonly FieldInfo chanceField=ReflectionTools.Field(typeof(PlayerCharacterMasterController),"lunarCoinChanceMultiplier");
  /// <summary>
  /// patchedAssignments is a running count of rewritten multiply-and-store sites; Init compares it
  /// before and after each ILHook to tell whether that method had a match.
  /// </summary>
  private static ConfigEntry<bool> enabled; private static ConfigEntry<float> initialChancePercent,multiplierAfterDrop; private static int patchedAssignments;
  private const string Section="Other - Lunar Coins";
  internal static void Init(){
   enabled=ConfigManager.BindBool(Section,"Enabled",true,"Enable configurable world Lunar Coin drop rates.",false);
   initialChancePercent=ConfigManager.Bind(Section,"Initial Drop Chance (%)",0.5f,"Base chance of a Lunar Coin dropping from an eligible kill, as a percentage. Vanilla: 0.5%.",false);
   multiplierAfterDrop=ConfigManager.Bind(Section,"Multiplier After Successful Drop",1f,"Chance multiplier applied after each successful Lunar Coin drop. 1 = no reduction (default); 0.5 = vanilla halving.",false);
   if(chanceField==null){Log.Warning("Lunar Coins: lunarCoinChanceMultiplier field not found; drop changes unavailable.");return;}
   var h=new Harmony("quameTia.sybeVia.LunarCoins");
   MethodInfo awake=ReflectionTools.Method(typeof(PlayerCharacterMasterController),"Awake");
   if(awake!=null) h.Patch(awake,prefix:new HarmonyMethod(typeof(LunarCoins),nameof(OnControllerAwake)));
   // Candidates are the concrete, non-generic methods with a body declared on the controller or on
   // any nested type at any depth. Compiler-named <Init>b__ lambdas are sorted to the front.
   var successfulDropHandlers=ImplementationTypes(typeof(PlayerCharacterMasterController)).SelectMany(type=>type.GetMethods(BindingFlags.Static|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly)).Where(method=>!method.IsAbstract&&!method.ContainsGenericParameters&&method.GetMethodBody()!=null).OrderByDescending(method=>method.Name.StartsWith("<Init>b__",StringComparison.Ordinal)).ToArray();
   // Init lambdas are always tried; any other method is tried only if its IL loads the chance
   // field.
   foreach(MethodInfo method in successfulDropHandlers){if(!method.Name.StartsWith("<Init>b__",StringComparison.Ordinal)&&!MethodReferencesChance(method))continue;
    // Constructing the ILHook runs PatchSuccessfulDrop right away. If the counter did not move,
    // the method had no matching site, so the hook is disposed instead of kept.
    try{int before=patchedAssignments;var hook=new ILHook(method,PatchSuccessfulDrop);if(patchedAssignments==before){hook.Dispose();continue;}reductionHooks.Add(hook);Log.Info("Lunar Coins: successful-drop multiplier hooked in "+method.DeclaringType.FullName+"."+method.Name+".");}
    catch(Exception e){Log.Warning("Lunar Coins: failed to patch "+method.DeclaringType.FullName+"."+method.Name+": "+e.Message);}
   }
   if(reductionHooks.Count>0)Log.Info("Lunar Coins: drop-rate patch v3 installed; "+reductionHooks.Count+" successful-drop handler(s) patched.");
   else Log.Warning("Lunar Coins: drop-rate patch v3 could not find the successful-drop multiplier; vanilla reduction may remain.");
  }
  /// <summary>
  /// Returns the clamped configured percent when the settings exist and Enabled is on, otherwise
  /// the caller's fallback; for example, 150 becomes 100 and -1 becomes 0.
  /// </summary>
  internal static float ConfiguredStartingChance(float fallback)=>initialChancePercent!=null&&enabled!=null&&ConfigManager.Get(enabled)?Mathf.Clamp(ConfigManager.Get(initialChancePercent),0f,100f):fallback;
  /// <summary>
  /// As a prefix, this writes the clamped percent before Awake's own body runs.
  /// </summary>
  private static void OnControllerAwake(PlayerCharacterMasterController __instance){ if(!ConfigManager.Get(enabled)||chanceField==null)return; if(__instance==null)return; chanceField.SetValue(__instance,Mathf.Clamp(ConfigManager.Get(initialChancePercent),0f,100f)); }
  private static readonly System.Collections.Generic.List<ILHook> reductionHooks=new System.Collections.Generic.List<ILHook>();
  /// <summary>
  /// Replaces the per-drop constant. A negative setting becomes 0, and when the feature is disabled
  /// the original constant passes through unchanged, so 0.5 stays 0.5.
  /// </summary>
  private static float Reduction(float original)=>ConfigManager.Get(enabled)?Mathf.Max(0f,ConfigManager.Get(multiplierAfterDrop)):original;

  private static void PatchSuccessfulDrop(ILContext il){
   var cursor=new ILCursor(il); string owner=typeof(PlayerCharacterMasterController).FullName;
   // Matches ldfld field; ldc.r4 k; mul; stfld field, which is field = field * k, and leaves the
   // cursor after the stfld.
   while(cursor.TryGotoNext(MoveType.After,
     x=>x.MatchLdfld(owner,"lunarCoinChanceMultiplier"),
     x=>x.MatchLdcR4(out _),
     x=>x.OpCode==OpCodes.Mul,
     x=>x.MatchStfld(owner,"lunarCoinChanceMultiplier"))) {
    // Stepping back two places the cursor between ldc.r4 and mul, so the delegate consumes k and
    // pushes Reduction(k). With vanilla 0.5 and a setting of 1, the store becomes field * 1.
    // Stepping forward two resumes the search past this site.
    cursor.Index-=2; cursor.EmitDelegate<Func<float,float>>(Reduction); patchedAssignments++; cursor.Index+=2;
   }
  }
  /// <summary>
  /// Yields the type itself, then every nested type depth-first, public or not.
  /// </summary>
  private static System.Collections.Generic.IEnumerable<Type> ImplementationTypes(Type type){ yield return type; foreach(Type nested in type.GetNestedTypes(BindingFlags.Public|BindingFlags.NonPublic)) foreach(Type implementation in ImplementationTypes(nested)) yield return implementation; }
  /// <summary>
  /// Looks for the raw byte pattern of the ldfld opcode followed by the field's four-byte metadata
  /// token in BitConverter byte order. It does not decode instructions, and a method with no body
  /// returns false.
  /// </summary>
  private static bool MethodReferencesChance(MethodInfo method){ var body=method.GetMethodBody()?.GetILAsByteArray(); if(body==null)return false; byte[] token=BitConverter.GetBytes(chanceField.MetadataToken); for(int i=1;i+3<body.Length;i++)if(body[i-1]==OpCodes.Ldfld.Value&&body[i]==token[0]&&body[i+1]==token[1]&&body[i+2]==token[2]&&body[i+3]==token[3])return true; return false; }
 }
}
