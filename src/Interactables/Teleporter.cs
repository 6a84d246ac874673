/*
 * Retunes the teleporter's holdout zone from config: its radius, its charge time, full-speed
 * charging with one player, and a larger radius and faster charging once its bosses are dead. Init
 * binds the settings, patches the game's start and update methods, and subscribes to the server's
 * boss-defeat event. When a teleporter starts, a Settings component is added to its holdout zone.
 * It saves the zone's original values and hooks the zone's radius and charge-rate calculations.
 * Before every zone update, Configure writes the configured or original base values back. Boss
 * defeat is recorded from the server event on the host, and from squad membership reaching zero on
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Config;
using Tools   = RaldaLio.ReflectionTools;
namespace Tweaks.Interactables
{
    internal static class Teleporter
    {
        static ConfigEntry<bool>  enabled,fullSpeed;
        static ConfigEntry<float> radius,duration,defeatedRadius,defeatedSpeed;
        internal static void Init()
        {
            // Each Number entry is clamped by an AcceptableValueRange, so for example a radius
            // outside 1 to 100000 is not accepted.
            enabled=ConfigManager.BindBool("Interactables - Teleporter","Enabled",true,"Enable Teleporter changes.");
            radius=Number("Interactables - Teleporter","Holdout Radius",90,1,100000,"Radius of the Teleporter holdout zone in metres. Vanilla: 60.");
            duration=Number("Interactables - Teleporter","Charge Time",90,1,3600,"Seconds required for normal Teleporter charging at full speed. Does not override DLC overcharging or its pauses. Vanilla: 90.");
            fullSpeed=ConfigManager.BindBool("Interactables - Teleporter","Full Speed With One Player",false,"Charge at full speed with at least one player inside the holdout zone. Vanilla: False.");
            defeatedRadius=Number("Interactables - Teleporter","Radius After Boss Defeated",10000,1,100000,"Minimum holdout radius after all Teleporter bosses are defeated. 10000 covers effectively the entire map. Vanilla: no increase.");
            defeatedSpeed=Number("Interactables - Teleporter","Charge Speed After Boss Defeated",1.5f,0.01f,100,"Multiply normal charging speed after all Teleporter bosses are defeated. Does not affect the Soul-binding ritual or overcharging. Vanilla: 1.");
            Harmony h=new Harmony("quameTia.sybeVia.Interactables.Teleporter");
            // The postfix on the teleporter's Start attaches the per-zone Settings. The DoUpdate
            // prefix re-applies config every frame, so config edits take effect while the zone is
            // running.
            h.Patch(Tools.Method(typeof(TeleporterInteraction),"Start"),postfix:new HarmonyMethod(typeof(Teleporter),nameof(AfterStart)));
            h.Patch(Tools.Method(typeof(HoldoutZoneController),"DoUpdate"),prefix:new HarmonyMethod(typeof(Teleporter),nameof(BeforeHoldoutUpdate)));
            h.Patch(Tools.Method(typeof(HoldoutZoneController),"Start"),postfix:new HarmonyMethod(typeof(Teleporter),nameof(AfterHoldoutStart)));
            // This event fires only on the server. Clients track defeats through the CombatSquad
            // callbacks instead.
            BossGroup.onBossGroupDefeatedServer+=BossDefeated;
        }
        static ConfigEntry<float> Number(string section,string key,float value,float minimum,float maximum,string description)
            =>ConfigManager.Bind(section,key,value,new ConfigDescription(description,new AcceptableValueRange<float>(minimum,maximum)));
        /// <summary>
        /// Holds every live Settings so BossDefeated can reach them all. OnDestroy removes each
        /// entry.
        /// </summary>
        static readonly HashSet<Settings> settingsInstances=new HashSet<Settings>();
        /// <summary>
        /// Per-zone state that sits on the holdout zone's GameObject. It keeps the zone's original
        /// values so disabling the feature can restore them.
        /// </summary>
        internal sealed class Settings : MonoBehaviour
        {
            internal TeleporterInteraction Owner;
            internal HoldoutZoneController Zone;
            internal CombatSquad Squad;
            internal float OriginalRadius,OriginalDuration,OriginalScaling;
            internal bool Defeated;
            internal enum Phase { Normal, Interlude, Overcharge }
            /// <summary>
            /// The overcharge state type is looked up by name. If the type is absent, both
            /// FieldInfos stay null, and the extra-boss tracking falls back to the name search or
            /// does nothing.
            /// </summary>
            static readonly Type overchargeType=typeof(TeleporterInteraction).Assembly.GetType("EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState");
            static readonly FieldInfo extraGroupField=overchargeType==null?null:Tools.Field(overchargeType,"extraBossGroupServer");
            static readonly FieldInfo extraPrefabField=overchargeType==null?null:Tools.Field(overchargeType,"extraBossGroupPrefab");
            object currentState;
            Phase phase;
            BossGroup extraGroup;
            CombatSquad extraSquad;
            bool extraSeen,extraDefeated;
            float nextClientSearch;
            /// <summary>
            /// Sorts a state machine state by its full type name. Any state that isn't one of the
            /// two overcharge states counts as Normal, and so does null.
            /// </summary>
            internal static Phase Classify(string stateName)
                =>stateName=="EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState"?Phase.Overcharge
                 :stateName=="EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingInterludeState"?Phase.Interlude
                 :Phase.Normal;
            /// <summary>
            /// Only the Normal phase gets the configured or original duration. Interlude and
            /// Overcharge keep the zone's current value, so their own timings are left alone.
            /// </summary>
            internal static float DurationForPhase(Phase phase,float current,bool active,float configured,float original)
                =>phase==Phase.Normal?(active?configured:original):current;
            /// <summary>
            /// Only positive rates are scaled. For example, 0.0111 with a multiplier of 1.5 becomes
            /// about 0.0167, while a zero or negative rate (paused or draining) passes through
            /// unchanged.
            /// </summary>
            internal static float RateAfterBoss(float rate,bool afterBoss,float multiplier)
                =>afterBoss && rate>0f?rate*multiplier:rate;
            internal static float RateForPhase(Phase phase,float rate,bool afterBoss,float multiplier)
                =>RateAfterBoss(rate,afterBoss && phase==Phase.Normal,multiplier);
            /// <summary>
            /// Interlude never qualifies. Overcharge needs the extra boss group to have been seen
            /// with members and then defeated, so an extra group that never spawned doesn't count.
            /// </summary>
            internal static bool BossBonusReady(Phase phase,bool normalDefeated,bool seenExtra,bool defeatedExtra)
                =>phase==Phase.Normal?normalDefeated:phase==Phase.Overcharge && seenExtra && defeatedExtra;
            /// <summary>
            /// The getter calls RefreshEncounter first, so the phase and the extra-boss flags are
            /// current before every radius or rate check.
            /// </summary>
            bool AfterBoss
            {
                get
                {
                    RefreshEncounter();
                    return ConfigManager.Get(Teleporter.enabled) && Owner && Owner.isCharging && BossBonusReady(phase,Defeated,extraSeen,extraDefeated);
                }
            }
            /// <summary>
            /// When the state machine's state object changes, all per-phase tracking is cleared,
            /// including the subscription to the previous extra squad.
            /// </summary>
            void RefreshEncounter()
            {
                object state=Owner && Owner.mainStateMachine?Owner.mainStateMachine.state:null;
                if(!ReferenceEquals(currentState,state))
                {
                    UnwatchExtra();
                    currentState=state;
                    phase=Classify(state?.GetType().FullName);
                    extraSeen=false;
                    extraDefeated=false;
                    nextClientSearch=0;
                }
                if(phase!=Phase.Overcharge || state==null)return;
                // The extra boss group is read from the overcharge state's server field. When that
                // yields nothing, the prefab name search below finds it instead.
                BossGroup current=extraGroupField?.GetValue(state) as BossGroup;
                if(!current && !extraGroup && Time.unscaledTime>=nextClientSearch)
                {
                    // The search through every tracked BossGroup is throttled to once every 0.25
                    // unscaled seconds.
                    nextClientSearch=Time.unscaledTime+0.25f;
                    var prefab=extraPrefabField?.GetValue(state) as GameObject;
                    if(prefab)foreach(BossGroup found in InstanceTracker.GetInstancesList<BossGroup>())
                        if(found && found!=Owner.bossGroup && found.gameObject.name==prefab.name+"(Clone)"){current=found;break;}
                }
                if(current && current!=extraGroup)
                {
                    // Unsubscribes from any earlier group before subscribing, so handlers don't
                    // pile up when the group changes.
                    UnwatchExtra();
                    extraGroup=current;
                    extraSquad=current.combatSquad;
                    if(extraSquad)
                    {
                        extraSquad.onMemberDiscovered+=ExtraDiscovered;
                        extraSquad.onMemberLost+=ExtraLost;
                    }
                }
                // Members still alive mean the extra fight is ongoing. This clears a defeat flag
                // that was set earlier.
                if(extraSquad && extraSquad.memberCount>0)
                {
                    extraSeen=true;
                    extraDefeated=false;
                }
            }
            /// <summary>
            /// Called on the server for each defeated group. Only the group that matches the
            /// current phase, the teleporter's own boss group or the extra group, sets a flag, and
            /// only while charging.
            /// </summary>
            internal void RecordDefeat(BossGroup group)
            {
                RefreshEncounter();
                if(!Owner || !Owner.isCharging)return;
                if(phase==Phase.Normal && group==Owner.bossGroup)Defeated=true;
                else if(phase==Phase.Overcharge && group==extraGroup){extraSeen=true;extraDefeated=true;}
            }
            void ExtraDiscovered(CharacterMaster master){extraSeen=true;extraDefeated=false;}
            void ExtraLost(CharacterMaster master)
            {
                // Client-only. The host relies on RecordDefeat, so this and MemberLost don't
                // double up with the server event.
                if(!NetworkServer.active && extraSeen && extraSquad && extraSquad.memberCount==0)extraDefeated=true;
            }
            void UnwatchExtra()
            {
                if(extraSquad)
                {
                    extraSquad.onMemberDiscovered-=ExtraDiscovered;
                    extraSquad.onMemberLost-=ExtraLost;
                }
                extraGroup=null;
                extraSquad=null;
            }
            internal void Configure()
            {
                // Configure may run before or after the zone is destroyed, so a missing Zone is
                // simply skipped.
                if(!Zone)return;
                RefreshEncounter();
                bool active=ConfigManager.Get(Teleporter.enabled);
                Zone.baseRadius=active?ConfigManager.Get(radius):OriginalRadius;
                Zone.baseChargeDuration=DurationForPhase(phase,Zone.baseChargeDuration,active,ConfigManager.Get(duration),OriginalDuration);
                // A player-count scaling of 0 removes the slowdown for partial crews. With one
                // player inside, charging runs at full speed.
                Zone.playerCountScaling=active && ConfigManager.Get(fullSpeed)?0:OriginalScaling;
            }
            internal void CalculateRadius(ref float value)
            {
                // Max only raises the radius, so a value already above the configured minimum is
                // kept.
                if(AfterBoss)value=Mathf.Max(value,ConfigManager.Get(defeatedRadius));
            }
            internal void CalculateRate(ref float value)
            {
                bool eligible=AfterBoss;
                value=RateForPhase(phase,value,eligible,ConfigManager.Get(defeatedSpeed));
            }
            /// <summary>
            /// A new boss member appearing clears the defeat, so the bonus stops until the squad is
            /// empty again.
            /// </summary>
            internal void MemberDiscovered(CharacterMaster master){Defeated=false;}
            internal void MemberLost(CharacterMaster master)
            {
                if(!NetworkServer.active && Owner && Owner.isCharging && Squad && Squad.memberCount==0)Defeated=true;
            }
            /// <summary>
            /// Detaches every handler that AfterStart and RefreshEncounter added, so the zone and
            /// squads keep no references to a destroyed component.
            /// </summary>
            void OnDestroy()
            {
                settingsInstances.Remove(this);
                UnwatchExtra();
                if(Zone)
                {
                    Zone.calcRadius-=CalculateRadius;
                    Zone.calcChargeRate-=CalculateRate;
                }
                if(Squad)
                {
                    Squad.onMemberDiscovered-=MemberDiscovered;
                    Squad.onMemberLost-=MemberLost;
                }
            }
        }
        static void AfterStart(TeleporterInteraction __instance)
        {
            HoldoutZoneController zone=__instance.holdoutZoneController;
            // Skips zones that already have Settings, so the radius and rate handlers aren't added
            // twice.
            if(!zone || zone.GetComponent<Settings>())return;
            Settings settings=zone.gameObject.AddComponent<Settings>();
            settingsInstances.Add(settings);settings.Owner=__instance;settings.Zone=zone;
            // The base values are captured before Configure changes them, so disabling the feature
            // can restore them.
            settings.OriginalRadius=zone.baseRadius;
            settings.OriginalDuration=zone.baseChargeDuration;
            settings.OriginalScaling=zone.playerCountScaling;
            zone.calcRadius+=settings.CalculateRadius;
            zone.calcChargeRate+=settings.CalculateRate;
            settings.Squad=__instance.bossGroup?__instance.bossGroup.combatSquad:null;
            if(settings.Squad)
            {
                settings.Squad.onMemberDiscovered+=settings.MemberDiscovered;
                settings.Squad.onMemberLost+=settings.MemberLost;
            }
            // Applies the config at once, before the first DoUpdate.
            settings.Configure();
        }
        static void BeforeHoldoutUpdate(HoldoutZoneController __instance)
        {
            Settings settings=__instance.GetComponent<Settings>();if(settings)settings.Configure();
        }
        static void AfterHoldoutStart(HoldoutZoneController __instance)
        {
            Settings settings=__instance.GetComponent<Settings>();if(!settings)return;
            // Removing and re-adding the handler moves it to the end of the delegate's invocation
            // list. The Max floor then runs after any radius handlers added during the zone's own
            // Start.
            __instance.calcRadius-=settings.CalculateRadius;
            __instance.calcRadius+=settings.CalculateRadius;
        }
        static void BossDefeated(BossGroup group)
        {
            // Clients return early here; they rely on the squad callbacks instead.
            if(!NetworkServer.active || !group)return;
            foreach(Settings settings in settingsInstances)if(settings)settings.RecordDefeat(group);
        }
    }
}
