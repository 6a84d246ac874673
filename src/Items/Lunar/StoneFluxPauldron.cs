/*
 * Makes Stone Flux Pauldron's stats configurable. Every setting is bound, but patching happens
 * only when `Enabled` is true at startup. A transpiler on `CharacterBody.RecalculateStats` finds
 * the local holding the item count. It routes that count's first float conversion through `Health`
 * and the later ones through `RemoveSlow`, which removes the native speed penalty. A postfix then
 * applies either flat armour loss or a configured slow to move speed and acceleration. Description
 * and pickup strings are read live, and `Refresh` recomputes holders' stats whenever the effective
 * settings change.
 */
namespace Tweaks.Items.Lunar;
using BepInEx.Configuration; using RaldaLio; using Config;
using Tweaks.Survivors; using Config = global::Config.ConfigManager; using HarmonyLib; using RoR2;
using OpCodes = System.Reflection.Emit.OpCodes; using System; using System.Collections.Generic;
using System.Linq; using UnityEngine;
internal static class StoneFluxPauldron {
    private const string Section = "Items - Lunar - Stone Flux Pauldron";
    private static ConfigEntry<bool> enabled; private static ConfigEntry<Downside> downside;
    private static ConfigEntry<float> health, healthStack, slow, slowStack, armour, armourStack;
    internal enum Downside { MovementSpeed, Armour }
    internal static void Init() {
        enabled = Config.BindStartupBool(Section, "Enabled", true, "Enable configurable Stone Flux Pauldron stats. Restart to apply.");
        downside = Config.Bind(Section, "Downside", Downside.Armour, "MovementSpeed: reduce movement speed. Armour: replace the speed penalty with flat armour loss.");
        health = Number("Health Increase (%)", 100, "First-stack maximum health increase. Vanilla: 100%.", 100000);
        healthStack = Number("Health Increase Per Additional Stack (%)", 100, "Additional maximum health increase per extra stack. Vanilla: 100%.", 100000);
        // The cap stays below 100 because `SlowCoefficient` divides by 100 − percent.
        slow = Number("Movement Speed Reduction (%)", 25, "First-stack speed reduction in isolation. Converted to an additive slowing coefficient; 25% at one stack and 40% at two with defaults.", 99.9f);
        slowStack = Number("Movement Speed Reduction Per Additional Stack (%)", 25, "Additional slowing coefficient per extra stack, expressed as the equivalent isolated speed reduction.", 99.9f);
        armour = Number("Armour Loss", 50, "Flat armour removed by the first stack in Armour mode.");
        armourStack = Number("Armour Loss Per Additional Stack", 50, "Additional flat armour loss per extra stack in Armour mode.");
        // Settings are bound even when the item is disabled, so they still appear in the config.
        // Without `Enabled`, nothing is patched.
        if (!enabled.Value) return;
        Harmony harmony = new Harmony("quameTia.sybeVia.StoneFluxPauldron");
        harmony.Patch(ReflectionTools.Method(typeof(CharacterBody),"RecalculateStats"), transpiler:new HarmonyMethod(typeof(StoneFluxPauldron),nameof(StatsIL)),postfix:new HarmonyMethod(typeof(StoneFluxPauldron),nameof(AfterStats)));
        SurvivorSettings.SetText("ITEM_HALFSPEEDDOUBLEHEALTH_DESC",Description);
        SurvivorSettings.SetText("ITEM_HALFSPEEDDOUBLEHEALTH_PICKUP",()=>$"Double your health... but reduce your <style=cIsHealth>{(Config.Get(downside)==Downside.Armour?"armour":"movement speed")}</style>.");
        Config.EffectiveSettingsChanged += Refresh;
    }
    private static ConfigEntry<float> Number(string key,float value,string description,float max=100000)=>Config.Bind(Section,key,value,new ConfigDescription(description,new AcceptableValueRange<float>(0,max)));
    /// <summary>
    /// False until `Init` has bound `enabled`. Otherwise it follows the effective value returned by
    /// `Config.Get`.
    /// </summary>
    private static bool Active => enabled!=null && Config.Get(enabled);
    /// <summary>
    /// A count of zero or less gives 0. Three stacks at 100/100 give 100 + 100 × 2 = 300.
    /// </summary>
    internal static float Linear(int count,float first,float extra)=>count<=0?0:first+extra*(count-1);
    /// <summary>
    /// Turns an isolated percentage reduction into an additive slowing coefficient: 25% becomes
    /// 25/75 ≈ 0.333, and speed divided by 1.333 is 75%.
    /// </summary>
    internal static float SlowCoefficient(float percent)=>percent/(100-percent);
    /// <summary>
    /// Replaces the native float item count with the configured increase as a fraction. Two stacks
    /// at 100/100 give 2.0. When inactive, the native count passes through unchanged.
    /// </summary>
    private static float Health(float count)=>!Active?count:Linear((int)count,Config.Get(health),Config.Get(healthStack))/100;
    /// <summary>
    /// Returns 0 while active so that the native slow term disappears and only the postfix's slow
    /// applies.
    /// </summary>
    private static float RemoveSlow(float count)=>Active?0:count;
    /// <summary>
    /// Returns the local index used by a load (`store` false) or store (`store` true) instruction,
    /// or −1 for any other opcode. The operand may be a `LocalBuilder`, a `LocalVariableInfo` or a
    /// plain integer.
    /// </summary>
    private static int Local(CodeInstruction i,bool store){ var o=i.opcode; if(o==(store?OpCodes.Stloc_0:OpCodes.Ldloc_0))return 0; if(o==(store?OpCodes.Stloc_1:OpCodes.Ldloc_1))return 1; if(o==(store?OpCodes.Stloc_2:OpCodes.Ldloc_2))return 2; if(o==(store?OpCodes.Stloc_3:OpCodes.Ldloc_3))return 3; if(o!=(store?OpCodes.Stloc:OpCodes.Ldloc)&&o!=(store?OpCodes.Stloc_S:OpCodes.Ldloc_S))return -1; return i.operand is System.Reflection.Emit.LocalBuilder l?l.LocalIndex:i.operand is System.Reflection.LocalVariableInfo v?v.LocalIndex:Convert.ToInt32(i.operand);}
    /// <summary>
    /// The count local is the first local stored within seven instructions after a read of the
    /// `HalfSpeedDoubleHealth` field. If several reads match, the last one wins. A call is inserted
    /// after each load of that local that is followed by `conv.r4`: the first goes to `Health`, the
    /// rest to `RemoveSlow`. Anything other than 2–3 anchors throws, so the patch fails instead of
    /// being applied wrongly.
    /// </summary>
    private static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> instructions){var code=new List<CodeInstruction>(instructions); int count=-1,hits=0;
        for(int i=0;i<code.Count;i++)if(code[i].operand is System.Reflection.FieldInfo f&&f.Name=="HalfSpeedDoubleHealth")for(int j=i+1;j<Math.Min(i+8,code.Count);j++)if(Local(code[j],true)>=0){count=Local(code[j],true);break;}
        if(count<0)throw new InvalidOperationException("Stone Flux item-count local not found.");
        // Skipping two positions steps past the `conv.r4` and the inserted call, so the new call
        // is not scanned again.
        for(int i=0;i<code.Count-1;i++)if(Local(code[i],false)==count&&code[i+1].opcode==OpCodes.Conv_R4){hits++; code.Insert(i+2,new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(StoneFluxPauldron),hits==1?"Health":"RemoveSlow"))); i+=2;}
        if(hits<2||hits>3)throw new InvalidOperationException("Unexpected Stone Flux stat anchors: "+hits);
        return code;
    }
    /// <summary>
    /// This runs after the native stats are computed. Two stacks in Armour mode remove 50 + 50 =
    /// 100 armour. In speed mode with defaults, the factor is 1/(1 + 0.333 + 0.333) = 0.6, which
    /// scales both move speed and acceleration.
    /// </summary>
    private static void AfterStats(CharacterBody __instance){ if(!Active||!__instance.inventory)return; int count=__instance.inventory.GetItemCountEffective(DLC1Content.Items.HalfSpeedDoubleHealth); if(count<=0)return;
        if(Config.Get(downside)==Downside.Armour)ReflectionTools.Property(typeof(CharacterBody),"armor").SetValue(__instance,__instance.armor-Linear(count,Config.Get(armour),Config.Get(armourStack)));
        else { float factor=1/(1+SlowCoefficient(Config.Get(slow))+(count-1)*SlowCoefficient(Config.Get(slowStack))); ReflectionTools.Property(typeof(CharacterBody),"moveSpeed").SetValue(__instance,__instance.moveSpeed*factor); ReflectionTools.Property(typeof(CharacterBody),"acceleration").SetValue(__instance,__instance.acceleration*factor); }
    }
    /// <summary>
    /// Only live bodies whose inventory holds the item are recalculated, so changed settings take
    /// effect without waiting for another stat update.
    /// </summary>
    private static void Refresh(){foreach(CharacterBody b in CharacterBody.readOnlyInstancesList)if(b&&b.inventory&&b.inventory.GetItemCountEffective(DLC1Content.Items.HalfSpeedDoubleHealth)>0)b.RecalculateStats();}
    private static string Description()=>$"Increase <style=cIsHealing>maximum health</style> by <style=cIsHealing>{Config.Get(health)}%</style> <style=cStack>(+{Config.Get(healthStack)}% per stack)</style>. "+(Config.Get(downside)==Downside.Armour?$"Reduce <style=cIsHealth>armour</style> by <style=cIsHealth>{Config.Get(armour)}</style> <style=cStack>(+{Config.Get(armourStack)} per stack)</style>.":$"Reduce <style=cIsHealth>movement speed</style> by <style=cIsHealth>{Config.Get(slow)}%</style> <style=cStack>(+{Config.Get(slowStack)}% per stack)</style>.");
}
