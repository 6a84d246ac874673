/*
 * Reworks the Warbanner item through config entries and Harmony patches. Init always binds the
 * settings, but it only installs hooks when the item is enabled at startup; Active then gates each
 * hook at runtime. Level-up, teleporter-charge and beacon spawns are rewritten so that SpawnCount
 * records the owning master in a thread-static field. InstantiateBanner then consumes that owner,
 * and TrackBanner files each new banner under the top-level owner and destroys the oldest ones
 * past the cap. Holdout zones and final-boss spawns call RaiseAll, which places a banner for each
 * living holder. WardUpdate retunes every Warbanner ward each tick, and Stats/CapacityStats add
 * the configured bonuses to buffed bodies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;
namespace Tweaks.Items.Common {
  internal static class Warbanner {
    static ConfigEntry<bool> enabled,inherit,holdouts,bosses,onLevel;
    static ConfigEntry<float> damage,regen,armour,crit,move,attack,duration,durationStack,radius,radiusStack,wardLife,interval;
    static ConfigEntry<int> jumps,stocks,maximumBanners;
    /// <summary>
    /// Set by SpawnCount and read by InstantiateBanner later in the same patched method. It is
    /// thread-static so the hand-off stays on the thread running that method.
    /// </summary>
    [ThreadStatic] static CharacterMaster spawnOwner;
    /// <summary>
    /// Keyed by the exact config label. Value looks entries up with the same strings, so a renamed
    /// label in Init must be renamed at every Value call too.
    /// </summary>
    static Dictionary<string,ConfigEntry<float>> stats=new();
    /// <summary>
    /// Keyed by the top-level owner found in TrackBanner, with banners kept oldest first. The weak
    /// table lets an entry go once its master is collected.
    /// </summary>
    static readonly ConditionalWeakTable<CharacterMaster,BannerList> ownedBanners=new();
    sealed class BannerList{internal readonly List<GameObject> Banners=new();}
    static GameObject prefab;
    /// <summary>
    /// Gives each holdout controller one flag, so a zone raises banners at most once in its
    /// lifetime.
    /// </summary>
    static ConditionalWeakTable<HoldoutZoneController,ZoneState> zones=new();
    sealed class ZoneState{internal bool Raised;}
    /// <summary>
    /// Holds the boss groups already handled on bossStage. BossStarted clears it when
    /// Stage.instance changes.
    /// </summary>
    static HashSet<string> bossesSeen=new();
    static Stage bossStage;
    /// <summary>
    /// These reflection lookups may come back null. WardUpdate and FullyCharged check for that
    /// before using them.
    /// </summary>
    static readonly FieldInfo permanentBuff=ReflectionTools.Field(typeof(BuffWard),"permanentBuff");
    static readonly System.Reflection.PropertyInfo fullyCharged=ReflectionTools.Property(typeof(HoldoutZoneController),"isFullyCharged");
    static readonly FieldInfo maximumCharge=ReflectionTools.Field(typeof(HoldoutZoneController),"maxCharge");
    internal static bool Active{get{return CommonItemSupport.Active(enabled);}}
    internal static void Init(){
      string section=CommonItemSupport.Section("Warbanner");
      enabled=CommonItemSupport.Enable(section);
      damage=CommonItemSupport.Num(section,"Damage Buff (%)",10f,"Damage increase while buffed. Vanilla: 0%.",0,100000);
      regen=CommonItemSupport.Num(section,"Health Regen Buff",3f,"Flat health regeneration per second while buffed. Vanilla: 0.",0,100000);
      armour=CommonItemSupport.Num(section,"Armour Buff",10f,"Flat armour while buffed. Vanilla: 0.",0,100000);
      crit=CommonItemSupport.Num(section,"Crit Buff (%)",10f,"Critical-strike chance in percentage points. Vanilla: 0%.",0,100000);
      move=CommonItemSupport.Num(section,"Movement Speed Buff (%)",30f,"Movement-speed bonus. Vanilla: 30%.",0,100000);
      attack=CommonItemSupport.Num(section,"Attack Speed Buff (%)",30f,"Attack-speed bonus. Vanilla: 30%.",0,100000);
      duration=CommonItemSupport.Num(section,"Buff Duration",2f,"Buff duration refreshed while inside, allowing it to linger after leaving.",0,100000);
      durationStack=CommonItemSupport.Num(section,"Buff Duration Per Stack",0f,"Extra linger duration per additional source stack.",0,100000);
      radius=CommonItemSupport.Num(section,"Radius",16f,"First-stack banner radius in metres. Vanilla: 16.",0,100000);
      radiusStack=CommonItemSupport.Num(section,"Radius Per Stack",8f,"Extra radius per additional stack. Vanilla: 8.",0,100000);
      // WardUpdate treats any negative value as "never expires" and clamps the expiry duration to
      // at least 0.
      wardLife=CommonItemSupport.Num(section,"Banner Lifetime",-1f,"Seconds before the banner disappears. -1 lasts for the stage.",-1,100000);
      // The eviction loop in TrackBanner only runs while the limit is above 0, so 0 means
      // unlimited.
      maximumBanners=CommonItemSupport.Int(section,"Maximum Banners Per Player",3,"Maximum active banners per player, shared with their inheriting minions. Placing another removes the oldest. 0 disables the limit. Vanilla: unlimited.",0,10000);
      interval=CommonItemSupport.Num(section,"Buff Refresh Interval",0.2f,"Seconds between buff refreshes.",0.02f,100000);
      inherit=global::Config.ConfigManager.BindBool(section,"Turrets Can Inherit",true,"Remove the turret blacklist so Engineer turrets and other inheriting minions, including compatible proliferation offshoots, can hold Warbanner.",false);
      holdouts=global::Config.ConfigManager.BindBool(section,"Allow All Holdout Zones",true,"Raise banners when any enabled holdout begins, including modded zones built on HoldoutZoneController and enabled Captain beacon zones.",false);
      bosses=global::Config.ConfigManager.BindBool(section,"Place On End Boss Spawn",true,"Raise banners when a final-boss encounter first spawns its boss. Repeated phases do not duplicate this trigger.",false);
      onLevel=global::Config.ConfigManager.BindBool(section,"Place On Level Up",true,"Raise a banner on level up. Vanilla: true.",false);
      // Skill cooldown reduction is capped at 99.9 so the cooldownScale factor in Stats, 1 -
      // 99.9/100 = 0.001, never reaches zero or goes negative.
      foreach(var label in new[]{"Maximum Health Buff (%)","Maximum Shield Buff (%)","Flat Health Buff","Flat Shield Buff","Flat Damage Buff","Flat Movement Speed Buff","Flat Attack Speed Buff","Regeneration Buff (%)","Critical Damage Buff (%)","Jump Power Buff (%)","Acceleration Buff (%)","Vision Range Buff (%)","Sprint Speed Buff (%)","Skill Cooldown Reduction (%)","Flat Skill Cooldown Reduction"}) stats[label]=CommonItemSupport.Num(section,label,0f,"Additional stat bonus while the banner buff is active. Vanilla: 0.",0,label=="Skill Cooldown Reduction (%)"?99.9f:100000f);
      jumps=CommonItemSupport.Int(section,"Extra Jumps",0,"Additional jumps while buffed. Vanilla: 0.",0,10000);
      stocks=CommonItemSupport.Int(section,"Extra Skill Stocks",0,"Additional maximum stocks for skills while buffed. Vanilla: 0.",0,10000);
      // Hooks are only installed when the item is enabled at load time. Turning it on later
      // changes Active, but no patches exist for it to gate.
      if(!enabled.Value) return;
      CommonItemSupport.Ensure(); CommonItemSupport.Stats+=Stats;
      CommonItemSupport.EnsureCapacity(); CommonItemSupport.Capacity+=CapacityStats;
      var harmony=CommonItemSupport.Harmony("Warbanner");
      // Patches every CloneInventory overload with one parameter and every CopyItemsFrom overload
      // whose second parameter is an item filter. BeforeClone can then swap the filter.
      foreach(MethodInfo clone in typeof(Inventory).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)){
        var parameters=clone.GetParameters();
        if((clone.Name=="CloneInventory" && parameters.Length==1) || (clone.Name=="CopyItemsFrom" && parameters.Length==2 && parameters[1].ParameterType==typeof(Func<ItemIndex,bool>))) harmony.Patch(clone,prefix:new HarmonyMethod(typeof(Warbanner),"BeforeClone"));
      }
      // StatsIL replaces the native 0.3 movement and attack speed constants. The postfix handlers
      // registered above add the remaining bonuses.
      CommonItemSupport.Patch(harmony,typeof(CharacterBody),"RecalculateStats",typeof(Warbanner),null,null,"StatsIL");
      CommonItemSupport.Patch(harmony,typeof(BuffWard),"FixedUpdate",typeof(Warbanner),"WardUpdate");
      // Patches the first of these update methods that exists. If none exist, holdout zones never
      // raise banners.
      var zoneUpdate=ReflectionTools.Method(typeof(HoldoutZoneController),"DoUpdate")??ReflectionTools.Method(typeof(HoldoutZoneController),"FixedUpdate")??ReflectionTools.Method(typeof(HoldoutZoneController),"Update");
      if(zoneUpdate!=null) harmony.Patch(zoneUpdate,prefix:new HarmonyMethod(typeof(Warbanner),"ZoneUpdate"));
      var warded=typeof(Run).Assembly.GetType("RoR2.Items.WardOnLevelManager");
      // The BeforeLevel prefix can skip the native level-up spawn entirely. TrackSpawns makes the
      // spawns that do happen get tracked against the cap.
      if(warded!=null) CommonItemSupport.Patch(harmony,warded,"OnCharacterLevelUp",typeof(Warbanner),"BeforeLevel",null,"TrackSpawns");
      var charging=typeof(TeleporterInteraction).GetNestedType("ChargingState",BindingFlags.Public|BindingFlags.NonPublic);
      // In the teleporter charging state, TrackSpawns routes counts through HoldoutSpawnCount.
      // With "Allow All Holdout Zones" on, that returns 0, so ZoneUpdate's banner is not doubled
      // by the native one.
      if(charging!=null) CommonItemSupport.Patch(harmony,charging,"OnEnter",typeof(Warbanner),null,null,"TrackSpawns");
      foreach(string beaconName in new[]{"RoR2.SupportBeaconController","RoR2.CaptainSupplyDropController"}){
        var beacon=ReflectionTools.TypeByName(beaconName);
        var beaconSpawn=beacon==null?null:ReflectionTools.Method(beacon,"ActivateTeleporterItemsServer");
        if(beaconSpawn!=null) harmony.Patch(beaconSpawn,transpiler:new HarmonyMethod(typeof(Warbanner),"TrackSpawns"));
      }
      // Runs for every body start on both client and server. BossStarted filters these down to
      // enemy final bosses on the server.
      CharacterBody.onBodyStartGlobal+=BossStarted;
      RoR2Application.onLoad+=delegate{
        // Stays null until the game finishes loading. RaiseAll returns early while it is unset.
        prefab=LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/WarbannerWard");
        CommonItemSupport.BuffTexts[RoR2Content.Buffs.Warbanner.name]=new CommonItemSupport.BuffText{Title="Warbanner",Text=delegate(RoR2.UI.BuffIcon icon){return Description();}};
      };
      CommonItemSupport.Text("ITEM_WARDONLEVEL_DESC",Description);
    }
    static float Value(string key){return global::Config.ConfigManager.Get(stats[key]);}
    /// <summary>
    /// A Harmony prefix that edits the arguments in place. It only acts on masters whose body
    /// prefab name (or the inventory object's name) contains one of the turret or offshoot markers.
    /// The filter is the second argument for CopyItemsFrom, or a field of the single argument for
    /// CloneInventory.
    /// </summary>
    static void BeforeClone(Inventory __instance,object[] __args){
      if(!Active || __args == null || __args.Length == 0) return; var owner=__instance.GetComponent<CharacterMaster>();
      var body=owner && owner.bodyPrefab?owner.bodyPrefab.name:__instance.gameObject.name;
      if(!body.Contains("EngiTurret") && !body.Contains("EngiWalkerTurret") && !body.Contains("FlowerTurret") && !body.Contains("TreebotFlower") && !body.Contains("TreebotTree") && !body.Contains("Proliferation")) return;
      if(__args.Length==2) __args[1]=InheritanceFilter(__args[1] as Func<ItemIndex,bool>);
      else{
        var copy=__args[0]; if(copy==null) return;
        var filter=ReflectionTools.Field(copy.GetType(),"canCloneFilter");
        if (filter==null || filter.FieldType!=typeof(Func<ItemIndex,bool>)) return;
        // The filter field is set on the boxed argument, and that box is written back into __args.
        // This keeps the change even if the argument is a value type.
        filter.SetValue(copy,InheritanceFilter(filter.GetValue(copy) as Func<ItemIndex,bool>));
        __args[0]=copy;
      }
    }
    /// <summary>
    /// Wraps an item filter so WardOnLevel follows the "Turrets Can Inherit" setting and every
    /// other item keeps its original answer. If no filter was passed, it falls back to Inventory's
    /// static default filter; if that is also missing, other items are allowed.
    /// </summary>
    static Func<ItemIndex,bool> InheritanceFilter(Func<ItemIndex,bool> original){
      if(original==null) original=ReflectionTools.Field(typeof(Inventory),"defaultItemCopyFilterDelegate")?.GetValue(null) as Func<ItemIndex,bool>;
      var fallback=original; return index=>index==RoR2Content.Items.WardOnLevel.itemIndex?global::Config.ConfigManager.Get(inherit):fallback==null || fallback(index);
    }
    /// <summary>
    /// A Harmony prefix: returning false skips the native level-up spawn when "Place On Level Up"
    /// is off.
    /// </summary>
    static bool BeforeLevel(){return !Active || global::Config.ConfigManager.Get(onLevel);}
    /// <summary>
    /// Receives the native 0.3 and returns the configured percentage as a fraction, e.g. 30 → 0.3.
    /// The inactive path keeps the native value.
    /// </summary>
    static float Move(float native){return Active?global::Config.ConfigManager.Get(move)/100f:native;}
    static float Attack(float native){return Active?global::Config.ConfigManager.Get(attack)/100f:native;}
    /// <summary>
    /// Finds each instruction that references a field named Warbanner, then searches the next seven
    /// instructions for the float 0.3. It inserts a call right after that constant: Move for the
    /// first match, Attack for the second. Jumping past the match stops the same constant from
    /// being patched twice. Anything other than exactly two matches throws, so the patch fails
    /// loudly instead of touching the wrong constants.
    /// </summary>
    static System.Collections.Generic.IEnumerable<CodeInstruction> StatsIL(System.Collections.Generic.IEnumerable<CodeInstruction> code){
      var instructions=new List<CodeInstruction>(code); int patched=0;
      for(int i=0;i<instructions.Count;i++){
        if(instructions[i].operand is FieldInfo field && field.Name=="Warbanner") for(int j=i+1;j<Math.Min(i+8,instructions.Count);j++) if(instructions[j].LoadsConstant(0.30000001192092896)){
          instructions.Insert(j+1,new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(Warbanner),patched++==0?"Move":"Attack")));
          i=j+1; break;
        }
      }
      if(patched!=2) throw new InvalidOperationException("Warbanner native speed anchors changed: "+patched);
      return instructions;
    }
    /// <summary>
    /// Swapped in for Inventory.GetItemCountEffective and returns the same count. It also records
    /// the inventory's master for the following InstantiateBanner call.
    /// </summary>
    static int SpawnCount(Inventory inventory,ItemDef item){
      int count=inventory.GetItemCountEffective(item); spawnOwner=Active?inventory.GetComponent<CharacterMaster>():null; return count;
    }
    /// <summary>
    /// Still records the owner, but reports 0 stacks when holdout banners are handled by
    /// ZoneUpdate, so the native teleporter or beacon code spawns no banner.
    /// </summary>
    static int HoldoutSpawnCount(Inventory inventory,ItemDef item){int count=SpawnCount(inventory,item);return Active&&global::Config.ConfigManager.Get(holdouts)?0:count;}
    /// <summary>
    /// Stands in for Instantiate&lt;GameObject&gt;(original, position, rotation). Only a
    /// WarbannerWard instance on the server consumes and clears spawnOwner, so other instantiations
    /// in the same method leave the owner in place.
    /// </summary>
    static GameObject InstantiateBanner(GameObject original,Vector3 position,Quaternion rotation){
      var owner=spawnOwner; var instance=UnityEngine.Object.Instantiate(original,position,rotation);
      if(Active && NetworkServer.active && original && original.name=="WarbannerWard"){spawnOwner=null;TrackBanner(owner,instance);}
      return instance;
    }
    /// <summary>
    /// Walks minionOwnership up to the top-level master, so a turret's banners count against its
    /// player. The seen set ends the walk if the chain loops. Destroyed banners are pruned before
    /// the new one is appended. With a cap of 3, a fourth banner makes the count 4 and evicts index
    /// 0. Its BuffWard is disabled before NetworkServer.Destroy so it stops buffing right away.
    /// </summary>
    static void TrackBanner(CharacterMaster owner,GameObject banner){
      if(!NetworkServer.active || !owner || !banner) return;
      var seen=new HashSet<CharacterMaster>(); for(;owner.minionOwnership && owner.minionOwnership.ownerMaster && seen.Add(owner);owner=owner.minionOwnership.ownerMaster){}
      var banners=ownedBanners.GetOrCreateValue(owner).Banners;
      banners.RemoveAll(go=>!go);
      banners.Add(banner);
      int maximum=global::Config.ConfigManager.Get(maximumBanners);
      while(maximum>0 && banners.Count>maximum){
        var oldest=banners[0]; banners.RemoveAt(0);
        if(!oldest) continue;
        var buff=oldest.GetComponent<BuffWard>(); if(buff) buff.enabled=false;
        NetworkServer.Destroy(oldest);
      }
    }
    /// <summary>
    /// Rewrites the first GetItemCountEffective call after each WardOnLevel field reference into a
    /// static call with the same stack shape, using the level-up or holdout variant. Call replaces
    /// a possible callvirt because the target is static. Every
    /// Instantiate&lt;GameObject&gt;(GameObject, Vector3, Quaternion) call becomes
    /// InstantiateBanner, whether or not a count came first.
    /// </summary>
    static System.Collections.Generic.IEnumerable<CodeInstruction> TrackSpawns(System.Collections.Generic.IEnumerable<CodeInstruction> code,MethodBase __originalMethod){
      bool level=__originalMethod.DeclaringType.Name=="WardOnLevelManager";
      bool pending=false;
      foreach(var instruction in code){
        if(instruction.operand is FieldInfo field && field.Name=="WardOnLevel") pending=true;
        if(pending && instruction.operand is MethodInfo count && count.Name=="GetItemCountEffective"){
          instruction.opcode=OpCodes.Call;
          instruction.operand=ReflectionTools.Method(typeof(Warbanner),level?"SpawnCount":"HoldoutSpawnCount");
          pending=false;
        }
        if(instruction.operand is MethodInfo instantiate && instantiate.DeclaringType==typeof(UnityEngine.Object) && instantiate.Name=="Instantiate" && instantiate.IsGenericMethod && instantiate.GetGenericArguments()[0]==typeof(GameObject)){
          var parameters=instantiate.GetParameters();
          if(parameters.Length==3 && parameters[1].ParameterType==typeof(Vector3) && parameters[2].ParameterType==typeof(Quaternion)){
            instruction.opcode=OpCodes.Call;
            instruction.operand=ReflectionTools.Method(typeof(Warbanner),"InstantiateBanner");
          }
        }
        yield return instruction;
      }
    }
    /// <summary>
    /// Records the stack count a ward was raised with, so WardUpdate scales radius and duration
    /// from stacks rather than from the radius it overwrites.
    /// </summary>
    sealed class WardSettings:MonoBehaviour{internal int Stacks=1;}
    static void WardUpdate(BuffWard __instance){
      if(!Active || __instance.buffDef!=RoR2Content.Buffs.Warbanner) return;
      var local=__instance.GetComponent<WardSettings>();
      // Native wards carry no stack count, so one is recovered from the native radius (16 plus 8
      // per extra stack). For example, 32m gives (32-8)/8 = 3 stacks; anything below gives at
      // least 1.
      if(!local){local=__instance.gameObject.AddComponent<WardSettings>();local.Stacks=Math.Max(1,Mathf.RoundToInt((__instance.radius-8f)/8f));}
      // The buff lasts at least one refresh interval, so a body standing inside never loses it
      // between refreshes.
      __instance.buffDuration=Mathf.Max(global::Config.ConfigManager.Get(interval),CommonItemSupport.Linear(local.Stacks,global::Config.ConfigManager.Get(duration),global::Config.ConfigManager.Get(durationStack)));
      __instance.interval=global::Config.ConfigManager.Get(interval);
      // Clearing the permanent flag makes the timed buffDuration apply, which lets the buff linger
      // after a body leaves.
      if(permanentBuff!=null) permanentBuff.SetValue(__instance,false);
      __instance.Networkradius=CommonItemSupport.Linear(local.Stacks,global::Config.ConfigManager.Get(radius),global::Config.ConfigManager.Get(radiusStack));
      __instance.expires=global::Config.ConfigManager.Get(wardLife)>=0;__instance.expireDuration=Mathf.Max(0,global::Config.ConfigManager.Get(wardLife));
    }
    /// <summary>
    /// Prefers the controller's isFullyCharged property. Otherwise it compares charge with
    /// maxCharge, using 1 when that field cannot be found.
    /// </summary>
    static bool FullyCharged(HoldoutZoneController zone){
      if(fullyCharged!=null && fullyCharged.PropertyType==typeof(bool)) return (bool)fullyCharged.GetValue(zone,null);
      float maximum=maximumCharge==null?1:Convert.ToSingle(maximumCharge.GetValue(zone));
      return zone.charge>=maximum;
    }
    /// <summary>
    /// A Harmony prefix on the zone's update. The first update of an enabled zone that is not yet
    /// fully charged raises banners once. A zone already full when first seen raises nothing.
    /// </summary>
    static void ZoneUpdate(HoldoutZoneController __instance){
      if(!Active || !global::Config.ConfigManager.Get(holdouts) || !NetworkServer.active || !__instance.enabled) return;
      if(FullyCharged(__instance)) return;
      var state=zones.GetValue(__instance,_=>new ZoneState()); if(state.Raised) return;
      state.Raised=true;RaiseAll();
    }
    static void BossStarted(CharacterBody body){
      if(!Active || !global::Config.ConfigManager.Get(bosses) || !NetworkServer.active || !body || !body.teamComponent || body.teamComponent.teamIndex==TeamIndex.Player) return;
      var name=body.gameObject.name;
      // Maps body names to boss groups so multi-phase bodies share one key. ProvBody,
      // ProvDesperationBody and ProvFinalBody all count as Providence and raise banners once per
      // stage.
      string boss=name.StartsWith("Brother")?"Mithrix":name.Contains("VoidRaidCrab")?"Voidling":name.StartsWith("FalseSonBoss")?"FalseSon":name.StartsWith("ProvBody") || name.StartsWith("ProvDesperationBody") || name.StartsWith("ProvFinalBody")?"Providence":name.StartsWith("SolusWing")?"SolusWing":name.StartsWith("SolusHeart")?"SolusHeart":name.StartsWith("ScavLunar")?"TwistedScavenger":name.StartsWith("ReaperBoss")?"AnimaHarvester":null;
      if(boss==null) return;
      // A new Stage.instance resets the seen groups, so each boss can trigger again on a later
      // stage.
      if(bossStage!=Stage.instance){bossStage=Stage.instance;bossesSeen.Clear();}
      if(bossesSeen.Add(boss)) RaiseAll();
    }
    /// <summary>
    /// Places a ward at the feet of each living body with a team and at least one stack. The team
    /// filter, stack count and radius are set before NetworkServer.Spawn, so clients receive the
    /// configured ward. TrackBanner runs before the spawn, so the cap may evict an older banner
    /// first.
    /// </summary>
    static void RaiseAll(){
      if(!prefab) return;
      foreach(CharacterBody body in CharacterBody.readOnlyInstancesList){int stacks=CommonItemSupport.Count(body,RoR2Content.Items.WardOnLevel);
        if(stacks<=0 || !body.healthComponent.alive || !body.teamComponent) continue;
        GameObject ward=UnityEngine.Object.Instantiate(prefab,body.footPosition,Quaternion.identity);
        ward.GetComponent<TeamFilter>().teamIndex=body.teamComponent.teamIndex;
        ward.AddComponent<WardSettings>().Stacks=stacks;
        ward.GetComponent<BuffWard>().Networkradius=CommonItemSupport.Linear(stacks,global::Config.ConfigManager.Get(radius),global::Config.ConfigManager.Get(radiusStack));
        TrackBanner(body.master,ward); NetworkServer.Spawn(ward);
      }
    }
    /// <summary>
    /// Percentages apply before flat amounts. For example, 100 max health with 10% and +20 becomes
    /// 100 × 1.1 + 20 = 130.
    /// </summary>
    static void CapacityStats(CharacterBody b){
      if(!Active || !b.HasBuff(RoR2Content.Buffs.Warbanner)) return;
      CommonItemSupport.Set(b,"maxHealth",b.maxHealth*(1+Value("Maximum Health Buff (%)")/100)+Value("Flat Health Buff"));
      CommonItemSupport.Set(b,"maxShield",b.maxShield*(1+Value("Maximum Shield Buff (%)")/100)+Value("Flat Shield Buff"));
    }
    static void Stats(CharacterBody b){
      if(!Active || !b.HasBuff(RoR2Content.Buffs.Warbanner)) return;
      CommonItemSupport.Set(b,"damage",b.damage*(1+global::Config.ConfigManager.Get(damage)/100)+Value("Flat Damage Buff"));
      CommonItemSupport.Set(b,"armor",b.armor+global::Config.ConfigManager.Get(armour));
      CommonItemSupport.Set(b,"crit",b.crit+global::Config.ConfigManager.Get(crit));
      // Skipped while HealingDisabled is present, so neither the regen multiplier nor the flat
      // regen applies under that debuff.
      if(!b.HasBuff(RoR2Content.Buffs.HealingDisabled)) CommonItemSupport.Set(b,"regen",b.regen*(1+Value("Regeneration Buff (%)")/100)+global::Config.ConfigManager.Get(regen));
      CommonItemSupport.Set(b,"moveSpeed",b.moveSpeed+Value("Flat Movement Speed Buff"));
      CommonItemSupport.Set(b,"attackSpeed",b.attackSpeed+Value("Flat Attack Speed Buff"));
      CommonItemSupport.Set(b,"jumpPower",b.jumpPower*(1+Value("Jump Power Buff (%)")/100));
      CommonItemSupport.Set(b,"acceleration",b.acceleration*(1+Value("Acceleration Buff (%)")/100));
      CommonItemSupport.Set(b,"visionDistance",b.visionDistance*(1+Value("Vision Range Buff (%)")/100));
      CommonItemSupport.Set(b,"critMultiplier",b.critMultiplier*(1+Value("Critical Damage Buff (%)")/100));
      // The sprint multiplier applies after the flat movement bonus, so it also scales that bonus.
      if(b.isSprinting) CommonItemSupport.Set(b,"moveSpeed",b.moveSpeed*(1+Value("Sprint Speed Buff (%)")/100));
      if(global::Config.ConfigManager.Get(jumps)!=0) ReflectionTools.Property(typeof(CharacterBody),"maxJumpCount").SetValue(b,b.maxJumpCount+global::Config.ConfigManager.Get(jumps),null);
      // Cooldown scale multiplies, while flat reduction and bonus stocks add. The effects stack
      // with whatever other handlers have already applied this recalculation.
      if(b.skillLocator) foreach(GenericSkill skill in b.skillLocator.allSkills){if(!skill)continue;skill.cooldownScale*=1-Value("Skill Cooldown Reduction (%)")/100;skill.flatCooldownReduction+=Value("Flat Skill Cooldown Reduction");skill.bonusStockFromBody+=global::Config.ConfigManager.Get(stocks);}
    }
    /// <summary>
    /// Builds the item and buff text from the live config values. The holdout, boss and cap clauses
    /// appear only when those options are enabled.
    /// </summary>
    static string Description(){return "On level up"+(global::Config.ConfigManager.Get(holdouts)?", when a holdout starts":" or starting a Teleporter event")+(global::Config.ConfigManager.Get(bosses)?", or when a final boss spawns":"")+", raise a banner within <style=cIsUtility>"+global::Config.ConfigManager.Get(radius)+"m</style> <style=cStack>(+"+global::Config.ConfigManager.Get(radiusStack)+"m per stack)</style>. Grants <style=cIsUtility>"+global::Config.ConfigManager.Get(move)+"% movement speed</style>, <style=cIsDamage>"+global::Config.ConfigManager.Get(attack)+"% attack speed</style>, <style=cIsDamage>"+global::Config.ConfigManager.Get(damage)+"% damage</style>, <style=cIsHealing>"+global::Config.ConfigManager.Get(regen)+" health regeneration</style>, <style=cIsHealing>"+global::Config.ConfigManager.Get(armour)+" armour</style> and <style=cIsDamage>"+global::Config.ConfigManager.Get(crit)+"% critical chance</style>. Buffs linger for <style=cIsUtility>"+global::Config.ConfigManager.Get(duration)+" seconds</style> after leaving."+(global::Config.ConfigManager.Get(maximumBanners)>0?" Maximum <style=cIsUtility>"+global::Config.ConfigManager.Get(maximumBanners)+"</style> banners per player. New banners replace the oldest.":"");}
  }
}
