/*
 * Reworks the Operator survivor's seven skills with Harmony patches driven by config entries. Init
 * binds the startup toggles and defers loading until the game has loaded. Load then finds the body
 * prefab and matches each enabled skill to a SkillDef. For each match it builds a Profile of
 * config entries and native numbers read from sample states and prefabs. Install patches the state
 * methods and the bullet, blast, projectile, shield and nano-bug methods. Apply writes settings
 * onto the skill definitions and runs again whenever settings change. At runtime BeforeState and
 * AfterState wrap every hooked state method and track the running state in a thread-static field,
 * which the combat prefixes read to find the Profile to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using Config;
using UnityEngine;
using UnityEngine.AddressableAssets;
using EntityStates.DroneTech;
namespace Tweaks.Survivors
{
    internal static class Operator
    {
        private const string Root="Survivors - 17 Operator";
        private const string StatsRoot="Survivor-Stats - 17 Operator";
        /// <summary>
        /// The order of these display names sets Profile.Index. Index 0 is the primary, 1 and 2 are
        /// the drone commands, 3 the leap, 4 the shield, 5 the nano-bug core and 6 the amp core.
        /// </summary>
        private static readonly string[] Names=new[]{"H3-11 OCR Custom","Admin-Override","CMD-SWARM","Ascent Protocol","Firewall","Ejection Core","Amp Core"};
        /// <summary>
        /// Parallel to Names by index. These are state type names under EntityStates.DroneTech,
        /// used to find each skill's SkillDef and to map a running state back to its Profile.
        /// </summary>
        private static readonly string[] StateNames=new[]{"Weapon.FireNanoPistol","Weapon.Activate","Weapon.Paint.Paint","DroneLeap","Weapon.ShieldFormation","Weapon.ThrowDroneBall","Weapon.ThrowDroneBallShootable"};
        /// <summary>
        /// enabled gates the whole feature at startup, while statsEnabled separately gates the body
        /// stat changes.
        /// </summary>
        private static ConfigEntry<bool> enabled,statsEnabled;
        private static CharacterBody prefab;
        /// <summary>
        /// Keyed by Profile.Index. Only skills that loaded successfully have an entry, so checks
        /// such as ContainsKey(4) decide which patches are installed.
        /// </summary>
        private static readonly Dictionary<int,Profile> profiles=new Dictionary<int,Profile>();
        /// <summary>
        /// Lets code that only has a SkillDef, such as a skill slot or a drone leader's secondary,
        /// find the matching Profile.
        /// </summary>
        private static readonly Dictionary<SkillDef,Profile> definitions=new Dictionary<SkillDef,Profile>();
        private static SurvivorSettings.Stats stats;
        /// <summary>
        /// Remembers every method already given the state wrappers, so that types hooked for
        /// several profiles are patched once. Examples are ThrowDroneBall for both cores and shared
        /// command base classes.
        /// </summary>
        private static readonly HashSet<MethodBase> hooks=new HashSet<MethodBase>();
        private static Harmony harmony;
        /// <summary>
        /// One per-skill toggle, filled in Init at the same index as Names.
        /// </summary>
        private static readonly ConfigEntry<bool>[] switches=new ConfigEntry<bool>[7];
        /// <summary>
        /// The state whose hooked method is running on this thread, or null when that state maps to
        /// no profile. BeforeState saves the previous value and AfterState restores it, so nested
        /// state calls unwind correctly.
        /// </summary>
        [ThreadStatic]private static EntityState active;
        /// <summary>
        /// Resolves a type by full name from the game assembly and returns null when the name is
        /// not found, which callers such as Hook and Sample tolerate.
        /// </summary>
        private static Type GameType(string name)=>typeof(EntityState).Assembly.GetType(name);
        private static Type State(string name)=>GameType("EntityStates.DroneTech."+name);
        /// <summary>
        /// Looks a member up by walking from the runtime type through each base class with
        /// DeclaredOnly, which also finds private members declared on base classes. A field wins
        /// over a property at the same level. A property with no getter is skipped, and a null
        /// object or a missing member yields null.
        /// </summary>
        private static object Read(object obj,string name)
        {
            if(obj==null)return null;
            for(var type=obj.GetType();type!=null;type=type.BaseType)
            {
                var field=type.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly);
                if(field!=null)return field.GetValue(obj);
                var prop=type.GetProperty(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly);
                if(prop?.GetGetMethod(true)!=null)return prop.GetValue(obj,null);
            }
            return null;
        }
        /// <summary>
        /// Converts a field value to the field's type with the invariant culture, so a float or int
        /// can be written into whatever numeric type the field has. The property fallback passes
        /// the value unconverted. A null object does nothing.
        /// </summary>
        private static void Write(object obj,string name,object value)
        {
            if(obj==null)return;
            var field=RaldaLio.ReflectionTools.Field(obj.GetType(),name);
            if(field!=null){field.SetValue(obj,Convert.ChangeType(value,field.FieldType,CultureInfo.InvariantCulture));return;}
            RaldaLio.ReflectionTools.Property(obj.GetType(),name)?.GetSetMethod(true)?.Invoke(obj,new[]{value});
        }
        /// <summary>
        /// Returns the fallback when the member is missing or not IConvertible. For example,
        /// reading damageCoefficient from a state without that field gives 1 by default.
        /// </summary>
        private static float Number(object obj,string name,float fallback=0)
        {
            var value=Read(obj,name) as IConvertible;
            return value!=null?Convert.ToSingle(value,CultureInfo.InvariantCulture):fallback;
        }
        /// <summary>
        /// Accepts either a GameObject or any object exposing a gameObject member, such as a
        /// component.
        /// </summary>
        private static GameObject Asset(object obj)=>obj as GameObject??Read(obj,"gameObject") as GameObject;
        private static CharacterBody Body(EntityState state)=>state?.outer?state.outer.GetComponent<CharacterBody>():null;
        /// <summary>
        /// False when either body is missing, using Unity's object truthiness. Otherwise bodies
        /// match on bodyIndex, so any Operator instance counts, not just the prefab.
        /// </summary>
        private static bool IsOperator(CharacterBody body)=>body && prefab && body.bodyIndex==prefab.bodyIndex;
        /// <summary>
        /// Command states run on drones, so the Operator is found as the drone's leader, first from
        /// the state itself and then from the drone's DroneCommandReceiver. The leader's equipped
        /// secondary then decides which command profile, if any, applies.
        /// </summary>
        private static Profile CommandProfile(EntityState state)
        {
            var leader=Read(state,"leaderBody") as CharacterBody;
            if(!leader)
            {
                var body=Body(state);var receiverType=GameType("RoR2.DroneCommandReceiver");
                var receiver=body&&receiverType!=null?body.GetComponent(receiverType):null;
                leader=Read(receiver,"leaderBody") as CharacterBody;
            }
            if(!IsOperator(leader))return null;
            var p=Definition(leader.GetComponent<SkillLocator>()?.secondary?.skillDef);
            if(p==null||p.Index!=1&&p.Index!=2)return null;
            // CommandHeadbutt maps only to profile 2 and every other command state only to profile
            // 1. For example, a headbutt while the leader has the profile-1 secondary equipped
            // gets null, so no changes apply.
            return state.GetType().Name=="CommandHeadbutt"?(p.Index==2?p:null):(p.Index==1?p:null);
        }
        /// <summary>
        /// Command states are checked first because their body is a drone, not the Operator. All
        /// other states must belong to an Operator body before their type name is mapped to a
        /// profile index.
        /// </summary>
        private static Profile ForState(EntityState state)
        {
            if(state==null)return null;
            if((state.GetType().Namespace??"")=="EntityStates.Drone.Command")return CommandProfile(state);
            if(!IsOperator(Body(state)))return null;
            var name=state.GetType().FullName;
            // Every Paint sub-state maps to 2, FireShield to 4, and the carry and repeat states to
            // 3. Any other name takes its position in StateNames, and -1 for an unlisted name has
            // no profile, so null is returned.
            var index=name.StartsWith("EntityStates.DroneTech.Weapon.Paint.",StringComparison.Ordinal)?2:name=="EntityStates.DroneTech.Weapon.FireShield"?4:name=="EntityStates.DroneTech.DroneCarry"||name=="EntityStates.DroneTech.DroneCarryRepeat"||name=="EntityStates.DroneTech.DroneLeapRepeat"?3:Array.FindIndex(StateNames,n=>"EntityStates.DroneTech."+n==name);
            return profiles.TryGetValue(index,out var p)?p:null;
        }
        /// <summary>
        /// Every toggle is bound even when the feature is off, so all entries appear in the config
        /// file. Loading is only scheduled when the main toggle is on.
        /// </summary>
        internal static void Init()
        {
            SurvivorSettings.BindGeneral();
            enabled=ConfigManager.BindStartupBool(Root,"Changes Enabled",true,"Enable Operator changes. Restart to apply. Vanilla: False.");
            statsEnabled=ConfigManager.BindStartupBool(StatsRoot,"Changes Enabled",true,"Enable Operator stat changes. Restart to apply. Vanilla: False.");
            for(var i=0;i<Names.Length;i++)switches[i]=ConfigManager.BindStartupBool("Survivors - 17 Operator - "+Names[i],"Changes Enabled",true,"Enable "+Names[i]+" changes. Restart to apply. Vanilla: False.");
            if(enabled.Value)RoR2.RoR2Application.onLoad+=Load;
        }
        /// <summary>
        /// Runs from RoR2Application.onLoad, after the body, skill and projectile catalogs exist.
        /// </summary>
        private static void Load()
        {
            try
            {
                prefab=BodyCatalog.FindBodyPrefab("DroneTechBody")?.GetComponent<CharacterBody>();
                // Thrown to reach the outer catch, which logs a warning and leaves every skill
                // unchanged.
                if(!prefab)throw new InvalidOperationException("Operator body was not found.");
                harmony=new Harmony("quameTia.sybeVia.Survivors.Operator");
                if(statsEnabled.Value)stats=new SurvivorSettings.Stats(StatsRoot,prefab);
                // Collects every variant SkillDef from all skill families on the body,
                // deduplicated, as the first place to look for a match.
                var bodySkills=prefab.GetComponents<GenericSkill>().Where(g=>g.skillFamily).SelectMany(g=>g.skillFamily.variants.Select(v=>v.skillDef)).Where(d=>d).Distinct().ToArray();
                for(var i=0;i<Names.Length;i++)
                {
                    if(!switches[i].Value)continue;
                    // The per-skill try lets one skill fail to bind, for example when a sample
                    // state lacks a needed asset, while the others still load.
                    try
                    {
                        var type=State(StateNames[i]);
                        // Matches by activation state type first. The fallback compares normalised
                        // localised names across all skills, e.g. "H3-11 OCR Custom" becomes
                        // "h311ocrcustom".
                        var def=bodySkills.FirstOrDefault(d=>d.activationState.stateType==type)??SkillCatalog.allSkillDefs.FirstOrDefault(d=>d && NormalName(Language.GetString(d.skillNameToken))==NormalName(Names[i]));
                        if(!def){RaldaLio.Log.Warning("Operator skill unavailable: "+Names[i]);continue;}
                        var p=new Profile{Index=i,NativeText=Language.GetString(def.skillDescriptionToken),Skill=new SurvivorSettings.Skill("Survivors - 17 Operator - "+Names[i],def,def.activationState.stateType,switches[i])};
                        Bind(p);
                        // Marked loaded only after Bind has finished without throwing.
                        p.Skill.Loaded=true;
                        profiles[i]=p;
                        definitions[def]=p;
                        // The description is built on demand from the current config rather than
                        // stored once.
                        SurvivorSettings.SetDescription(p.Skill,def.skillDescriptionToken,()=>Description(p));
                        // Registers extra stat lines, with a proc multiplier of 1 when the skill
                        // has no proc entry.
                        ModCompatibility.LookingGlassSkillStats.Register(def,()=>Extra(p),()=>p.Skill.Proc==null?1:Config.ConfigManager.Get(p.Skill.Proc));
                    }
                    catch(Exception e){RaldaLio.Log.Warning("Operator "+Names[i]+" changes could not be loaded: "+e);}
                }
                // Install runs once. Apply runs now and again on every effective settings change,
                // so definition edits follow config changes without a restart.
                Install();
                Apply();
                ConfigManager.EffectiveSettingsChanged+=Apply;
            }
            catch(Exception e){RaldaLio.Log.Warning("Operator changes could not be loaded: "+e);}            
        }
        /// <summary>
        /// Removes every non-alphanumeric character and lower-cases the rest, so spacing and
        /// punctuation differences in localised names don't block a match.
        /// </summary>
        private static string NormalName(string text)=>Regex.Replace(text??"","[^A-Za-z0-9]","").ToLowerInvariant();
        /// <summary>
        /// Builds a throwaway state instance whose default field values serve as the vanilla
        /// numbers.
        /// </summary>
        private static object Sample(Type type)=>type==null?null:EntityStateCatalog.InstantiateState(type);
        /// <summary>
        /// The key must have been bound for this profile by Bind. The dictionary indexer throws for
        /// any other key.
        /// </summary>
        private static float F(Profile p,string key)=>Config.ConfigManager.Get(p.Values[key]);
        private static void Float(Profile p,string key,float value,float vanilla,string text,float minimum=0)=>p.Values[key]=SurvivorSettings.Float(p.Skill.Section,key,value,vanilla,text,minimum);
        /// <summary>
        /// Reads native values from sample states and prefabs and registers each skill's config
        /// entries, branching on Profile.Index. Several branches throw when a needed asset is
        /// missing, which the per-skill catch in Load turns into a skipped skill.
        /// </summary>
        private static void Bind(Profile p)
        {
            var i=p.Index;SurvivorSettings.Skill skill=p.Skill;
            object sample=skill.Sample;
            skill.Bind(null,null,i==1||i==3||i==5||i==6?true:(bool?)null);
            // Firewall's activation state is ShieldFormation, but its damage and projectile fields
            // sit on FireShield, so that state is sampled instead.
            object weapon=i==4?Sample(State("Weapon.FireShield")):sample;
            // Command damage is configured relative to the drone's own command damage, so their
            // baseline is a flat 100%.
            p.NativeDamage=(i==1||i==2?100:Number(weapon,"damageCoefficient",1)*100);
            // Falls back to the base damage when there is no maxDamageCoefficient. For example, a
            // damageCoefficient of 2 and no maximum gives NativeDamage 200 and NativeMax 200.
            p.NativeMax=Number(weapon,"maxDamageCoefficient",p.NativeDamage/100)*100;
            if(i==0)skill.Falloff=ConfigManager.Bind(skill.Section,"Damage Falloff",SurvivorSettings.BulletFalloff.Default,"Damage falloff with distance. Fully charged shots have no falloff. Vanilla: Default.");
            // The leap skill gets no damage or proc entries.
            if(i!=3)
            {
                var prefab=Asset(Read(weapon,"projectilePrefab"));
                // The proc coefficient comes from the projectile's ProjectileController when the
                // state fires a projectile, otherwise from the state, with a default of 1.
                var proc=prefab?Number(prefab.GetComponent<ProjectileController>(),"procCoefficient",1):Number(weapon,"procCoefficient",1);
                // The shield's proc value is taken from its projectile100 prefab when that exists,
                // replacing the value read above.
                if(i==4){var p100=Asset(Read(weapon,"projectile100"));if(p100)proc=Number(p100.GetComponent<ProjectileController>(),"procCoefficient",1);}
                // Commands get multipliers on the drone's values instead of absolute damage and
                // proc values.
                if(i==1||i==2)
                {
                    skill.Damage=SurvivorSettings.Float(skill.Section,"Damage (%)",100,100,"Command damage as a percentage of the drone's normal command damage.",0);
                    skill.Proc=SurvivorSettings.Float(skill.Section,"Proc Coefficient",1,1,"Multiplier applied to the drone command's proc coefficient.");
                }
                else skill.BindDamage(p.NativeDamage,null,proc);
            }
            // The default equals the native maximum, so the primary's charged damage is unchanged
            // until the entry is edited.
            if(i==0)Float(p,"Maximum Damage (%)",p.NativeMax,p.NativeMax,"Damage at full charge as a percentage of base damage.");
            if(i==1||i==2)
            {
                skill.Falloff=ConfigManager.Bind(skill.Section,"Damage Falloff",SurvivorSettings.BulletFalloff.None,"Damage falloff with distance. Vanilla: None.");
                // Default of one stock per drone. DroneStocks floors the product, so for example
                // 0.5 with three drones gives 1.
                Float(p,"Extra Stocks Per Drone",1,1,"Stocks provided by each owned drone. Fractional stocks are rounded down.");
                Float(p,"Extra Damage Per Drone Tier (%)",25,25,"Additional command damage per drone tier.");
            }
            if(i==2)
            {
                // The impact radius default comes from a sample CommandHeadbutt state, or 1 if
                // that field is missing.
                var command=Sample(GameType("EntityStates.Drone.Command.CommandHeadbutt"));
                var radius=Number(command,"blastRadius",1);
                skill.Radius=SurvivorSettings.Float(skill.Section,"AOE Radius",radius,radius,"Drone impact radius in metres.");
                skill.Area=ConfigManager.Bind(skill.Section,"AOE Damage Falloff",SurvivorSettings.AreaFalloff.None,"Damage falloff from the centre of the impact. Vanilla: None.");
            }
            if(i==3)
            {
                // The mid-air relaunch is the overrideSkill of ParkourState. Its absence throws so
                // the whole leap skill is skipped.
                p.Repeat=Read(Sample(State("ParkourState")),"overrideSkill") as SkillDef;
                if(p.Repeat)Float(p,"Mid-Air Relaunch Cooldown",p.Repeat.baseRechargeInterval,p.Repeat.baseRechargeInterval,"Cooldown between relaunches while airborne, in seconds.");
                else throw new InvalidOperationException("Operator mid-air relaunch skill was not found.");
                var carry=Sample(State("DroneCarry"));
                var duration=Number(carry,"flightDuration",1);
                // The minimum keeps the flight duration above zero.
                skill.Duration=SurvivorSettings.Float(skill.Section,"Duration",duration,duration,"Initial flight duration in seconds.",0.001f);
            }
            if(i==4)
            {
                // The default of 600 differs from the native maximum, which is shown only as the
                // vanilla value.
                Float(p,"Maximum Damage (%)",600,p.NativeMax,"Damage at full shield charge as a percentage of base damage.");
                Float(p,"Shield HP (%)",100,100,"Shield health as a percentage of the drones' available health.",0.001f);
                var duration=Number(sample,"shieldDuration",5);
                skill.Duration=SurvivorSettings.Float(skill.Section,"Duration",duration,duration,"Maximum shield duration in seconds.",0.001f);
                // Every FireShield field whose name begins with "projectile" contributes a prefab,
                // so ProjectileProfile can recognise any of the shield's projectiles. Static
                // fields are read without an instance.
                foreach(var field in RaldaLio.ReflectionTools.GetDeclaredFields(State("Weapon.FireShield")))if(field.Name.StartsWith("projectile",StringComparison.Ordinal)){var obj=Asset(field.GetValue(field.IsStatic?null:weapon));if(obj)p.Projectiles.Add(obj);}
            }
            if(i==5)
            {
                p.Projectile=Asset(Read(sample,"projectilePrefab"));
                // Loads the nano-bug controller prefab synchronously so its vanilla numbers can be
                // shown next to the new defaults.
                var controller=Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/Drone Tech/NanoBugDebuffController.prefab").WaitForCompletion();
                var bug=controller?controller.GetComponent(GameType("RoR2.NanoBugDebuffController")):null;
                if(!bug)throw new InvalidOperationException("Nano-Bug controller was not found.");
                Float(p,"Nano-Bug Extra Skill Damage (%)",100,Number(bug,"damageMultiplier",0.5f)*100,"Additional damage dealt by Nano-Bugs from skill damage.");
                Float(p,"Nano-Bug Split Hit Damage (%)",120,Number(bug,"orbDamageCoefficient",1)*100,"Maximum damage of each split hit as a percentage of the attacker's base damage.",0.001f);
            }
            if(i==6)
            {
                p.Projectile=Asset(Read(sample,"projectilePrefab"));
                var empty=Asset(Read(sample,"emptyProjectilePrefab"));
                if(empty)p.Projectiles.Add(empty);
                // When the thrown prefab lacks DroneBallShootableController, the first catalog
                // projectile that has one becomes the profile's projectile. BeforeProjectile later
                // swaps it in at launch.
                var bugController=p.Projectile?p.Projectile.GetComponent(GameType("RoR2.Projectile.DroneBallShootableController")):null;
                if(!bugController)
                {
                    var type=GameType("RoR2.Projectile.DroneBallShootableController");
                    for(var j=0;j<ProjectileCatalog.projectilePrefabCount;j++)
                    {
                        var candidate=ProjectileCatalog.GetProjectilePrefab(j);
                        var candidateController=candidate&&type!=null?candidate.GetComponent(type):null;
                        if(candidateController)
                        {
                            p.Projectile=candidate;
                            bugController=candidateController;
                            break;
                        }
                    }
                }
                if(!bugController)throw new InvalidOperationException("Amp Core controller was not found.");
                // Replaces the earlier NativeMax with the controller's value, e.g. the default 10
                // gives 1000%.
                p.NativeMax=Number(bugController,"maxDamageCoefficient",10)*100;
                Float(p,"Maximum Damage (%)",2000,p.NativeMax,"Maximum stored damage as a percentage of base damage.");
                Float(p,"Maximum Radius",20,Number(bugController,"maxRadius",20),"Maximum explosion radius in metres.");
                skill.Radius=SurvivorSettings.Float(skill.Section,"AOE Radius",Number(bugController,"minRadius",8),Number(bugController,"minRadius",8),"Explosion radius before absorbing damage, in metres.");
            }
            // The main projectile is added last, so when Projectile is unset the last collected
            // prefab becomes the fallback below.
            if(p.Projectile)p.Projectiles.Add(p.Projectile);
            if(p.Projectiles.Count>0)
            {
                if(!p.Projectile)p.Projectile=p.Projectiles[p.Projectiles.Count-1];
                var componentTypes=p.Projectile.GetComponents<Component>();
                // Amp Core uses the generic speed binding only if some component on its prefab has
                // a float desiredForwardSpeed. Otherwise its speed is read from and later written
                // to the ProjectileCharacterController velocity.
                if(p.Index!=6||componentTypes.Any(c=>Read(c,"desiredForwardSpeed") is float)) skill.BindProjectileSpeed(p.Projectile);
                else
                {
                    var controller=p.Projectile.GetComponent<ProjectileCharacterController>();
                    if(controller!=null&&controller)
                    {
                        skill.NativeProjectileSpeed=controller.velocity;
                        skill.ProjectileSpeed=SurvivorSettings.Float(skill.Section,"Projectile Speed (m/s)",controller.velocity,controller.velocity,"Projectile speed in metres per second.");
                    }
                }
                var explosion=p.Projectile.GetComponent<ProjectileImpactExplosion>();
                if(explosion)
                {
                    // Radius entries already bound by a branch above, such as for the amp core,
                    // are kept, and this adds one only when none exists.
                    if(skill.Radius==null)skill.Radius=SurvivorSettings.Float(skill.Section,"AOE Radius",explosion.blastRadius,explosion.blastRadius,"Explosion radius in metres.");
                    // Kept so Firewall's radius can later be scaled relative to this native value.
                    p.NativeRadius=explosion.blastRadius;
                    var fall=AreaName(explosion.falloffModel);skill.Area=ConfigManager.Bind(skill.Section,"AOE Damage Falloff",fall,"Damage falloff from the centre of the explosion. Vanilla: "+fall+".");
                }
            }
        }
        /// <summary>
        /// Throws MissingMethodException when the type or method is not found. Install runs inside
        /// Load's outer try, so that skips the remaining patches and Apply.
        /// </summary>
        private static void Patch(Type type,string name,string prefix=null,string postfix=null,string finalizer=null,Type[] args=null)
        {
            var method=type==null?null:RaldaLio.ReflectionTools.Method(type,name,args);
            if(method==null)throw new MissingMethodException(type?.FullName,name);
            harmony.Patch(method,prefix==null?null:new HarmonyMethod(typeof(Operator),prefix),postfix==null?null:new HarmonyMethod(typeof(Operator),postfix),null,finalizer==null?null:new HarmonyMethod(typeof(Operator),finalizer));
        }
        /// <summary>
        /// Wraps each declared, non-static, non-abstract, non-generic method with the state prefix
        /// and finalizer, skipping accessors and serialisation methods. Only declared methods are
        /// patched, so inherited logic needs its base type hooked separately. The finalizer
        /// restores saved values even when the original throws.
        /// </summary>
        private static void Hook(Type type)
        {
            if(type==null)return;
            foreach(var method in RaldaLio.ReflectionTools.GetDeclaredMethods(type))
            {
                if(method.IsStatic||method.IsAbstract||method.ContainsGenericParameters||method.Name.StartsWith("get_")||method.Name.StartsWith("set_")||method.Name.Contains("Serialize"))continue;
                if(!hooks.Add(method))continue;harmony.Patch(method,new HarmonyMethod(typeof(Operator),"BeforeState"),finalizer:new HarmonyMethod(typeof(Operator),"AfterState"));
            }
        }
        /// <summary>
        /// Each patch is installed only when a profile that needs it has loaded.
        /// </summary>
        private static void Install()
        {
            if(stats!=null)Patch(typeof(CharacterBody),"RecalculateStats",prefix:"BeforeStats");
            foreach(var p in profiles.Values)
            {
                Hook(p.Skill.StateType);
                // The primary's firing logic is inherited from GenericBulletBaseState, so the base
                // type is hooked too.
                if(p.Index==0)Hook(typeof(GenericBulletBaseState));
                if(p.Index==2)foreach(var name in new[]{"Weapon.Paint.Paint","Weapon.Paint.Fire","Weapon.Paint.Finish","Weapon.Paint.BaseDroneHeadbuttPaintState"})Hook(State(name));
                if(p.Index==3)foreach(var name in new[]{"DroneLeapRepeat","DroneCarry","DroneCarryRepeat"})Hook(State(name));
                if(p.Index==4)Hook(State("Weapon.FireShield"));
                if(p.Index==5)Hook(State("Weapon.ThrowDroneBall"));
                if(p.Index==6)Hook(State("Weapon.ThrowDroneBall"));
            }
            // Stock and tier changes for the commands. Every concrete subclass of BaseCommandState
            // is hooked so drone command states set the active state.
            if(profiles.ContainsKey(1)||profiles.ContainsKey(2))
            {
                var dedicated=GameType("RoR2.Skills.DroneTechDroneSkillDef");
                Patch(dedicated,"GetMaxStock",null,"AfterMaxStock");
                Patch(dedicated,"OnFixedUpdate","BeforeDroneUpdate","AfterDroneUpdate");
                var command=GameType("EntityStates.Drone.Command.BaseCommandState");
                Patch(command,"OnEnter",null,"AfterCommandEnter");
                foreach(var type in typeof(EntityState).Assembly.GetTypes().Where(t=>!t.IsAbstract&&command.IsAssignableFrom(t)))Hook(type);
            }
            // Blast attacks are only adjusted for the drone commands.
            if(profiles.ContainsKey(1)||profiles.ContainsKey(2))Patch(typeof(BlastAttack),"Fire","BeforeBlast",null,null,Type.EmptyTypes);
            if(profiles.Count>0)Patch(typeof(BulletAttack),"Fire","BeforeBullet",null,null,Type.EmptyTypes);
            if(profiles.ContainsKey(4))Patch(typeof(CharacterBody),"set_isSprinting",prefix:"BeforeFirewallSprint");
            if(profiles.ContainsKey(4))Patch(GameType("DroneTechShieldController"),"OnIncomingDamageServer","BeforeShieldDamage",null,"AfterShieldDamage");
            if(profiles.ContainsKey(5)){Patch(GameType("RoR2.NanoBugDebuffController"),"OnVictimDamaged","BeforeBug");Patch(GameType("RoR2.NanoBugDebuffController"),"FireOrb","BeforeBug");}
            // DispatchOnInitialized is patched only when present. Its postfix and the Start prefix
            // can both reach the same projectile, and ProjectileTag.Applied stops double
            // application.
            if(profiles.Values.Any(p=>p.Projectiles.Count>0)||profiles.ContainsKey(1)||profiles.ContainsKey(2)){Patch(typeof(ProjectileManager),"FireProjectile","BeforeProjectile",null,null,new[]{typeof(FireProjectileInfo)});Patch(typeof(ProjectileController),"Start","BeforeProjectileStart");var dispatch=RaldaLio.ReflectionTools.Method(typeof(ProjectileController),"DispatchOnInitialized");if(dispatch!=null)harmony.Patch(dispatch,postfix:new HarmonyMethod(typeof(Operator),"AfterProjectileInitialized"));}
            if(profiles.ContainsKey(6))Patch(GameType("RoR2.Projectile.DroneBallShootableController"),"Start","BeforeAmp");
        }
        /// <summary>
        /// Runs once after Install and again on every effective settings change.
        /// </summary>
        private static void Apply()
        {
            foreach(var p in profiles.Values)
            {
                p.Skill.ApplyDefinition();
                if(p.Index==4)
                {
                    // Firewall cancels sprinting when used, is not cancelled by sprinting, and
                    // loses the Agile keyword.
                    p.Skill.Definition.cancelSprintingOnActivation=true;
                    p.Skill.Definition.canceledFromSprinting=false;
                    p.Skill.Definition.forceSprintDuringState=false;
                    p.Skill.SetKeyword("KEYWORD_AGILE",false);
                }
                if(p.Repeat&&p.Values.ContainsKey("Mid-Air Relaunch Cooldown"))p.Repeat.baseRechargeInterval=F(p,"Mid-Air Relaunch Cooldown");
                if(p.Index==5)
                {
                    // Removes existing nano-bug keywords, found either by token name or by the
                    // localised keyword heading. The custom keyword is then added, with text
                    // generated from the current config.
                    p.Skill.Definition.keywordTokens=(p.Skill.Definition.keywordTokens??Array.Empty<string>()).Where(t=>!t.Replace("_","").Replace("-","").ToUpperInvariant().Contains("NANOBUG")&&!System.Text.RegularExpressions.Regex.IsMatch(Language.GetString(t),"<style=cKeywordName>\\s*\\[?\\s*Nano.?Bug\\s*\\]?\\s*</style>",System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray();
                    p.Skill.SetKeyword("KEYWORD_MELREVEX_OPERATOR_NANOBUG",true);
                    SurvivorSettings.SetText("KEYWORD_MELREVEX_OPERATOR_NANOBUG",()=>BugDescription(p));
                }
            }
        }
        /// <summary>
        /// Runs before the sprint setter on Operator bodies. Turning sprint on is refused while any
        /// state machine is in ShieldFormation or a subclass of it, while turning sprint off always
        /// passes.
        /// </summary>
        private static void BeforeFirewallSprint(CharacterBody __instance,ref bool value){if(!value||!IsOperator(__instance))return;if(__instance.GetComponents<EntityStateMachine>().Any(machine=>machine.state!=null&&State("Weapon.ShieldFormation").IsAssignableFrom(machine.state.GetType())))value=false;}
        private static void BeforeStats(CharacterBody __instance){if(IsOperator(__instance))stats?.Apply(__instance);}
        private sealed class Profile
        {
            /// <summary>
            /// NativeText is the unmodified localised description used as the template.
            /// NativeDamage and NativeMax are percentages. Projectiles lists every prefab
            /// recognised as this skill's, and Values holds the extra float entries by key.
            /// </summary>
            internal int Index;internal SurvivorSettings.Skill Skill;internal string NativeText;internal float NativeDamage,NativeMax,NativeRadius;internal GameObject Projectile;internal SkillDef Repeat;internal readonly List<GameObject> Projectiles=new List<GameObject>();internal readonly Dictionary<string,ConfigEntry<float>> Values=new Dictionary<string,ConfigEntry<float>>();
        }
        /// <summary>
        /// Previous is the active state to restore afterwards. Saved holds the field, target and
        /// old value of static fields overwritten during the call.
        /// </summary>
        private sealed class Scope{internal EntityState Previous;internal readonly List<Tuple<FieldInfo,object,object>> Saved=new List<Tuple<FieldInfo,object,object>>();}
        /// <summary>
        /// Only float fields are written. Instance fields are overwritten unsaved, because every
        /// hooked call sets them again. Static fields are shared by all instances, so their old
        /// values are saved for AfterState.
        /// </summary>
        private static void Set(Scope scope,object obj,string field,float value)
        {
            var info=obj==null?null:RaldaLio.ReflectionTools.Field(obj.GetType(),field);
            if(info==null||info.FieldType!=typeof(float))return;
            if(info.IsStatic)scope.Saved.Add(Tuple.Create(info,(object)null,info.GetValue(null)));
            info.SetValue(info.IsStatic?null:obj,value);
        }
        /// <summary>
        /// Sets active to this instance when it maps to a profile and to null otherwise, so
        /// unrelated nested states don't inherit the profile.
        /// </summary>
        private static void BeforeState(EntityState __instance,MethodBase __originalMethod,out Scope __state)
        {
            __state=new Scope{Previous=active};
            var p=ForState(__instance);active=p==null?null:__instance;
            if(p==null)return;var skill=p.Skill;var index=p.Index;
            // Entering ShieldFormation stops sprinting at once.
            if(index==4&&__instance.GetType()==State("Weapon.ShieldFormation"))Body(__instance).isSprinting=false;
            // Command states keep their own fields. Their damage and proc are scaled in the
            // bullet, blast and projectile prefixes instead.
            if(index==1||index==2)return;
            // The percentage becomes a coefficient, e.g. 250 gives 2.5.
            if(skill.Damage!=null)Set(__state,__instance,"damageCoefficient",Config.ConfigManager.Get(skill.Damage)/100);
            if(skill.Proc!=null)Set(__state,__instance,"procCoefficient",Config.ConfigManager.Get(skill.Proc));
            if(p.Values.ContainsKey("Maximum Damage (%)"))Set(__state,__instance,"maxDamageCoefficient",F(p,"Maximum Damage (%)")/100);
            // The same duration entry targets a different field name for the leap and the shield.
            if(skill.Duration!=null)Set(__state,__instance,index==3?"flightDuration":"shieldDuration",Config.ConfigManager.Get(skill.Duration));
        }
        private static Exception AfterState(Exception __exception,Scope __state)
        {
            // Restores in reverse order, so a field saved twice ends with its earliest value.
            // Returning the exception unchanged lets it propagate.
            if(__state!=null){for(var i=__state.Saved.Count-1;i>=0;i--){var saved=__state.Saved[i];saved.Item1.SetValue(saved.Item2,saved.Item3);}active=__state.Previous;}
            return __exception;
        }
        /// <summary>
        /// For example, 3 combined drones at 1.5 stocks each floor to 4. The result never drops
        /// below the skill's base maximum.
        /// </summary>
        internal static int DroneStocks(int combined,float perDrone,int minimum)=>Math.Max(minimum,(int)Math.Floor(combined*perDrone));
        /// <summary>
        /// For example, tier 2 at 25% gives 1.5. A negative tier counts as 0.
        /// </summary>
        internal static float TierMultiplier(int tier,float percent)=>1+Math.Max(0,tier)*percent/100;
        private static Profile Definition(SkillDef def)=>def&&definitions.TryGetValue(def,out var p)?p:null;
        /// <summary>
        /// Reads the slot's drone tracker and asks DroneTechDroneSkillDef.GetCombinedDrones for the
        /// count. It returns 0 when the tracker, its list or the method is missing.
        /// </summary>
        private static int Combined(GenericSkill slot)
        {
            var tracker=Read(slot.skillInstanceData,"tracker");if(!(Read(tracker,"AllDroneBodies") is IList))return 0;
            var method=RaldaLio.ReflectionTools.Method(GameType("RoR2.Skills.DroneTechDroneSkillDef"),"GetCombinedDrones");
            return method?.Invoke(slot.skillDef,new[]{Read(tracker,"AllDroneBodies")}) is int count?count:0;
        }
        private static int CapacityFor(GenericSkill slot,Profile p)=>DroneStocks(Combined(slot),F(p,"Extra Stocks Per Drone"),slot.skillDef.baseMaxStock);
        /// <summary>
        /// Replaces the maximum stock for the two command skills with the drone-based capacity.
        /// </summary>
        private static void AfterMaxStock(GenericSkill __0,ref int __result){var p=Definition(__0?.skillDef);if(p==null||p.Index!=1&&p.Index!=2)return;__result=CapacityFor(__0,p);}
        /// <summary>
        /// The last capacity computed for a slot, or -1 before the first update. The weak table
        /// lets slots be collected.
        /// </summary>
        private sealed class Capacity{internal int Previous=-1;}
        private sealed class Grant{internal GenericSkill Slot;internal int Previous;}
        private static readonly ConditionalWeakTable<GenericSkill,Capacity> capacities=new ConditionalWeakTable<GenericSkill,Capacity>();
        /// <summary>
        /// Runs before the drone skill update. It writes the current drone count into
        /// previousDroneCount and computes how many stocks to grant for any capacity increase.
        /// </summary>
        private static void BeforeDroneUpdate(GenericSkill __0,out Grant __state)
        {
            __state=null;var p=Definition(__0?.skillDef);if(p==null||p.Index!=1&&p.Index!=2)return;
            var data=__0.skillInstanceData;var tracker=Read(data,"tracker");var drones=Read(tracker,"AllDroneBodies") as IList;if(drones==null)return;
            Write(data,"previousDroneCount",drones.Count);
            // The grant is the rise in capacity, e.g. from 2 to 4 grants 2. The first update
            // compares against baseMaxStock, and a drop grants 0.
            var capacity=capacities.GetOrCreateValue(__0);var expected=CapacityFor(__0,p);__state=new Grant{Slot=__0,Previous=Math.Max(0,expected-(capacity.Previous<0?__0.skillDef.baseMaxStock:capacity.Previous))};
            // Recalculates the slot only when capacity changed, so the patched GetMaxStock result
            // takes effect.
            if(capacity.Previous!=expected)__0.RecalculateValues();capacity.Previous=expected;
        }
        /// <summary>
        /// Adds the granted stocks after the original update, capped at the new maximum.
        /// </summary>
        private static void AfterDroneUpdate(Grant __state){if(__state==null)return;__state.Slot.stock=Math.Min(__state.Slot.maxStock,__state.Slot.stock+__state.Previous);}
        /// <summary>
        /// Replaces the tier damage multiplier set when the command state is entered with the
        /// configured per-tier bonus.
        /// </summary>
        private static void AfterCommandEnter(EntityState __instance){var p=CommandProfile(__instance);if(p!=null)Write(__instance,"tierDamageMultiplier",TierMultiplier((int)Number(__instance,"droneTier"),F(p,"Extra Damage Per Drone Tier (%)")));}
        private static void BeforeBullet(BulletAttack __instance)
        {
            // Bullets carry no skill link, so the profile comes from the state currently running
            // on this thread.
            var p=ForState(active);if(p==null)return;
            // Commands scale the drone's damage and proc, while other skills replace the proc
            // outright.
            if(p.Index==1||p.Index==2){__instance.damage*=Config.ConfigManager.Get(p.Skill.Damage)/100;__instance.procCoefficient*=Config.ConfigManager.Get(p.Skill.Proc);}
            else if(p.Skill.Proc!=null)__instance.procCoefficient=Config.ConfigManager.Get(p.Skill.Proc);
            // A fully charged primary under the Default setting keeps the falloff the game already
            // chose.
            if(p.Index==0&&Config.ConfigManager.Get(p.Skill.Falloff)==SurvivorSettings.BulletFalloff.Default&&Number(active,"charge")>=1)return;
            __instance.falloffModel=Config.ConfigManager.Get(p.Skill.Falloff)==SurvivorSettings.BulletFalloff.None?BulletAttack.FalloffModel.None:Config.ConfigManager.Get(p.Skill.Falloff)==SurvivorSettings.BulletFalloff.Buckshot?BulletAttack.FalloffModel.Buckshot:BulletAttack.FalloffModel.DefaultBullet;
        }
        private static void BeforeBlast(BlastAttack __instance)
        {
            // Only drone command blasts are changed. Damage and proc are multiplied, while radius
            // and falloff are replaced when configured.
            var p=ForState(active);if(p==null||p.Index!=1&&p.Index!=2)return;
            __instance.baseDamage*=Config.ConfigManager.Get(p.Skill.Damage)/100;__instance.procCoefficient*=Config.ConfigManager.Get(p.Skill.Proc);
            if(p.Skill.Radius!=null)__instance.radius=Config.ConfigManager.Get(p.Skill.Radius);
            if(p.Skill.Area!=null)__instance.falloffModel=Area(Config.ConfigManager.Get(p.Skill.Area));
        }
        private static void BeforeProjectile(ref FireProjectileInfo __0)
        {
            // The ref parameter lets changes to the launch info reach the original FireProjectile
            // call.
            var p=ForState(active);if(p==null)return;if(p.Index==1||p.Index==2)__0.damage*=Config.ConfigManager.Get(p.Skill.Damage)/100;
            // Swaps in the amp core projectile found during Bind.
            if(p.Index==6&&p.Projectile)__0.projectilePrefab=p.Projectile;
            if(p.Skill.ProjectileSpeed!=null)__0.speedOverride=p.Skill.LaunchSpeed(__0.speedOverride);
        }
        /// <summary>
        /// Profile is set for command projectiles, which are owned by drones and so can't be
        /// matched through their owner. Applied stops the same projectile being changed twice.
        /// </summary>
        private sealed class ProjectileTag{internal Profile Profile;internal bool Applied;}
        private static readonly ConditionalWeakTable<ProjectileController,ProjectileTag> projectiles=new ConditionalWeakTable<ProjectileController,ProjectileTag>();
        private static void AfterProjectileInitialized(ProjectileController __instance){var p=ForState(active);if(p!=null&&(p.Index==1||p.Index==2))projectiles.GetOrCreateValue(__instance).Profile=p;BeforeProjectileStart(__instance);}
        /// <summary>
        /// Uses the tag first. Otherwise the owner must be an Operator and the projectile must
        /// match a profile prefab by catalog index or by clone name. A prefab without an index
        /// reads as -2 and never matches.
        /// </summary>
        private static Profile ProjectileProfile(ProjectileController pc)
        {
            if(pc&&projectiles.TryGetValue(pc,out var tag)&&tag.Profile!=null)return tag.Profile;
            if(!pc||!pc.owner||!IsOperator(pc.owner.GetComponent<CharacterBody>()))return null;
            return profiles.Values.FirstOrDefault(p=>p.Projectiles.Any(obj=>obj&&(pc.catalogIndex>=0&&pc.catalogIndex==Number(obj.GetComponent<ProjectileController>(),"catalogIndex",-2)||pc.gameObject.name==obj.name+"(Clone)")));
        }
        private static void BeforeProjectileStart(ProjectileController __instance)
        {
            var p=ProjectileProfile(__instance);if(p==null)return;
            var tag=projectiles.GetOrCreateValue(__instance);if(tag.Applied)return;tag.Applied=true;
            // Commands multiply their proc, while other skills replace it with the configured
            // value.
            __instance.procCoefficient=p.Index==1||p.Index==2?__instance.procCoefficient*Config.ConfigManager.Get(p.Skill.Proc):Config.ConfigManager.Get(p.Skill.Proc);
            if(p.Index==6&&p.Skill.ProjectileSpeed!=null&&__instance.GetComponent<ProjectileCharacterController>() is ProjectileCharacterController controller&&controller)controller.velocity=Config.ConfigManager.Get(p.Skill.ProjectileSpeed);
            var explosion=__instance.GetComponent<ProjectileImpactExplosion>();
            if(explosion)
            {
                // Firewall scales the current radius by the configured-to-native ratio, e.g.
                // native 10, configured 15 and current 8 gives 12. Other skills set the radius
                // directly.
                if(p.Skill.Radius!=null)explosion.SetExplosionRadius(p.Index==4&&p.NativeRadius>0?explosion.blastRadius*Config.ConfigManager.Get(p.Skill.Radius)/p.NativeRadius:Config.ConfigManager.Get(p.Skill.Radius));
                if(p.Skill.Area!=null)explosion.falloffModel=Area(Config.ConfigManager.Get(p.Skill.Area));
            }
        }
        /// <summary>
        /// Only acts on amp core projectiles that ProjectileProfile links to profile 6.
        /// </summary>
        private static void BeforeAmp(Component __instance)
        {
            var p=profiles[6];var pc=__instance.GetComponent<ProjectileController>();if(ProjectileProfile(pc)!=p)return;
            // The minimum radius is capped at the maximum, e.g. a configured 25 with a maximum of
            // 20 gives 20.
            Write(__instance,"maxDamageCoefficient",F(p,"Maximum Damage (%)")/100);Write(__instance,"maxRadius",F(p,"Maximum Radius"));Write(__instance,"minRadius",Math.Min(F(p,"Maximum Radius"),Config.ConfigManager.Get(p.Skill.Radius)));
        }
        /// <summary>
        /// Writes both configured values onto the controller before its methods run. No owner is
        /// checked.
        /// </summary>
        private static void BeforeBug(object __instance){var p=profiles[5];Write(__instance,"damageMultiplier",F(p,"Nano-Bug Extra Skill Damage (%)")/100);Write(__instance,"orbDamageCoefficient",F(p,"Nano-Bug Split Hit Damage (%)")/100);}
        /// <summary>
        /// Divides incoming shield damage by the HP percentage once any drone led by an Operator is
        /// found. For example, at 200% a 100-damage hit counts as 50. The original amount is kept
        /// in __state.
        /// </summary>
        private static void BeforeShieldDamage(Component __instance,DamageInfo __0,out float __state){__state=__0.damage;if(!(Read(__instance,"Drones") is IEnumerable drones))return;foreach(var drone in drones){var body=Read(drone,"characterBody") as CharacterBody;var receiver=body?body.GetComponent(GameType("RoR2.DroneCommandReceiver")):null;if(IsOperator(Read(receiver,"leaderBody") as CharacterBody)){__0.damage/=F(profiles[4],"Shield HP (%)")/100;break;}}}
        /// <summary>
        /// Puts the original damage back after the shield has handled the hit, even when the method
        /// throws.
        /// </summary>
        private static Exception AfterShieldDamage(DamageInfo __0,float __state,Exception __exception){__0.damage=__state;return __exception;}
        /// <summary>
        /// Maps game falloff models to setting values, with any unmatched model becoming None. Area
        /// maps the other way.
        /// </summary>
        private static SurvivorSettings.AreaFalloff AreaName(BlastAttack.FalloffModel v)=>v==BlastAttack.FalloffModel.Linear?SurvivorSettings.AreaFalloff.Linear:v==BlastAttack.FalloffModel.HalfLinear?SurvivorSettings.AreaFalloff.HalfLinear:v==BlastAttack.FalloffModel.QuarterLinear?SurvivorSettings.AreaFalloff.QuarterLinear:v==BlastAttack.FalloffModel.SweetSpot?SurvivorSettings.AreaFalloff.SweetSpot:SurvivorSettings.AreaFalloff.None;
        private static BlastAttack.FalloffModel Area(SurvivorSettings.AreaFalloff v)=>v==SurvivorSettings.AreaFalloff.Linear?BlastAttack.FalloffModel.Linear:v==SurvivorSettings.AreaFalloff.HalfLinear?BlastAttack.FalloffModel.HalfLinear:v==SurvivorSettings.AreaFalloff.QuarterLinear?BlastAttack.FalloffModel.QuarterLinear:v==SurvivorSettings.AreaFalloff.SweetSpot?BlastAttack.FalloffModel.SweetSpot:BlastAttack.FalloffModel.None;
        /// <summary>
        /// Rewrites the native description with configured numbers. Percentages equal to the native
        /// maximum or the native damage are replaced, and other numbers stay as they are.
        /// </summary>
        private static string Description(Profile p)
        {
            var skill=p.Skill;var text=p.NativeText;
            // The lookbehind stops a match from starting inside a longer number. The maximum is
            // checked first, so when damage and maximum are equal the maximum value wins. For
            // example, "300%" with NativeDamage 300 and a configured 350 becomes "350%".
            if(skill.Damage!=null&&p.Index!=1&&p.Index!=2)text=Regex.Replace(text??"","(?<![\\d.])([\\d.]+)%",match=>{if(!float.TryParse(match.Groups[1].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out var value))return match.Value;if(p.Values.ContainsKey("Maximum Damage (%)")&&Math.Abs(value-p.NativeMax)<0.0001f)return SurvivorSettings.Number(F(p,"Maximum Damage (%)"))+"%";return Math.Abs(value-p.NativeDamage)<0.0001f?SurvivorSettings.Number(Config.ConfigManager.Get(skill.Damage))+"%":match.Value;});
            if(p.Index==1||p.Index==2)
            {
                // Command descriptions have their literal 25% tier bonus and their "1 stock"
                // wording replaced.
                text=Regex.Replace(text??"","(?<![\\d.])25%",SurvivorSettings.Number(F(p,"Extra Damage Per Drone Tier (%)"))+"%");
                text=Regex.Replace(text,"(?<![\\d.])1(?= (?:extra |additional )?stocks?\\b)",SurvivorSettings.Number(F(p,"Extra Stocks Per Drone")),RegexOptions.IgnoreCase);
            }
            // Strips any Agile marker and prefixes the skill's own Agile text, except for
            // Firewall, which has Agile removed in Apply.
            text=Regex.Replace(text??"","(?:<style=cIsUtility>)?Agile\\.(?:</style>)?\\s*","",RegexOptions.IgnoreCase);
            return (p.Index==4?"":skill.AgileText)+text;
        }
        private static string BugDescription(Profile p)=>"<style=cKeywordName>Nano-Bug</style><style=cSub>Skill hits deal an additional "+SurvivorSettings.Damage(SurvivorSettings.Number(F(p,"Nano-Bug Extra Skill Damage (%)"))+"% damage")+", split into hits of up to "+SurvivorSettings.Damage(SurvivorSettings.Number(F(p,"Nano-Bug Split Hit Damage (%)"))+"% base damage")+". Nano-Bugs juggle enemies and expire after they remain on the ground.</style>";
        /// <summary>
        /// Builds the extra stat lines registered in Load, one per configured value that applies to
        /// this skill.
        /// </summary>
        private static string Extra(Profile p)
        {
            var text="";
            if(p.Index==1||p.Index==2)text+="\nCommand damage: "+SurvivorSettings.Number(Config.ConfigManager.Get(p.Skill.Damage))+"%\nStocks per drone: "+SurvivorSettings.Number(F(p,"Extra Stocks Per Drone"))+"\nDamage per drone tier: +"+SurvivorSettings.Number(F(p,"Extra Damage Per Drone Tier (%)"))+"%";
            if(p.Index==3)text+="\nMid-air relaunch cooldown: "+SurvivorSettings.Number(F(p,"Mid-Air Relaunch Cooldown"))+"s";
            if(p.Index==4)text+="\nShield HP: "+SurvivorSettings.Number(F(p,"Shield HP (%)"))+"% of drone health";
            if(p.Skill.Radius!=null)text+="\nRadius: "+SurvivorSettings.Number(Config.ConfigManager.Get(p.Skill.Radius))+"m";
            if(p.Index==6)text+="\nMaximum radius: "+SurvivorSettings.Number(F(p,"Maximum Radius"))+"m";
            if(p.Skill.ProjectileSpeed!=null)text+="\nProjectile speed: "+SurvivorSettings.Number(Config.ConfigManager.Get(p.Skill.ProjectileSpeed))+"m/s";
            return text;
        }
    }
}
