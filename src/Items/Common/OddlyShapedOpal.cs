/*
 * Makes Oddly-Shaped Opal's armour and recharge delay configurable. When enabled, a Stats handler
 * swaps the armour on buffed bodies. A transpiler on OutOfCombatArmorBehavior.FixedUpdate replaces
 * its outOfDanger reads with Ready, so the delay setting decides when protection returns.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Config;
using r = RaldaLio.ReflectionTools;
namespace Tweaks.Items.Common;
internal static class OddlyShapedOpal {
 static ConfigEntry<bool> enabled;
 /// <summary>
 /// While the buff is present, 100 armour per stack is removed and the configured total is added
 /// back, so two stacks first lose 200 armour.
 /// </summary>
 internal static void Init(){string section=CommonItemSupport.Section("Oddly-Shaped Opal");enabled=CommonItemSupport.Enable(section);armour=CommonItemSupport.Num(section,"Armour",100,"Armour while protected. Vanilla: 100.");extra=CommonItemSupport.Num(section,"Armour Per Stack",100,"Additional armour per extra stack. Vanilla: 100.");delay=CommonItemSupport.Num(section,"Recharge Delay",7,"Seconds without taking damage before protection returns. Vanilla: 7.");if(!enabled.Value)return;CommonItemSupport.Ensure();CommonItemSupport.Stats+=b=>{if(CommonItemSupport.Active(enabled)&&b.HasBuff(DLC1Content.Buffs.OutOfCombatArmorBuff)){int c=CommonItemSupport.Count(b,DLC1Content.Items.OutOfCombatArmor);CommonItemSupport.Set(b,"armor",b.armor-100*c+CommonItemSupport.Total(armour,extra,c));}};Harmony h=CommonItemSupport.Harmony("Opal");CommonItemSupport.Patch(h,typeof(OutOfCombatArmorBehavior),"FixedUpdate",typeof(OddlyShapedOpal),null,null,"IL");CommonItemSupport.Text("ITEM_OUTOFCOMBATARMOR_DESC",()=>$"After <style=cIsUtility>{ConfigManager.Get(delay)} seconds</style> without taking damage, gain <style=cIsHealing>{ConfigManager.Get(armour)} armour</style> <style=cStack>(+{ConfigManager.Get(extra)} per stack)</style> until taking damage again.");}
 static ConfigEntry<float> armour,extra,delay;
 /// <summary>
 /// Reads the private outOfDangerStopwatch by reflection and compares it with the delay setting.
 /// When the tweak is inactive, it returns outOfDanger unchanged.
 /// </summary>
 static bool Ready(CharacterBody b)=>CommonItemSupport.Active(enabled)?(float)r.Field(typeof(CharacterBody),"outOfDangerStopwatch").GetValue(b)>=ConfigManager.Get(delay):b.outOfDanger;
 /// <summary>
 /// The opcode becomes Call because Ready is static, so the body already on the stack for the
 /// getter becomes its argument.
 /// </summary>
 static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> code){foreach(CodeInstruction i in code){if(i.Calls(r.Property(typeof(CharacterBody),"outOfDanger").GetGetMethod())){i.opcode=OpCodes.Call;i.operand=r.Method(typeof(OddlyShapedOpal),nameof(Ready));}yield return i;}}
}
