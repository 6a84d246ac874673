/*
 * Exposes Needletick's trigger chance and the Fracture collapse's damage and delay as settings.
 * The collapse values are written straight into the shared Fracture DotDef. The vanilla values are
 * captured first so the action can restore them while the tweak is inactive, and the action reruns
 * on every effective settings change.
 */
using MonoMod.Cil;
using RoR2;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AddressableAssets;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace Tweaks.Items.Void;

internal static class Needletick {
    private const string Body = "RoR2.CharacterBody",Health = "RoR2.HealthComponent",Events = "RoR2.GlobalEventManager";
    internal static void Init() => VoidConfigSupport.Register("BleedOnHitVoid", Configure);
    private static void Configure(VoidConfig c) {
        var v = c.Values;
        c.Pair("Trigger Chance (%)", 10, 10, "Chance to collapse on hit. Scales with the triggering proc coefficient.");
        v.NativeCount(Events,"ProcessHitEnemy",10,"Trigger Chance (%)",1,"BleedOnHitVoid");
        var dot = DotController.GetDotDef(DotController.DotIndex.Fracture);
        if(dot!=null){
            c.Number("Collapse Damage (%)",dot.damageCoefficient,"Collapse damage coefficient.",100);
            c.Number("Collapse Delay",dot.interval,"Seconds before collapse damage.");
            if(v.Enabled.Value){
                float damage=dot.damageCoefficient,delay=dot.interval;
                // Damage is configured as a percentage, so 400 is stored as 4; the delay is
                // floored at 0.01 seconds.
                System.Action a=()=>{dot.damageCoefficient=v.Active?v.F("Collapse Damage (%)")/100:damage;dot.interval=v.Active?Mathf.Max(.01f,v.F("Collapse Delay")):delay;};
                a();Config.ConfigManager.EffectiveSettingsChanged+=a;
            }
        }
    }
}
