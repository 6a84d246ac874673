/*
 * Exposes meal items' hard-coded balance numbers as config settings and feeds the chosen values
 * back into the game. Each item class registers a configure callback with MealSupport. On game
 * load, MealSupport builds a MealConfig for each registered item that exists and is not hidden,
 * runs its callback, then keeps the item text in step with the settings. MealConfig turns
 * literals, static or instance fields, prefab component fields and drop table fields into numeric
 * settings, recording each native value for text rewriting. Field reads inside named methods are
 * queued in MealFieldOptions and patched only by its Install, which runs after every callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Common;
using Tweaks.Items.Uncommon;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;
using System.Text.RegularExpressions;

namespace Tweaks.Items.Meal {
internal static class VanillaBonusHealthBoost {const string Body="RoR2.CharacterBody",Health="RoR2.HealthComponent",Events="RoR2.GlobalEventManager";
 internal static void Init(){MealSupport.Register("BonusHealthBoost",Configure);}
 static void Configure(MealConfig c){
  // With unit 100 the pair stores 50 and 15, and its description reads "Vanilla: 50 +15 per
  // stack."
  c.Pair("Health Bonus (%)",.5f,.15f,"Additional maximum health gained from health increases.",100);
  // Occurrences 0 and 5 of the 0.5 literal in RecalculateStats follow the setting. The getter
  // divides by 100, so a setting of 60 feeds 0.6 back into the code.
  var u=c.Values;foreach(int o in new[]{0,5})u.Literal(Body,"RecalculateStats",.5f,()=>u.F("Health Bonus (%)")/100,null,o,int.MaxValue);
  // The per-stack key is the one Pair creates by appending " Per Stack"; occurrences 0 and 1 of
  // 0.15 follow it.
  foreach(int o in new[]{0,1})u.Literal(Body,"RecalculateStats",.15f,()=>u.F("Health Bonus (%) Per Stack")/100,null,o,int.MaxValue);}
}
internal static class VanillaCookedSteak {const string Body="RoR2.CharacterBody",Health="RoR2.HealthComponent",Events="RoR2.GlobalEventManager";
 internal static void Init(){MealSupport.Register("CookedSteak",Configure);}
 /// <summary>
 /// Count makes a pair whose first and per-stack defaults both equal the native value: 50 and 50
 /// for flat health, and, with unit 100, 5 and 5 for the percentage.
 /// </summary>
 static void Configure(MealConfig c){var u=c.Values;c.Count(Body,"RecalculateStats","CookedSteak",50,"Maximum Health");c.Count(Body,"RecalculateStats","CookedSteak",.05f,"Maximum Health (%)",100);}
}
/// <summary>
/// critFood keeps the config built in Configure so that the static CritCap, called from patched
/// game code, can read it.
/// </summary>
internal static class VanillaCritAtLowerElevation {const string Body="RoR2.CharacterBody",Health="RoR2.HealthComponent",Events="RoR2.GlobalEventManager";static MealConfig critFood;
 internal static void Init(){MealSupport.Register("CritAtLowerElevation",Configure);}
 static void Configure(MealConfig c){var u=c.Values;
  c.Number("Buff Duration",10,"Critical chance and damage buff duration, in seconds.");
  // Occurrences 0 and 1 of the literal 10, searched around the CritAtLowerElevation anchor with a
  // window of 150, both follow the duration setting.
  u.Literal(Events,"ProcessHitEnemy",10,()=>u.F("Buff Duration"),"CritAtLowerElevation",0,150);
  u.Literal(Events,"ProcessHitEnemy",10,()=>u.F("Buff Duration"),"CritAtLowerElevation",1,150);
  c.Number("Maximum Buff Stacks Per Item",10,"Maximum critical chance/damage stacks per item.");
  critFood=c;
  // The stack-cap transpiler is patched only when the item is enabled, and only after critFood has
  // been set, which CritCap relies on.
  if(u.Enabled.Value)UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(GlobalEventManager),"ProcessHitEnemy",null,null),transpiler:new HarmonyMethod(typeof(VanillaCritAtLowerElevation),nameof(CritFoodCapIL)));
  c.Number("Critical Chance Per Buff (%)",1,"Critical chance per buff stack.");c.Number("Critical Damage Per Buff (%)",1,"Critical damage per buff stack.");
  // Each setting is applied as (value - 1) per buff, so the default of 1 adds nothing; with 3 and
  // four buffs, crit rises by 4*(3-1)=8. While the body has a CritGlassesVoid count above 0, that
  // chance goes to critMultiplier instead, as 8/100=0.08. The hook is added only when enabled and
  // does nothing while inactive or without buffs.
  if(u.Enabled.Value){UncommonItemSupport.Ensure();UncommonItemSupport.Stats+=body=>{int n=body.GetBuffCount(DLC3Content.Buffs.CritChanceAndDamage);if(!u.Active||n<=0)return;float chance=n*(u.F("Critical Chance Per Buff (%)")-1);bool voidGlasses=body.inventory&&body.inventory.GetItemCountEffective(DLC1Content.Items.CritGlassesVoid)>0;if(voidGlasses)UncommonItemSupport.Add(body,"critMultiplier",chance/100);else UncommonItemSupport.Add(body,"crit",chance);UncommonItemSupport.Add(body,"critMultiplier",n*(u.F("Critical Damage Per Buff (%)")-1)/100);};}
 }
 /// <summary>
 /// Passes every instruction through unchanged. Once an operand field named CritAtLowerElevation
 /// has been seen, it inserts a CritCap call after the next ldc.i4.s 10; the call pops that 10 and
 /// pushes the cap. The flag is then cleared, so only the first such constant after each field
 /// reference is wrapped.
 /// </summary>
 static IEnumerable<CodeInstruction> CritFoodCapIL(IEnumerable<CodeInstruction> input){bool item=false;foreach(var ins in input){yield return ins;var b=ins.operand as FieldInfo;if(b is FieldInfo f&&f.Name=="CritAtLowerElevation")item=true;if(item&&ins.opcode==OpCodes.Ldc_I4_S&&Convert.ToInt32(ins.operand)==10){yield return new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(VanillaCritAtLowerElevation),nameof(CritCap),null,null));item=false;}}}
 /// <summary>
 /// While active, returns the configured cap rounded to an int, so 12.6 gives 13; otherwise it
 /// returns the native constant.
 /// </summary>
 static int CritCap(int native)=>critFood.Values.Active?Mathf.RoundToInt(critFood.Values.F("Maximum Buff Stacks Per Item")):native;
}
internal static class MealSupport {
 /// <summary>
 /// Maps each item id to its configure callback; subscribed ensures Load is added to onLoad only
 /// once, however many items register.
 /// </summary>
 static readonly Dictionary<string,Action<MealConfig>> registrations=new Dictionary<string,Action<MealConfig>>();static bool subscribed;
 /// <summary>
 /// Dictionary.Add throws if the same id is registered twice.
 /// </summary>
 internal static void Register(string id,Action<MealConfig>configure){registrations.Add(id,configure);if(subscribed)return;subscribed=true;RoR2Application.onLoad+=Load;}
 /// <summary>
 /// Callbacks run in ordinal id order, so config entries are created in a stable sequence; items
 /// that cannot be found or are hidden get no config. Install runs last because MealFieldOptions
 /// patches only the methods its callbacks have already queued.
 /// </summary>
 static void Load(){UncommonItemSupport.Ensure();foreach(var pair in registrations.OrderBy(p=>p.Key,StringComparer.Ordinal)){var item=ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(pair.Key));if(!item||item.hidden)continue;var c=new MealConfig(item);pair.Value(c);c.PreserveText();}MealFieldOptions.Install();}
}
/// <summary>
/// Holds one item's settings plus what is needed to rewrite its text. DisplayValues pairs each
/// setting's native display value with a getter for its current value; the two sets stop prefabs
/// and drop tables from being bound twice.
/// </summary>
internal sealed class MealConfig {
 static readonly BindingFlags Members=BindingFlags.Static|BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.DeclaredOnly;
 internal readonly UncommonConfig Values;
 internal readonly string Id;
 internal readonly List<Tuple<float,Func<float>,string>> DisplayValues=new List<Tuple<float,Func<float>,string>>();
 readonly HashSet<GameObject> scanned=new HashSet<GameObject>();
 readonly HashSet<PickupDropTable> tables=new HashSet<PickupDropTable>();
 bool described;
 /// <summary>
 /// Built from an item def, the config takes the item's localized name and uses the category string
 /// Meal; the second constructor wraps an existing UncommonConfig.
 /// </summary>
 internal MealConfig(ItemDef item){Id=((UnityEngine.Object)item).name;Values=new UncommonConfig(Language.GetString(item.nameToken),Id,false,"Meal");}
 internal MealConfig(UncommonConfig values,string id){Values=values;Id=id;}
 /// <summary>
 /// Turns code names into key text: leading underscores go, a space goes before each capital that
 /// follows a lowercase letter or digit, and underscore runs become spaces, so
 /// _maxDamageCoefficient becomes max Damage Coefficient.
 /// </summary>
 internal static string Words(string text)=>Regex.Replace(Regex.Replace(text.TrimStart('_'),"([a-z0-9])([A-Z])","$1 $2"),"_+"," ");
 /// <summary>
 /// An already registered key is left alone and gets no second DisplayValues entry. The default is
 /// value*unit, so 0.05 with unit 100 becomes 5, described as "Vanilla: 5."; settings are bounded 0
 /// to 100000.
 /// </summary>
 internal void Number(string key,float value,string description,float unit=1){if(Values.Numbers.ContainsKey(key))return;Values.N(key,value*unit,description+" Vanilla: "+(value*unit).ToString("0.####",CultureInfo.InvariantCulture)+".",0,100000);DisplayValues.Add(Tuple.Create(value*unit,(Func<float>)(()=>Values.F(key)),key));}
 /// <summary>
 /// Records two display entries: the first-stack value under key, and the per-stack value under key
 /// plus " Per Stack", the name the per-stack setting is read by.
 /// </summary>
 internal void Pair(string key,float first,float extra,string description,float unit=1){Values.Pair(key,first*unit,extra*unit,description+" Vanilla: "+(first*unit)+" +"+(extra*unit)+" per stack.",0);DisplayValues.Add(Tuple.Create(first*unit,(Func<float>)(()=>Values.F(key)),key));DisplayValues.Add(Tuple.Create(extra*unit,(Func<float>)(()=>Values.F(key+" Per Stack")),key+" Per Stack"));}
 /// <summary>
 /// The getter divides by unit so patched code gets the native scale; a setting of 5 with unit 100
 /// yields 0.05.
 /// </summary>
 internal void Literal(string type,string method,float native,string key,float unit=1,int occurrence=0,string anchor=null,int window=int.MaxValue){Number(key,native,"Native balance value.",unit);Values.Literal(type,method,native,()=>Values.F(key)/unit,anchor,occurrence,window);}
 internal void Count(string type,string method,string field,float native,string key,float unit=1){Pair(key,native,native,"Effect per item stack.",unit);Values.NativeCount(type,method,native,key,unit,field);}
 /// <summary>
 /// Reader strings are "full type name|method name", split at the last "|". The static field's
 /// current value is the native default. A missing field, or a NaN, infinite or negative value,
 /// produces no setting, and reader methods are queued only when the item is enabled.
 /// </summary>
 internal void StaticField(string declaring,string fieldName,string[] readers){var t=typeof(CharacterBody).Assembly.GetType(declaring);var f=t==null?null:ReflectionTools.Field(t,fieldName);if(f==null)return;float native=Convert.ToSingle(f.GetValue(null),CultureInfo.InvariantCulture);if(float.IsNaN(native)||float.IsInfinity(native)||native<0)return;float s=Unit(fieldName);string key=Words(fieldName)+(s==100?" (%)":"");Number(key,native,"Native "+t.Name+"."+fieldName+".",s);if(!Values.Enabled.Value)return;foreach(string d in readers){int c=d.LastIndexOf('|');MealFieldOptions.Add(this,typeof(CharacterBody).Assembly.GetType(d.Substring(0,c)),d.Substring(c+1),f,key,s);}}
 /// <summary>
 /// Works like StaticField, except that the caller supplies the native value instead of it being
 /// read from the field.
 /// </summary>
 internal void InstanceField(string declaring,string fieldName,float native,params string[] readers){var t=typeof(CharacterBody).Assembly.GetType(declaring);var f=t==null?null:ReflectionTools.Field(t,fieldName);if(f==null)return;float s=Unit(fieldName);string key=Words(fieldName)+(s==100?" (%)":"");Number(key,native,"Native "+t.Name+"."+fieldName+".",s);if(!Values.Enabled.Value)return;foreach(string d in readers){int c=d.LastIndexOf('|');MealFieldOptions.Add(this,typeof(CharacterBody).Assembly.GetType(d.Substring(0,c)),d.Substring(c+1),f,key,s);}}
 /// <summary>
 /// A name containing proc is checked first and always gets unit 1, so procCoefficient stays as is.
 /// By contrast, damageCoefficient, like names containing Percentage or ending in Normalized or
 /// Fraction, is shown times 100 and its key gets the (%) suffix.
 /// </summary>
 static float Unit(string name)=>name.IndexOf("proc",StringComparison.OrdinalIgnoreCase)>=0?1:name.IndexOf("Coefficient",StringComparison.OrdinalIgnoreCase)>=0||name.EndsWith("Normalized",StringComparison.OrdinalIgnoreCase)||name.IndexOf("Percentage",StringComparison.OrdinalIgnoreCase)>=0||name.EndsWith("Fraction",StringComparison.OrdinalIgnoreCase)||name.StartsWith("regainPercent",StringComparison.OrdinalIgnoreCase)?100:1;
 /// <summary>
 /// Binds the prefab held in each static GameObject field of each named RoR2 type; unknown type
 /// names and empty fields are skipped.
 /// </summary>
 internal void Assets(params string[] types){foreach(string type in types){var t=typeof(CharacterBody).Assembly.GetType(type);if(t==null)continue;foreach(var f in t.GetFields(Members).Where(f=>f.IsStatic&&typeof(GameObject).IsAssignableFrom(f.FieldType))){var prefab=f.GetValue(null) as GameObject;if(prefab)Prefab(prefab);}}}
 /// <summary>
 /// Turns off save-on-set during the scan so the many new entries are written in one save at the
 /// end. A nested call from BindPrefab captures the already-false flag, so only the outermost call
 /// restores it and saves.
 /// </summary>
 internal void Prefab(GameObject prefab){if(!prefab||scanned.Contains(prefab))return;var config=Values.Enabled.ConfigFile;bool save=config.SaveOnConfigSet;config.SaveOnConfigSet=false;try{BindPrefab(prefab);}finally{config.SaveOnConfigSet=save;if(save)config.Save();}}
 /// <summary>
 /// scanned.Add both marks the prefab and stops cycles between projectile prefabs. Only RoR2
 /// components not named like effects are examined, and only serialized instance fields that are
 /// writable and not SyncVars.
 /// </summary>
 void BindPrefab(GameObject prefab){if(!prefab||!scanned.Add(prefab))return;var keys=new HashSet<string>();foreach(var component in prefab.GetComponentsInChildren<MonoBehaviour>(true)){if(!component||component is RoR2.Projectile.ProjectileDamage||component.GetType().Assembly!=typeof(CharacterBody).Assembly||Regex.IsMatch(component.GetType().Name,"(?i)(effect|visual|vfx|sound|camera|animation|audio)"))continue;foreach(var field in component.GetType().GetFields(Members)){if(field.IsStatic||field.IsInitOnly||field.IsLiteral||field.IsNotSerialized||(!field.IsPublic&&!field.IsDefined(typeof(SerializeField),true))||field.IsDefined(typeof(SyncVarAttribute),true))continue;
 // Each drop table a component references is bound once, through DropTable.
 if(typeof(PickupDropTable).IsAssignableFrom(field.FieldType)){DropTable(field.GetValue(component) as PickupDropTable);continue;}
 // Referenced GameObjects are followed only when they carry a ProjectileController.
 if(field.FieldType==typeof(GameObject)){var child=field.GetValue(component) as GameObject;if(child&&child.GetComponent<RoR2.Projectile.ProjectileController>())Prefab(child);continue;}
 if(field.FieldType!=typeof(float)&&field.FieldType!=typeof(int)&&field.FieldType!=typeof(uint))continue;
 // The name must suggest a balance stat, and, per the next filter, must not suggest runtime state
 // such as timers or ids.
 string name=field.Name;if(!Regex.IsMatch(name,"(?i)(damage|proc|duration|lifetime|radius|range|interval|frequency|heal|health|regen|barrier|shield|armor|armour|speed|force|chance|count|maximum|minimum|cooldown|recharge|targets|distance|cost|crit|stock|jump|acceleration)"))continue;
 if(Regex.IsMatch(name,"(?i)(stopwatch|stopWatch|timer$|netId|hash$|networkInterval|counter$|current|spawned|index$|seed|step|sound|rtpc|visual|effectScale|angleOffset)"))continue;
 // Values outside 0 to 100000, or not finite, are skipped. Keys read "prefab - component - field"
 // and are made unique within this prefab. The setter writes the setting divided by the unit, or
 // the native value while inactive, converted to the field type; 250 on a coefficient field writes
 // 2.5. It runs now and again whenever effective settings change.
 float native=Convert.ToSingle(field.GetValue(component),CultureInfo.InvariantCulture);if(native<0||float.IsNaN(native)||float.IsInfinity(native)||native>1e5f)continue;float s=Unit(name);string key=Words(prefab.name)+" - "+Words(component.GetType().Name)+" - "+Words(name)+(s==100?" (%)":"");key=CommonItemSupport.UniqueKey(keys,key);Number(key,native,"Native "+prefab.name+"."+name+".",s);if(!Values.Enabled.Value)continue;Action set=()=>field.SetValue(component,Convert.ChangeType(Values.Active?Values.F(key)/s:native,field.FieldType,CultureInfo.InvariantCulture));set();Config.ConfigManager.EffectiveSettingsChanged+=set;
 }}}
 /// <summary>
 /// Binds a drop table's serialized float and int fields like prefab fields, but with no unit
 /// scaling or name filters; negative values are skipped and each table is bound once.
 /// </summary>
 internal void DropTable(PickupDropTable table){if(!table||!tables.Add(table))return;foreach(var field in table.GetType().GetFields(Members)){if(field.IsStatic||field.IsInitOnly||field.IsLiteral||field.IsNotSerialized||(!field.IsPublic&&!field.IsDefined(typeof(SerializeField),true))||(field.FieldType!=typeof(float)&&field.FieldType!=typeof(int)))continue;float native=Convert.ToSingle(field.GetValue(table));if(native<0)continue;string key=Words(table.name)+" - "+Words(field.Name);Number(key,native,"Native drop table value.",1);if(!Values.Enabled.Value)continue;Action set=()=>field.SetValue(table,Convert.ChangeType(Values.Active?Values.F(key):native,field.FieldType));set();Config.ConfigManager.EffectiveSettingsChanged+=set;}}
 /// <summary>
 /// Moves the item to new description and pickup tokens whose text comes from the callbacks while
 /// active and from the text captured here otherwise; the pickup changes only when a pickup
 /// callback is given. The old tokens get the same text, and described stops PreserveText from
 /// overwriting it.
 /// </summary>
 internal void Describe(Func<string> description,Func<string> pickup=null){if(!Values.Enabled.Value)return;var item=Values.Item;if(!item)return;described=true;string dt=item.descriptionToken,pt=item.pickupToken,old=Language.GetString(dt),oldPick=Language.GetString(pt);string k=("MELREVEX_NATIVE_"+Id.ToUpperInvariant()+"_DESC"),k2=("MELREVEX_NATIVE_"+Id.ToUpperInvariant()+"_PICKUP");Func<string> active=()=>Values.Active?description():old;Func<string> activePick=()=>Values.Active&&pickup!=null?pickup():oldPick;CommonItemSupport.Text(dt,active);CommonItemSupport.Text(pt,activePick);CommonItemSupport.Text(k,active);CommonItemSupport.Text(k2,activePick);item.descriptionToken=k;item.pickupToken=k2;}
 /// <summary>
 /// For items without Describe, keeps the current text and, while active, rewrites the numbers in
 /// the description to the current settings; the pickup stays as captured.
 /// </summary>
 internal void PreserveText(){if(described||!Values.Enabled.Value)return;var item=Values.Item;if(!item)return;string desc=Language.GetString(item.descriptionToken),pickup=Language.GetString(item.pickupToken);string descToken=item.descriptionToken,pickupToken=item.pickupToken;CommonItemSupport.Text(descToken,()=>Values.Active?Rewrite(desc):desc);CommonItemSupport.Text(pickupToken,()=>pickup);}
 /// <summary>
 /// Replaces each number not preceded by a letter, digit, underscore or # whose value is within
 /// 0.00001 of a recorded native value, but only when all matching settings agree. For steak, 50
 /// matches both Maximum Health and its Per Stack entry: set both to 60 and the text shows 60; set
 /// them to 60 and 70 and it stays 50.
 /// </summary>
 internal string Rewrite(string text){return Regex.Replace(text,@"(?<![\w#])\d+(?:\.\d+)?",m=>{float native;if(!float.TryParse(m.Value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out native))return m.Value;var candidates=DisplayValues.Where(v=>Mathf.Abs(v.Item1-native)<.00001f).ToList();if(candidates.Count==0)return m.Value;var values=candidates.Select(v=>v.Item2()).Distinct().ToArray();return values.Length==1?values[0].ToString("0.####",CultureInfo.InvariantCulture):m.Value;});}
}
/// <summary>
/// Collects field reads to redirect. Each Rule ties a field to a setting and unit, its index in
/// rules is the id written into patched code, and methods lists the rule ids for each method.
/// </summary>
internal static class MealFieldOptions {
 static readonly List<Rule> rules=new List<Rule>();
 static readonly Dictionary<MethodBase,List<int>> methods=new Dictionary<MethodBase,List<int>>();
 sealed class Rule {internal MealConfig Config;internal FieldInfo Field;internal string Key;internal float Unit;}
 /// <summary>
 /// Adds a rule for every method of that name declared on type; each method keeps only the first
 /// rule for a given field.
 /// </summary>
 internal static void Add(MealConfig c,Type type,string name,FieldInfo field,string key,float unit){if(type==null)return;foreach(var m in type.GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic).Where(m=>m.Name==name)){List<int> indices;if(!methods.TryGetValue(m,out indices))methods[m]=indices=new List<int>();if(indices.Any(i=>rules[i].Field==field))continue;indices.Add(rules.Count);rules.Add(new Rule{Config=c,Field=field,Key=key,Unit=unit});}}
 /// <summary>
 /// Each queued method is patched once with IL, whose rule lookup happens at patch time.
 /// </summary>
 internal static void Install(){foreach(var m in methods.Keys)UncommonItemSupport.Harmony.Patch(m,transpiler:new HarmonyMethod(typeof(MealFieldOptions),nameof(IL)));}
 /// <summary>
 /// While the rule's config is active, returns the setting scaled back by the rule's unit;
 /// otherwise it returns the value the game loaded.
 /// </summary>
 static float F(float native,int id){var r=rules[id];return r.Config.Values.Active?r.Config.Values.F(r.Key)/r.Unit:native;}
 static int I(int native,int id)=>Mathf.RoundToInt(F(native,id));
 /// <summary>
 /// Rounds, then clamps below at 0 before casting to uint.
 /// </summary>
 static uint W(uint native,int id)=>(uint)Mathf.Max(0,Mathf.RoundToInt(F(native,id)));
 static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input,MethodBase __originalMethod){
  foreach(var ins in input){yield return ins;if(ins.opcode!=OpCodes.Ldsfld&&ins.opcode!=OpCodes.Ldfld)continue;
   foreach(int id in methods[__originalMethod])if(object.Equals(ins.operand,rules[id].Field)){yield return new CodeInstruction(OpCodes.Ldc_I4,id);yield return new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(MealFieldOptions),rules[id].Field.FieldType==typeof(float)?"F":rules[id].Field.FieldType==typeof(uint)?"W":"I",null,null));break;}
  }
 }
}
}
