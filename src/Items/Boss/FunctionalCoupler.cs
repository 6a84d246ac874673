/*
 * Adds three behaviours for the extra-equipment item, all gated on c.Active and the "Extra Slot
 * Equipment Passives" toggle. After each inventory change, the passive buffs of equipment in
 * inactive locations are granted on the server, and stale ones are withdrawn. During the revive
 * check on death, a HealAndRevive equipment held in an inactive location is briefly made active,
 * and the previous location is restored afterwards. After a shop purchase, a charged MultiShopCard
 * in an inactive location refunds gold and keeps the multishop open, then runs its execution while
 * temporarily active.
 */
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.NetworkSystem;
namespace Tweaks.Items.Boss {
internal static class FunctionalCoupler {
 /// <summary>
 /// Holds, per body, how many stacks of each buff RefreshPassives added. The weak table lets an
 /// entry go when its body is collected, and the diff against these counts limits removals to
 /// stacks this code recorded.
 /// </summary>
 static Tweaks.Items.Uncommon.UncommonConfig c; static readonly ConditionalWeakTable<CharacterBody,PassiveState> states=new ConditionalWeakTable<CharacterBody,PassiveState>();
 internal static void Init(){
  c=BossItemSupport.Config("Functional Coupler","ExtraEquipment",true);
  c.B("Extra Slot Equipment Passives",true,"Equipment passive buffs also apply while that equipment is in an inactive equipment set.");
  Tweaks.Items.Uncommon.UncommonItemSupport.Ensure();
  // Patch layout: RefreshPassives is a postfix on OnInventoryChanged. SelectSeed and
  // RestoreSeedSlot are the prefix and postfix around TryReviveOnBodyDeath, sharing data through
  // Harmony's __state. ExtraExecutiveCard is a postfix on OnPurchase.
  Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(CharacterBody),"OnInventoryChanged"),null,new HarmonyMethod(typeof(FunctionalCoupler),nameof(RefreshPassives)));
  Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(CharacterMaster),"TryReviveOnBodyDeath"),new HarmonyMethod(typeof(FunctionalCoupler),nameof(SelectSeed)),new HarmonyMethod(typeof(FunctionalCoupler),nameof(RestoreSeedSlot)));
  Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(RoR2.Items.MultiShopCardUtils),"OnPurchase"),null,new HarmonyMethod(typeof(FunctionalCoupler),nameof(ExtraExecutiveCard)));
  c.Text(()=>"Gain an additional equipment slot. Passive equipment effects apply from inactive slots.",()=>"Gain an additional equipment slot.");
 }
 /// <summary>
 /// Passed from prefix to postfix. Changed stays false in the default value, which makes the
 /// postfix a no-op whenever no switch was made.
 /// </summary>
 struct SeedSlotState { internal Inventory Inventory; internal EquipmentLocation Previous; internal bool Changed; }
 static void SelectSeed(CharacterMaster __instance,out SeedSlotState __state){
  __state=default;if(!(c.Active&&c.B("Extra Slot Equipment Passives")&&(bool)__instance)||!(bool)__instance.inventory)return;Inventory i=__instance.inventory;
  // If the seed is already the active equipment, the revive check sees it without any switch.
  if(i.currentEquipmentIndex==DLC2Content.Equipment.HealAndRevive.equipmentIndex)return;
  // Checks every slot across every accessible set, skipping the active location, and switches to
  // the first HealAndRevive found. For example, with active slot 0/set 0 and the seed at slot
  // 0/set 1, set 1 becomes active and slot 0/set 0 is saved. If the switch fails, __state stays
  // default and nothing is restored.
  for(uint e=0;e<i.equipmentSlotCount;e++)for(uint s=0;s<i.accessibleEquipmentSetCount;s++){EquipmentLocation l=new EquipmentLocation{slot=e,set=s};if(l.slot==i.activeEquipmentLocation.slot&&l.set==i.activeEquipmentLocation.set)continue;if(i.GetEquipment(in l).equipmentIndex==DLC2Content.Equipment.HealAndRevive.equipmentIndex){EquipmentLocation p=i.activeEquipmentLocation;if(!i.TrySetActiveEquipmentLocation(in l))return;__state=new SeedSlotState{Inventory=i,Previous=p,Changed=true};return;}}
 }
 /// <summary>
 /// Restores only when the prefix actually switched and the inventory still exists.
 /// </summary>
 static void RestoreSeedSlot(SeedSlotState __state){if(__state.Changed&&(bool)__state.Inventory)__state.Inventory.TrySetActiveEquipmentLocation(in __state.Previous);}
 /// <summary>
 /// Reproduces the card's purchase effect for a card held outside the active location. When the
 /// card itself is active, this returns early.
 /// </summary>
 static void ExtraExecutiveCard(CostTypeDef.PayCostContext context,int moneyCost){
  if(!NetworkServer.active||!c.Active||!c.B("Extra Slot Equipment Passives")||!(bool)context.activatorMaster||!context.activatorMaster.hasBody)return;
  Inventory i=context.activatorMaster.inventory;CharacterBody body=context.activatorMaster.GetBody();if(!(bool)i||!(bool)body||i.currentEquipmentIndex==DLC1Content.Equipment.MultiShopCard.equipmentIndex)return;
  EquipmentLocation loc=default(EquipmentLocation);bool found=false;
  // Finds the first inactive location holding the card with at least one charge; found also stops
  // the outer slot loop.
  for(uint e=0;e<i.equipmentSlotCount&&!found;e++)for(uint s=0;s<i.accessibleEquipmentSetCount;s++){EquipmentLocation l=new EquipmentLocation{slot=e,set=s};if(l.slot==i.activeEquipmentLocation.slot&&l.set==i.activeEquipmentLocation.set)continue;var st=i.GetEquipment(in l);if(st.equipmentIndex==DLC1Content.Equipment.MultiShopCard.equipmentIndex&&st.charges>0){loc=l;found=true;break;}}
  // Disabled equipment suppresses the effect. purchasedObject is passed to Util.NullifyIfInvalid
  // before it is read below.
  if(!found||i.GetEquipmentDisabled())return;Util.NullifyIfInvalid(ref context.purchasedObject);bool executed=false;
  // The refund is 10% of the cost, truncated to whole gold, so a 25-gold purchase gives (uint)2.5
  // = 2. The orb starts at the purchased object, or at the body's core position when there is no
  // object.
  if(moneyCost>0){GoldOrb orb=new GoldOrb();orb.origin=context.purchasedObject?context.purchasedObject.transform.position:body.corePosition;orb.target=body.mainHurtBox;orb.goldAmount=(uint)(0.1f*moneyCost);OrbManager.instance.AddOrb(orb);executed=true;}
  // Shop and drone vendor terminals with a server multishop controller get close-on-purchase set
  // to false for the bought terminal's PurchaseInteraction.
  GameObject obj=context.purchasedObject;ShopTerminalBehavior shop=obj?obj.GetComponent<ShopTerminalBehavior>():null;if((bool)shop&&(bool)shop.serverMultiShopController){shop.serverMultiShopController.SetCloseOnTerminalPurchase(obj.GetComponent<PurchaseInteraction>(),false);executed=true;}
  DroneVendorTerminalBehavior drone=obj?obj.GetComponent<DroneVendorTerminalBehavior>():null;if((bool)drone&&(bool)drone.serverMultiShopController){drone.serverMultiShopController.SetCloseOnTerminalPurchase(obj.GetComponent<PurchaseInteraction>(),false);executed=true;}
  // Runs only if a refund or shop change happened. The card's location is made active so
  // OnEquipmentExecuted runs against it, and the previous location is then restored. If the switch
  // fails, no execution runs.
  if(executed){EquipmentLocation previous=i.activeEquipmentLocation;if(i.TrySetActiveEquipmentLocation(in loc)){body.equipmentSlot.OnEquipmentExecuted();i.TrySetActiveEquipmentLocation(in previous);}}
 }
 /// <summary>
 /// Per-body record of buff stacks added by RefreshPassives, keyed by buff.
 /// </summary>
 sealed class PassiveState{internal readonly Dictionary<BuffDef,int> Counts=new Dictionary<BuffDef,int>();}
 static void RefreshPassives(CharacterBody __instance){
  // Runs only on the server, and only with a valid body and inventory.
  CharacterBody body=__instance;if(!NetworkServer.active||!(bool)body||!(bool)body.inventory)return;PassiveState state=states.GetOrCreateValue(body);
  Dictionary<BuffDef,int> desired=new Dictionary<BuffDef,int>();
  // When the feature is off, desired stays empty, so the diff below removes every stack recorded
  // earlier.
  if(c.Active&&c.B("Extra Slot Equipment Passives")){Inventory inv=body.inventory;
   // The active location is skipped, so its equipment's passive is not counted here.
   for(uint slot=0;slot<inv.equipmentSlotCount;slot++)for(uint set=0;set<inv.accessibleEquipmentSetCount;set++){if(slot==inv.activeEquipmentSlot&&set==inv.activeEquipmentLocation.set)continue;
    // Equipment without a def or passive buff is ignored. Two inactive items sharing a passive
    // buff give that buff a desired count of 2.
    EquipmentLocation location=new EquipmentLocation{slot=slot,set=set};EquipmentState equipment=inv.GetEquipment(in location);EquipmentDef def=EquipmentCatalog.GetEquipmentDef(equipment.equipmentIndex);if(!(bool)def||def.passiveBuffDef==null)continue;int c;desired.TryGetValue(def.passiveBuffDef,out c);desired[def.passiveBuffDef]=c+1;}
  }
  // Removes the surplus. Recorded 3 with desired 1 gives two RemoveBuff calls, and a buff no
  // longer desired (d = 0) loses all its recorded stacks.
  foreach(KeyValuePair<BuffDef,int> old in state.Counts){int d;desired.TryGetValue(old.Key,out d);for(int i=d;i<old.Value;i++)body.RemoveBuff(old.Key);}
  // Adds the shortfall: recorded 1 with desired 3 gives two AddBuff calls.
  foreach(KeyValuePair<BuffDef,int> want in desired){int c;state.Counts.TryGetValue(want.Key,out c);for(int i=c;i<want.Value;i++)body.AddBuff(want.Key);}
  // The record becomes exactly the desired counts, so the next call diffs against what is now
  // applied.
  state.Counts.Clear();foreach(KeyValuePair<BuffDef,int> want in desired)state.Counts[want.Key]=want.Value;
 }
}}
