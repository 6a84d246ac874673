/*
 * Retunes the CHEF survivor's skills, base stats and meal-drop passive from config entries by
 * patching game methods with Harmony once the game has loaded. Init binds startup switches and
 * defers Load to the game's load event. Load finds each skill definition on the body prefab,
 * builds a Profile of config entries for it, hooks its entity-state methods, and installs the
 * shared patches. While a hooked state method runs, BeforeState writes configured values into the
 * state and records it as this thread's active state, so projectile, overlap, bullet and blast
 * patches can trace an attack back to its Profile. Spawned projectiles get a Shot component that
 * carries that Profile to later hits, falloff and oil-pool limits.
 */
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Chef;
using HarmonyLib;
using R2API;
using Config;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using RaldaLio;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace Tweaks.Survivors {
 internal static class Chef {
  sealed class Profile { internal int Index; internal SurvivorSettings.Skill Skill; internal GameObject Projectile; internal bool SharedDefinition; internal readonly List<GameObject> Pools=new List<GameObject>(), Globs=new List<GameObject>(); internal readonly Dictionary<string,ConfigEntry<float>>F=new Dictionary<string,ConfigEntry<float>>(); internal readonly Dictionary<string,ConfigEntry<int>>I=new Dictionary<string,ConfigEntry<int>>(); internal readonly Dictionary<string,ConfigEntry<bool>>B=new Dictionary<string,ConfigEntry<bool>>(); }
  /// <summary>
  /// Passed from BeforeState to EndScope for one hooked call. It holds the active state to restore
  /// and the old value of each static field that was overwritten.
  /// </summary>
  sealed class Scope { internal EntityState Previous; internal readonly List<KeyValuePair<FieldInfo,object>> Fields=new List<KeyValuePair<FieldInfo,object>>(); }
  /// <summary>
  /// Per state instance: whether the state counts as its boosted twin, and the movement-speed
  /// baseline taken at OnEnter for scaling oil spill launches.
  /// </summary>
  sealed class Mode { internal bool Boosted; internal float NativeBaseline; }
  /// <summary>
  /// Tag on a spawned projectile. Origin is the owner's position at tagging and is used for
  /// distance falloff. Pool marks objects with an OilController. IdleHit is set after a suspended
  /// cleaver's idle overlap first hits. BornOrder comes from the shared counter.
  /// </summary>
  sealed class Shot : MonoBehaviour { internal Profile Profile; internal Vector3 Origin; internal bool Pool, IdleHit; internal int BornOrder; }
  /// <summary>
  /// Holds the SkillDef.stockToConsume value that BeforePayment overwrote, so AfterPayment can put
  /// it back.
  /// </summary>
  sealed class Payment { internal int Cost; }
  const string Root="Survivors - 16 CHEF", StatsRoot="Survivor-Stats - 16 CHEF";
  /// <summary>
  /// Names and States are parallel. Below index 10, each even/odd pair is the normal and boosted
  /// form of the same state class; indices 10 and 11 have no boosted twin. Overrides lists the
  /// controller fields that hold the boosted definitions, read as boosted[i/2]. For example, i=5
  /// gives 2, which is secondaryAltSkillOverrideDef.
  /// </summary>
  static readonly string[] Names={"Dice","Boosted Dice","Sear","Boosted Sear","Ice Box","Boosted Ice Box","Roll","Boosted Roll","Oil Spill","Boosted Oil Spill","Glaze","Yes CHEF"},
   States={"Dice","Dice","Sear","Sear","IceBox","IceBox","RolyPoly","RolyPoly","OilSpillBase","OilSpillBase","Glaze","YesChef"},
   Overrides={"primarySkillOverrideDef","secondarySkillOverrideDef","secondaryAltSkillOverrideDef","utilitySkillOverrideDef","utilityAltSkillOverrideDef"};
  /// <summary>
  /// Filled in index order during Load, so a later index can test whether an earlier one loaded, as
  /// Bind does for index 2.
  /// </summary>
  static readonly Dictionary<int,Profile>profiles=new Dictionary<int,Profile>();
  /// <summary>
  /// Only non-shared profiles are added, so the SkillDef patches act once per definition.
  /// </summary>
  static readonly Dictionary<SkillDef,Profile>definitions=new Dictionary<SkillDef,Profile>();
  static readonly Dictionary<int,ConfigEntry<bool>>switches=new Dictionary<int,ConfigEntry<bool>>();
  /// <summary>
  /// Stops a method from being patched twice when the activation state type and the named state
  /// type resolve to the same method.
  /// </summary>
  static readonly HashSet<System.Reflection.MethodBase>hooks=new HashSet<System.Reflection.MethodBase>();
  /// <summary>
  /// Weak tables, so entries disappear with their states and bodies without explicit cleanup.
  /// </summary>
  static readonly ConditionalWeakTable<EntityState,Mode>modes=new ConditionalWeakTable<EntityState,Mode>();
  /// <summary>
  /// Live oil-pool shots per owner, in spawn order, used to enforce Max Instances Of AOE.
  /// </summary>
  static readonly ConditionalWeakTable<CharacterBody,List<Shot>>pools=new ConditionalWeakTable<CharacterBody,List<Shot>>();
  static ConfigEntry<bool> enabled, statsEnabled, passiveEnabled;
  static ConfigEntry<int> mealDebuffs;
  static ConfigEntry<float> mealFraction, mealFlat, mealRange;
  static CharacterBody prefab;
  static SurvivorSettings.Stats stats;
  static Harmony harmony;
  /// <summary>
  /// Incremented for each new oil pool to give its BornOrder.
  /// </summary>
  static int order;
  /// <summary>
  /// The CHEF state whose hooked method is currently on this thread's call stack. Nested hooked
  /// calls chain through Scope.Previous, so the outer state is restored when an inner call ends.
  /// </summary>
  [ThreadStatic] static EntityState activeState;
  /// <summary>
  /// Looks up a type by full name in the game's assembly and returns null if it is absent.
  /// Component tolerates that null; Patch turns it into an exception.
  /// </summary>
  static Type GameType(string name)=>typeof(EntityState).Assembly.GetType(name);
  static Type State(string name)=>GameType("EntityStates.Chef."+name);
  static CharacterBody Body(EntityState state)=>state?.outer?state.outer.GetComponent<CharacterBody>():null;
  /// <summary>
  /// Matches by body index against the loaded prefab, so it is false for every body before Load
  /// sets prefab.
  /// </summary>
  static bool IsChef(CharacterBody body)=>body&&prefab&&body.bodyIndex==prefab.bodyIndex;
  /// <summary>
  /// Walks from the runtime type up through its base types, checking a field before a property at
  /// each level, with public, non-public and static members included. It returns null for a null
  /// object or an unknown name, so callers supply defaults through ?? or Number's fallback.
  /// </summary>
  static object Read(object obj,string name)
  {
   if(obj==null)return null;
   for(var t=obj.GetType();t!=null;t=t.BaseType)
   {
    var field=t.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly); if(field!=null)return field.GetValue(obj);
    var property=t.GetProperty(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly); if(property?.GetGetMethod(true)!=null)return property.GetValue(obj,null);
   }
   return null;
  }
  /// <summary>
  /// Mirror of Read. Nothing happens when the object is null, the name is unknown, or the property
  /// has no setter.
  /// </summary>
  static void Write(object obj,string name,object value)
  {
   if(obj==null)return;
   for(var t=obj.GetType();t!=null;t=t.BaseType)
   {
    var field=t.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly); if(field!=null){field.SetValue(obj,value);return;}
    var property=t.GetProperty(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly); if(property?.GetSetMethod(true)!=null){property.SetValue(obj,value,null);return;}
   }
  }
  /// <summary>
  /// Converts any IConvertible value found by Read to float using invariant culture, so an int
  /// field holding 3 reads as 3f. A missing or non-convertible value gives the fallback.
  /// </summary>
  static float Number(object obj,string key,float fallback=0f)=>Read(obj,key) is IConvertible value?Convert.ToSingle(value,System.Globalization.CultureInfo.InvariantCulture):fallback;
  /// <summary>
  /// Accepts either a GameObject or a component that exposes gameObject.
  /// </summary>
  static GameObject Asset(object obj)=>obj as GameObject??Read(obj,"gameObject") as GameObject;
  /// <summary>
  /// Resolves the component type by name and returns null when the object or the type is missing.
  /// </summary>
  static Component Component(GameObject obj,string type)=>obj&&GameType(type)!=null?obj.GetComponent(GameType(type)):null;
  static float F(Profile p,string key)=>ConfigManager.Get(p.F[key]);
  static int I(Profile p,string key)=>ConfigManager.Get(p.I[key]);
  static bool B(Profile p,string key)=>ConfigManager.Get(p.B[key]);
  static void Float(Profile p,string key,float value,float vanilla,string description,float minimum=0f)=>p.F[key]=SurvivorSettings.Float(p.Skill.Section,key,value,vanilla,description,minimum);
  static void Int(Profile p,string key,int value,int vanilla,string description,int minimum=0)=>p.I[key]=SurvivorSettings.Int(p.Skill.Section,key,value,vanilla,description,minimum);
  static void Bool(Profile p,string key,bool value,bool vanilla,string description)=>p.B[key]=SurvivorSettings.Bool(p.Skill.Section,key,value,vanilla,description);
  /// <summary>
  /// All switches are startup-only. Per-skill switches are bound even when the master switch is
  /// off, but Load is only queued when it is on.
  /// </summary>
  internal static void Init() {
   SurvivorSettings.BindGeneral();
   enabled=ConfigManager.BindStartupBool(Root,"Changes Enabled",true,"Enable CHEF changes. Restart to apply. Vanilla: False.");
   statsEnabled=ConfigManager.BindStartupBool(StatsRoot,"Changes Enabled",true,"Enable CHEF stat changes. Restart to apply. Vanilla: False.");
   passiveEnabled=ConfigManager.BindStartupBool(Root+" - CHEFs Kiss","Changes Enabled",true,"Enable CHEFs Kiss changes. Restart to apply. Vanilla: False.");
   for(int i=0;i<Names.Length;i++)switches[i]=ConfigManager.BindStartupBool(Root+" - "+Names[i],"Changes Enabled",true,"Enable "+Names[i]+" changes. Restart to apply. Vanilla: False.");
   if(enabled.Value)RoR2.RoR2Application.onLoad+=Load;
  }
  /// <summary>
  /// Resolves the target and throws MissingMethodException when the type or method is missing, so
  /// the caller's try block logs it. Handler names refer to static methods of Chef. Harmony.Patch
  /// takes its handlers in the order prefix, postfix, transpiler, finalizer.
  /// </summary>
  static void Patch(Type type,string name,string prefix=null,string postfix=null,string finalizer=null,string transpiler=null,Type[]args=null){var method=type==null?null:ReflectionTools.Method(type,name,args); if(method==null)throw new MissingMethodException(type!=null?type.FullName:null,name); harmony.Patch(method,prefix==null?null:new HarmonyMethod(typeof(Chef),prefix),postfix==null?null:new HarmonyMethod(typeof(Chef),postfix),transpiler==null?null:new HarmonyMethod(typeof(Chef),transpiler),finalizer==null?null:new HarmonyMethod(typeof(Chef),finalizer));}
  /// <summary>
  /// Wraps every listed method found on the type with BeforeState, AfterState and the EndScope
  /// finalizer. A method whose declaring type lies outside EntityStates.Chef is skipped, so
  /// base-class methods shared by all states stay unpatched.
  /// </summary>
  static void Hook(Type type)
  {
   foreach(var name in new[]{"OnEnter","OnExit","FixedUpdate","Update","TrySpawnCleavers","FirePrimaryAttack","FireBoostedFireball","FireIceCube","FireBoostedIceCube","StartRolyPoly","PerformAttack","GearShift","GetIdealVelocity","PerformBounce","PerformLanding","HandleExtraBounce","DetonateAuthority","DropOilPoolAuthority","DropBoostedOilPoolAuthority","FireMeatballs","FireGrenade","GetMinimumInterruptPriority"})
   {
    var method=type==null?null:ReflectionTools.Method(type,name); if(method==null||method.DeclaringType.Namespace!="EntityStates.Chef"||!hooks.Add(method))continue;
    // The finalizer runs even when the original method throws, so static fields and activeState
    // are always restored.
    harmony.Patch(method,new HarmonyMethod(typeof(Chef),"BeforeState"),new HarmonyMethod(typeof(Chef),"AfterState"),null,new HarmonyMethod(typeof(Chef),"EndScope"));
   }
  }
  static void Load() {
   try {
    // Loads the body prefab synchronously, because every step below reads components from it.
    var asset=Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Chef/ChefBody.prefab").WaitForCompletion();
    if(!asset)throw new InvalidOperationException("CHEF body could not be loaded.");
    prefab=asset.GetComponent<CharacterBody>();
    harmony=new Harmony("quameTia.sybeVia.Survivors.Chef");
    // Stays null when stat changes are disabled, and each later use checks for null.
    if(statsEnabled.Value)stats=new SurvivorSettings.Stats(StatsRoot,prefab);
    if(passiveEnabled.Value){var section=Root+" - CHEFs Kiss";
     // At least one unique debuff is required. The defaults equal the game values that MealIL
     // replaces.
     mealDebuffs=SurvivorSettings.Int(section,"Unique Buffs To Trigger Meal Drop",2,2,"Unique cooking debuffs needed on a killed enemy to drop a meal.",1);
     mealFraction=SurvivorSettings.Float(section,"Max Health Per Buff (%)",4f,4f,"Maximum health restored by a meal per unique cooking debuff.",0f);
     mealFlat=SurvivorSettings.Float(section,"Flat Health Per Buff",2f,2f,"Flat health restored by a meal per unique cooking debuff.",0f);
     mealRange=SurvivorSettings.Float(section,"Range Increase Per Buff (%)",75f,75f,"Meal pickup range multiplier contributed by each unique cooking debuff.",0f);
     // The passive description is supplied as a delegate, so it reflects the current config each
     // time it is shown.
     var skills=prefab.GetComponent<RoR2.SkillLocator>();SurvivorSettings.SetText(skills.passiveSkill.skillDescriptionToken,PassiveDescription);
    }
    var controller=Component(asset,"ChefController");
    // The boosted definitions are read in Overrides order. A missing controller or field gives a
    // null entry, and the matching boosted skill is then logged as unavailable.
    var boosted=Overrides.Select(key=>Read(controller,key) as SkillDef).ToArray();
    // Collects every distinct non-null skill definition from all skill families on the body.
    var defs=asset.GetComponents<GenericSkill>().Where(g=>g.skillFamily).SelectMany(g=>g.skillFamily.variants.Select(v=>v.skillDef)).Where(d=>d).Distinct().ToArray();
    // Each skill loads inside its own try block, so one failure is logged and the remaining skills
    // still load.
    for(int i=0;i<Names.Length;i++)
    {if(!switches[i].Value)continue;try{
     // Boosted indices 1, 3, 5, 7 and 9 take their definition from the controller overrides. The
     // others take the first family definition whose activation state is the named state or
     // derives from it, excluding the boosted overrides.
     bool second=i<10&&i%2==1; var state=State(States[i]);
     SkillDef def=second?boosted[i/2]:defs.FirstOrDefault(d=>d.activationState.stateType!=null&&state.IsAssignableFrom(d.activationState.stateType)&&!boosted.Contains(d));
     // Second pass for normal skills: if only an override matches, it is accepted rather than
     // leaving the skill unloaded.
     if(!def&&!second)def=defs.FirstOrDefault(d=>d.activationState.stateType!=null&&state.IsAssignableFrom(d.activationState.stateType));
     if(!def){Log.Warning("CHEF skill unavailable: "+Names[i]);continue;}
      // A boosted definition already claimed by an earlier profile is marked shared instead of
      // being renamed or registered again.
      bool shared=second&&profiles.Values.Any(m=>m.Skill.Definition==def);
      // Gives the boosted definition its own name and description tokens. If its displayed name
      // equals its normal twin's, the title falls back to Names[i], for example "Boosted Dice".
      // The title is captured once, at load time.
      if(second&&!shared){var title=RoR2.Language.GetString(def.skillNameToken);
      if(profiles.TryGetValue(i-1,out Profile first)&&title==RoR2.Language.GetString(first.Skill.Definition.skillNameToken))title=Names[i];
      def.skillNameToken="MELREVEX_CHEF_SKILL_"+i+"_NAME"; def.skillDescriptionToken="MELREVEX_CHEF_SKILL_"+i+"_DESCRIPTION";SurvivorSettings.SetText(def.skillNameToken,()=>title);}
     // Loaded is set only after Bind succeeds. Shared profiles stay out of definitions, so the
     // SkillDef patches see only the owner.
     var p=new Profile{Index=i,SharedDefinition=shared,Skill=new SurvivorSettings.Skill(Root+" - "+Names[i],def,def.activationState.stateType,switches[i])}; Bind(p); p.Skill.Loaded=true; profiles[i]=p; if(!shared)definitions[def]=p;
     // Hooks both the definition's activation type and the named state type, since the
     // definition's type may be a subclass of the named one.
     Hook(def.activationState.stateType);Hook(state);if(!shared){SurvivorSettings.SetDescription(p.Skill,def.skillDescriptionToken,()=>Description(p));LookingGlassSkillStats.Register(def,()=>Extra(p),()=>ConfigManager.Get(p.Skill.Proc));}
    }catch(Exception e){Log.Warning("CHEF "+Names[i]+" changes could not be loaded: "+e);}
   }
   // InstallHooks must run after every profile exists, because it checks which indices loaded.
   // Apply runs once now and again on every effective settings change.
   InstallHooks(); Apply(); ConfigManager.EffectiveSettingsChanged+=Apply;
  }catch(Exception e){Log.Warning("CHEF changes could not be loaded: "+e);}}
  /// <summary>
  /// Predicts the boost at OnEnter, before the state sets hasBoost itself. It counts as boosted
  /// when the body has the Boosted buff or the controller is in Yes CHEF, unless Yes CHEF is being
  /// consumed; missing controller fields count as false.
  /// </summary>
  static bool PredictBoost(CharacterBody body){var controller=Component(body.gameObject,"ChefController");return!(bool)(Read(controller,"isYesChefBeingConsumed")??false)&&(body.HasBuff(RoR2.DLC2Content.Buffs.Boosted)||(bool)(Read(controller,"isInYesChef")??false));}
  /// <summary>
  /// Maps any type whose name starts with OilSpill to 8, and otherwise uses the first position of
  /// the exact class name in States, so Sear maps to 2. It returns -1 for null, for states outside
  /// EntityStates.Chef, and for unlisted names.
  /// </summary>
  static int BaseIndex(EntityState state)=>state==null||state.GetType().Namespace!="EntityStates.Chef"?-1:(state.GetType().Name.StartsWith("OilSpill",StringComparison.Ordinal)?8:Array.IndexOf(States,state.GetType().Name));
  /// <summary>
  /// Moves a base index below 10 to its boosted twin using the recorded Mode, or the state's
  /// hasBoost field when there is no Mode. For example, a Sear state with Boosted true gives 3. It
  /// returns null when that index has no profile.
  /// </summary>
  static Profile ForState(EntityState state){int i=BaseIndex(state);if(i<0)return null;if(i<10&&(modes.TryGetValue(state,out Mode mode)?mode.Boosted:(bool)(Read(state,"hasBoost")??false)))i++;return profiles.TryGetValue(i,out Profile p)?p:null;}
  /// <summary>
  /// Product of the controller proc and the overlap proc, each defaulting to 1 when missing; with
  /// no projectile it returns the fallback.
  /// </summary>
  static float NativeProc(GameObject projectile,float fallback=1f)=>projectile?Number(projectile.GetComponent<ProjectileController>(),"procCoefficient",1f)*Number(projectile.GetComponent<ProjectileOverlapAttack>(),"overlapProcCoefficient",1f):fallback;
  /// <summary>
  /// Reads vanilla values from the skill's sample and binds every entry the index uses. Each value
  /// is stored both as the default and as the vanilla reference, unless a tuned default is given.
  /// </summary>
  static void Bind(Profile p) {
   int i=p.Index; bool second=i<10&&i%2==1; var s=p.Skill; var sample=s.Sample;
   s.Bind(i==10?10f:(float?)null,null,i>=2&&i<=9||i==11?true:(bool?)null,false,false,false,null,false,1f,i==0?1:(int?)null);
   // Chooses the prefab field by index: 1 uses projectileEnhancedPrefab, 2 and 3 use
   // boostedSearProjectilePrefab, 5 uses boostedIceCubeProjectilePrefab, and every other index
   // uses projectilePrefab.
   string projectile=i<=1?(second?"projectileEnhancedPrefab":"projectilePrefab"):i<=3?"boostedSearProjectilePrefab":i<=5?(second?"boostedIceCubeProjectilePrefab":"projectilePrefab"):"projectilePrefab";p.Projectile=Asset(Read(sample,projectile));
   // Each index reads its damage coefficient from a different sample field, with a literal
   // fallback when the field is missing. Boosted Sear adds additionalBoostedDamageCoefficient to
   // the total.
   float damage=i<=1?Number(sample,second?"boostedDamageCoefficient":"damageCoefficient",2.5f):i<=3?Number(sample,"totalDamageCoefficient",6f)+(second?Number(sample,"additionalBoostedDamageCoefficient",0f):0f):i<=5?Number(sample,second?"boostedProjectileDmgCoefficient":"damageCoefficient",1.5f):i<=7?Number(sample,"chargeDamageCoefficient",5f):i<=9?Number(sample,"blastDamageCoefficient",5f):i==11?Number(sample,"explosionDamageCoefficient",6f):Number(sample,"damageCoefficient",3f);
   // Sear's tick period is 1/tickFrequency, with the frequency clamped to at least 0.001 so the
   // division stays finite; a frequency of 5 gives 0.2 s. Duration applies only to Sear and Roll;
   // every other index gets 0.
   float period=i<=3&&i>=2?1f/Math.Max(.001f,Number(sample,"tickFrequency",5f)):0,duration=i<=3&&i>=2?Number(sample,"baseFlamethrowerDuration",2f):i<=7&&i>=6?Number(sample,"baseDuration",1f):0;
   // Spreads Sear's total damage over ceil(duration/period) ticks, with at least 1. For example, 6
   // over 2 s at 0.2 s gives 10 ticks of 0.6 each.
   if(i==2||i==3)damage/=Math.Max(1f,Mathf.Ceil(duration/period));
   float proc=i>=2&&i<=3?Number(sample,"procCoefficientPerTick",1f):i>=8?Number(sample,"blastProcCoefficient",1f):NativeProc(p.Projectile);
   // Suggested defaults. Sear's per-tick percentage is rescaled to a 0.2 s interval and rounded to
   // the nearest multiple of 5, so 0.6 at 0.2 s gives 60. Indices 4, 5, 10 and 11 get fixed
   // values, and all others pass null.
   float? damageValue=i==2||i==3?Mathf.Round(damage*100*.2f/period/5)*5:i==4?150:i==5?2000:i==10?300:i==11?600:(float?)null;
   // Boosted Dice binds damage, a proc default of 2 and distance falloff itself instead of using
   // BindDamage.
   if(i==1){s.Damage=SurvivorSettings.Float(s.Section,"Damage (%)",damage*100,damage*100,"Damage per cleaver hit as a percentage of base damage.");s.Proc=BindProc(s,2,proc);s.Falloff=ConfigManager.Bind(s.Section,"Damage Falloff",SurvivorSettings.BulletFalloff.None,"Damage falloff over distance. Vanilla: None.");}
    else s.BindDamage(damage*100,damageValue,proc,i==2||i==3);
   // Suspended cleaver entries take their vanilla values from the idle overlap on
   // CleaverProjectile. With the fallbacks 0.16 and 2.5, suspended damage is 40% and charged
   // damage is 0.16 × 2.5 × 2 × 100 = 80%.
   if(i==0){var ball=Component(p.Projectile,"RoR2.Projectile.CleaverProjectile");var overlap=Read(ball,"IdleOverlapAttack");
    Float(p,"Suspended Damage (%)",40,Number(overlap,"damageCoefficient",.16f)*damage*100,"Damage per hit while the cleaver is suspended, as a percentage of base damage.");
    Float(p,"Suspended Interval",.4f,Number(overlap,"resetInterval",.4f),"Seconds between suspended cleaver hits.",.001f);
    Float(p,"Suspended Proc Coefficient",.8f,Number(overlap,"overlapProcCoefficient",.8f)*Number(p.Projectile.GetComponent<ProjectileController>(),"procCoefficient",1f),"Proc coefficient of each suspended hit.");
    Float(p,"Suspended Charged Time",.5f,Number(ball,"holdChargeTime",1f),"Time a suspended cleaver needs to become charged.");
    Float(p,"Charged Damage (%)",80,Number(overlap,"damageCoefficient",.16f)*damage*Number(ball,"chargedDamageCoefficient",2f)*100,"Damage per hit while the suspended cleaver is charged.");
    Float(p,"Charged Proc Coefficient",1f,1.5f*Number(p.Projectile.GetComponent<ProjectileController>(),"procCoefficient",1f),"Proc coefficient of charged cleaver hits.");
    // Default true against vanilla false. It controls whether the first idle hit uses suspended
    // damage; see BeforeOverlap.
    Bool(p,"Fix Suspended Bug",true,false,"Use suspended damage on the first suspended hit instead of full impact damage.");}
   // Clearing plain Sear's projectile keeps the boosted fireball prefab it shares tied only to
   // index 3 in BeforeProjectile and ProjectileProfile. Cleaver speed is expressed as twice
   // maxTravelDistance, so 55 gives 110 m/s.
   if(i<=5||i==10){if(i==2)p.Projectile=null;if(p.Projectile){if(i<=1){float vanilla=Number(Component(p.Projectile,"RoR2.Projectile.CleaverProjectile"),"maxTravelDistance",55f)*2f;s.ProjectileSpeed=SurvivorSettings.Float(s.Section,"Projectile Speed (m/s)",vanilla,vanilla,"Cleaver travel speed in metres per second.");} else s.BindProjectileSpeed(p.Projectile);}}
   // The interval has a minimum of 0.001 because BeforeState divides by it.
   if(i==2||i==3){s.Interval=SurvivorSettings.Float(s.Section,"Damage Interval",.2f,period,"Seconds between flame hits before attack speed is applied.",.001f);s.Duration=SurvivorSettings.Float(s.Section,"Duration",duration,duration,"Flamethrower duration in seconds.",.001f);
     Float(p,"Range",Number(sample,"maxDistance",16f),Number(sample,"maxDistance",16f),"Flamethrower range in metres.");
     // When plain Sear loaded, it owns the fireball damage entry. Index 3 binds its own only if
     // index 2 is missing, matching how FireballDamage chooses.
     if(i==2)Float(p,"Boosted Damage (%)",700,Number(sample,"boostedProjectileDmgCoefficient",7f)*100,"Damage per fireball fired by boosted Sear, as a percentage of base damage.");
     if(i==3){Int(p,"Number Of Fireballs",3,(int)Number(sample,"boostedProjectileCount",3f),"Fireballs fired before the boosted flamethrower.");if(!profiles.ContainsKey(2))Float(p,"Fireball Damage (%)",700,Number(sample,"boostedProjectileDmgCoefficient",7f)*100,"Damage per boosted fireball as a percentage of base damage.");}}
   // Vanilla count read from ChefController on the prefab; at least one cube.
   if(i==4)Int(p,"Number Of Ice Cubes",3,(int)Number(Component(prefab.gameObject,"ChefController"),"maxIceCubesToFire",3f),"Ice cubes fired per use.",1);
   if(i==6||i==7){
    Float(p,"Extra Damage Per Charge Level (%)",100,Number(sample,"additionalChargeDamageCoefficientPerGear",1)*100,"Extra roll damage per charge level as a percentage of base damage.");
    Float(p,"Extra Duration Per Charge Level",.5f,Number(sample,"baseDurationLvlUp",.5f),"Extra roll duration per charge level, in seconds.");
    Float(p,"Charge Time",2,Number(sample,"baseChargeDuration",2),"Full charge time in seconds before attack speed is applied.",.001f);
    Float(p,"Armour Boost While Active",200,200,"Armour gained while charging or rolling.");
    // A default of 50 halves the effect of any movement-speed change relative to vanilla's 100;
    // see ScaleSpeed.
    Float(p,"Movement Speed Distance Scaling (%)",50,100,"Effect of movement speed changes on travel distance. 0 uses base movement speed.");
    s.Duration=SurvivorSettings.Float(s.Section,"Duration",duration,duration,"Base roll duration in seconds.",.001f);
    if(i==7)Float(p,"Spinning Blade Damage (%)",50,Number(sample,"whirlwindDamageCo",.5f)*100,"Damage per spinning blade hit as a percentage of base damage.");}
   // Oil spill entries. The ignite proc's vanilla value comes from the plain pool's
   // ProjectileDotZone.
   if(i==8||i==9){Int(p,"Maximum Reactivations",3,(int)Number(sample,"extraBounces",3f),"Extra launches allowed before Oil Spill ends.");Float(p,"Oil Pool Ignite Proc Coefficient",.5f,NativePoolProc(sample),"Proc coefficient of burning oil pool hits.");
    Int(p,"Dropped Oil Globs At Full High Launch",2,(int)Number(sample,"numberOfShotsInAirBoosted",2f),"Oil globs dropped during each high launch.");
    // The vanilla extra-glob rate is derived from the prefab's sprint speed and the state's
    // movementSpeedReqCoefficient, clamped to at least 1.
    float nativeGlobs=prefab.baseMoveSpeed*prefab.sprintingSpeedMultiplier/(1.421f*Math.Max(1,Number(sample,"movementSpeedReqCoefficient",1f)));Float(p,"Additional Globs Per 100% Movement Speed",nativeGlobs,nativeGlobs,"Extra globs per 100% bonus movement speed, rounded down.");
    Float(p,"Movement Speed Distance Scaling (%)",50,100,"Effect of movement speed changes on launch distance. 0 uses base movement speed.");
    // Collects every pool and glob variant without duplicates, so spawned copies can be matched
    // back to this profile.
    foreach(string field in new[]{"projectilePrefab","projectilePrefabBoosted","projectilePrefabBoostedFrozen"}){var pool=Asset(Read(sample,field));if(pool&&!p.Pools.Contains(pool))p.Pools.Add(pool);}
    foreach(string field in new[]{"meatballProjectile","meatballProjectileBoostedIgnite","meatballProjectileFrozen"}){var glob=Asset(Read(sample,field));if(glob&&!p.Globs.Contains(glob))p.Globs.Add(glob);}
    // Pool lifetime defaults to the first pool's OilController lifetime. Both entries allow -1:
    // infinite lifetime and no instance cap, respectively.
    var fire=p.Pools.FirstOrDefault();var controller=Component(fire,"OilController");var native=Number(controller,"lifetime",5f);Float(p,"AOE Duration",native,native,"Oil pool lifetime in seconds. -1 lasts until removed.",-1);Int(p,"Max Instances Of AOE",-1,-1,"Maximum active oil pools per player. The oldest is removed when exceeded. -1 is unlimited.",-1);}
   if(i==10)Int(p,"Number Of Oil Globs",7,(int)Number(sample,"grenadeCountMax",3f),"Oil globs fired per use.",1);
   // Radius comes from explosionRadius for Roll and Yes CHEF, blastRadius for Oil Spill, and the
   // projectile's impact explosion for 3, 5 and 10. Falloff defaults to None.
   if(i==6||i==7||i==8||i==9||i==10||i==11||i==5||i==3){float radius=i==6||i==7?Number(sample,"explosionRadius",5):i==11?Number(sample,"explosionRadius",10):i==8||i==9?Number(sample,"blastRadius",8):Number(p.Projectile?p.Projectile.GetComponent<ProjectileImpactExplosion>():null,"blastRadius",5);s.Radius=SurvivorSettings.Float(s.Section,"AOE Radius",radius,radius,"Explosion radius in metres.");s.Area=ConfigManager.Bind(s.Section,"AOE Damage Falloff",SurvivorSettings.AreaFalloff.None,"Damage falloff from the centre of an explosion. Vanilla: None.");}
  }
  static ConfigEntry<float> BindProc(SurvivorSettings.Skill s,float value,float vanilla)=>SurvivorSettings.Float(s.Section,"Proc Coefficient",value,vanilla,"Proc coefficient per hit.");
  /// <summary>
  /// Proc of the plain pool's damage zone, 0.5 when missing.
  /// </summary>
  static float NativePoolProc(object sample){var pool=Asset(Read(sample,"projectilePrefab"));return Number(pool?pool.GetComponent<ProjectileDotZone>():null,"overlapProcCoefficient",.5f);}
  /// <summary>
  /// Stat and passive patches do not depend on skills. Everything after the early return needs at
  /// least one profile, and skill-specific patches install only when their indices loaded.
  /// </summary>
  static void InstallHooks() {
   if(stats!=null){Patch(typeof(CharacterBody),"Start",postfix:"AfterBody");Patch(typeof(CharacterBody),"RecalculateStats",prefix:"BeforeStats");}
   if(passiveEnabled.Value)Patch(typeof(GlobalEventManager),"OnCharacterDeath",transpiler:"MealIL");
   if(profiles.Count==0)return;
   Patch(typeof(SkillDef),"OnExecute",prefix:"BeforePayment",finalizer:"AfterPayment");Patch(typeof(SkillDef),"GetRechargeStock",postfix:"AfterRecharge");Patch(typeof(SkillDef),"CanExecute",postfix:"AfterRequired");Patch(typeof(SkillDef),"OnFixedUpdate",prefix:"BeforeSkillTick");
   Patch(typeof(RoR2.Projectile.ProjectileManager),"FireProjectile",prefix:"BeforeProjectile",args:new[]{typeof(RoR2.Projectile.FireProjectileInfo)});
   Patch(typeof(ProjectileController),"Start",postfix:"AfterProjectile");
   // When present, the initialisation dispatch also runs AfterProjectile, so tags are applied
   // again after that step; the created flag keeps one-time work to the first run.
   var initialised=typeof(ProjectileController).GetMethod("DispatchOnInitialized",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
   if(initialised!=null)harmony.Patch(initialised,null,new HarmonyMethod(typeof(Chef),"AfterProjectile"),null,null);
   Patch(typeof(OverlapAttack),"Fire",prefix:"BeforeOverlap",postfix:"AfterOverlap",args:new[]{typeof(List<HurtBox>)});
   Patch(typeof(BulletAttack),"Fire",prefix:"BeforeBullet",args:Type.EmptyTypes);
   Patch(typeof(BlastAttack),"Fire",prefix:"BeforeBlast",args:Type.EmptyTypes);
   Patch(typeof(HealthComponent),"TakeDamageProcess",prefix:"BeforeDamage");
   if(profiles.ContainsKey(0)){Patch(typeof(GenericSkill),"DeductStock",prefix:"BeforeDiceDeduct");Patch(State("Dice"),"TrySpawnCleavers",prefix:"BeforeCleaverThrow");Patch(GameType("RoR2.Projectile.CleaverProjectile"),"Start",postfix:"AfterCleaverStart");Patch(GameType("RoR2.Projectile.CleaverProjectile"),"ChargeCleaver",postfix:"AfterCleaverCharge");}
   if(profiles.ContainsKey(6)||profiles.ContainsKey(7)){Patch(State("RolyPoly"),"GetIdealVelocity",postfix:"AfterRollVelocity");Patch(typeof(CharacterBody),"RecalculateStats",postfix:"AfterArmour");}
   if(profiles.ContainsKey(8)||profiles.ContainsKey(9)){Patch(State("OilSpillBase"),"PerformBounce",transpiler:"OilMoveIL");Patch(State("OilSpillBase"),"get_canPerformExtraBounce",prefix:"BeforeExtraBounceReady");Patch(GameType("OilController"),"IgniteOil",postfix:"AfterIgnite");}
  }
  /// <summary>
  /// Reapplies stats to the prefab and every live CHEF body, and marks their stats dirty. Only
  /// definition-owning profiles write to skill definitions.
  /// </summary>
  static void Apply(){stats?.Apply(prefab);foreach(var profile in profiles.Values)if(!profile.SharedDefinition)profile.Skill.ApplyDefinition();foreach(var body in CharacterBody.readOnlyInstancesList)if(IsChef(body)){stats?.Apply(body);body.MarkAllStatsDirty();}}
  /// <summary>
  /// Stats are reapplied on body start and before each recalculation, so later writes to the body
  /// do not persist.
  /// </summary>
  static void AfterBody(CharacterBody __instance){if(IsChef(__instance))stats?.Apply(__instance);}static void BeforeStats(CharacterBody __instance){if(IsChef(__instance))stats?.Apply(__instance);}
  /// <summary>
  /// Replaces the game's 1f threshold literal with the configured count minus one, so the default 2
  /// gives the vanilla 1.
  /// </summary>
  static float MealThreshold()=>ConfigManager.Get(mealDebuffs)-1;
  static float MealFlat()=>ConfigManager.Get(mealFlat);
  /// <summary>
  /// Config holds percentages, so the default 4 becomes 0.04, the value of the literal it replaces.
  /// </summary>
  static float MealFraction()=>ConfigManager.Get(mealFraction)/100;
  static float MealRange()=>ConfigManager.Get(mealRange)/100;
  /// <summary>
  /// Rewrites float literals between the first reference to the CookingChopped field and the load
  /// of the food pickup path. Each matched ldc.r4 becomes a call returning a float, so the stack
  /// shape is unchanged. If either marker is missing, the method is returned untouched with a
  /// warning.
  /// </summary>
  static IEnumerable<CodeInstruction> MealIL(IEnumerable<CodeInstruction> instructions) {
   var list=instructions.ToList();
   int start=list.FindIndex(c=>c.operand is FieldInfo f&&f.Name=="CookingChopped"),
    end=start<0?-1:list.FindIndex(start,c=>c.opcode==OpCodes.Ldstr&&Equals(c.operand,"Chef/ChefFoodPickup"));
   if(start<0||end<0){Log.Warning("CHEF: meal drop calculation could not be located.");return list;}
   int threshold=-1;
   // Only the last 1f in the range is treated as the threshold; earlier 1f literals are left
   // alone.
   for(int i=start;i<end;i++)if(list[i].opcode==OpCodes.Ldc_R4&&list[i].operand is float one&&one==1f)threshold=i;
   for(int i=start;i<end;i++)
   {if(list[i].opcode!=OpCodes.Ldc_R4||!(list[i].operand is float value))continue;
    // The threshold position wins. Otherwise 2 maps to MealFlat, roughly 0.04 to MealFraction and
    // 0.75 to MealRange, while other literals stay as they are.
    string method=i==threshold?nameof(MealThreshold):value==2?nameof(MealFlat):Math.Abs(value-.04f)<.000001f?nameof(MealFraction):value==.75f?nameof(MealRange):null;
    if(method!=null){list[i].opcode=OpCodes.Call;list[i].operand=ReflectionTools.Method(typeof(Chef),method);}
   }
   return list;
  }
  /// <summary>
  /// Instance fields are written directly and not restored, since each state instance owns them.
  /// Static fields are saved into the scope before being overwritten, so EndScope can restore them.
  /// When no field is found, Write is tried, which also covers properties; those writes are not
  /// recorded.
  /// </summary>
  static void Set(Scope scope,object instance,string field,object value) {
   var f=ReflectionTools.Field(instance.GetType(),field); if(f==null){Write(instance,field,value);return;} if(f.IsStatic)scope.Fields.Add(new KeyValuePair<FieldInfo,object>(f,f.GetValue(null))); f.SetValue(f.IsStatic?null:instance,value);
  }
  /// <summary>
  /// Plain Sear's entry takes precedence when it loaded, so both Sear profiles share one fireball
  /// damage value.
  /// </summary>
  static float FireballDamage(Profile boosted)=>profiles.TryGetValue(2,out Profile sear)?F(sear,"Boosted Damage (%)"):F(boosted,"Fireball Damage (%)");
  /// <summary>
  /// Prefix for every hooked state method, so configured values are written again on each call, not
  /// only at OnEnter. Config changes therefore take effect mid-state.
  /// </summary>
  static void BeforeState(EntityState __instance,MethodBase __originalMethod,out Scope __state) {
   __state=null;
   var body=Body(__instance); if(!IsChef(body))return;int index=BaseIndex(__instance); if(index<0)return;
   // Records the predicted boost at entry. The baseline is base speed plus level speed times
   // (level - 1), multiplied by the sprint multiplier while sprinting; for example, base 7 at
   // level 1 sprinting at 1.45 gives 10.15.
   if(__originalMethod.Name=="OnEnter"&&index<10)
   {Mode mode=modes.GetOrCreateValue(__instance);mode.Boosted=PredictBoost(body);
    mode.NativeBaseline=(body.baseMoveSpeed+body.levelMoveSpeed*Math.Max(0,body.level-1))*(body.isSprinting?body.sprintingSpeedMultiplier:1);}
   // A scope is created only when the state has a profile. Without one __state stays null and
   // EndScope does nothing.
   var p=ForState(__instance);if(p==null)return;__state=new Scope{Previous=activeState};activeState=__instance;int i=p.Index;
   if(i<=1)Set(__state,__instance,i==1?"boostedDamageCoefficient":"damageCoefficient",ConfigManager.Get(p.Skill.Damage)/100);
   // Rebuilds Sear's total from the per-tick setting: per-tick percentage × ceil(duration /
   // interval). For example, 60% at 0.2 s over 2 s gives 0.6 × 10 = 6.
   if(i==2||i==3){Set(__state,__instance,"tickFrequency",1/ConfigManager.Get(p.Skill.Interval));Set(__state,__instance,"baseFlamethrowerDuration",ConfigManager.Get(p.Skill.Duration));float damage=ConfigManager.Get(p.Skill.Damage)/100*Mathf.Ceil(ConfigManager.Get(p.Skill.Duration)/ConfigManager.Get(p.Skill.Interval));Set(__state,__instance,"totalDamageCoefficient",damage);
    // Zeroing the boosted addition makes boosted Sear's flame total come only from its per-tick
    // setting. The fireball count is passed as a float.
    if(i==3){Set(__state,__instance,"additionalBoostedDamageCoefficient",0f);Set(__state,__instance,"boostedProjectileDmgCoefficient",FireballDamage(p)/100);Set(__state,__instance,"boostedProjectileCount",(float)I(p,"Number Of Fireballs"));}
    Set(__state,__instance,"procCoefficientPerTick",ConfigManager.Get(p.Skill.Proc));Set(__state,__instance,"maxDistance",F(p,"Range"));}
   // maxIceCubesToFire is static on ChefController, so its old value is saved to the scope before
   // the overwrite and restored when this call ends.
   if(i==4||i==5){Set(__state,__instance,i==4?"damageCoefficient":"boostedProjectileDmgCoefficient",ConfigManager.Get(p.Skill.Damage)/100);if(i==4){var field=ReflectionTools.Field(GameType("ChefController"),"maxIceCubesToFire");__state.Fields.Add(new KeyValuePair<FieldInfo,object>(field,field.GetValue(null)));field.SetValue(null,I(p,"Number Of Ice Cubes"));}}
   if(i==6||i==7){Set(__state,__instance,"chargeDamageCoefficient",ConfigManager.Get(p.Skill.Damage)/100);Set(__state,__instance,"additionalChargeDamageCoefficientPerGear",F(p,"Extra Damage Per Charge Level (%)")/100);Set(__state,__instance,"baseDurationLvlUp",F(p,"Extra Duration Per Charge Level"));Set(__state,__instance,"baseChargeDuration",F(p,"Charge Time"));Set(__state,__instance,"baseDuration",ConfigManager.Get(p.Skill.Duration));Set(__state,__instance,"explosionRadius",ConfigManager.Get(p.Skill.Radius));if(i==7)Set(__state,__instance,"whirlwindDamageCo",F(p,"Spinning Blade Damage (%)")/100);}
   if(i==8||i==9){Set(__state,__instance,"extraBounces",I(p,"Maximum Reactivations"));Set(__state,__instance,"numberOfShotsInAirBoosted",I(p,"Dropped Oil Globs At Full High Launch"));Set(__state,__instance,"blastDamageCoefficient",ConfigManager.Get(p.Skill.Damage)/100);Set(__state,__instance,"blastProcCoefficient",ConfigManager.Get(p.Skill.Proc));Set(__state,__instance,"blastRadius",ConfigManager.Get(p.Skill.Radius));}
   if(i==10){Set(__state,__instance,"damageCoefficient",ConfigManager.Get(p.Skill.Damage)/100);Set(__state,__instance,"grenadeCountMax",I(p,"Number Of Oil Globs"));}
   if(i==11){Set(__state,__instance,"explosionDamageCoefficient",ConfigManager.Get(p.Skill.Damage)/100);Set(__state,__instance,"explosionRadius",ConfigManager.Get(p.Skill.Radius));Set(__state,__instance,"blastRadius",ConfigManager.Get(p.Skill.Radius));}
  }
  /// <summary>
  /// Postfix for every hooked state method; it runs only when the original returns normally.
  /// </summary>
  static void AfterState(EntityState __instance,MethodBase __originalMethod,object[]__args) {
   var body=Body(__instance);if(!IsChef(body))return;int index=BaseIndex(__instance);if(index<0)return;
   // After the original OnEnter, the state's own hasBoost replaces the prediction.
   if(__originalMethod.Name=="OnEnter"&&index<10)modes.GetOrCreateValue(__instance).Boosted=(bool)(Read(__instance,"hasBoost")??false);
   var p=ForState(__instance);if(p==null)return;
   // Entering or leaving a roll marks stats dirty, so AfterArmour adds or drops the armour change.
   if(p.Index>=6&&p.Index<=7&&(__originalMethod.Name=="OnEnter"||__originalMethod.Name=="OnExit"))
    body.MarkAllStatsDirty();
   // For PerformBounce calls whose second argument is true, sets the glob count from the body's
   // current speed against its sprint base speed.
   if((p.Index==8||p.Index==9)&&__originalMethod.Name=="PerformBounce"&&__args.Length>1&&__args[1] is bool jump&&jump)
    Write(__instance,"numberOfShotsInAirMax",OilGlobCount(body.moveSpeed,body.baseMoveSpeed*body.sprintingSpeedMultiplier,I(p,"Dropped Oil Globs At Full High Launch"),F(p,"Additional Globs Per 100% Movement Speed")));
  }
  /// <summary>
  /// Restores static fields in reverse order, so a field written twice ends at its oldest value.
  /// The exception is returned unchanged and still propagates.
  /// </summary>
  static Exception EndScope(Scope __state,Exception __exception) {if(__state!=null){for(int i=__state.Fields.Count-1;i>=0;i--)__state.Fields[i].Key.SetValue(null,__state.Fields[i].Value);activeState=__state.Previous;}return __exception;}
  /// <summary>
  /// baseline + (speed - baseline) × percentage / 100, clamped at 0. With baseline 10, speed 16 and
  /// 50%, it gives 13; 0% gives the baseline and 100% gives the actual speed.
  /// </summary>
  static float ScaleSpeed(float speed,float baseline,float percentage)=>Math.Max(0,baseline+(speed-baseline)*percentage/100);
  /// <summary>
  /// Rescales the roll velocity by the ratio of scaled speed to actual speed. When the actual speed
  /// is near zero, it builds the velocity along the facing direction instead, to avoid dividing by
  /// zero.
  /// </summary>
  static void AfterRollVelocity(EntityState __instance,ref Vector3 __result) {
   var p=ForState(__instance);var body=Body(__instance);if(p==null||!IsChef(body))return;
   float baseline=(body.baseMoveSpeed+body.levelMoveSpeed*Math.Max(0,body.level-1))*(body.isSprinting?body.sprintingSpeedMultiplier:1),
    speed=ScaleSpeed(body.moveSpeed,baseline,F(p,"Movement Speed Distance Scaling (%)"));
   if(body.moveSpeed>.0001f)__result*=speed/body.moveSpeed;else if(body.characterDirection)__result=body.characterDirection.forward*speed*body.sprintingSpeedMultiplier*Number(__instance,"speedMultiplierTemp");
  }
  /// <summary>
  /// Stands in for reads of moveSpeedStat inside PerformBounce. It prefers the baseline recorded at
  /// OnEnter, which includes sprinting, and otherwise uses the non-sprinting level baseline.
  /// </summary>
  static float OilMovementSpeed(EntityState state)
  {
   var p=ForState(state);var body=Body(state);float native=Number(state,"moveSpeedStat");
   if(p==null||!IsChef(body))return native;
   float baseline=modes.TryGetValue(state,out Mode mode)&&mode.NativeBaseline>0?mode.NativeBaseline:body.baseMoveSpeed+body.levelMoveSpeed*Math.Max(0,body.level-1);
   return ScaleSpeed(native,baseline,F(p,"Movement Speed Distance Scaling (%)"));
  }
  /// <summary>
  /// ldfld takes the state instance from the stack and the replacement call takes it as its
  /// parameter, so the stack stays balanced.
  /// </summary>
  static IEnumerable<CodeInstruction> OilMoveIL(IEnumerable<CodeInstruction> instructions)
  {foreach(var instruction in instructions){if(instruction.opcode==OpCodes.Ldfld&&instruction.operand is FieldInfo field&&field.Name=="moveSpeedStat"){instruction.opcode=OpCodes.Call;instruction.operand=ReflectionTools.Method(typeof(Chef),nameof(OilMovementSpeed));}yield return instruction;}}
  /// <summary>
  /// count + floor(max(0, speed/baseline - 1) × extra). For example, 2 + floor(1 × 3) = 5 at speed
  /// 20, baseline 10 and extra 3; any speed at or below the baseline gives count.
  /// </summary>
  static int OilGlobCount(float speed,float baseline,int count,float extra)=>count+Mathf.FloorToInt(Math.Max(0,speed/Math.Max(.001f,baseline)-1)*extra);
  /// <summary>
  /// Replaces the getter for CHEF states with profiles: an extra bounce is allowed while used
  /// bounces are below the configured maximum, and returning false skips the original.
  /// </summary>
  static bool BeforeExtraBounceReady(EntityState __instance,ref bool __result)
  {
   var p=ForState(__instance);if(p==null||!IsChef(Body(__instance)))return true;
   __result=Number(__instance,"extraBouncesUsed")<I(p,"Maximum Reactivations");return false;
  }
  /// <summary>
  /// Only while the armour buff is active. It finds a state machine in a roll state, resolves plain
  /// or boosted through ForState, and adjusts armour by the configured amount minus 200. For
  /// example, 300 adds 100.
  /// </summary>
  static void AfterArmour(CharacterBody __instance) {
   if(!IsChef(__instance)||!__instance.HasBuff(RoR2.RoR2Content.Buffs.ArmorBoost))return;
   var state=__instance.GetComponents<RoR2.EntityStateMachine>().Select(m=>m.state).FirstOrDefault(s=>BaseIndex(s)==6);var p=ForState(state); if(p!=null)Write(__instance,"armor",__instance.armor+F(p,"Armour Boost While Active")-200);
  }
  /// <summary>
  /// Matches on the same non-negative catalog index, or on the instance being named after the
  /// prefab plus "(Clone)".
  /// </summary>
  static bool Match(GameObject original,ProjectileController instance) {
   if(!original||!instance)return false;var c=original.GetComponent<ProjectileController>();
   return c&&c.catalogIndex>=0&&c.catalogIndex==instance.catalogIndex||instance.gameObject.name==original.name+"(Clone)";
  }
  static bool Matches(Profile p,ProjectileController instance)=>Match(p.Projectile,instance)||p.Pools.Any(obj=>Match(obj,instance))||p.Globs.Any(obj=>Match(obj,instance));
  static bool Matches(Profile p,GameObject source)=>p.Projectile==source||p.Pools.Contains(source)||p.Globs.Contains(source);
  /// <summary>
  /// Resolution order: an existing Shot tag, then the active state's profile when its prefabs
  /// match, then oil pools by their isBoosted flag (9 or 8), then any matching profile. The result
  /// is null when the owner is not CHEF.
  /// </summary>
  static Profile ProjectileProfile(ProjectileController pc) {
   if(!pc||!pc.owner||!IsChef(pc.owner.GetComponent<CharacterBody>()))return null;
   var shot=pc.GetComponent<Shot>();if(shot&&shot.Profile!=null)return shot.Profile;
   var p=ForState(activeState);if(p!=null&&Matches(p,pc))return p;
   var oil=Component(pc.gameObject,"OilController");if(oil&&profiles.TryGetValue((bool)(Read(oil,"isBoosted")??false)?9:8,out Profile oilProfile)&&Matches(oilProfile,pc))return oilProfile;
   return profiles.Values.FirstOrDefault(profile=>Matches(profile,pc));
  }
  /// <summary>
  /// Prefix on projectile firing. It uses the active state's profile when the prefab matches,
  /// otherwise a profile whose main projectile is this prefab.
  /// </summary>
  static void BeforeProjectile(ref RoR2.Projectile.FireProjectileInfo fireProjectileInfo) {
   if(!fireProjectileInfo.owner||!IsChef(fireProjectileInfo.owner.GetComponent<CharacterBody>()))return;
   var source=fireProjectileInfo.projectilePrefab;var p=ForState(activeState);if(p==null||!Matches(p,source))p=profiles.Values.FirstOrDefault(v=>v.Projectile&&v.Projectile==source);if(p==null)return;
   var body=fireProjectileInfo.owner.GetComponent<CharacterBody>();int i=p.Index;
   // Damage is overridden from config for the listed indices. Boosted Sear's projectile uses
   // fireball damage and Boosted Roll's uses spinning blade damage.
   if(i<=1||i==4||i==5||i==10)fireProjectileInfo.damage=body.damage*ConfigManager.Get(p.Skill.Damage)/100;if(i==3)fireProjectileInfo.damage=body.damage*FireballDamage(p)/100;if(i==7)fireProjectileInfo.damage=body.damage*F(p,"Spinning Blade Damage (%)")/100;
   // Cleaver speed scales speedOverride by the ratio of configured to vanilla speed, so 150
   // against 110 multiplies it by about 1.36. Other projectiles go through LaunchSpeed.
   if(p.Skill.ProjectileSpeed!=null){if(i<=1){float vanilla=Number(Component(p.Projectile,"RoR2.Projectile.CleaverProjectile"),"maxTravelDistance",55f)*2f;fireProjectileInfo.speedOverride*=ConfigManager.Get(p.Skill.ProjectileSpeed)/Math.Max(.001f,vanilla);}
    else fireProjectileInfo.speedOverride=p.Skill.LaunchSpeed(fireProjectileInfo.speedOverride);}
  }
  /// <summary>
  /// Runs on Start and, when present, on the initialisation dispatch; created is true only on the
  /// first run.
  /// </summary>
  static void AfterProjectile(ProjectileController __instance) {
   var p=ProjectileProfile(__instance);if(p==null)return;
   var shot=__instance.GetComponent<Shot>()??__instance.gameObject.AddComponent<Shot>();bool created=shot.Profile==null;
   shot.Profile=p;shot.Origin=__instance.owner.transform.position;shot.Pool=Component(__instance.gameObject,"OilController");
   // For non-pool projectiles the controller proc becomes the configured proc and each overlap
   // multiplier is set to 1, so the configured value is the effective proc.
   if(!shot.Pool){__instance.procCoefficient=ConfigManager.Get(p.Skill.Proc);foreach(var overlap in __instance.GetComponents<ProjectileOverlapAttack>())overlap.overlapProcCoefficient=1;}
   if(p.Skill.Radius!=null&&__instance.TryGetComponent<ProjectileImpactExplosion>(out var explosion)){explosion.blastRadius=ConfigManager.Get(p.Skill.Radius);explosion.falloffModel=Area(ConfigManager.Get(p.Skill.Area));}
   // Pools carry their proc on the damage zone, so the controller proc is 1, and a lifetime of -1
   // becomes infinite. On the first run the pool joins its owner's list after dead entries are
   // removed. On the server, the oldest pools are destroyed until the count is at most the cap;
   // with a cap of 2, a third pool destroys the first.
   if(shot.Pool&&(p.Index==8||p.Index==9)){__instance.procCoefficient=1;var oil=Component(__instance.gameObject,"OilController");float life=F(p,"AOE Duration");Write(oil,"lifetime",life<0?float.PositiveInfinity:life);var dot=__instance.GetComponent<ProjectileDotZone>();if(dot){dot.lifetime=life<0?float.PositiveInfinity:life;Write(dot,"overlapProcCoefficient",F(p,"Oil Pool Ignite Proc Coefficient"));}if(created){shot.BornOrder=++order;var pool=pools.GetOrCreateValue(__instance.owner.GetComponent<CharacterBody>());pool.RemoveAll(s=>!s);pool.Add(shot);int max=I(p,"Max Instances Of AOE");if(UnityEngine.Networking.NetworkServer.active&&max>=0)while(pool.Count>max){UnityEngine.Object.Destroy(pool[0].gameObject);pool.RemoveAt(0);}}}
  }
  /// <summary>
  /// Reapplies the controller proc of 1 and the configured ignite proc to the damage zone once
  /// IgniteOil has run.
  /// </summary>
  static void AfterIgnite(Component __instance) {
   var pool=__instance.GetComponent<ProjectileController>();var p=ProjectileProfile(pool);if(p==null||p.Index!=8&&p.Index!=9)return;pool.procCoefficient=1;Write(Component(__instance.gameObject,"RoR2.Projectile.ProjectileDotZone"),"overlapProcCoefficient",F(p,"Oil Pool Ignite Proc Coefficient"));
  }
  /// <summary>
  /// Calls UpdateAttackValues when the overlap type has it, so changed coefficients reach its
  /// attack.
  /// </summary>
  static void RefreshOverlap(ProjectileOverlapAttack overlap)=>(overlap?ReflectionTools.Method(overlap.GetType(),"UpdateAttackValues",Type.EmptyTypes):null)?.Invoke(overlap,null);
  /// <summary>
  /// The charged multiplier is charged damage divided by suspended damage, so 80 / 40 = 2. It is
  /// skipped when suspended damage is 0.
  /// </summary>
  static void AfterCleaverStart(Component __instance) {
   var controller=__instance.GetComponent<ProjectileController>();var p=ProjectileProfile(controller);if(p?.Index!=0)return;
   Write(__instance,"holdChargeTime",F(p,"Suspended Charged Time"));
   float suspended=F(p,"Suspended Damage (%)");if(suspended>0)Write(__instance,"chargedDamageCoefficient",F(p,"Charged Damage (%)")/suspended);
   if(Read(__instance,"IdleOverlapAttack") is ProjectileOverlapAttack overlap)
   {
    overlap.resetInterval=F(p,"Suspended Interval");if(B(p,"Fix Suspended Bug"))
    {
     // The idle overlap's coefficient is relative to impact damage, so 40% over 250% gives 0.16.
     // Proc is divided by the controller proc so their product equals the configured value; both
     // divisors are clamped above zero.
     overlap.damageCoefficient=suspended/Math.Max(.0001f,ConfigManager.Get(p.Skill.Damage));
     overlap.overlapProcCoefficient=F(p,"Suspended Proc Coefficient")/Math.Max(.0001f,controller.procCoefficient);
     if(Read(overlap,"attack")!=null)RefreshOverlap(overlap);
    }
   }
  }
  /// <summary>
  /// When the cleaver charges, every overlap's proc multiplier is set so that multiplied by the
  /// controller proc it gives the charged proc.
  /// </summary>
  static void AfterCleaverCharge(Component __instance) {
   var p=ProjectileProfile(__instance.GetComponent<ProjectileController>());if(p?.Index!=0)return;
   foreach(var overlap in __instance.GetComponents<ProjectileOverlapAttack>()){overlap.overlapProcCoefficient=F(p,"Charged Proc Coefficient")/Math.Max(.0001f,__instance.GetComponent<ProjectileController>().procCoefficient);if(Read(overlap,"attack")!=null)RefreshOverlap(overlap);}
  }
  static Shot OverlapShot(OverlapAttack attack)=>attack.inflictor?attack.inflictor.GetComponentInParent<Shot>():null;
  /// <summary>
  /// For a cleaver's idle overlap, __state carries the shot so AfterOverlap can record the first
  /// hit. Damage switches to suspended or charged only when the toggle is on or a hit already
  /// landed, so with the toggle off the first idle hit keeps its original damage. The cleaver's
  /// other overlaps use the charged or base proc. Pools use the ignite proc. Untagged overlaps
  /// fired by the active state's body use the skill proc.
  /// </summary>
  static void BeforeOverlap(OverlapAttack __instance,out Shot __state) {
   __state=null;var shot=OverlapShot(__instance);
   if(shot){var p=shot.Profile;
    // Charged state and the idle overlap are read from the cleaver each time, so a cleaver
    // charging between hits switches values at once.
    if(p.Index==0){var b=Component(shot.gameObject,"RoR2.Projectile.CleaverProjectile");bool charged=(bool)(Read(b,"charged")??false);var overlap=Read(b,"IdleOverlapAttack");
     if(Read(overlap,"attack")==__instance){__state=shot;if(B(p,"Fix Suspended Bug")||shot.IdleHit)__instance.damage=__instance.attacker.GetComponent<CharacterBody>().damage*F(p,charged?"Charged Damage (%)":"Suspended Damage (%)")/100;__instance.procCoefficient=F(p,charged?"Charged Proc Coefficient":"Suspended Proc Coefficient");}
     else __instance.procCoefficient=charged?F(p,"Charged Proc Coefficient"):ConfigManager.Get(p.Skill.Proc);}
    else if((shot.Pool&&(p.Index==8||p.Index==9)))
     __instance.procCoefficient=F(p,"Oil Pool Ignite Proc Coefficient");
    else __instance.procCoefficient=ConfigManager.Get(p.Skill.Proc);}
   else{var p=ForState(activeState);if(p!=null&&IsChef(Body(activeState))&&__instance.attacker==Body(activeState).gameObject)__instance.procCoefficient=ConfigManager.Get(p.Skill.Proc);}
  }
  /// <summary>
  /// Runs after the overlap fires. IdleHit is set only when the idle overlap fired and reported a
  /// hit.
  /// </summary>
  static void AfterOverlap(Shot __state,bool __result) {if(__state&&__result)__state.IdleHit=true;}
  /// <summary>
  /// Applies only to Sear and Boosted Sear bullets fired by the active state's own body.
  /// </summary>
  static void BeforeBullet(BulletAttack __instance) {var p=ForState(activeState);var body=Body(activeState);
   if(p==null||!IsChef(body)||__instance.owner!=body.gameObject||(p.Index!=2&&p.Index!=3))return;
   __instance.damage=body.damage*ConfigManager.Get(p.Skill.Damage)/100f;__instance.procCoefficient=ConfigManager.Get(p.Skill.Proc);
   __instance.falloffModel=BulletFalloff(ConfigManager.Get(p.Skill.Falloff));
  }
  /// <summary>
  /// Every blast by the active state's body gets the skill's proc and area falloff; only Yes CHEF
  /// also has its base damage replaced.
  /// </summary>
  static void BeforeBlast(BlastAttack __instance) {var p=ForState(activeState);var body=Body(activeState);
   if(p==null||!IsChef(body)||__instance.attacker!=body.gameObject)return;
   __instance.procCoefficient=ConfigManager.Get(p.Skill.Proc);if(p.Skill.Area!=null)__instance.falloffModel=Area(ConfigManager.Get(p.Skill.Area));
   if(p.Index==11)__instance.baseDamage=body.damage*ConfigManager.Get(p.Skill.Damage)/100f;
  }
  static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff v)
  {
   // Any unlisted value gives None.
   switch(v){case SurvivorSettings.AreaFalloff.Linear:return BlastAttack.FalloffModel.Linear;case SurvivorSettings.AreaFalloff.HalfLinear:return BlastAttack.FalloffModel.HalfLinear;case SurvivorSettings.AreaFalloff.QuarterLinear:return BlastAttack.FalloffModel.QuarterLinear;case SurvivorSettings.AreaFalloff.SweetSpot:return BlastAttack.FalloffModel.SweetSpot;}
   return BlastAttack.FalloffModel.None;
  }
  static BulletAttack.FalloffModel BulletFalloff(SurvivorSettings.BulletFalloff v)
  {
   switch(v){case SurvivorSettings.BulletFalloff.Default:return BulletAttack.FalloffModel.DefaultBullet;case SurvivorSettings.BulletFalloff.Buckshot:return BulletAttack.FalloffModel.Buckshot;}
   return BulletAttack.FalloffModel.None;
  }
  /// <summary>
  /// Distance falloff from the tag's recorded origin, applied to tagged projectiles except pools.
  /// </summary>
  static void BeforeDamage(HealthComponent __instance,DamageInfo damageInfo) {
   var shot=damageInfo.inflictor?damageInfo.inflictor.GetComponentInParent<Shot>():null;
   if(shot&&shot.Profile.Skill.Falloff!=null&&!shot.Pool)
   {float distance=Vector3.Distance(shot.Origin,damageInfo.position);var v=ConfigManager.Get(shot.Profile.Skill.Falloff);
    // Default: full damage to 25 m, then linear down to 50% at 60 m; at 42.5 m damage is 75%.
    if(v==SurvivorSettings.BulletFalloff.Default)damageInfo.damage*=Mathf.Lerp(1f,.5f,Mathf.InverseLerp(25f,60f,distance));
    // Buckshot: full damage to 7 m, then linear down to 25% at 25 m.
    if(v==SurvivorSettings.BulletFalloff.Buckshot)damageInfo.damage*=Mathf.Lerp(1f,.25f,Mathf.InverseLerp(7f,25f,distance));
   }
  }
  /// <summary>
  /// Returning false skips the throw. Recalls always proceed. Otherwise the primary needs full
  /// stock under RequireAll, or the definition's requiredStock.
  /// </summary>
  static bool BeforeCleaverThrow(EntityState __instance) {
   var p=ForState(__instance);var body=Body(__instance);if(p?.Index!=0||!IsChef(body)||(bool)(Read(__instance,"isRecall")??false))return true;
   var skill=body.GetComponent<RoR2.SkillLocator>().primary;int required=p.Skill.RequireAll?skill.maxStock:p.Skill.Definition.requiredStock;
   return skill.stock>=required;
  }
  /// <summary>
  /// Replaces the amount deducted from the primary while a Dice state is active: all current stock
  /// under ConsumeAll, otherwise the definition's stockToConsume.
  /// </summary>
  static void BeforeDiceDeduct(GenericSkill __instance,ref int __0) {
   var p=ForState(activeState);if(p?.Index!=0||!IsChef(__instance.characterBody)||__instance!=__instance.characterBody.GetComponent<RoR2.SkillLocator>().primary)return;
   __0=p.Skill.ConsumeAll?__instance.stock:p.Skill.Definition.stockToConsume;
  }
  /// <summary>
  /// Temporarily sets stockToConsume to 0 for Dice, whose deduction happens in BeforeDiceDeduct, or
  /// to the slot's whole stock under ConsumeAll. __state is null when nothing was changed.
  /// </summary>
  static void BeforePayment(SkillDef __instance,GenericSkill skillSlot,out Payment __state) {
   __state=null;if(!IsChef(skillSlot.characterBody)||!definitions.TryGetValue(__instance,out var p))return;
   if(p.Index==0||p.Skill.ConsumeAll){__state=new Payment{Cost=__instance.stockToConsume};__instance.stockToConsume=p.Index==0?0:skillSlot.stock;}
  }
  /// <summary>
  /// Finalizer, so the saved cost is restored even when OnExecute throws.
  /// </summary>
  static Exception AfterPayment(SkillDef __instance,Payment __state,Exception __exception){if(__state!=null)__instance.stockToConsume=__state.Cost;return __exception;}
  /// <summary>
  /// Under RechargeAll a single recharge refills the slot to maxStock.
  /// </summary>
  static void AfterRecharge(SkillDef __instance,GenericSkill skillSlot,ref int __result) {if(IsChef(skillSlot.characterBody)&&definitions.TryGetValue(__instance,out var p)&&p.Skill.RechargeAll)__result=skillSlot.maxStock;}
  /// <summary>
  /// Under RequireAll the skill cannot run unless stock is full.
  /// </summary>
  static void AfterRequired(SkillDef __instance,GenericSkill skillSlot,ref bool __result) {if(IsChef(skillSlot.characterBody)&&definitions.TryGetValue(__instance,out var p)&&p.Skill.RequireAll&&skillSlot.stock<skillSlot.maxStock)__result=false;}
  /// <summary>
  /// Under CooldownAfterDuration recharge time is frozen while any of the body's state machines
  /// runs a state belonging to this profile, so the cooldown starts only when the state ends.
  /// </summary>
  static void BeforeSkillTick(SkillDef __instance,GenericSkill skillSlot,ref float deltaTime) {if(IsChef(skillSlot.characterBody)&&definitions.TryGetValue(__instance,out var p)&&p.Skill.CooldownAfterDuration&&skillSlot.characterBody.GetComponents<RoR2.EntityStateMachine>().Any(m=>ForState(m.state)==p))deltaTime=0;}
  static string Percent(float value)=>SurvivorSettings.Number(value)+"%";
  static string Damage(float value)=>SurvivorSettings.Damage(SurvivorSettings.Number(value)+"% damage");
  /// <summary>
  /// Built each time it is shown, so it follows config changes.
  /// </summary>
  static string PassiveDescription()=>"Killing enemies with at least "+SurvivorSettings.Utility(ConfigManager.Get(mealDebuffs).ToString())+" unique cooking debuffs drops a meal. Each unique cooking debuff adds <style=cIsHealing>"+SurvivorSettings.Number(ConfigManager.Get(mealFraction))+"% maximum health and "+SurvivorSettings.Number(ConfigManager.Get(mealFlat))+" health</style> to its healing and increases pickup range.";
  /// <summary>
  /// Built from current config at display time. Each case prefixes the agile text and shows the
  /// configured values its skill uses.
  /// </summary>
  static string Description(Profile p) {
   string agile=p.Skill.AgileText; float d=ConfigManager.Get(p.Skill.Damage);
   switch(p.Index){case 0:return agile+"Throw a cleaver for "+Damage(d)+". Suspend it to deal "+SurvivorSettings.DamageText(F(p,"Suspended Damage (%)"),F(p,"Suspended Interval"))+". A suspended cleaver charges after "+SurvivorSettings.Utility(SurvivorSettings.Number(F(p,"Suspended Charged Time"))+" seconds")+", dealing "+SurvivorSettings.DamageText(F(p,"Charged Damage (%)"),F(p,"Suspended Interval"))+". Recall your cleavers to strike enemies again.";
    case 1:return agile+"Throw a barrage of enhanced cleavers for "+Damage(d)+" each. They return to CHEF automatically.";
    case 2:return agile+"Sear enemies in front of you for "+SurvivorSettings.DamageText(d,ConfigManager.Get(p.Skill.Interval))+", <style=cIsDamage>igniting</style> them.";
    case 3:return agile+"Launch "+SurvivorSettings.Utility(I(p,"Number Of Fireballs").ToString())+" fireballs for "+Damage(FireballDamage(p))+" each, then sear enemies for "+SurvivorSettings.DamageText(d,ConfigManager.Get(p.Skill.Interval))+", <style=cIsDamage>igniting</style> them.";
    case 4:return agile+"Fire "+SurvivorSettings.Utility(I(p,"Number Of Ice Cubes").ToString())+" ice cubes for "+Damage(d)+" each, inflicting <style=cIsUtility>Frost</style>. Oiled enemies are <style=cIsUtility>Frozen</style>.";
    case 5:return agile+"Launch a massive ice cube for "+Damage(d)+", <style=cIsUtility>freezing</style> enemies.";
    case 6:case 7:return agile+"Charge up and roll forward for "+Damage(d)+". Each charge level adds "+Damage(F(p,"Extra Damage Per Charge Level (%)"))+" and "+SurvivorSettings.Utility(SurvivorSettings.Number(F(p,"Extra Duration Per Charge Level"))+" seconds")+" of rolling."+(p.Index==7?" Surround yourself with spinning blades for "+Damage(F(p,"Spinning Blade Damage (%)"))+" per hit.":"");
    case 8:case 9:return agile+"Launch forward, leaving oil behind and dealing "+Damage(d)+" on landing. Reactivate up to "+SurvivorSettings.Utility(I(p,"Maximum Reactivations").ToString())+" times."+(p.Index==9?" Leave enhanced oil that burns or freezes enemies.":" Ignite oil with Sear to burn enemies.");
    case 10:return agile+"Fire "+SurvivorSettings.Utility(I(p,"Number Of Oil Globs").ToString())+" oil globs for "+Damage(d)+" each, <style=cIsUtility>Weakening</style> and coating enemies in oil.";
    default:return agile+"Unleash a blast for "+Damage(d)+" and <style=cIsUtility>enhance your next skill</style> with Yes, CHEF!";}
  }
  /// <summary>
  /// Adds a line only for entries this profile bound. Each line starts with a newline, so an empty
  /// result adds nothing.
  /// </summary>
  static string Extra(Profile p) {
   string s="";if(p.Skill.ProjectileSpeed!=null)s+="\nProjectile Speed: "+SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get(p.Skill.ProjectileSpeed))+"m/s");
   if(p.Skill.Radius!=null)s+="\nRadius: "+SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get(p.Skill.Radius))+"m");
   if(p.Skill.Duration!=null)s+="\nDuration: "+SurvivorSettings.Utility(SurvivorSettings.Number(ConfigManager.Get(p.Skill.Duration))+"s");
   if(p.Index==0)s+="\nSuspended Proc Coefficient: "+SurvivorSettings.Utility(SurvivorSettings.Number(F(p,"Suspended Proc Coefficient")))+"\nCharged Proc Coefficient: "+SurvivorSettings.Utility(SurvivorSettings.Number(F(p,"Charged Proc Coefficient")));
   if(p.Index==6||p.Index==7)s+="\nCharge Time: "+SurvivorSettings.Utility(SurvivorSettings.Number(F(p,"Charge Time"))+"s")+"\nArmour: "+SurvivorSettings.Utility(SurvivorSettings.Number(F(p,"Armour Boost While Active")));
   if(p.Index==8||p.Index==9)s+="\nHigh Launch Globs: "+SurvivorSettings.Utility(I(p,"Dropped Oil Globs At Full High Launch").ToString())+"\nExtra Globs Per 100% Movement Speed: "+SurvivorSettings.Utility(SurvivorSettings.Number(F(p,"Additional Globs Per 100% Movement Speed")))+"\nBurning Oil Proc Coefficient: "+SurvivorSettings.Utility(SurvivorSettings.Number(F(p,"Oil Pool Ignite Proc Coefficient")));
   return s;
  }
 }
}
