/*
 * Provides configuration plumbing for void items and rebalances two of them. VoidConfig wraps an
 * UncommonConfig and registers numeric entries together with their native values. It pushes
 * configured values into the game in two ways: it writes serialized fields on prefab components
 * and drop tables directly, and it queues field-read rewrites with VoidFieldOptions. Install
 * transpiles every method queued so far, so methods added after Install stay unpatched.
 * VoidsentFlame replaces its explosion with a damage hook that spawns a delayed blast, and
 * WeepingFungus registers its settings through VoidConfigSupport.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using System;using System.Collections;
using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Linq.Expressions;
using System.Reflection;using System.Reflection.Emit;using System.Runtime.CompilerServices;using System.Text.RegularExpressions;using System.Threading.Tasks;
using LanguageAPI = R2API.LanguageAPI;
using Tweaks.Items.Common;using Tweaks.Items.Uncommon;using UnityEngine;using UnityEngine.Networking;using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace Tweaks.Items.Void {
/// <summary>
/// DisplayValues pairs each registered native value with a getter for its live setting. Rewrite
/// uses these pairs to swap numbers inside vanilla text.
/// </summary>
internal sealed class VoidConfig {
/// <summary>
/// DeclaredOnly excludes inherited fields, so settings declared on a component's base class are
/// never scanned.
/// </summary>
static readonly BindingFlags Members = BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly;
/// <summary>
/// described is set by Describe so that PreserveText leaves already-replaced text alone.
/// </summary>
internal readonly UncommonConfig Values;internal readonly string Id;bool described;
internal readonly List<Tuple<float,Func<float>,string>> DisplayValues=new List<Tuple<float,Func<float>,string>>();
internal VoidConfig(ItemDef item){Id=item.name;Values=new UncommonConfig(Language.GetString(item.nameToken),Id,false,"Void");}
internal VoidConfig(UncommonConfig values,string id){Values=values;Id=id;}
/// <summary>
/// Turns names into readable labels. For example, "_healPercentagePerStack" loses its leading
/// underscore, and each lower-to-upper boundary gets a space, giving "heal Percentage Per Stack".
/// Underscore runs become single spaces.
/// </summary>
internal static string Words(string text)=>Regex.Replace(Regex.Replace(text.TrimStart('_'),"([a-z0-9])([A-Z])","$1 $2"),"_+"," ");
/// <summary>
/// The first registration of a key wins, and later calls are ignored. The stored value is already
/// multiplied by unit: native 0.5 with unit 100 is stored and shown as "Vanilla: 50.".
/// </summary>
internal void Number(string key,float value,string description,float unit=1){
if(Values.Numbers.ContainsKey(key))return;
Values.N(key,value*unit,description+" Vanilla: "+(value*unit).ToString("0.####",CultureInfo.InvariantCulture)+".",0,100000);
DisplayValues.Add(Tuple.Create(value*unit,new Func<float>(()=>Values.F(key)),key));}
/// <summary>
/// Both the base and the per-stack entry go into DisplayValues, so Rewrite can replace either
/// number in vanilla text.
/// </summary>
internal void Pair(string key,float first,float extra,string description,float unit=1){Values.Pair(key,first*unit,extra*unit,description+" Vanilla: "+(first*unit)+" +"+(extra*unit)+" per stack.",0);
DisplayValues.Add(Tuple.Create(first*unit,new Func<float>(()=>Values.F(key)),key));DisplayValues.Add(Tuple.Create(extra*unit,new Func<float>(()=>Values.F(key+" Per Stack")),key+" Per Stack"));}
/// <summary>
/// The setting is kept in display units and divided by unit when injected. With native 0.1 and unit
/// 100 the entry shows 10, and a setting of 15 puts 0.15 into the code.
/// </summary>
internal void Literal(string type,string method,float native,string key,float unit=1,int occurrence=0,string anchor=null,int window=int.MaxValue){Number(key,native,"Native balance value.",unit);Values.Literal(type,method,native,()=>Values.F(key)/unit,anchor,occurrence,window);}
/// <summary>
/// Base and per-stack both default to the native value, so the effect grows linearly with stacks
/// unless changed.
/// </summary>
internal void Count(string type,string method,string field,float native,string key,float unit=1){Pair(key,native,native,"Effect per item stack.",unit);Values.NativeCount(type,method,native,key,unit,field);}
/// <summary>
/// Returns silently when the type or field is missing, or when the current static value is NaN,
/// infinite or negative.
/// </summary>
internal void StaticField(string declaring,string fieldName,string[] readers){Type t=typeof(CharacterBody).Assembly.GetType(declaring);FieldInfo f=t==null?null:RaldaLio.ReflectionTools.Field(t,fieldName);if(f==null)return;
float native=Convert.ToSingle(f.GetValue(null),CultureInfo.InvariantCulture);if(float.IsNaN(native)||float.IsInfinity(native)||native<0)return;float unit=Unit(fieldName);string key=Words(fieldName)+(unit==100?" (%)":"");
// Each reader is "TypeName|MethodName", split at the last '|'. The entry is registered even when
// the item is disabled, but the reads are only rewritten when it is enabled.
Number(key,native,"Native "+t.Name+"."+fieldName+".",unit);if(Values.Enabled.Value)foreach(string r in readers){int dot=r.LastIndexOf('|');
VoidFieldOptions.Add(this,typeof(CharacterBody).Assembly.GetType(r.Substring(0,dot)),r.Substring(dot+1),f,key,unit);}}
/// <summary>
/// Takes the native value from the caller, because no instance exists here to read the field from.
/// </summary>
internal void InstanceField(string declaring,string fieldName,float native,string[] readers){Type t=typeof(CharacterBody).Assembly.GetType(declaring);FieldInfo f=t==null?null:RaldaLio.ReflectionTools.Field(t,fieldName);if(f==null)return;
float unit=Unit(fieldName);string key=Words(fieldName)+(unit==100?" (%)":"");Number(key,native,"Native "+t.Name+"."+fieldName+".",unit);
if(!Values.Enabled.Value)return;foreach(string r in readers){int dot=r.LastIndexOf('|');VoidFieldOptions.Add(this,typeof(CharacterBody).Assembly.GetType(r.Substring(0,dot)),r.Substring(dot+1),f,key,unit);}}
/// <summary>
/// Registers no new setting; it binds an existing key to reads of the field in the listed methods
/// of the same type.
/// </summary>
internal void FieldValue(string type,string fieldName,string key,float unit,params string[] methods){Type t=typeof(CharacterBody).Assembly.GetType(type);FieldInfo f=t==null?null:RaldaLio.ReflectionTools.Field(t,fieldName);if(f==null||!Values.Enabled.Value)return;foreach(string m in methods)VoidFieldOptions.Add(this,t,m,f,key,unit);}
/// <summary>
/// The "proc" test runs first, so "procCoefficient" keeps unit 1 even though it contains
/// "Coefficient". Other coefficient, percentage, fraction and normalized names are shown times 100:
/// "damageCoefficient" 3 appears as 300 (%).
/// </summary>
static float Unit(string name)=>name.IndexOf("proc",StringComparison.OrdinalIgnoreCase)>=0?1:(name.IndexOf("Coefficient",StringComparison.OrdinalIgnoreCase)>=0||name.EndsWith("Normalized",StringComparison.OrdinalIgnoreCase)||name.IndexOf("Percentage",StringComparison.OrdinalIgnoreCase)>=0||name.EndsWith("Fraction",StringComparison.OrdinalIgnoreCase)||name.StartsWith("regainPercent",StringComparison.OrdinalIgnoreCase))?100:1;
/// <summary>
/// Binds every prefab held in a static GameObject field of the listed types. Missing types and null
/// values are skipped.
/// </summary>
internal void Assets(params string[] types){foreach(string type in types){Type t=typeof(CharacterBody).Assembly.GetType(type);if(t==null)continue;
foreach(FieldInfo f in t.GetFields(Members).Where(f=>f.IsStatic&&typeof(GameObject).IsAssignableFrom(f.FieldType))){GameObject p=f.GetValue(null) as GameObject;if(p)Prefab(p);}}}
/// <summary>
/// Auto-save is switched off while a prefab and its nested projectiles are bound, then the file is
/// written once. Nested calls see the flag already off, so only the outermost call saves.
/// </summary>
internal void Prefab(GameObject prefab){if(!prefab||scanned.Contains(prefab))return;ConfigFile file=Values.Enabled.ConfigFile;bool save=file.SaveOnConfigSet;file.SaveOnConfigSet=false;try{BindPrefab(prefab);}finally{file.SaveOnConfigSet=save;if(save)file.Save();}}
/// <summary>
/// The scan skips ProjectileDamage, components from other assemblies, and components whose type
/// name suggests effects, audio, camera or animation. The keys set holds the keys used for this
/// prefab so duplicate labels can be made unique.
/// </summary>
void BindPrefab(GameObject prefab){if(!prefab||!scanned.Add(prefab))return;var keys=new HashSet<string>();foreach(MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true)){if(!component||component is ProjectileDamage||component.GetType().Assembly!=typeof(CharacterBody).Assembly||Regex.IsMatch(component.GetType().Name,@"(?i)(effect|visual|vfx|sound|camera|animation|audio)"))continue;
// Only instance fields Unity serializes are considered: public or [SerializeField], not readonly,
// not constant and not NonSerialized. SyncVar fields are also excluded.
foreach(FieldInfo field in component.GetType().GetFields(Members)){if((field.IsStatic||field.IsInitOnly||field.IsLiteral||field.IsNotSerialized)||(!field.IsPublic&&!field.IsDefined(typeof(SerializeField),true)))continue;
if(field.IsDefined(typeof(SyncVarAttribute),true))continue;
// Drop tables are handled separately. GameObject fields pointing at projectile prefabs are bound
// recursively under that prefab's own name, and the scanned set stops reference cycles.
if(typeof(PickupDropTable).IsAssignableFrom(field.FieldType))DropTable(field.GetValue(component) as PickupDropTable);
else if(field.FieldType==typeof(GameObject)&&(field.GetValue(component) as GameObject) is GameObject child&&child.GetComponent<ProjectileController>())Prefab(child);
else{if(field.FieldType!=typeof(float)&&field.FieldType!=typeof(int)&&field.FieldType!=typeof(uint))continue;string name=field.Name;
// A field must match a balance-related word and must not match a runtime-state word such as timer,
// counter or seed. Its value must also lie between 0 and 100000, the same range Number allows.
if(!Regex.IsMatch(name,@"(?i)(damage|proc|duration|lifetime|radius|range|interval|frequency|heal|health|regen|barrier|shield|armor|armour|speed|force|chance|count|maximum|minimum|cooldown|recharge|targets|distance|cost|crit|stock|jump|acceleration)"))continue;
if(Regex.IsMatch(name,@"(?i)(stopwatch|stopWatch|timer$|netId|hash$|networkInterval|counter$|current|spawned|index$|seed|step|sound|rtpc|visual|effectScale|angleOffset)"))continue;
float native=Convert.ToSingle(field.GetValue(component),CultureInfo.InvariantCulture);if(native<0||float.IsNaN(native)||float.IsInfinity(native)||native>100000)continue;
// Keys read "Prefab - Component - field". For example, prefab "FooProjectile", component
// "ProjectileSimple" and field "lifetime" give "Foo Projectile - Projectile Simple - lifetime".
float unit=Unit(name);string key=Words(prefab.name)+" - "+Words(component.GetType().Name)+" - "+Words(name)+(unit==100?" (%)":"");key=CommonItemSupport.UniqueKey(keys,key);
Number(key,native,"Native "+prefab.name+"."+name+".",unit);
// The prefab itself is written, so objects spawned afterwards inherit the value. The write happens
// once now and again on every settings change, and the native value returns when the config is
// inactive. Int fields go through Convert.ChangeType, which rounds to the nearest integer with
// ties to even.
if(!Values.Enabled.Value)continue;Action a=()=>field.SetValue(component,Convert.ChangeType(Values.Active?Values.F(key)/unit:native,field.FieldType,CultureInfo.InvariantCulture));a();Config.ConfigManager.EffectiveSettingsChanged+=a;}}}}
/// <summary>
/// Works like the prefab scan, but without a unit, without a name filter and without key
/// de-duplication. Only negative values are skipped.
/// </summary>
internal void DropTable(PickupDropTable table){if(!table||!tables.Add(table))return;
foreach(FieldInfo field in table.GetType().GetFields(Members)){if((field.IsStatic||field.IsInitOnly||field.IsLiteral||field.IsNotSerialized)||(!field.IsPublic&&!field.IsDefined(typeof(SerializeField),true)))continue;
if(field.FieldType!=typeof(float)&&field.FieldType!=typeof(int))continue;float native=Convert.ToSingle(field.GetValue(table));if(native<0)continue;string key=Words(table.name)+" - "+Words(field.Name);
Number(key,native,"Native drop table value.",1);if(!Values.Enabled.Value)continue;Action a=()=>field.SetValue(table,Convert.ChangeType(Values.Active?Values.F(key):native,field.FieldType));a();Config.ConfigManager.EffectiveSettingsChanged+=a;}}
readonly HashSet<GameObject> scanned=new HashSet<GameObject>();readonly HashSet<PickupDropTable> tables=new HashSet<PickupDropTable>();
/// <summary>
/// The original strings are captured once. Generators are registered on both the old and the new
/// tokens before the item is repointed, so text looked up by either token follows the config, and
/// the original text returns when the config is inactive.
/// </summary>
internal void Describe(Func<string> description,Func<string> pickup=null){if(!Values.Enabled.Value)return;ItemDef item=Values.Item;if(!item)return;described=true;
string descToken=item.descriptionToken,pickupToken=item.pickupToken,old=Language.GetString(descToken),oldPick=Language.GetString(pickupToken);
string newDesc="MELREVEX_NATIVE_"+Id.ToUpperInvariant()+"_DESC",newPick="MELREVEX_NATIVE_"+Id.ToUpperInvariant()+"_PICKUP";
Func<string> desc=()=>Values.Active?description():old,pick=()=>Values.Active&&pickup!=null?pickup():oldPick;
CommonItemSupport.Text(descToken,desc);CommonItemSupport.Text(pickupToken,pick);CommonItemSupport.Text(newDesc,desc);CommonItemSupport.Text(newPick,pick);item.descriptionToken=newDesc;item.pickupToken=newPick;}
/// <summary>
/// For items without Describe, the pickup text stays as it was and description numbers are
/// rewritten while the config is active.
/// </summary>
internal void PreserveText(){if(described||!Values.Enabled.Value)return;ItemDef item=Values.Item;if(!item)return;string old=Language.GetString(item.descriptionToken),pickup=Language.GetString(item.pickupToken);string desc=item.descriptionToken,pick=item.pickupToken;CommonItemSupport.Text(desc,() => Values.Active?Rewrite(old):old);CommonItemSupport.Text(pick,()=>pickup);}
/// <summary>
/// Each standalone number is matched against DisplayValues within 0.00001. The number is replaced
/// only when all matching entries currently agree. For example, "1" matching base and per-stack
/// entries set to 2 and 2 becomes "2", but with 2 and 3 it stays "1". Digits inside words or after
/// '#' are untouched.
/// </summary>
internal string Rewrite(string text){return Regex.Replace(text,@"(?<![\w#])\d+(?:\.\d+)?",m=>{float native;if(!float.TryParse(m.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out native))return m.Value;var matches=DisplayValues.Where(v=>Mathf.Abs(v.Item1-native)<0.00001f).ToList();if(matches.Count==0)return m.Value;float[] current=matches.Select(v=>v.Item2()).Distinct().ToArray();return current.Length==1?current[0].ToString("0.####",CultureInfo.InvariantCulture):m.Value;});}
}
internal static class VoidFieldOptions {
class Rule{internal VoidConfig Config;internal FieldInfo Field;internal string Key;internal float Unit;}
/// <summary>
/// methods maps each patched method to indices into rules, and those indices are also baked into
/// the emitted IL.
/// </summary>
static readonly List<Rule>rules=new List<Rule>();static readonly Dictionary<MethodBase,List<int>>methods=new Dictionary<MethodBase,List<int>>();
/// <summary>
/// Every overload with the given name is covered. A field already bound in a method keeps its first
/// rule.
/// </summary>
internal static void Add(VoidConfig c,Type type,string name,FieldInfo field,string key,float unit){if(type==null)return;foreach(MethodInfo m in type.GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static).Where(m=>m.Name==name)){if(!methods.TryGetValue(m,out var ids))methods[m]=ids=new List<int>();if(ids.Any(i=>rules[i].Field==field))continue;ids.Add(rules.Count);rules.Add(new Rule{Config=c,Field=field,Key=key,Unit=unit});}}
internal static void Install(){foreach(MethodBase m in methods.Keys.ToArray())UncommonItemSupport.Harmony.Patch(m,transpiler:new HarmonyMethod(typeof(VoidFieldOptions),nameof(IL)));}
/// <summary>
/// Converts the setting back from display units, or passes the loaded native value through when the
/// config is inactive.
/// </summary>
static float F(float native,int id){Rule r=rules[id];return r.Config.Values.Active?r.Config.Values.F(r.Key)/r.Unit:native;}
/// <summary>
/// W clamps at zero before the cast so negative settings cannot wrap around.
/// </summary>
static int I(int native,int id)=>Mathf.RoundToInt(F(native,id));static uint W(uint native,int id)=>(uint)Mathf.Max(0,Mathf.RoundToInt(F(native,id)));
static IEnumerable<CodeInstruction>IL(IEnumerable<CodeInstruction> input,MethodBase __originalMethod){foreach(CodeInstruction ins in input){yield return ins;if(ins.opcode!=OpCodes.Ldsfld&&ins.opcode!=OpCodes.Ldfld)continue;foreach(int id in methods[__originalMethod])if(Equals(ins.operand,rules[id].Field)){yield return new CodeInstruction(OpCodes.Ldc_I4,id);yield return new CodeInstruction(OpCodes.Call,RaldaLio.ReflectionTools.Method(typeof(VoidFieldOptions),rules[id].Field.FieldType==typeof(float)?"F":rules[id].Field.FieldType==typeof(uint)?"W":"I"));break;}}}
}
internal static class VoidsentFlame {
/// <summary>
/// Seen records holders that have used their first hit on this target; Last records each holder's
/// last activation time.
/// </summary>
sealed class Target{internal readonly HashSet<CharacterMaster> Seen=new HashSet<CharacterMaster>();internal readonly Dictionary<CharacterMaster,float> Last=new Dictionary<CharacterMaster,float>();}
/// <summary>
/// Entries go away along with their HealthComponent, so per-target history needs no cleanup.
/// </summary>
static readonly ConditionalWeakTable<HealthComponent,Target> targets=new ConditionalWeakTable<HealthComponent,Target>();
static UncommonConfig c;static GameObject prefab;
internal static void Init(){UncommonItemSupport.Ensure();
c=new UncommonConfig("Voidsent Flame","ExplodeOnDeathVoid",true,"Void");
c.Pair("Damage (%)",320,160,"Explosion base damage. Vanilla: 260% +156% per stack.",0);c.Pair("Proc Coefficient",0,0,"Explosion proc coefficient. Vanilla: 1.",0);c.Pair("Radius",12,2.4f,"Explosion radius in metres. Vanilla: 12 +2.4 per stack.",0);c.Pair("Trigger Chance (%)",100,0,"Chance on a qualifying hit. Vanilla: guaranteed on a qualifying full-health hit.",0);c.Pair("Health Threshold (%)",90,0,"Target combined-health threshold before the hit. 100% requires full health and shield, matching vanilla. Ignored in first-hit mode.",0);c.B("Activate On First Hit",true,"Trigger on the holder's first damaging hit against each target, ignoring its health threshold. Only hits with nonzero proc coefficient qualify.");
c.N("Explosion Delay",0.2f,"Seconds before the explosion. Vanilla: 0.2.",0,100000);c.N("Target Trigger Cooldown",0.25f,"Minimum seconds between activations against the same target by the same holder in health-threshold mode. Vanilla: 0.25 seconds, shared by holders.",0,100000);c.Suppress("RoR2.HealthComponent","TakeDamageProcess");
if(c.Enabled.Value){UncommonItemSupport.BeforeDamage += Damage;RoR2Application.onLoad += () => prefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/ExplodeOnDeathVoidExplosion");}
// In first-hit mode the threshold settings are hidden, because they are ignored there.
c.ShowStat=key=>!c.B("Activate On First Hit")||!key.StartsWith("Health Threshold");
c.Text(()=> "Hitting an enemy "+(c.B("Activate On First Hit")?"for the first time":c.F("Health Threshold (%)")!=100||c.F("Health Threshold (%) Per Stack")!=0?"above "+c.V("Health Threshold (%)","%","cIsHealing")+" health":"at <style=cIsHealing>full health</style>")+" triggers a <style=cIsDamage>lava pillar</style> in a "+c.V("Radius","m","cIsUtility")+" radius for "+c.V("Damage (%)","%","cIsDamage")+" base damage. <style=cIsVoid>Corrupts all Will-o'-the-wisps</style>.",
()=>(c.B("Activate On First Hit")?"Your first hit against each enemy":"Hits against healthy enemies")+" triggers a lava pillar. <style=cIsVoid>Corrupts all Will-o'-the-wisps</style>.");}
/// <summary>
/// For example, with threshold 90 and maximum 1000, current must exceed 900. At 100 or above,
/// current must reach the maximum.
/// </summary>
internal static bool AboveThreshold(float current,float maximum,float threshold){return threshold>=100?current>=maximum:current>maximum*threshold/100;}
static void Damage(HealthComponent victim,DamageInfo info){
// Hits that already carry the Behemoth proc are ignored. The blast adds that proc itself, so its
// own hits cannot retrigger the item.
CharacterBody attacker=info.attacker?info.attacker.GetComponent<CharacterBody>():null;int count=c.Count(attacker);if(count==0||!attacker.master||!victim.alive||info.damage<=0||info.procCoefficient<=0||info.procChainMask.HasProc(ProcType.Behemoth)||!prefab)return;
// The holder is marked as seen before the chance roll, so a failed roll still uses up the first
// hit.
Target target=targets.GetOrCreateValue(victim);if(c.B("Activate On First Hit")){if(!target.Seen.Add(attacker.master))return;}
else{float threshold=c.Total("Health Threshold (%)",count);if(!AboveThreshold(victim.combinedHealth,victim.fullCombinedHealth,threshold))return;if(target.Last.TryGetValue(attacker.master,out float last)&&Time.fixedTime-last<c.F("Target Trigger Cooldown"))return;}
// The cooldown timestamp is set only after a successful roll, using fixed time.
if(!UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",count),attacker))return;target.Last[attacker.master]=Time.fixedTime;
Vector3 position=victim.body?victim.body.corePosition:info.position;
GameObject projectile=Object.Instantiate(prefab,position,Quaternion.identity);DelayBlast blast=projectile.GetComponent<DelayBlast>();
if(!blast){Object.Destroy(projectile);return;}
// Damage is the attacker's damage times the stack total as a percentage. For example, 12 damage
// with a 480% total gives 57.6.
blast.position=position;blast.baseDamage=attacker.damage*c.Total("Damage (%)",count)/100;blast.baseForce=1000;blast.radius=c.Total("Radius",count);blast.attacker=attacker.gameObject;blast.inflictor=projectile;blast.crit=attacker.RollCrit();
// timerStagger is zeroed so that every blast waits exactly the configured delay.
blast.maxTimer=c.F("Explosion Delay");blast.timerStagger=0;blast.procCoefficient=c.Total("Proc Coefficient",count);ProcChainMask mask=info.procChainMask;mask.AddProc(ProcType.Behemoth);blast.procChainMask=mask;blast.damageColorIndex=DamageColorIndex.Void;blast.falloffModel=BlastAttack.FalloffModel.SweetSpot;blast.attackerFiltering=AttackerFiltering.NeverHitSelf;
// The blast takes the attacker's team so it hits that team's enemies, and it is spawned on the
// network after setup.
TeamFilter filter=projectile.GetComponent<TeamFilter>();if(filter)filter.teamIndex=attacker.teamComponent.teamIndex;NetworkServer.Spawn(projectile);}
}
internal static class WeepingFungus {
const string Body="RoR2.CharacterBody",Health="RoR2.HealthComponent",Events="RoR2.GlobalEventManager";
internal static void Init()=>VoidConfigSupport.Register("MushroomVoid",Configure);
static void Configure(VoidConfig c){UncommonConfig v=c.Values;
// Healing is stated per tick as a percentage of maximum health.
c.Pair("Healing Per Tick (%)",1,1,"Maximum health healed each tick while sprinting.",1);
c.Number("Healing Interval",0.5f,"Seconds between healing ticks.",1);
// Returns the configured total per stack as a fraction: a 3% total at 3 stacks gives 0.01, and
// with no stacks the fallback is 0.01. The interval is clamped to at least 0.01 seconds.
v.Field("RoR2.MushroomVoidBehavior","FixedUpdate","healPercentagePerStack",()=>{int count=v.Count(UncommonNative.Body);return count>0?v.Total("Healing Per Tick (%)",count)/(100*count):0.01f;});v.Field("RoR2.MushroomVoidBehavior","FixedUpdate","healPeriodSeconds",()=>Mathf.Max(0.01f,v.F("Healing Interval")));
// The text converts per-tick healing into per-second healing. For example, 1% every 0.5 seconds is
// shown as 2%.
c.Describe(()=>"Heal for <style=cIsHealing>"+(v.F("Healing Per Tick (%)")/Mathf.Max(0.01f,v.F("Healing Interval"))).ToString("0.##")+"%</style>"+(v.F("Healing Per Tick (%) Per Stack")!=0?" <style=cStack>(+"+(v.F("Healing Per Tick (%) Per Stack")/Mathf.Max(0.01f,v.F("Healing Interval"))).ToString("0.##")+"% per stack)</style>":"")+" of your maximum health every second <style=cIsUtility>while sprinting</style>. <style=cIsVoid>Corrupts all Bustling Fungus</style>.");
// Also registers the prefab fields held in static GameObject fields of MushroomVoidBehavior.
c.Assets("RoR2.MushroomVoidBehavior");}
}
}
