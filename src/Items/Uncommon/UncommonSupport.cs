/*
 * Feeds configured values into several uncommon item behaviours through Harmony, in three ways:
 * prefixes that compute a result and skip the original, transpilers that place a call right after
 * a recognised constant or field read, and constant or suppression registrations on
 * UncommonConfig. Each injected helper takes the value the game code just pushed and returns
 * either it or the configured replacement, so the surrounding IL is unchanged. Each support class
 * keeps its config in a static field set at the start of Register or Init, and the helpers read
 * that field when the patched code runs. Most helpers return the native value when the config is
 * not active. Transpilers that cannot find their anchor throw InvalidOperationException instead of
 * returning unchanged code.
 */
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Tweaks.Items.Common;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Items;
using RaldaLio;

namespace Tweaks.Items.Uncommon
{
    internal static class FaradaySupport
    {
        static UncommonConfig c;
        /// <summary>
        /// Resolves the behaviour type by name from the game assembly with throwOnError set, so a
        /// missing type throws here. GetRadius gets both the Radius patch and the constant
        /// transpiler.
        /// </summary>
        internal static void Register(UncommonConfig config){c=config;if(!c.Enabled.Value)return;var t=typeof(CharacterBody).Assembly.GetType("RoR2.Items.JumpDamageStrikeBodyBehavior",true);UncommonItemSupport.Patch(t,"GetRadius",typeof(FaradaySupport),nameof(Radius));foreach(var n in new[]{"DischargeEffects","UpdateCharge","GetRadius"})UncommonItemSupport.Harmony.Patch(t.Method(n),transpiler:new HarmonyMethod(typeof(FaradaySupport),nameof(IL)));}
        /// <summary>
        /// Written as a Harmony prefix: it fills __result and returns false to skip the original,
        /// or returns true to let the game run when inactive. Below the minimum charge the radius
        /// is 0. Otherwise it is the stack total plus the per-charge radius for each charge past
        /// the first. Example: if Total gives 10, per charge is 0.2 and charge is 30, the result is
        /// 10 + 0.2 × 29 = 15.8. Negative sums clamp to 0.
        /// </summary>
        static bool Radius(int charge,int stacks,ref float __result){if(!c.Active)return true;__result=charge<c.F("Minimum Charge")?0f:Mathf.Max(0f,c.Total("Radius",stacks)+c.F("Radius Per Charge")*(charge-1));return false;}
        static int Minimum(int native)=>c.Active?Mathf.RoundToInt(c.F("Minimum Charge")):native;
        static int Maximum(int native)=>c.Active?Mathf.RoundToInt(c.F("Maximum Charge")):native;
        /// <summary>
        /// Each instruction is passed through first, so any labels stay on it. A call is added
        /// after every integer 25 or 100 in the three patched methods. The call takes the loaded
        /// int and pushes the configured one.
        /// </summary>
        static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input)
        {
            foreach(var i in input)
            {
                yield return i;
                if(i.LoadsConstant(25))yield return new CodeInstruction(OpCodes.Call,typeof(FaradaySupport).Method(nameof(Minimum)));
                else if(i.LoadsConstant(100))yield return new CodeInstruction(OpCodes.Call,typeof(FaradaySupport).Method(nameof(Maximum)));
            }
        }
    }
    internal static class BreachingFinSupport
    {
        static UncommonConfig c;
        internal static void Register(UncommonConfig config){c=config;if(c.Enabled.Value)UncommonItemSupport.Harmony.Patch(typeof(HealthComponent).Method(nameof(HealthComponent.TakeDamageProcess)),transpiler:new HarmonyMethod(typeof(BreachingFinSupport),nameof(IL)));}
        static int Base(int native)=>c.Active?Mathf.RoundToInt(c.F("Maximum Juggles")):native;
        static int Extra(int native)=>c.Active?Mathf.RoundToInt(c.F("Maximum Juggles Per Stack")):native;
        static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input)
        {
            foreach(var i in input)
            {
                yield return i;
                // Matches by field name alone. The value pushed by the field access goes through
                // Base or Extra, which round the configured float to an int.
                if(i.operand is FieldInfo f&&(f.Name=="baseJuggles"||f.Name=="jugglesPerStackBeyond1"))yield return new CodeInstruction(OpCodes.Call,typeof(BreachingFinSupport).Method(f.Name=="baseJuggles"?nameof(Base):nameof(Extra)));
            }
        }
    }
    internal static class NoxiousSupport
    {
        static UncommonConfig c;
        internal static void Register(UncommonConfig config){c=config;if(c.Enabled.Value)UncommonItemSupport.Harmony.Patch(typeof(CharacterBody).Method(nameof(CharacterBody.TriggerEnemyDebuffs)),transpiler:new HarmonyMethod(typeof(NoxiousSupport),nameof(IL)));}
        /// <summary>
        /// The native value the game stored is passed as the second argument of Total.
        /// </summary>
        static int Targets(int native)=>c.Active?Mathf.RoundToInt(c.Total("Targets",native)):native;
        static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input)
        {
            // Finds the first reference to a field named TriggerEnemyDebuffs. It then searches at
            // most the next nine instructions for the first local store, and that local's index is
            // remembered.
            var a=new List<CodeInstruction>(input);int local=-1;
            for(int i=0;i<a.Count;i++)
            {
                if(a[i].operand is FieldInfo f&&f.Name=="TriggerEnemyDebuffs")
                {
                    for(int j=i+1;j<Math.Min(i+10,a.Count);j++)
                    {
                        int l=Local(a[j],true);
                        if(l>=0){local=l;break;}
                    }
                    break;
                }
            }
            // Walks backward, so only the last load of that local gets the Targets call after it,
            // and the list returns at once. If the field or the store was not found, local stays
            // -1 and the throw below is reached.
            for(int i=a.Count-1;i>=0;i--)
            {
                if(local>=0&&Local(a[i],false)==local)
                {
                    a.Insert(i+1,new CodeInstruction(OpCodes.Call,typeof(NoxiousSupport).Method(nameof(Targets))));
                    return a;
                }
            }
            throw new InvalidOperationException("Noxious Thorn target budget missing.");
        }
        /// <summary>
        /// Gives the local index an instruction stores or loads, depending on store, or -1 for any
        /// other opcode. The short forms carry the index in the opcode itself. The long and _S
        /// forms carry it in the operand, read as a LocalBuilder, a LocalVariableInfo or a plain
        /// number.
        /// </summary>
        static int Local(CodeInstruction i,bool store)
        {
            if(i.opcode==(store?OpCodes.Stloc_0:OpCodes.Ldloc_0))return 0;
            if(i.opcode==(store?OpCodes.Stloc_1:OpCodes.Ldloc_1))return 1;
            if(i.opcode==(store?OpCodes.Stloc_2:OpCodes.Ldloc_2))return 2;
            if(i.opcode==(store?OpCodes.Stloc_3:OpCodes.Ldloc_3))return 3;
            if(i.opcode!=(store?OpCodes.Stloc:OpCodes.Ldloc)&&i.opcode!=(store?OpCodes.Stloc_S:OpCodes.Ldloc_S))return -1;
            return i.operand is LocalBuilder l?l.LocalIndex:i.operand is LocalVariableInfo info?info.LocalIndex:Convert.ToInt32(i.operand);
        }
    }
    internal static class BandSupport
    {
        /// <summary>
        /// Several configs call Register, and this flag lets the shared transpiler be applied to
        /// ProcessHitEnemy only once.
        /// </summary>
        static bool installed;
        /// <summary>
        /// Holds every enabled config in registration order. Threshold, Cooldown and IceProc all
        /// read this list.
        /// </summary>
        static readonly List<UncommonConfig> configs=new List<UncommonConfig>();
        internal static void Register(UncommonConfig c)
        {
            // Disabled configs return before being listed, so they never affect the shared
            // helpers.
            if(!c.Enabled.Value)return;configs.Add(c);
            // The condition holds when the hit's damage is below the body's damage times the
            // trigger percentage. Example: with 400% and body damage 12, hits under 48 satisfy it.
            c.Suppress("RoR2.GlobalEventManager","ProcessHitEnemy",()=>UncommonNative.Info!=null&&UncommonNative.Body&&UncommonNative.Info.damage<UncommonNative.Body.damage*c.F("Trigger Damage (%)")/100f);
            if(installed)return;installed=true;
            UncommonItemSupport.Harmony.Patch(typeof(GlobalEventManager).Method(nameof(GlobalEventManager.ProcessHitEnemy)),transpiler:new HarmonyMethod(typeof(BandSupport),nameof(IL)));
        }
        /// <summary>
        /// Returns the lowest trigger fraction among listed configs whose item the body holds.
        /// Example: configs at 300% held and 500% not held give 3.0.
        /// </summary>
        static float Threshold(float native)
        {
            var b=UncommonNative.Body;if(!b)return native;
            float threshold=float.MaxValue;
            foreach(var c in configs)if(c.Count(b)>0)threshold=Mathf.Min(threshold,c.F("Trigger Damage (%)")/100f);
            // A body holding a ring with no active config also lets the native threshold compete,
            // so it can never be raised above the game's value. If nothing applied, the native
            // value comes back unchanged.
            if((UncommonItemSupport.Count(b,"FireRing")>0&&!configs.Any(c=>c.Active&&c.ItemName=="FireRing"))||(UncommonItemSupport.Count(b,"IceRing")>0&&!configs.Any(c=>c.Active&&c.ItemName=="IceRing")))
                threshold=Mathf.Min(threshold,native);
            return threshold==float.MaxValue?native:threshold;
        }
        /// <summary>
        /// Takes the longest cooldown among held configs whose threshold this hit met. The native
        /// cooldown joins only for a ring without an active config when the hit reaches 4× body
        /// damage, matching the native threshold. If nothing qualified, native is returned.
        /// </summary>
        static float Cooldown(float native)
        {
            var b=UncommonNative.Body;float result=0f;bool occurred=false;
            foreach(var c in configs)if(c.Count(b)>0&&UncommonNative.Info!=null&&UncommonNative.Info.damage>=b.damage*c.F("Trigger Damage (%)")/100f)
            {occurred=true;result=Mathf.Max(result,c.F("Cooldown"));}
            if(b&&UncommonNative.Info!=null&&UncommonNative.Info.damage>=b.damage*4f&&((UncommonItemSupport.Count(b,"FireRing")>0&&!configs.Any(c=>c.Active&&c.ItemName=="FireRing"))||(UncommonItemSupport.Count(b,"IceRing")>0&&!configs.Any(c=>c.Active&&c.ItemName=="IceRing"))))
            {occurred=true;result=Mathf.Max(result,native);}
            return occurred?result:native;
        }
        /// <summary>
        /// Uses the first active config named IceRing. A proc coefficient is replaced only when the
        /// body holds that item.
        /// </summary>
        static float IceProc(float native)
        {
            var c=configs.FirstOrDefault(x=>x.Active&&x.ItemName=="IceRing");
            return c!=null&&c.Count(UncommonNative.Body)>0?c.Total("Proc Coefficient",c.Count(UncommonNative.Body)):native;
        }
        static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input)
        {
            var a=new List<CodeInstruction>(input);
            // If the field is absent the index is -1. The backward loop then never runs, and the
            // throw below fires.
            int fieldOperation=a.FindIndex(i=>i.operand is FieldInfo f&&f.Name=="ElementalRingsReady");
            int four=-1;
            // Searches at most 40 instructions before the field for the float 4, so the Threshold
            // call consumes it before the comparison uses it.
            for(int i=fieldOperation-1;i>=Math.Max(0,fieldOperation-40);i--)if(a[i].LoadsConstant(4d))
            {four=i;break;}
            if(four<0)throw new InvalidOperationException("Band threshold missing.");
            a.Insert(four+1,new CodeInstruction(OpCodes.Call,typeof(BandSupport).Method(nameof(Threshold))));
            int fireField=a.FindIndex(i=>i.operand is FieldInfo f&&f.Name=="FireRing");
           // Only the first float 10 within 30 instructions of the first FireRing field read is
           // routed through Cooldown.
           for(int i=fireField;i<Math.Min(a.Count,fireField+30);i++)if(a[i].LoadsConstant(10d)){a.Insert(i+1,new CodeInstruction(OpCodes.Call,typeof(BandSupport).Method(nameof(Cooldown))));break;}
            // The call goes before the first procCoefficient store on a DamageInfo, so it rewrites
            // the value on the stack. The store's labels move to the call because a branch aimed
            // at the store would otherwise skip it.
            for(int i=fireField;i<a.Count;i++)if(a[i].opcode==OpCodes.Stfld&&a[i].operand is FieldInfo f&&f.DeclaringType==typeof(DamageInfo)&&f.Name=="procCoefficient")
            {var insert=new CodeInstruction(OpCodes.Call,typeof(BandSupport).Method(nameof(IceProc)));insert.labels.AddRange(a[i].labels);a[i].labels.Clear();a.Insert(i,insert);break;}
            return a;
        }
    }
    internal static class LuminousSupport
    {
        static UncommonConfig c;
        internal static void Register(UncommonConfig config)
        {
            // The setting is declared before the Enabled check, so it exists even while the item
            // is disabled.
            c=config;c.Pair("Maximum Charges",5f,1f,"Maximum stored secondary charges. Vanilla: 5 +1 per additional item stack.",0);
            if(!c.Enabled.Value)return;
            UncommonItemSupport.Harmony.Patch(typeof(GlobalEventManager).Method(nameof(GlobalEventManager.ProcessHitEnemy)),transpiler:new HarmonyMethod(typeof(LuminousSupport),nameof(IL)));
            UncommonItemSupport.Patch(typeof(CharacterBody),nameof(CharacterBody.AddIncreasePrimaryDamageStack),typeof(LuminousSupport),nameof(Stack));
        }
        /// <summary>
        /// Prefix for adding a primary damage stack. With no stacks the original runs. Otherwise
        /// the buff is added only below the floored total cap, the current buff count is sent with
        /// the item index, and the original is skipped. Example: if Total gives 6.7, the cap is 6,
        /// and a body at 6 buffs gets none.
        /// </summary>
        static bool Stack(CharacterBody __instance)
        {
            int stacks=c.Count(__instance);if(stacks==0)return true;
            int maximum=Mathf.Max(0,Mathf.FloorToInt(c.Total("Maximum Charges",stacks)));
            if(__instance.GetBuffCount(DLC2Content.Buffs.IncreasePrimaryDamageBuff)<maximum)__instance.AddBuff(DLC2Content.Buffs.IncreasePrimaryDamageBuff);
            __instance.TransmitItemBehavior(new CharacterBody.NetworkItemBehaviorData(c.Item.itemIndex,__instance.GetBuffCount(DLC2Content.Buffs.IncreasePrimaryDamageBuff)));
            return false;
        }
        /// <summary>
        /// Rounds up and never goes below 1. For example, 2.2 becomes 3 and 0 becomes 1.
        /// </summary>
        static int Required(int native)=>c.Active?Mathf.Max(1,Mathf.CeilToInt(c.F("Charges Required"))):native;
        static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input)
        {
            var a=new List<CodeInstruction>(input);int start=a.FindIndex(i=>i.operand is FieldInfo f&&f.Name=="IncreasePrimaryDamageBuff");
            // Only the first integer 3 within 40 instructions of the buff field is replaced. If
            // the field is missing, start is -1, the loop condition fails at once and the throw
            // follows.
            for(int i=start;start>=0&&i<Math.Min(a.Count,start+40);i++)if(a[i].LoadsConstant(3)){a.Insert(i+1,new CodeInstruction(OpCodes.Call,typeof(LuminousSupport).Method(nameof(Required))));return a;}
            throw new InvalidOperationException("Luminous Shot charge threshold missing.");
        }
    }
    internal static class KineticSupport
    {
        static UncommonConfig c;
        internal static void Register(UncommonConfig config){c=config;if(c.Enabled.Value)UncommonItemSupport.Harmony.Patch(typeof(HealthComponent).Method(nameof(HealthComponent.TakeDamageProcess)),transpiler:new HarmonyMethod(typeof(KineticSupport),nameof(IL)));}
        static float Radius(float native)=>c.Active?c.Total("Explosion Radius",c.Count(UncommonNative.Body)):native;
        static float Proc(float native)=>c.Active?c.Total("Proc Coefficient",c.Count(UncommonNative.Body)):native;
        static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input)
        {
            var a=new List<CodeInstruction>(input);int block=a.FindIndex(i=>i.operand is MethodInfo m&&m.Name=="GetShieldBoosterDamage");
            if(block<0)throw new InvalidOperationException("Kinetic shield blast missing.");
            // Every radius or procCoefficient store on a BlastAttack in the 80 instructions after
            // the GetShieldBoosterDamage call gets a helper call before it. i++ steps past the
            // inserted call so the same store is not matched twice.
            for(int i=block;i<Math.Min(a.Count,block+80);i++)if(a[i].opcode==OpCodes.Stfld&&a[i].operand is FieldInfo f&&f.DeclaringType==typeof(BlastAttack)&&(f.Name=="radius"||f.Name=="procCoefficient")){a.Insert(i,new CodeInstruction(OpCodes.Call,typeof(KineticSupport).Method(f.Name=="radius"?nameof(Radius):nameof(Proc))));i++;}
            return a;
        }
    }
    internal static class UnstableTransmitter
    {
        static UncommonConfig c;
        internal static void Init()
        {
            // Declares the settings with their defaults and ranges. It then ties vanilla float
            // constants in the named methods to getters.
            c=new UncommonConfig("Unstable Transmitter","TeleportOnLowHealth",false,"02 Uncommon");
            c.N("Health Threshold (%)",25f,"Remaining combined health required to activate. Vanilla: 25%.",0,100);
            c.Pair("Barrier (%)",75f,0f,"Barrier granted as a percentage of maximum health. Vanilla: 75%.",0);
            c.N("Invulnerability Duration",.2f,"Seconds of damage immunity on activation. Vanilla: 0.2.",0,100000);
            c.N("Active Duration",8f,"Base active duration. Vanilla: 8 seconds.",0,100000);
            c.N("Maximum Active Duration",10f,"Maximum active duration after kills. Vanilla: 10 seconds.",0,100000);
            c.N("Duration Per Kill",1f,"Active time added by killing an affected enemy. Vanilla: 1 second.",0,100000);
            c.N("Cooldown",1.1f,"Seconds after the effect ends before becoming available. Vanilla: 1.1.",0,100000);
            c.N("Cooldown Reduction Per Stack (%)",10f,"Cooldown reduction amplification per extra item. Vanilla: 10%.",0,100000);
            c.Pair("Bleed Stacks",3f,0f,"Bleed stacks applied to enemies that enter the transmitter. Vanilla: 3.",0);
            c.Pair("Bleed Duration",5f,0f,"Bleed duration in seconds. Vanilla: 5.",0);
            c.N("Stun Duration",1f,"Enemy stun duration. Vanilla: 1 second.",0,100000);
            c.N("Warp Distance",35f,"Distance enemies are teleported away. Vanilla: 35 metres.",0,100000);
            c.N("Warp Padding",10f,"Additional placement padding. Vanilla: 10 metres.",0,100000);
            c.N("Victim Mark Duration",8f,"How long affected enemies can extend the transmitter on kill. Vanilla: 8 seconds.",0,100000);
            // The getters are lambdas, so each value is taken from the settings when invoked and
            // not fixed here.
            c.Literal("RoR2.HealthComponent","DoWarp",35f,()=>c.F("Warp Distance"));
            c.Literal("RoR2.HealthComponent","DoWarp",10f,()=>c.F("Warp Padding"));
            // Bleed stacks and duration scale with the item count held by UncommonNative.Source.
            // The other DoWarp values are flat settings.
            c.Literal("RoR2.HealthComponent","DoWarp",3f,()=>c.Total("Bleed Stacks",c.Count(UncommonNative.Source)));
            c.Literal("RoR2.HealthComponent","DoWarp",5f,()=>c.Total("Bleed Duration",c.Count(UncommonNative.Source)));
            c.Literal("RoR2.HealthComponent","DoWarp",1f,()=>c.F("Stun Duration"));
            c.Literal("RoR2.HealthComponent","DoWarp",8f,()=>c.F("Victim Mark Duration"));
            c.Literal("RoR2.HealthComponent","TakeDamageProcess",.25f,()=>c.F("Health Threshold (%)")/100,"unstableTransmitter",0,30);
            c.Literal("RoR2.TeleportOnLowHealthBehavior","TryProc",.75f,()=>c.F("Barrier (%)")/100);
            c.Literal("RoR2.TeleportOnLowHealthBehavior","TryProc",0f,()=>c.F("Barrier (%) Per Stack")/100);
            c.Literal("RoR2.TeleportOnLowHealthBehavior","TryProc",.2f,()=>c.F("Invulnerability Duration"));
            c.Literal("RoR2.TeleportOnLowHealthBehavior","TryProc",8f,()=>c.F("Active Duration"));
            c.Literal("RoR2.TeleportOnLowHealthBehavior","RefreshCooldown",1.1f,()=>c.F("Cooldown"));
            c.Literal("RoR2.TeleportOnLowHealthBehavior","RefreshCooldown",.1f,()=>c.F("Cooldown Reduction Per Stack (%)")/100);
            c.Literal("RoR2.TeleportOnLowHealthBehavior","OnCharacterDeathGlobal",1f,()=>c.F("Duration Per Kill"));
            c.Literal("RoR2.TeleportOnLowHealthBehavior","OnCharacterDeathGlobal",10f,()=>c.F("Maximum Active Duration"));
            // The first lambda builds the full description from the current values, and the second
            // gives a short fixed one.
            c.Text(()=>$"Falling below {c.V("Health Threshold (%)","%","cIsHealth")} health activates a <style=cIsUtility>transmitter</style> for {c.V("Active Duration","s","cIsUtility")} and grants {c.V("Barrier (%)","%","cIsHealing")} barrier. Kills extend its duration. Regenerates next stage.",()=>"At low health, activate a <style=cIsUtility>transmitter</style> and gain barrier. Regenerates next stage.");
        }
    }
    internal static class UnstableTransmitterConsumed
    {
        static UncommonConfig c;
        internal static void Init()
        {
            c=new UncommonConfig("Unstable Transmitter (Consumed)","TeleportOnLowHealthConsumed",false,"02 Uncommon");
            c.B("Regenerate At Start Of Stage",true,"Restore the usable item at the next stage. Vanilla: true.");
            c.B("Can Scrap",true,"Allow this spent item to be converted into uncommon scrap.");
            if(c.Enabled.Value)
            {
                // Ensure runs before the two scrap tables are written, and this happens only when
                // the item is enabled.
                CommonItemSupport.Ensure();
                // The permission is a lambda, so turning the config inactive later also blocks
                // scrapping.
                CommonItemSupport.ScrapAllowed["TeleportOnLowHealthConsumed"]=()=>c.Active&&c.B("Can Scrap");
                CommonItemSupport.ScrapTiers["TeleportOnLowHealthConsumed"]=ItemTier.Tier2;
                UncommonItemSupport.Patch(typeof(CharacterMaster),nameof(CharacterMaster.TryTeleportOnLowHealthRegen),typeof(UnstableTransmitterConsumed),nameof(Regenerate));
            }
            c.Text(()=>c.B("Regenerate At Start Of Stage")?"<style=cIsUtility>Regenerates</style> at the start of the next stage.":"A spent item.",()=>c.B("Regenerate At Start Of Stage")?"Regenerates next stage.":"A spent item.");
        }
        /// <summary>
        /// Prefix result: false skips the native regeneration only while the config is active and
        /// regeneration is turned off.
        /// </summary>
        static bool Regenerate()=>!c.Active||c.B("Regenerate At Start Of Stage");
    }
    internal static class WarHorn
    {
        static UncommonConfig c;
        static BuffDef buff;
        internal static void Init()
        {
            c=new UncommonConfig("War Horn","EnergizedOnEquipmentUse",true,"02 Uncommon");
            c.Pair("Attack Speed (%)",60f,15f,"Attack speed while energized. Vanilla: 70%, no speed stacking.",0);
            c.Pair("Duration",6f,3f,"Seconds after equipment use. Vanilla: 8 +4 per stack.",0);
            c.Pair("Trigger Chance (%)",100f,0f,"Chance on equipment activation. Vanilla: 100%.",0);
            // The War Horn buff is made through UncommonItemSupport. The lambdas supply the
            // Energized buff and a description.
            buff=UncommonItemSupport.Buff("War Horn",false,()=>RoR2Content.Buffs.Energized,()=>"Increased <style=cIsDamage>attack speed</style>.");
            c.Suppress("RoR2.EquipmentSlot","OnEquipmentExecuted");
            // Runs only when enabled. It replaces the vanilla handler that the Suppress call above
            // targets.
            if(c.Enabled.Value)EquipmentSlot.onServerEquipmentActivated+=(slot,index)=>Equipment(slot);
            UncommonItemSupport.Ensure();
            // Registered whatever Enabled is. It scales attack speed only for a body that holds
            // the item and has the buff.
            UncommonItemSupport.Stats+=b=>{int count=c.Count(b);if(count>0&&b.HasBuff(buff))UncommonItemSupport.Scale(b,"attackSpeed",c.Total("Attack Speed (%)",count));};
            c.Text(()=>$"Activating equipment grants {c.V("Attack Speed (%)","%","cIsDamage")} <style=cIsDamage>attack speed</style> for {c.V("Duration","s","cIsUtility")}.",()=>"Activating equipment grants a burst of <style=cIsDamage>attack speed</style>.");
        }
        /// <summary>
        /// Runs only on the server and after a successful chance roll. Existing timed buffs of this
        /// kind are cleared first, so a new activation resets the duration and does not add a
        /// second stack.
        /// </summary>
        static void Equipment(EquipmentSlot __instance)
        {
            var b=__instance.characterBody;int count=c.Count(b);
            if(count>0&&NetworkServer.active&&UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",count),b))
            {b.ClearTimedBuffs(buff);b.AddTimedBuff(buff,c.Total("Duration",count));}
        }
    }
    internal static class WaxQuail
    {
        static UncommonConfig c;
        internal static void Init()
        {
            c=new UncommonConfig("Wax Quail","JumpBoost",false,"02 Uncommon");
            c.Pair("Jump Distance",10f,10f,"Extra sprint-jump distance in metres. Vanilla: 10 per stack.",0);
            // Ties the 10f constant in ProcessJump to the Jump Distance setting.
            c.NativeCount("EntityStates.GenericCharacterMain","ProcessJump",10f,"Jump Distance",1f);
            c.Text(()=>$"Jumping while sprinting boosts you forward by {c.V("Jump Distance","m","cIsUtility")}.",()=>"Jumping while sprinting <style=cIsUtility>boosts you forward</style>.");
        }
    }
}
