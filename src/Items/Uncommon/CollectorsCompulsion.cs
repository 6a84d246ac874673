/*
 * Rewards picking things up with stacking all-stat buffs. Harmony patches classify each pickup
 * while it is being granted, choose a full, minor or no reward from the config, and add one of two
 * buffs whose combined count scales health, shield and the other stats on each recalculation. A
 * thread-static category is set around GenericPickupController.AttemptGrant and read by the
 * CharacterBody.OnPickup patch; pickups outside that path fall back to their pickup class. Printer
 * output is tagged with a marker component that is carried from the printer's drop, through the
 * droplet, to the spawned pickup. Stage-long stacks are mirrored per master, restored each tick,
 * and cleared on the server at stage start.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using RaldaLio;
using Config;
using Tweaks.Items.Common;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Uncommon {
    internal static class CollectorsCompulsion {
        static UncommonConfig c;
        /// <summary>
        /// Three-way reward settings for collectibles, barrels and temporary items; Minor gives the
        /// reduced buff.
        /// </summary>
        static ConfigEntry<Reward> collectibles, barrels, temporary;
        static BuffDef full, minor;
        internal enum Reward { False, Minor, True }
        class Totals { internal int Full, Minor; }
        /// <summary>
        /// Per-master record of stage-long stacks for Sync; keys are weak, and the table is
        /// replaced at each stage start.
        /// </summary>
        static ConditionalWeakTable<CharacterMaster, Totals> totals = new ConditionalWeakTable<CharacterMaster, Totals>();
        /// <summary>
        /// Category of the pickup being granted on this thread. Grant sets it and EndGrant restores
        /// it; it is null outside AttemptGrant, so Pickup falls back to the pickup class.
        /// </summary>
        [ThreadStatic] static string category;
        /// <summary>
        /// True while printer output is being created on this thread; each patch saves the old
        /// value and its finalizer restores it, so nested calls unwind correctly.
        /// </summary>
        [ThreadStatic] static bool printerCreation;
        internal static void Init() {
            c = new UncommonConfig("Collector's Compulsion","SpeedOnPickup",true,"02 Uncommon");
            c.Pair("Stat Increase (%)",0.5f,0.25f,"Stat bonus per full pickup. Vanilla: 3% per pickup, with no increase to this amount from item stacks.",0);
            c.N("Duration",-1,"Buff duration in seconds. -1 lasts for the entire stage. Vanilla: 20 seconds.",-1,100000);
            c.N("Maximum Stacks",-1,"Maximum combined full and minor pickup stacks. -1 is unlimited. Vanilla: 3.",-1,100000);
            c.N("Maximum Stacks Per Item Stack",0,"Extra maximum stacks per additional item, if a cap is enabled. Vanilla: 2.",0,100000);
            c.N("Minor Reduction (%)",50,"Percentage removed from the stat bonus for minor awards. Vanilla minor pickups grant the full stat bonus.",0,100);
            collectibles = Config.ConfigManager.Bind(c.Section,"Allow Item And Skill Collectibles",Reward.False,new ConfigDescription("Allow item/skill-generated collectibles such as ammo packs, treasure, junk, antler orbs and food. Minor grants the reduced bonus."));
            barrels = Config.ConfigManager.Bind(c.Section,"Opening Barrels",Reward.Minor,new ConfigDescription("Bonus when opening a barrel. Minor grants the reduced bonus."));
            temporary = Config.ConfigManager.Bind(c.Section,"Temporary Items",Reward.Minor,new ConfigDescription("Bonus when collecting a temporary item. Minor grants the reduced bonus."));
            c.B("Allow Equipment",false,"Grant a full bonus for equipment pickups.");
            c.B("Allow Printer Items",false,"Allow items produced by 3D printers. Other category restrictions still apply.");
            c.B("Lunar Coins",true,"Grant a full bonus for physically collected Lunar Coins.");
            c.B("Scrap",false,"Grant a bonus for scrap pickups.");
            c.B("Also Increase Acceleration",true,"Include acceleration among the increased stats.");
            full = UncommonItemSupport.Buff("Collector's Compulsion",false,()=>DLC3Content.Buffs.SpeedOnPickup,()=>"Each stack increases all stats by "+c.V("Stat Increase (%)","%","cIsUtility")+".");
            minor = UncommonItemSupport.Buff("Collector's Compulsion (Minor)",false,()=>DLC3Content.Buffs.SpeedOnPickup,()=>"Each stack grants "+(100-c.F("Minor Reduction (%)"))+"% of a full pickup's stat bonus.");
            c.Suppress("RoR2.CharacterBody","OnPickup",null); c.Suppress("RoR2.GlobalEventManager","OnInteractionBegin",null);
            // Harmony's out __state parameters only work in prefixes, so the *Before methods and
            // Grant run before their targets; each paired finalizer restores state even if the
            // target throws.
            if(c.Enabled.Value) {
                UncommonItemSupport.Patch(typeof(CharacterBody),"OnPickup",typeof(CollectorsCompulsion),null,"Pickup");
                UncommonItemSupport.Patch(typeof(GenericPickupController),"AttemptGrant",typeof(CollectorsCompulsion),"Grant",null);
                Finalize(typeof(GenericPickupController),"AttemptGrant","EndGrant");
                UncommonItemSupport.Patch(typeof(BarrelInteraction),"OnInteractionBegin",typeof(CollectorsCompulsion),"BarrelBefore","BarrelAfter");
                // NativeBarrel returns false while active, so Harmony skips the game's own barrel
                // drop and BarrelAfter awards instead.
                UncommonItemSupport.Patch(typeof(BarrelInteraction),"DropPickupIfSpeedOnPickup",typeof(CollectorsCompulsion),"NativeBarrel",null);
                CommonItemSupport.Patch(UncommonItemSupport.Harmony,typeof(PickupDropletController),"CreatePickupDroplet",typeof(CollectorsCompulsion),"DropBefore",null,null,new[]{typeof(GenericPickupController.CreatePickupInfo),typeof(Vector3),typeof(Vector3)});
                // Stops Init if the printer overload cannot be found, rather than losing printer
                // tagging.
                MethodInfo printerDrop=ReflectionTools.Method(typeof(ShopTerminalBehavior),"DropPickup",new[]{typeof(bool)}); if(printerDrop==null) throw new MissingMethodException(typeof(ShopTerminalBehavior).FullName,"DropPickup(bool)");
                UncommonItemSupport.Harmony.Patch(printerDrop,new HarmonyMethod(typeof(CollectorsCompulsion),"PrinterDropBefore"),null,null,new HarmonyMethod(typeof(CollectorsCompulsion),"PrinterDropAfter"));
                MethodInfo drop=ReflectionTools.Method(typeof(PickupDropletController),"CreatePickupDroplet",new[]{typeof(GenericPickupController.CreatePickupInfo),typeof(Vector3),typeof(Vector3)});
                UncommonItemSupport.Harmony.Patch(drop,null,null,null,new HarmonyMethod(typeof(CollectorsCompulsion),"DropAfter"));
                UncommonItemSupport.Patch(typeof(PickupDropletController),"CreatePickup",typeof(CollectorsCompulsion),"TransferBefore",null);
                Finalize(typeof(PickupDropletController),"CreatePickup","TransferAfter");
                CommonItemSupport.Patch(UncommonItemSupport.Harmony,typeof(GenericPickupController),"CreatePickup",typeof(CollectorsCompulsion),null,"Created",null,new[]{typeof(GenericPickupController.CreatePickupInfo).MakeByRefType()});
            }
            // Transpiler that injects Durability into RecalculateStats.
            if(c.Enabled.Value) UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(CharacterBody),"RecalculateStats"),null,null,new HarmonyMethod(typeof(CollectorsCompulsion),"DurabilityIL"),null);
            UncommonItemSupport.Ensure(); UncommonItemSupport.Stats+=Stats; UncommonItemSupport.Tick+=Sync;
            // Server only. Replacing the table stops Sync from restoring old counts, and every
            // body starts the stage with zero stacks.
            Stage.onStageStartGlobal+=stage=>{ if(!NetworkServer.active) return; totals=new ConditionalWeakTable<CharacterMaster,Totals>();
                foreach(CharacterBody b in CharacterBody.readOnlyInstancesList) if(b) { b.ClearAllBuffs(full); b.ClearAllBuffs(minor); } };
            Tweaks.ModCompatibility.LookingGlassStatRegistry.RegisterItem(()=>c.Item?c.Item.itemIndex:ItemIndex.None,(master,n,text)=>{ CharacterBody b=master?master.GetBody():null; float v=b?Bonus(b,n):0; return Tweaks.ModCompatibility.LookingGlassStatRegistry.AddValue("","Current Stat Bonus",v,"%","#E5C962",""); },()=>c.Active);
            c.Text(()=>"Collecting items grants "+c.V("Stat Increase (%)","%","cIsUtility")+" to <style=cIsUtility>all stats</style>"+(c.F("Duration")<0?" for the rest of the stage":" for "+c.V("Duration","s","cIsUtility"))+"."+(c.F("Maximum Stacks")>=0?" Stacks up to "+c.F("Maximum Stacks")+" times.":"")+" Minor pickups grant "+(100-c.F("Minor Reduction (%)"))+"% of this bonus.",()=>"Collecting items grants stacking bonuses to <style=cIsUtility>all stats</style>.");
        }
        static void Finalize(Type type,string method,string finalizer) => UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(type,method),null,null,null,new HarmonyMethod(typeof(CollectorsCompulsion),finalizer));
        /// <summary>
        /// Classifies the pickup in priority order: coin, equipment, Junk (treated as a
        /// collectible), scrap, temporary, then ordinary item. Printer-tagged pickups become
        /// blocked unless allowed, and Pickup maps blocked to no reward. An unknown pickup def
        /// keeps the default collectible and skips the printer check.
        /// </summary>
        static void Grant(GenericPickupController __instance,out string __state) {
            __state=category; category="collectible"; PickupDef pickup=PickupCatalog.GetPickupDef(__instance.pickup.pickupIndex); if(pickup==null) return;
            if(pickup.coinValue!=0) category="coin"; else if(pickup.equipmentIndex!=EquipmentIndex.None) category="equipment";
            else if(pickup.itemIndex!=ItemIndex.None) {
                var item=ItemCatalog.GetItemDef(pickup.itemIndex);
                category=item&&item.name=="Junk"?"collectible":item&&(item.ContainsTag(ItemTag.Scrap)||item.ContainsTag(ItemTag.PriorityScrap))?"scrap":__instance.pickup.isTempItem?"temporary":"item";
            }
            if(__instance.GetComponent<PrinterOrigin>()&&!c.B("Allow Printer Items")) category="blocked";
        }
        /// <summary>
        /// Restores the outer category and returns the same exception, so a throw still propagates.
        /// </summary>
        static Exception EndGrant(string __state,Exception __exception) { category=__state; return __exception; }
        /// <summary>
        /// Runs for holders on the server only. Example: granting a temporary item sets the
        /// category to temporary, so the Temporary Items setting decides. An orb pickup outside
        /// AttemptGrant has a null category and uses the collectibles setting. An unlisted category
        /// gives no reward.
        /// </summary>
        static void Pickup(CharacterBody __instance,CharacterBody.PickupClass pickupClass) {
            if(!NetworkServer.active||c.Count(__instance)==0) return;
            string pickup=category??(pickupClass==CharacterBody.PickupClass.Orb?"collectible":pickupClass==CharacterBody.PickupClass.Temporary?"temporary":"collectible");
            Reward reward=pickup=="item"?Reward.True:pickup=="coin"?c.B("Lunar Coins")?Reward.True:Reward.False:pickup=="equipment"?c.B("Allow Equipment")?Reward.True:Reward.False:pickup=="scrap"?c.B("Scrap")?Reward.True:Reward.False:pickup=="temporary"?ConfigManager.Get(temporary):pickup=="collectible"?ConfigManager.Get(collectibles):Reward.False;
            Award(__instance,reward);
        }
        /// <summary>
        /// Adds one stack. The cap grows with item count: a cap of 3, with 2 per extra stack and 3
        /// items, gives 3+2*2=7, so an eighth stack is refused. A negative cap never blocks. A
        /// negative duration adds permanent stacks and records both counts for Sync; a duration of
        /// exactly 0 adds nothing.
        /// </summary>
        static void Award(CharacterBody b,Reward reward) {
            int n=c.Count(b); if(!NetworkServer.active||n==0||reward==Reward.False) return;
            if(c.F("Duration")>0){b.SetTimedBuffDurationIfPresent(full,c.F("Duration"),true);b.SetTimedBuffDurationIfPresent(minor,c.F("Duration"),true);}
            int count=b.GetBuffCount(full)+b.GetBuffCount(minor); float cap=c.F("Maximum Stacks");
            if(cap>=0&&count>=cap+(n-1)*c.F("Maximum Stacks Per Item Stack")) return;
            BuffDef buff=reward==Reward.Minor?minor:full;
            if(c.F("Duration")<0) { b.AddBuff(buff); if(b.master) { Totals t=totals.GetOrCreateValue(b.master); t.Full=b.GetBuffCount(full); t.Minor=b.GetBuffCount(minor); } }
            else if(c.F("Duration")>0) b.AddTimedBuff(buff,c.F("Duration"));
        }
        /// <summary>
        /// Each tick, for stage-long stacks only, this forces the body's buff counts back to the
        /// master's recorded totals whenever they differ, so stacks lost from the body come back.
        /// </summary>
        static void Sync(CharacterBody b) { Totals t; if(c.Count(b)!=0&&c.F("Duration")<0&&b.master&&totals.TryGetValue(b.master,out t)) { if(b.GetBuffCount(full)!=t.Full) b.SetBuffCount(full.buffIndex,t.Full); if(b.GetBuffCount(minor)!=t.Minor) b.SetBuffCount(minor.buffIndex,t.Minor); } }
        /// <summary>
        /// Minor stacks count as a fraction of a full one. Example: if Total gives 1%, then 4 full
        /// and 2 minor stacks at 50% reduction give 1*(4+2*0.5)=5%.
        /// </summary>
        static float Bonus(CharacterBody b,int n)=>c.Total("Stat Increase (%)",n)*(b.GetBuffCount(full)+b.GetBuffCount(minor)*(1-c.F("Minor Reduction (%)")/100));
        /// <summary>
        /// Runs from the injected IL, so health and shield are scaled before barrier is derived
        /// from them.
        /// </summary>
        static void Durability(CharacterBody body) { int n=c.Count(body); if(n==0) return; float bonus=Bonus(body,n); UncommonItemSupport.Scale(body,"maxHealth",bonus); UncommonItemSupport.Scale(body,"maxShield",bonus); }
        /// <summary>
        /// Looks for this.maxBarrier = this.maxHealth + this.maxShield (three ldarg.0, two getters,
        /// add, setter) and inserts ldarg.0 plus a call to Durability before it. Labels and
        /// exception blocks move to the inserted first instruction, so jumps to that point still
        /// run Durability; i then skips the two inserted instructions. Anything other than exactly
        /// one match throws.
        /// </summary>
        static IEnumerable<CodeInstruction> DurabilityIL(IEnumerable<CodeInstruction> input) { var code=input.ToList(); int n=0; for(int i=6;i<code.Count;i++) { if(code[i].operand is MethodInfo barrier&&barrier.DeclaringType==typeof(CharacterBody)&&barrier.Name=="set_maxBarrier"&&code[i-1].opcode==OpCodes.Add&&code[i-2].operand is MethodInfo shield&&shield.Name=="get_maxShield"&&code[i-4].operand is MethodInfo health&&health.Name=="get_maxHealth"&&code[i-3].opcode==OpCodes.Ldarg_0&&code[i-5].opcode==OpCodes.Ldarg_0&&code[i-6].opcode==OpCodes.Ldarg_0) { int p=i-6; var extra=new CodeInstruction(OpCodes.Ldarg_0); extra.labels.AddRange(code[p].labels); extra.blocks.AddRange(code[p].blocks); code[p].labels.Clear();code[p].blocks.Clear(); code.InsertRange(p,new[]{extra,new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(CollectorsCompulsion),"Durability"))}); n++; i+=2; } } if(n!=1) throw new InvalidOperationException("Collector's Compulsion capacity anchor changed: "+n); return code; }
        static void Stats(CharacterBody b) { int n=c.Count(b); if(n==0) return; float bonus=Bonus(b,n); foreach(string stat in new[]{"regen","damage","crit","attackSpeed","moveSpeed","armor"}) UncommonItemSupport.Scale(b,stat,bonus); if(c.B("Also Increase Acceleration")) UncommonItemSupport.Scale(b,"acceleration",bonus); }
        static bool NativeBarrel()=>!c.Active;
        /// <summary>
        /// Saves whether the barrel was already open, so only the call that opens it gives a
        /// reward.
        /// </summary>
        static void BarrelBefore(BarrelInteraction __instance,out bool __state) { __state=__instance.Networkopened; }
        /// <summary>
        /// Awards using the barrel setting only on the closed-to-open change, and only when an
        /// activator is present.
        /// </summary>
        static void BarrelAfter(BarrelInteraction __instance,Interactor activator,bool __state) { if(c.Active&&!__state&&__instance.Networkopened&&activator) Award(activator.GetComponent<CharacterBody>(),ConfigManager.Get(barrels)); }
        /// <summary>
        /// Carries the outer printer flag from prefix to finalizer and, during printer output, the
        /// IDs of droplets that already existed.
        /// </summary>
        class DropState { internal bool Previous; internal HashSet<int> Existing; }
        static void DropBefore(out DropState __state) {
            __state=new DropState{Previous=printerCreation};
            if(!c.Active)return;
            if(printerCreation)__state.Existing=new HashSet<int>(UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Select(p=>p.GetInstanceID()));
        }
        /// <summary>
        /// Tags each droplet not in the snapshot as printer output, then restores the flag.
        /// </summary>
        static Exception DropAfter(DropState __state,Exception __exception) { if(__state.Existing!=null) foreach(PickupDropletController pickup in UnityEngine.Object.FindObjectsOfType<PickupDropletController>()) if(!__state.Existing.Contains(pickup.GetInstanceID())&&!pickup.GetComponent<PrinterOrigin>()) pickup.gameObject.AddComponent<PrinterOrigin>(); printerCreation=__state.Previous; return __exception; }
        /// <summary>
        /// Flags printer output for the duration of DropPickup when its bool argument is true.
        /// </summary>
        static void PrinterDropBefore(bool __0,out bool __state) { __state=printerCreation; if(__0&&c.Active) printerCreation=true; }
        static Exception PrinterDropAfter(bool __state,Exception __exception) { printerCreation=__state; return __exception; }
        /// <summary>
        /// When a droplet creates its pickup, the flag follows the droplet's tag, so Created can
        /// pass the tag on.
        /// </summary>
        static void TransferBefore(PickupDropletController __instance,out bool __state) { __state=printerCreation; printerCreation=__instance.GetComponent<PrinterOrigin>(); }
        static Exception TransferAfter(bool __state,Exception __exception) { printerCreation=__state; return __exception; }
        /// <summary>
        /// Copies the printer tag onto the new pickup controller, where Grant checks for it.
        /// </summary>
        static void Created(GenericPickupController __result) { if(printerCreation&&__result&&!__result.GetComponent<PrinterOrigin>()) __result.gameObject.AddComponent<PrinterOrigin>(); }
        /// <summary>
        /// Empty marker; its presence alone means printer output.
        /// </summary>
        internal sealed class PrinterOrigin : MonoBehaviour { }
    }
}
