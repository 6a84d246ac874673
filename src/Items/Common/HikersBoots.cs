/*
 * Makes the Hikers Boots crit buff configurable. Init always binds the settings, but it patches
 * and hooks only when they are enabled. A transpiler on GlobalEventManager.ProcessHitEnemy wraps
 * the native buff cap and the per-hit buff loop limit in Cap and Gain. Both read the settings on
 * every call and return the native value while the settings are inactive. A
 * CommonItemSupport.Stats handler scales crit chance and crit damage by the number of active
 * CritChanceAndDamage buffs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;
using r = RaldaLio.ReflectionTools;
namespace Tweaks.Items.Common;
internal static class HikersBoots {
 static ConfigEntry<int> cap,capStack,gain,gainStack;
 static VanillaCommonConfig settings;
 /// <summary>
 /// Settings are bound before the enabled check, so they exist even when the tweak is off. The two
 /// Literal registrations tie the native constant 10 in ProcessHitEnemy to the current duration
 /// setting.
 /// </summary>
 internal static void Init(){settings=new("Hikers Boots");cap=settings.Integer("Maximum Buffs",10,"Maximum buffs at one item stack. Vanilla: 10.",1,10000);capStack=settings.Integer("Maximum Buffs Per Stack",10,"Additional maximum buffs per extra item stack. Vanilla: 10.",0,10000);gain=settings.Integer("Buffs Per Hit",1,"Buffs gained per qualifying hit at one item stack. Vanilla: 1.",0,10000);gainStack=settings.Integer("Buffs Per Hit Per Stack",1,"Additional buffs gained per qualifying hit per extra item. Vanilla: 1.",0,10000);crit=settings.Number("Critical Chance Per Buff (%)",1,"Critical chance per active buff. Each qualifying hit adds one buff per item stack. Vanilla: 1%.");damage=settings.Number("Critical Damage Per Buff (%)",1,"Additional critical-damage multiplier per active buff. Vanilla: 1%.");duration=settings.Number("Buff Duration",10,"Buff duration and refresh duration in seconds. Vanilla: 10.");settings.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",10,()=>ConfigManager.Get(duration),"CritAtLowerElevation",0,25);settings.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",10,()=>ConfigManager.Get(duration),"CritAtLowerElevation",1,250);
 // The Stats handler adds only the amount above 1 per buff. With 5 buffs and a crit setting of 3,
 // crit rises by 5 × (3 − 1) = 10. With a damage setting of 3, critMultiplier rises by 5 × (3 − 1)
 // / 100 = 0.1, so defaults of 1 change nothing.
 if(!settings.Enabled.Value)return;CommonItemSupport.Patch(CommonItemSupport.Harmony("HikersBoots"),typeof(GlobalEventManager),"ProcessHitEnemy",typeof(HikersBoots),null,null,"IL");CommonItemSupport.Ensure();CommonItemSupport.Stats+=b=>{if(!settings.Active)return;int n=b.GetBuffCount(DLC3Content.Buffs.CritChanceAndDamage);if(n>0){CommonItemSupport.Set(b,"crit",b.crit+n*(ConfigManager.Get(crit)-1));CommonItemSupport.Set(b,"critMultiplier",b.critMultiplier+n*(ConfigManager.Get(damage)-1)/100f);}};settings.Describe("ITEM_CRITATLOWERELEVATION_DESC",()=>$"Hit enemies from above to gain <style=cIsUtility>{ConfigManager.Get(gain)}</style> <style=cStack>(+{ConfigManager.Get(gainStack)} per stack)</style> buffs, up to <style=cIsUtility>{ConfigManager.Get(cap)}</style> <style=cStack>(+{ConfigManager.Get(capStack)} per stack)</style>. Each buff grants <style=cIsDamage>{ConfigManager.Get(crit)}% critical chance</style> and <style=cIsDamage>{ConfigManager.Get(damage)}% critical damage</style> for <style=cIsUtility>{ConfigManager.Get(duration)} seconds</style>.");
}
static ConfigEntry<float> crit,damage,duration;
/// <summary>
/// Receives the native product of a count and 10 and divides it back, so 30 becomes 3 before Linear
/// combines it with the cap settings.
/// </summary>
static int Cap(int native)=>settings.Active?(int)CommonItemSupport.Linear(native/10,ConfigManager.Get(cap),ConfigManager.Get(capStack)):native;
static int Gain(int native)=>settings.Active?(int)CommonItemSupport.Linear(native,ConfigManager.Get(gain),ConfigManager.Get(gainStack)):native;
/// <summary>
/// Each anchor is searched in a short window after the previous one, clamped to the list end, and a
/// missing anchor throws instead of patching elsewhere. Cap goes right after the multiply so it
/// sees the finished product. Gain goes right before the loop's Blt, so it rewrites the limit the
/// counter is compared against.
/// </summary>
static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input){var code=input.ToList();int index=code.FindIndex(i=>i.operand is System.Reflection.FieldInfo f&&f.Name=="CritAtLowerElevation");if(index<0)throw new InvalidOperationException("Hiker count missing");int multiply=code.FindIndex(index,Math.Min(80,code.Count-index),i=>i.LoadsConstant(10L));if(multiply<0)throw new InvalidOperationException("Hiker buff cap missing");int mul=code.FindIndex(multiply,Math.Min(5,code.Count-multiply),i=>i.opcode==OpCodes.Mul);if(mul<0)throw new InvalidOperationException("Hiker buff cap multiplication missing");code.Insert(mul+1,new(OpCodes.Call,r.Method(typeof(HikersBoots),nameof(Cap))));int gainIndex=code.FindIndex(mul,Math.Min(220,code.Count-mul),i=>i.operand is System.Reflection.MethodInfo m&&m.Name=="AddTimedBuff");if(gainIndex<0)throw new InvalidOperationException("Hiker buff gain missing");int cond=code.FindIndex(gainIndex,Math.Min(25,code.Count-gainIndex),i=>i.opcode==OpCodes.Blt||i.opcode==OpCodes.Blt_S);if(cond<0)throw new InvalidOperationException("Hiker buff gain loop missing");code.Insert(cond,new(OpCodes.Call,r.Method(typeof(HikersBoots),nameof(Gain))));return code;}
}
