/*
 * Sets up Transcendence (`ShieldOnly`) as a Lunar entry. The native 1.5 and 0.25 health literals
 * in `RecalculateStats` are replaced with the configured first-stack and per-stack multipliers.
 * Once the game has loaded, a transpiler on `HealthComponent.ServerFixedUpdate` places callbacks
 * after three anchors. For holders, these callbacks add an extra recharge delay, clear the
 * shield-broken flag and lengthen the full-replenish duration, with a configurable floor. The
 * description reflects the same settings and whether `ShieldMechanics` removes one-shot
 * protection.
 */
namespace Tweaks.Items.Lunar;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RaldaLio;
using Tweaks.Items.Uncommon;
using Tweaks.Others;
using UnityEngine;
using UU = Tweaks.Items.Uncommon.UncommonItemSupport;
using OpCodes = System.Reflection.Emit.OpCodes;
internal static class Transcendence {
    private static UncommonConfig c;
    internal static void Init() {
        UU.Ensure();
        c = new UncommonConfig("Transcendence","ShieldOnly",true,"Lunar");
        c.Pair("Maximum Health Increase (%)",50,50,"Maximum-health bonus converted to shield. Vanilla: 50% +25% per stack.");
        c.Pair("Extra Shield Recharge Delay",0,0,"Additional seconds added to the general shield regeneration delay while holding Transcendence. Vanilla: 0 extra seconds.");
        c.Pair("Extra Shield Replenish Time",0,1,"Seconds added to the normal full-shield recharge duration. Uses the normal shield replenishment duration as its base. Vanilla: 0.");
        c.N("Minimum Shield Replenish Time",0.05f,"Minimum shield replenishment duration.",0.01f);
        // With the default of 50, this gives 1.5, the same as the native value. The per-stack
        // literal below becomes 50/100 = 0.5.
        c.Literal("RoR2.CharacterBody","RecalculateStats",1.5f,()=>1+c.F("Maximum Health Increase (%)")/100,"ShieldOnly");
        c.Literal("RoR2.CharacterBody","RecalculateStats",0.25f,()=>c.F("Maximum Health Increase (%) Per Stack")/100,"ShieldOnly");
        // The patch is applied only if the item is enabled at startup, and it is deferred until
        // the game has finished loading.
        if(c.Enabled.Value)RoR2.RoR2Application.onLoad+=()=>UU.Harmony.Patch(ReflectionTools.Method(typeof(RoR2.HealthComponent),"ServerFixedUpdate"),transpiler:new HarmonyMethod(typeof(Transcendence),nameof(RechargeIL)));
        c.Text(()=>$"Increase <style=cIsHealing>maximum health</style> by {c.V("Maximum Health Increase (%)","%","cIsHealing")}. Convert <style=cIsHealth>all but 1 health</style> into <style=cIsHealing>regenerating shields</style>. Shields take {ReplenishText()} <style=cIsHealth>longer</style> to fully regenerate."
            +(c.F("Extra Shield Recharge Delay")==0&&c.F("Extra Shield Recharge Delay Per Stack")==0?"":$" Shield recharge is delayed by an additional {c.V("Extra Shield Recharge Delay"," seconds","cIsHealth")}.")
            +(ShieldMechanics.TranscendenceDisablesOSP?" <style=cIsHealth>Lose normal one-shot protection</style>.":""),()=>"Increase maximum health... <style=cIsHealth>but replace your health with shields.</style>");
    }
    /// <summary>
    /// Uses the singular "second" only for exactly 1 and formats values with up to two decimals.
    /// The per-stack part is left out when it is 0.
    /// </summary>
    private static string ReplenishText(){float baseValue=c.F("Extra Shield Replenish Time"),stack=c.F("Extra Shield Replenish Time Per Stack");return $"<style=cIsHealth>{baseValue:0.##}{(baseValue==1?" second":" seconds")}</style>"+(stack==0?"":$" <style=cStack>(+{stack:0.##}{(stack==1?" second":" seconds")} per stack)</style>");}
    /// <summary>
    /// The rate is treated as the fraction of shield restored per second, so 1/native is the full
    /// duration. The extra seconds are added, the result is floored at `minimum`, and it is
    /// inverted again. For example, native 0.5 (2 s) with 1 extra second gives 1/3. A non-positive
    /// native rate is returned unchanged.
    /// </summary>
    internal static float ReplenishRate(float native,float extra,float minimum)=>native<=0?native:1/Mathf.Max(minimum,1/native+extra);
    private static int Count(RoR2.HealthComponent h)=>h?c.Count(h.body):0;
    /// <summary>
    /// Non-holders keep the native result. Holders become ready once `outOfDangerStopwatch` reaches
    /// `ShieldMechanics.RechargeDelay` plus the extra delay for their stack count. If the stopwatch
    /// field is not found, holders are never ready.
    /// </summary>
    private static bool Ready(bool native,RoR2.HealthComponent h){int count=Count(h);return count==0?native:danger!=null&&(float)danger.GetValue(h.body)>=ShieldMechanics.RechargeDelay+c.Total("Extra Shield Recharge Delay",count);}
    /// <summary>
    /// Holders always get false for `shieldBrokeSinceDangerCheck`, so a broken shield does not
    /// change their recharge path.
    /// </summary>
    private static bool Broke(bool native,RoR2.HealthComponent h)=>Count(h)>0?false:native;
    private static float Rate(float native,RoR2.HealthComponent h){int count=Count(h); if(count==0||native<=0)return native; return ReplenishRate(native,c.Total("Extra Shield Replenish Time",count),c.F("Minimum Shield Replenish Time"));}
    /// <summary>
    /// Each original instruction is yielded unchanged. After an anchor, `this` (the
    /// `HealthComponent`) is pushed, followed by a call whose callback receives the anchor's value
    /// and returns a replacement. There are three kinds of anchor. The first is the `outOfDanger`
    /// getter or `ShieldMechanics.ShieldReady`. The second is the broken-flag field. The third is
    /// `ShieldMechanics.Rate`, or a 0.5 constant loaded right after `get_maxShield`. Because this
    /// is an iterator, the count check runs only after every instruction has been produced.
    /// </summary>
    private static IEnumerable<CodeInstruction> RechargeIL(IEnumerable<CodeInstruction> input) {
        List<CodeInstruction> code=input.ToList();
        int ready=0,rate=0,broke=0;
        for(int i=0;i<code.Count;i++){
            CodeInstruction instruction=code[i];
            yield return instruction;
            string callback=null;
            if(instruction.operand is MethodInfo m&&(m.Name=="get_outOfDanger"||m.DeclaringType.FullName=="Tweaks.Others.ShieldMechanics"&&m.Name=="ShieldReady")){callback=nameof(Ready);ready++;}
            if(instruction.operand is FieldInfo f&&f.Name=="shieldBrokeSinceDangerCheck"){callback=nameof(Broke);broke++;}
            if((instruction.operand is MethodInfo mr&&mr.DeclaringType.FullName=="Tweaks.Others.ShieldMechanics"&&mr.Name=="Rate")||(instruction.LoadsConstant(0.5)&&i>0&&code[i-1].operand is MethodInfo getter&&getter.Name=="get_maxShield")){callback=nameof(Rate);rate++;}
            if(callback!=null){yield return new CodeInstruction(OpCodes.Ldarg_0);yield return new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(Transcendence),callback));}
            callback=null;
        }
        // Each anchor kind must match exactly once, otherwise the patch fails here instead of
        // wrapping the wrong values.
        if(ready!=1||rate!=1||broke!=1)throw new InvalidOperationException($"Transcendence shield recharge anchors changed: {ready}/{rate}/{broke}");
    }
    /// <summary>
    /// Resolved once when the type initialises and then shared by every `Ready` call.
    /// </summary>
    private static readonly FieldInfo danger=ReflectionTools.Field(typeof(RoR2.CharacterBody),"outOfDangerStopwatch");
}
