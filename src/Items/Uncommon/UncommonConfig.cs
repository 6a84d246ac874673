/*
 * Holds one item's configuration: a startup Enabled flag plus named float and bool entries.
 * Helpers turn these into per-stack totals, tooltip text, stat-display rows and native patch
 * registrations. Each instance adds itself to UncommonItemSupport.Configs when constructed. The
 * native helpers register only if Enabled was true at startup, while Active is read live so hooks
 * can switch off during a run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using Config;
using Tweaks.Items.Common;
using Tweaks.ModCompatibility;
using UnityEngine;

namespace Tweaks.Items.Uncommon;
sealed class UncommonConfig{
 internal readonly string Name,ItemName,Section;internal readonly ConfigEntry<bool>Enabled;
 internal readonly Dictionary<string,ConfigEntry<float>>Numbers=new();
 internal readonly Dictionary<string,ConfigEntry<bool>>Flags=new();internal Func<string,bool>ShowStat;
 internal Func<string,int,float,float>StatValue;
 internal ItemDef Item=>ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(ItemName));internal bool Active=>ConfigManager.Get(Enabled);
 internal UncommonConfig(string name,string item,bool enabled=true,string category="02 Uncommon"){Name=name;ItemName=item;
  // Quotes are stripped from the name, so "Squid Polyp" becomes "Items - 02 Uncommon - Squid
  // Polyp".
  Section=$"Items - {category} - {name.Replace("'","").Replace("\"","")}";Enabled=ConfigManager.BindStartupBool(Section,"Enabled",enabled,"Enable this item's configurable changes. Restart to apply.");
  UncommonItemSupport.Configs.Add(this);
  if(enabled)CommonItemSupport.Ensure();}
 internal void N(string key,float value,string vanilla,float min=0,float max=100000)=>
  Numbers[key]=CommonItemSupport.Num(Section,key,value,vanilla,min,max);
 internal void B(string key,bool value,string description)=>
  Flags[key]=ConfigManager.BindBool(Section,key,value,description,false);
 /// <summary>
 /// Both lookups throw for keys that were never declared through N, Pair or B.
 /// </summary>
 internal float F(string key)=>ConfigManager.Get(Numbers[key]);internal bool B(string key)=>ConfigManager.Get(Flags[key]);
 /// <summary>
 /// Keys without a " Per Stack" partner use 0 as the extra value.
 /// </summary>
 internal float Total(string key,int count)=>CommonItemSupport.Linear(count,F(key),
  Numbers.ContainsKey(key+" Per Stack")?F(key+" Per Stack"):0);
 /// <summary>
 /// Returns 0 when inactive, so any hook gated on Count &gt; 0 stops when the item is disabled
 /// during a run.
 /// </summary>
 internal int Count(CharacterBody b)=>Active&&b&&b.inventory?b.inventory.GetItemCountEffective(Item):0;
 /// <summary>
 /// V, Total and NativeCount find the partner key by appending " Per Stack", so keep that naming.
 /// The minimum is for the first-stack value; the per-stack entry also allows 0.
 /// </summary>
 internal void Pair(string key,float first,float extra,string vanilla,float min=0){N(key,first,vanilla,min);N(key+" Per Stack",extra,"Additional amount per extra item stack. "+vanilla,Math.Min(0,min));}
 /// <summary>
 /// Formats values with invariant culture: Targets 3 with 2 per stack renders as "3 (+2 per
 /// stack)". A per-stack value of zero is left out, and a negative one keeps its own minus sign.
 /// </summary>
 internal string V(string key,string unit="",string style="cIsDamage")=>
  $"<style={style}>{F(key).ToString("0.##",CultureInfo.InvariantCulture)}{unit}</style>"+(Numbers.ContainsKey(key+" Per Stack")&&F(key+" Per Stack")!=0?$" <style=cStack>({(F(key+" Per Stack")>0?"+":"")}{F(key+" Per Stack").ToString("0.##",CultureInfo.InvariantCulture)}{unit} per stack)</style>":"");
 /// <summary>
 /// On load, the original strings are captured and the item is pointed at new tokens. Both the new
 /// and original tokens return the configured text while Active and the captured text otherwise.
 /// </summary>
 internal void Text(Func<string>description,Func<string>pickup){if(!Enabled.Value)return;RoR2Application.onLoad+=()=>{var def=Item;if(!def)return;var originalDescription=def.descriptionToken;var originalPickup=def.pickupToken;
  string oldDescription=RoR2.Language.GetString(originalDescription),oldPickup=RoR2.Language.GetString(originalPickup);
  string descToken=$"MELREVEX_{ItemName.ToUpperInvariant()}_DESC",pickupToken=$"MELREVEX_{ItemName.ToUpperInvariant()}_PICKUP";
  CommonItemSupport.Text(descToken,()=>Active?description():oldDescription);CommonItemSupport.Text(pickupToken,()=>Active?pickup():oldPickup);
  CommonItemSupport.Text(originalDescription,()=>Active?description():oldDescription);CommonItemSupport.Text(originalPickup,()=>Active?pickup():oldPickup);
  def.descriptionToken=descToken;def.pickupToken=pickupToken;};
  LookingGlassStatRegistry.RegisterItem(()=>Item?Item.itemIndex:ItemIndex.None,(master,n,text)=>{string result="";
  // Per-stack keys, proc coefficients and values of 0 or −1 are skipped. " (%)" is removed from
  // the label and becomes the unit.
  foreach(var entry in Numbers){string key=entry.Key;if(ShowStat!=null&&!ShowStat(key))continue;if(key.EndsWith(" Per Stack")||key.IndexOf("Proc Coefficient",StringComparison.OrdinalIgnoreCase)>=0)continue;float value=Total(key,n);if(StatValue!=null)value=StatValue(key,n,value);if(value==0||value==-1)continue;
   result=LookingGlassStatRegistry.AddValue(result,key.Replace(" (%)",""),value,key.EndsWith(" (%)")?"%":"","#E5C962","");}
  return result;},()=>Active);}
 /// <summary>
 /// Native rewrites are queued with UncommonNative only when the item was enabled at startup.
 /// </summary>
 internal void Assign(string type,string method,string member,Func<float>value,string anchor=null){
  if(Enabled.Value)UncommonNative.AddAssign(this,type,method,member,value,anchor);}
 internal void Field(string type,string method,string field,Func<float>value){
  if(Enabled.Value)UncommonNative.AddField(this,type,method,field,value);}
 internal void Literal(string type,string method,float native,Func<float>value,string anchor=null,int occurrence=0,int window=int.MaxValue){
  if(Enabled.Value)UncommonNative.AddLiteral(this,type,method,native,value,anchor,occurrence,window);}
 /// <summary>
 /// Requires a paired key, because both entries are indexed directly.
 /// </summary>
 internal void NativeCount(string type,string method,float native,string key,float unit=1,string item=null){if(Enabled.Value)UncommonNative.AddCount(this,type,method,item??ItemName,native,Numbers[key],Numbers[key+" Per Stack"],unit);}
 /// <summary>
 /// Unlike the native helpers, this registers even when the item is disabled.
 /// </summary>
 internal void Suppress(string type,string method,Func<bool>condition=null)=>UncommonItemSupport.Suppress(this,type,method,condition);
}
