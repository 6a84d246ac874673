/*
 * Reconfigures Lysate Cell's special-skill bonuses through the shared VoidConfig setup. Configure
 * ties a cooldown constant in CharacterBody.RecalculateStats to the configured reduction. When the
 * item is enabled at startup, it also adds a Harmony transpiler that sends the special stock count
 * through LysateStocks, which reads the VoidConfig kept in lysate.
 */
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Tweaks.Items.Uncommon;
using Tweaks.Items.Void;
using UnityEngine;
#pragma warning disable CA1416
namespace Tweaks.Items.Void;
internal static class LysateCell {
    private const string Body = "RoR2.CharacterBody";
    private const string Health = "RoR2.HealthComponent";
    private const string Events = "RoR2.GlobalEventManager";
    private static VoidConfig lysate;
    internal static void Init() => VoidConfigSupport.Register("EquipmentMagazineVoid", Configure);
    private static void Configure(VoidConfig c) {
        var v = c.Values;
        c.Number("Special Cooldown Reduction (%)",33,"Cooldown reduction for the special skill.");
        // At the default 33% the getter yields 1 − 33/100 = 0.67, the same value as the .67
        // literal it is registered against.
        v.Literal(Body,"RecalculateStats",.67f,()=>1-v.F("Special Cooldown Reduction (%)")/100,null,0,int.MaxValue);
        c.Pair("Extra Special Stocks",1,1,"Additional special skill stocks.");
        lysate=c;
        if(v.Enabled.Value)UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(CharacterBody),"RecalculateStats"),transpiler:new HarmonyMethod(typeof(LysateCell),nameof(LysateIL)));
    }
    private static System.Collections.Generic.IEnumerable<CodeInstruction> LysateIL(System.Collections.Generic.IEnumerable<CodeInstruction> input) {
        bool special=false;
        foreach(var ins in input) {
            // The flag arms on the first reference to specialBonusStockSkill and disarms after one
            // injection, so only the next SetBonusStockFromBody call is changed.
            if(ins.operand is FieldInfo f&&f.Name=="specialBonusStockSkill")special=true;
            if(special&&ins.operand is MethodInfo m&&m.Name=="SetBonusStockFromBody"){
                yield return new CodeInstruction(OpCodes.Ldarg_0);yield return new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(LysateCell),"LysateStocks"));special=false;
            }
            yield return ins;
        }
    }
    /// <summary>
    /// Takes the stock count already on the stack plus the body. When the body holds Lysate Cells,
    /// c stocks are removed and the rounded configured total is added in their place: a native 3
    /// with c 2 and a total of 2 stays 3.
    /// </summary>
    private static int LysateStocks(int native,CharacterBody b){int c=lysate.Values.Count(b);return c>0?native+Mathf.RoundToInt(lysate.Values.Total("Extra Special Stocks",c))-c:native;}
}
