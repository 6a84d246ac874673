/*
 * Reworks the squid turret item. Each turret summoned by an owner holding it gets stat
 * multipliers, a lifetime and optional inherited items, plus a configured proc coefficient and
 * optional tar on hit. Spawn configures a turret once and records it in a weak table keyed by
 * master. Tick runs Spawn for turrets it missed, keeps BoostAttackSpeed cleared and keeps
 * HealthDecay at its target. Holdout hooks keep a timer per zone and player, and they summon a
 * turret near the zone centre whenever a player's interval elapses during charging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using Tweaks.Items.Common;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Uncommon;

static class SquidPolyp{
 /// <summary>
 /// Compared against ItemDef.name, the internal item name, when copying the summoner's inventory.
 /// </summary>
 static readonly string[] excluded={"Squid","DronesDropDynamite","PhysicsProjectile","MinorConstructOnKill","BeetleGland","RoboBallBuddy","DroneWeapons"};
 /// <summary>
 /// Marks masters that are already configured so their multipliers are applied only once. Weak keys
 /// let destroyed masters drop out without cleanup.
 /// </summary>
 static readonly ConditionalWeakTable<CharacterMaster,Setup>configured=new();
 const string HoldoutSpawns="Spawn During Holdout Zones",SpawnInterval="Holdout Spawn Interval",
  IntervalReduction="Holdout Spawn Interval Reduction Per Stack (%)";
 const float MinimumInterval=1;
 /// <summary>
 /// The outer key is the zone and the inner key is the player master. Removing an inner entry makes
 /// that player's timer restart from zero.
 /// </summary>
 static readonly ConditionalWeakTable<HoldoutZoneController,ConditionalWeakTable<CharacterMaster,HoldoutTimer>>
  holdoutTimers=new();
 static UncommonConfig c;
 static CharacterSpawnCard squidSpawnCard;
 internal static void Init(){c=new("Squid Polyp","Squid",true);
  c.Pair("Duration",30,5,"Turret lifetime in seconds. Vanilla: 30, no duration stacking.");
  c.B("Strict Lifetime",true,"Use a strict lifetime instead of continuously draining health.");
  c.B("Apply Tar On Hit",true,"Squid attacks apply tar.");c.Pair("Tar Duration",2,0,"Tar duration in seconds. Vanilla: no tar.");
  c.Pair("Health Bonus (%)",0,20,"Extra health for the squid. Vanilla: 0%.");
  c.Pair("Attack Speed Bonus (%)",100,100,"Extra attack speed. Vanilla: 100% per additional item stack.");
  c.B("Inherit Items",false,"Copy the summoner's inventory to the squid, excluding deployable-generating items to prevent recursion.");
  c.Pair("Damage (%)",100,0,"Multiplier for the squid's attack damage. Vanilla: 100%.");
  c.Pair("Proc Coefficient",1,0,"Squid attack proc coefficient. Vanilla: 1.");
  c.B(HoldoutSpawns,true,
   "Periodically summon Squid Turrets near the centre of a charging holdout zone "
   +"for each living player holding this item. Vanilla: false.");
  c.N(SpawnInterval,15,"Seconds between Squid Turret spawns during a holdout. Minimum: 1 second. "
   +"Vanilla: no timed spawns.",min:MinimumInterval);
  c.N(IntervalReduction,0,"Percentage reduction to the remaining spawn interval for each additional stack. "
   +"Vanilla: no timed spawns.",max:100);
  if(c.Enabled.Value){MasterSummon.onServerMasterSummonGlobal+=(Action<MasterSummon.MasterSummonReport>)Spawn;
   UncommonItemSupport.Patch(typeof(HoldoutZoneController),"Update",typeof(SquidPolyp),null,nameof(TickHoldout));
   UncommonItemSupport.Patch(typeof(HoldoutZoneController),"OnDisable",typeof(SquidPolyp),null,nameof(ResetHoldout));}
  UncommonItemSupport.Ensure();UncommonItemSupport.Hit+=(Action<DamageReport>)Hit;UncommonItemSupport.Tick+=(Action<CharacterBody>)Tick;
  UncommonItemSupport.BeforeDamage+=(Action<HealthComponent,DamageInfo>)Damage;
  // Hides the reduction row from the stat display, and shows the interval only while holdout
  // spawns are on.
  c.ShowStat=key=>key!=IntervalReduction&&(key!=SpawnInterval||c.B(HoldoutSpawns));
  // Shows the stack-reduced interval instead of the generic total, so the displayed value matches
  // the timer.
  c.StatValue=(key,n,value)=>key==SpawnInterval?HoldoutInterval(n):value;
  c.Text(()=>$"Activating an interactable summons a <style=cIsDamage>Squid Turret</style> for {c.V("Duration","s","cIsUtility")}.{(c.B(HoldoutSpawns)?HoldoutDescription():"")}{(c.B("Apply Tar On Hit")?" Its attacks <style=cIsUtility>tar</style> enemies.":"")}",
   ()=>$"Summon <style=cIsDamage>Squid Turrets</style> by activating interactables{(c.B(HoldoutSpawns)?" or during holdout events.":".")}");}
 /// <summary>
 /// For example, 15 s with a 20% reduction at three stacks gives 15 × 0.8² = 9.6 s. A 100%
 /// reduction at two stacks gives 0, which is clamped up to 1 s.
 /// </summary>
 static float HoldoutInterval(int stacks)=>Mathf.Max(MinimumInterval,
  UncommonCalculations.StackCooldown(c.F(SpawnInterval),c.F(IntervalReduction),stacks));
 static string HoldoutDescription(){float reduction=c.F(IntervalReduction);
  return $" During a charging holdout event, summon a turret near the centre every {c.V(SpawnInterval,"s","cIsUtility")}"+
   $"{(reduction>0?" <style=cStack>(-"+reduction.ToString("0.##",CultureInfo.InvariantCulture)+"% per stack)</style>":"")}.";}
 /// <summary>
 /// Clearing the timers when the zone is disabled means a re-enabled zone starts every player at
 /// zero.
 /// </summary>
 static void ResetHoldout(HoldoutZoneController __instance)=>holdoutTimers.Remove(__instance);
 static void TickHoldout(HoldoutZoneController __instance){HoldoutZoneController zone=__instance;
  if(!NetworkServer.active)return;
  // Switching the option off or reaching full charge discards all elapsed time for the zone.
  if(!c.Active||!c.B(HoldoutSpawns)||zone.isFullyCharged){holdoutTimers.Remove(zone);return;}
  // While charging is paused, the timers are frozen rather than reset.
  if(zone.currentChargeRateServer<=0||zone.currentRadius<=0)return;
  ConditionalWeakTable<CharacterMaster,HoldoutTimer>timers=holdoutTimers.GetOrCreateValue(zone);
  foreach(PlayerCharacterMasterController playerController in PlayerCharacterMasterController.instances){
   CharacterMaster master=playerController?playerController.master:null;if(!master)continue;
   CharacterBody body=master.GetBody();int stacks=c.Count(body);
   // Count returns 0 for a missing body, so the healthComponent checks only run on a real body.
   // Players on another team, or dead players, lose their timer.
   if(stacks<=0||master.teamIndex!=zone.chargingTeam||!body.healthComponent||!body.healthComponent.alive){
    timers.Remove(master);continue;}
   // The timer is driven by Update, so it uses the frame delta. Elapsed is reset to 0 rather than
   // reduced by the interval, which drops any overshoot and limits each player to one turret per
   // frame.
   HoldoutTimer entry=timers.GetOrCreateValue(master);entry.Elapsed+=Time.deltaTime;
   float interval=HoldoutInterval(stacks);
   if(entry.Elapsed<interval)continue;
   entry.Elapsed=0;SummonAtHoldout(zone,body);}}
 sealed class HoldoutTimer{internal float Elapsed;}
 /// <summary>
 /// The spawn card is loaded on first use and cached.
 /// </summary>
 static void SummonAtHoldout(HoldoutZoneController zone,CharacterBody owner){DirectorCore director=DirectorCore.instance;
  if(!director)return;
  if(!squidSpawnCard)squidSpawnCard=LegacyResourcesAPI.Load<CharacterSpawnCard>(
   "SpawnCards/CharacterSpawnCards/cscSquidTurret");
  if(!squidSpawnCard)return;
  // The radius is capped at 12 m, and the minimum distance is 3 m or half the radius: a 4 m zone
  // gives 2–4 m.
  float radius=Mathf.Min(12,zone.currentRadius);var placement=new DirectorPlacementRule{
   placementMode=DirectorPlacementRule.PlacementMode.NearestNode,position=zone.transform.position,
   minDistance=Mathf.Min(3,radius*.5f),maxDistance=radius};
  var request=new DirectorSpawnRequest(squidSpawnCard,placement,RoR2Application.rng){
   teamIndexOverride=zone.chargingTeam,summonerBodyObject=owner.gameObject};
  // If the first attempt fails, it retries once with the minimum distance relaxed to 0.
  if(!director.TrySpawnObject(request)){placement.minDistance=0;director.TrySpawnObject(request);}}
 /// <summary>
 /// Handles only masters named SquidTurret that have a leader. The leader's stack count at summon
 /// time is stored and later drives Tick's decay target.
 /// </summary>
 static void Spawn(MasterSummon.MasterSummonReport r){CharacterMaster master=r.summonMasterInstance;
  if(!master||!master.name.StartsWith("SquidTurret",StringComparison.Ordinal)||!r.leaderMasterInstance)return;
  CharacterBody owner=r.leaderMasterInstance.GetBody();int n=c.Count(owner);
  if(n==0)return;CharacterBody b=master.GetBody();if(!b)return;
  // Skips masters that are already configured, so the multipliers below are never applied twice.
  if(configured.TryGetValue(master,out _))return;
  configured.Add(master,new(){Stacks=n});
  // In strict mode the Lifetime component kills the master when the total duration runs out.
  Lifetime timer=master.gameObject.AddComponent<Lifetime>();timer.Master=master;timer.Remaining=c.Total("Duration",n);
  if(c.B("Inherit Items")){foreach(var found in ItemCatalog.allItems){ItemDef item=ItemCatalog.GetItemDef(found);
  if(Array.IndexOf(excluded,item.name)>=0)continue;int count=owner.inventory.GetItemCountEffective(found);
  if(count>0)master.inventory.GiveItemPermanent(found,count);}}
  // In non-strict mode the timer is removed and HealthDecay is set to the rounded duration, with a
  // minimum of 1: 32.4 s becomes 32.
  if(!c.B("Strict Lifetime")){UnityEngine.Object.Destroy(timer);
   master.inventory.ResetItemPermanent(RoR2Content.Items.HealthDecay);
   master.inventory.GiveItemPermanent(RoR2Content.Items.HealthDecay,Mathf.Max(1,Mathf.RoundToInt(c.Total("Duration",n))));
  }else master.inventory.ResetItemPermanent(RoR2Content.Items.HealthDecay);
  // BoostAttackSpeed is cleared so that attack speed comes only from the configured multiplier
  // below.
  master.inventory.ResetItemPermanent(RoR2Content.Items.BoostAttackSpeed);
  // Base and level values are both scaled so the bonus holds at every level. Damage is a plain
  // multiplier, so 100% leaves it unchanged.
  b.baseMaxHealth*=1+c.Total("Health Bonus (%)",n)/100;b.levelMaxHealth*=1+c.Total("Health Bonus (%)",n)/100;
  b.baseAttackSpeed*=1+c.Total("Attack Speed Bonus (%)",n)/100;b.levelAttackSpeed*=1+c.Total("Attack Speed Bonus (%)",n)/100;
  b.baseDamage*=c.Total("Damage (%)",n)/100;b.levelDamage*=c.Total("Damage (%)",n)/100;
  b.MarkAllStatsDirty();}
 static void Tick(CharacterBody b){
  // Only owned turrets are handled, because the missing-setup path needs an owner master to stand
  // in as leader.
  if(!c.Active||!b.master?.minionOwnership?.ownerMaster||!b.name.StartsWith("SquidTurret",StringComparison.Ordinal))return;
  if(!configured.TryGetValue(b.master,out Setup setup)){
   // Configures turrets that Spawn did not catch. If Spawn still declines, for example because the
   // owner has no stacks, nothing else runs.
   Spawn(new MasterSummon.MasterSummonReport{summonMasterInstance=b.master,leaderMasterInstance=b.master.minionOwnership.ownerMaster});}
  if(configured.TryGetValue(b.master,out setup)){if(b.inventory.GetItemCountPermanent(RoR2Content.Items.BoostAttackSpeed)>0)
   b.inventory.ResetItemPermanent(RoR2Content.Items.BoostAttackSpeed);
  // The target is recomputed on every tick from current config, so switching to strict mode
  // removes existing decay.
  int targetDecay=c.B("Strict Lifetime")?0:Mathf.Max(1,Mathf.RoundToInt(c.Total("Duration",setup.Stacks)));
  int decay=b.inventory.GetItemCountPermanent(RoR2Content.Items.HealthDecay);
  if(decay!=targetDecay){b.inventory.ResetItemPermanent(RoR2Content.Items.HealthDecay);
   if(targetDecay>0)b.inventory.GiveItemPermanent(RoR2Content.Items.HealthDecay,targetDecay);}}}
 sealed class Setup{internal int Stacks;}
 /// <summary>
 /// Runs on the server only. It kills the master once the time runs out, then removes itself even
 /// if the master is already gone.
 /// </summary>
 sealed class Lifetime:MonoBehaviour{internal float Remaining;internal CharacterMaster Master;
  void FixedUpdate(){if(!NetworkServer.active)return;Remaining-=Time.fixedDeltaTime;
   if(Remaining<=0){if(Master)Master.TrueKill();Destroy(this);}}}
 static void Damage(HealthComponent victim,DamageInfo info){CharacterBody b=info.attacker?info.attacker.GetComponent<CharacterBody>():null;
  if(!c.Active||!b||!b.name.StartsWith("SquidTurret",StringComparison.Ordinal))return;CharacterMaster owner=b.master?.minionOwnership?.ownerMaster;
  // Damage-over-time ticks keep their own coefficient, and only direct hits are overwritten. An
  // owner with no live body gives 0 stacks and no change.
  int n=owner?c.Count(owner.GetBody()):0;if(n>0&&info.dotIndex==DotController.DotIndex.None)info.procCoefficient=c.Total("Proc Coefficient",n);}
 static void Hit(DamageReport r){if(!c.Active||!c.B("Apply Tar On Hit")||!r.attackerBody||!r.attackerBody.name.StartsWith("SquidTurret",StringComparison.Ordinal)||!r.victimBody)return;
  CharacterMaster owner=r.attackerBody.master?.minionOwnership?.ownerMaster;int n=owner?c.Count(owner.GetBody()):0;
  // Tar needs a positive proc coefficient, so a coefficient of 0 also stops tar.
  if(n>0&&r.damageInfo.procCoefficient>0)r.victimBody.AddTimedBuff(RoR2Content.Buffs.ClayGoo,c.Total("Tar Duration",n));}
}
