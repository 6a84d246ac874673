/*
 * Shared helpers and patches for several legendary items, each keeping its settings object in a
 * static field that its Harmony prefix, transpiler or tick handler reads later. Icicle aura fields
 * are overwritten from settings before each update, and kills add configured icicles after a
 * chance roll. Growth Nectar's buff count is recomputed with a cap. Hook target literals are
 * rewritten, the boss-drop champion check is rerouted through a roll, and temporary item decay is
 * set from settings. Reflection helpers resolve static prefabs and state owners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using ReflectionTools=RaldaLio.ReflectionTools;
using CodeInstruction=HarmonyLib.CodeInstruction;

namespace Tweaks.Items.Legendary;

internal static class RareItemSupport
{
    /// <summary>
    /// Last decay duration sent to each inventory, so the tick handler calls
    /// SetItemDecayDurationServer only when the value changes.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory,DecayState> decayStates=new ConditionalWeakTable<Inventory,DecayState>();
    private sealed class DecayState { internal float Value=-1; }
    private static UncommonConfig frost,nectar,hook,drops,temp;
    internal static string Damage(string text)=>"<style=cIsDamage>"+text+"</style>";
    internal static string Utility(string text)=>"<style=cIsUtility>"+text+"</style>";
    /// <summary>
    /// Every legendary settings object goes into the "03 Legendary" section.
    /// </summary>
    internal static UncommonConfig Config(string name,string item,bool enabled=true)=>new UncommonConfig(name,item,enabled,"03 Legendary");
    /// <summary>
    /// Rewrites a native integer literal: on a successful trigger roll for the source's stack count
    /// it becomes the configured total for key, and otherwise 0.
    /// </summary>
    internal static void KillBudget(UncommonConfig c,string type,string method,string anchor,int native,string key)=>c.Literal(type,method,native,()=>UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",c.Count(UncommonNative.Source)),UncommonNative.Source)?c.Total(key,c.Count(UncommonNative.Source)):0,anchor,0,60);

    internal static void Icicles(UncommonConfig c)
    {
        frost=c;if(c.Enabled.Value)UncommonItemSupport.Patch(typeof(IcicleAuraController),"FixedUpdate",typeof(RareItemSupport),"Icicle");if(c.Enabled.Value)UncommonItemSupport.Patch(typeof(IcicleAuraController),"OnOwnerKillOther",typeof(RareItemSupport),"IcicleKill");
    }
    private static bool IcicleKill(IcicleAuraController __instance)
    {
        // With no stacks the game's kill handler runs. A failed roll still skips it, so that kill
        // adds no icicles.
        CharacterBody owner=__instance.owner?__instance.owner.GetComponent<CharacterBody>():null;int stacks=frost.Count(owner);if(stacks==0)return true;if(!UncommonItemSupport.Roll(frost.Total("Trigger Chance (%)",stacks),owner))return false;
        // Adds the rounded "Icicles Per Kill" total, floored at 0, straight into the private
        // lifetime list, each entry with the configured duration.
        List<float> icicles=(List<float>)ReflectionTools.Field(typeof(IcicleAuraController),"icicleLifetimes").GetValue(__instance);for(int i=0;i<Mathf.Max(0,Mathf.RoundToInt(frost.Total("Icicles Per Kill",stacks)));i++)icicles.Add(frost.Total("Icicle Duration",stacks));return false;
    }
    private static void Icicle(IcicleAuraController __instance)
    {
        CharacterBody owner=__instance.owner?__instance.owner.GetComponent<CharacterBody>():null;int stacks=frost.Count(owner);if(stacks==0)return;
        // Every listed aura field is overwritten from settings before each update, with the attack
        // interval floored at 0.01 s. Per-stack maximum is zeroed, so the cap comes only from
        // "Maximum Icicles".
        __instance.icicleDamageCoefficientPerTick=frost.Total("Damage (%)",stacks)/100;__instance.icicleDamageCoefficientPerTickPerIcicle=frost.Total("Damage Per Icicle (%)",stacks)/100;__instance.icicleProcCoefficientPerTick=frost.Total("Proc Coefficient",stacks);__instance.baseIcicleAttackInterval=Mathf.Max(.01f,frost.Total("Damage Interval",stacks));__instance.icicleDuration=frost.Total("Icicle Duration",stacks);__instance.icicleBaseRadius=frost.Total("Base Radius",stacks);__instance.icicleRadiusPerIcicle=frost.Total("Radius Per Icicle",stacks);__instance.icicleCountOnFirstKill=Mathf.RoundToInt(frost.Total("Initial Icicles",stacks));__instance.baseIcicleMax=Mathf.RoundToInt(frost.Total("Maximum Icicles",stacks));__instance.icicleMaxPerStack=0;
    }

    internal static void Nectar(UncommonConfig c)
    {
        nectar=c;
        if(c.Enabled.Value){
            // Both behaviour type names are tried, and startup fails with an exception if neither
            // exists.
            Type growth=typeof(CharacterBody).Assembly.GetType("RoR2.Items.BoostAllStatsBehavior")??typeof(CharacterBody).Assembly.GetType("RoR2.Items.BoostAllStatsBodyBehavior");if(growth==null)throw new MissingMemberException("Growth Nectar behaviour was not found in the loaded RoR2 assembly.");UncommonItemSupport.Patch(growth,"RecalculateBuffCount",typeof(RareItemSupport),"NectarRecount");UncommonItemSupport.Patch(growth,"OnBuffFirstStackGained",typeof(RareItemSupport),"NectarGained");
        }
    }
    /// <summary>
    /// Only a buff gained by the behaviour's own body triggers a recount; the game's handler is
    /// skipped either way.
    /// </summary>
    private static bool NectarGained(BaseItemBodyBehavior __instance,CharacterBody body){if(!nectar.Active)return true;if(body==__instance.body)NectarRecount(__instance);return false;}
    private static bool NectarRecount(BaseItemBodyBehavior __instance)
    {
        int stacks=nectar.Count(__instance.body);if(stacks==0)return true;int cap=Mathf.Max(0,Mathf.RoundToInt(nectar.Total("Maximum Buffs",stacks)));
        // Counts visible buffs on the body, leaving out the nectar buff and the game's ignore
        // list. With a cap of 5 and 7 such buffs, UpdateBuffCount receives 5.
        int count=BuffCatalog.nonHiddenBuffIndices.Count(i=>i!=RoR2.DLC2Content.Buffs.BoostAllStatsBuff.buffIndex&&!BuffCatalog.ignoreGrowthNectarIndices.Contains(i)&&__instance.body.HasBuff(i));
        ReflectionTools.Method(__instance.GetType(),"UpdateBuffCount").Invoke(__instance,new object[]{Math.Min(cap,count)});
        return false;
    }

    internal static void HookTargets(UncommonConfig c)
    {
        hook=c;
        // The two literal 5s after the "BounceNearby" anchor get different values: this first one
        // receives the maximum minus the per-stack amount, and the second receives the per-stack
        // amount.
        c.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",5,()=>c.F("Maximum Targets")-c.F("Maximum Targets Per Stack"),"BounceNearby",0,50);
        c.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",5,()=>c.F("Maximum Targets Per Stack"),"BounceNearby",1,50);
    }
    internal static void BossDrop(UncommonConfig c)
    {
        drops=c;
        if(c.Enabled.Value)UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(RoR2.GlobalEventManager),"OnCharacterDeath"),transpiler:new HarmonyMethod(typeof(RareItemSupport),nameof(BossIL)));
    }
    private static IEnumerable<CodeInstruction> BossIL(IEnumerable<CodeInstruction> input)
    {
        bool area=false,done=false;
        foreach(CodeInstruction i in input){
            yield return i;
            // After the first isChampion load that follows ItemDropChanceOnKill, the DamageReport
            // argument is pushed and BossChance is called. BossChance takes the loaded bool and
            // leaves its own result on the stack.
            if(i.operand is FieldInfo f&&f.Name=="ItemDropChanceOnKill")area=true;if(area&&!done&&i.operand is FieldInfo champion&&champion.Name=="isChampion"){done=true;yield return new CodeInstruction(OpCodes.Ldarg_1);yield return new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(RareItemSupport),nameof(BossChance)));}
        }
        // Throwing here makes the patch fail at startup instead of silently leaving boss drops
        // unchanged.
        if(!done)throw new InvalidOperationException("Sonorous Whispers champion branch missing.");
    }
    /// <summary>
    /// Non-champions stay false. While the item is inactive a champion keeps true, and otherwise
    /// the attacker's stack-based chance is rolled.
    /// </summary>
    private static bool BossChance(bool champion,DamageReport report)=>champion&&(!drops.Active||UncommonItemSupport.Roll(drops.Total("Boss Drop Chance (%)",drops.Count(report.attackerBody)),report.attackerBody));

    internal static void TempDuration(UncommonConfig c)
    {
        temp=c;
        if(c.Enabled.Value)
        {
            UncommonItemSupport.Patch(typeof(DuplicatorBehavior),"CalculateNewItemDecayDuration",typeof(RareItemSupport),"DuplicatorDuration");
            // Each tick, a body holding the item gets a decay duration of 80 plus the configured
            // extra; the value is written only when it differs from the stored one.
            UncommonItemSupport.Tick+=b=>{int n=c.Count(b);if(n>0&&b.inventory){float value=80+c.Total("Additional Temporary Item Duration",n);DecayState state=decayStates.GetOrCreateValue(b.inventory);if(state.Value!=value){state.Value=value;b.inventory.SetItemDecayDurationServer(value);}}};
        }
    }
    internal static float TemporaryBase()=>Tweaks.Others.TemporaryItems.EffectiveDuration;
    private static bool DuplicatorDuration(DuplicatorBehavior __instance,int stack)
    {
        // Replaces the game's calculation entirely: stack 0 gives 80, and the write happens only
        // on the server with a body and inventory.
        if(!temp.Active)return true;if(NetworkServer.active&&__instance.body&&__instance.body.inventory)__instance.body.inventory.SetItemDecayDurationServer(80+(stack>0?temp.Total("Additional Temporary Item Duration",stack):0));return false;
    }

    internal static GameObject StaticPrefab(Type type,string name)
    {
        // Returns a static GameObject field directly. Otherwise it looks for a public implicit
        // conversion to GameObject that accepts the field's type, and returns null if there is
        // none.
        object field=ReflectionTools.Field(type,name)?.GetValue(null);if(field is GameObject g)return g;if(field==null)return null;var conversion=field.GetType().GetMethods(BindingFlags.Public|BindingFlags.Static).FirstOrDefault(m=>m.Name=="op_Implicit"&&m.ReturnType==typeof(GameObject)&&m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType.IsInstanceOfType(field));return conversion?.Invoke(null,new[]{field}) as GameObject;
    }
    /// <summary>
    /// Reads the state's ownerBody property by reflection, giving null when it is absent or not a
    /// CharacterBody.
    /// </summary>
    internal static CharacterBody Owner(EntityStates.EntityState state)=>ReflectionTools.Property(state.GetType(),"ownerBody")?.GetValue(state,null) as CharacterBody;
}
