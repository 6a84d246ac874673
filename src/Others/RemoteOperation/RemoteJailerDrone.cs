/*
 * Adds player-controlled skills to a Jailer Drone body prefab: four entity states with the
 * projectiles, fields and visuals they spawn, plus the config entries that tune them. Bind must
 * run first, because Register, RegisterProjectiles and Install all read the entries it creates.
 * Register builds the SkillDefs and Refresh applies cooldowns and text to them.
 * RegisterProjectiles builds the bolt, cage projectile, ring effect and networked field visual
 * into the content pack, and Install puts the skills on a prefab. At runtime the states run on the
 * authority or the server. Lockdown and Containment Cage hand off to server-side Field objects
 * that tick damage, roots and pulls, and each Field is drawn on clients by a spawned FieldVisual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Config;
using EntityStates;
using EntityStates.Drone.DroneJailer;
using HG;
using HG.GeneralSerializer;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using RoR2.Networking;
using Tweaks.ModCompatibility;
using Tweaks.Survivors;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using RaldaLio;

namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteJailerDrone
    {
        /// <summary>
        /// Root is the master toggle's section. The same one-letter constant goes to both
        /// RemoteDroneSkills.AddMachine and RemoteDroneSkills.MakeSkill for its slot, so each pair
        /// must stay matched.
        /// </summary>
        private const string Root = "Remote Operation - Jailer Drone"; private const string P = "MELREVEXJailerPrimary", S = "MELREVEXJailerSecondary", U = "MELREVEXJailerUtility", X = "MELREVEXJailerSpecial";
        /// <summary>
        /// Bind fills these fields. Nearly every use reads the entry through ConfigManager.Get when
        /// it is needed rather than caching it, so most number changes take effect on the next
        /// cast, tick or step.
        /// </summary>
        private static ConfigEntry<bool> enabled,primaryOn,secondaryOn,utilityOn,specialOn; private static ConfigEntry<float> boltDamage,boltBounceLoss,boltBounceRange,boltInterval,boltSpeed,boltLifetime,boltHitRadius,boltTurnRate,boltHomingRange,transferCastTime,boltProc,boltSlowDuration,lockdownDamage,lockdownRadius,lockdownDuration,lockdownRoot,lockdownCooldown,lockdownProc,lockdownRange,transferDistance,transferRadius,transferDamage,transferRoot,transferCooldown,transferProc,cageInitial,cageDps,cageDuration,cageStun,cagePullRadius,cageRadius,cageInitialProc,cageTickProc,cageCooldown,cageRange,cagePull,cageTick,cageProjectileSpeed,cageProjectileLifetime,cageProjectileHitRadius;
        /// <summary>
        /// N places each number under the same per-skill section that Bind uses for that skill's
        /// toggle, so a skill's switch and its numbers are grouped together.
        /// </summary>
        private static ConfigEntry<float> N(string section, string key, float value, string help) => RemoteDroneSkills.Number($"Remote Operation - Jailer Drone - {section}", key, value, help);
        /// <summary>
        /// Bind only creates entries. It must run before Register, Install or RegisterProjectiles,
        /// because they dereference enabled and the per-skill toggles through .Value.
        /// </summary>
        internal static void Bind()
        {
            // enabled gates Register, RegisterProjectiles and Install. The four per-skill toggles
            // below are checked only in Install, so a disabled skill still has its SkillDef built.
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Add player-controlled Jailer Drone skills. AI drones are unchanged. Vanilla: False.");
            primaryOn = ConfigManager.BindStartupBool("Remote Operation - Jailer Drone - Restraint Bolt", "Changes Enabled", true, "Enable Restraint Bolt.");
            secondaryOn = ConfigManager.BindStartupBool("Remote Operation - Jailer Drone - Lockdown", "Changes Enabled", true, "Enable Lockdown.");
            utilityOn = ConfigManager.BindStartupBool("Remote Operation - Jailer Drone - Prison Transfer", "Changes Enabled", true, "Enable Prison Transfer.");
            specialOn = ConfigManager.BindStartupBool("Remote Operation - Jailer Drone - Containment Cage", "Changes Enabled", true, "Enable Containment Cage.");
            boltDamage = N("Restraint Bolt", "Damage (%)", 200, "Damage of the initial hit.");
            // BoltImpact starts a bounce chain only when this loss is above zero, the bounce range
            // is above zero and the bolt damage is larger than the loss. Refresh shows the bounce
            // sentence under the same three conditions.
            boltBounceLoss = N("Restraint Bolt", "Damage Loss Per Bounce (percentage points)", 50, "Subtract this much base damage from each successive hit. Set to 0 to disable bounces.");
            boltBounceRange = N("Restraint Bolt", "Bounce Range (m)", 18, "Maximum distance between successive targets.");
            boltInterval = N("Restraint Bolt", "Firing Interval (s)", 0.8f, "Delay between bolts, reduced by attack speed.");
            boltSpeed = N("Restraint Bolt", "Projectile Speed (m/s)", 125, "Bolt travel speed. Vanilla (this rework): 90m/s.");
            boltHitRadius = N("Restraint Bolt", "Hit Radius (m)", 1.6f, "Forgiveness around the bolt trajectory.");
            boltTurnRate = N("Restraint Bolt", "Homing Turn Speed (degrees/s)", 65, "Maximum steering rate toward enemies near the bolt's flight path.");
            boltHomingRange = N("Restraint Bolt", "Homing Range (m)", 18, "Maximum acquisition distance for subtle projectile steering.");
            boltLifetime = N("Restraint Bolt", "Projectile Lifetime (s)", 5, "Bolt lifetime.");
            boltProc = N("Restraint Bolt", "Proc Coefficient", 1, "Proc coefficient on direct hit.");
            boltSlowDuration = N("Restraint Bolt", "Slow Duration (s)", 2, "Duration of vanilla 50% Slow.");
            lockdownDamage = N("Lockdown", "Damage (%)", 200, "Damage once per enemy entering each field.");
            lockdownRadius = N("Lockdown", "Radius (m)", 12, "Field radius.");
            lockdownDuration = N("Lockdown", "Duration (s)", 5, "Field duration.");
            lockdownRoot = N("Lockdown", "Root Duration (s)", 1, "Root refresh duration while inside.");
            lockdownCooldown = N("Lockdown", "Cooldown (s)", 15, "Recharge per stock.");
            lockdownProc = N("Lockdown", "Proc Coefficient", 1, "Proc coefficient on the first hit per field.");
            lockdownRange = N("Lockdown", "Target Range (m)", 80, "Maximum placement range.");
            transferDistance = N("Prison Transfer", "Distance (m)", 40, "Maximum forward teleport distance.");
            transferRadius = N("Prison Transfer", "Radius (m)", 10, "Arrival effect radius.");
            transferDamage = N("Prison Transfer", "Damage (%)", 200, "Arrival damage.");
            transferRoot = N("Prison Transfer", "Root Duration (s)", 2, "Root duration after relocation.");
            transferCooldown = N("Prison Transfer", "Cooldown (s)", 8, "Skill cooldown.");
            transferCastTime = N("Prison Transfer", "Cast Time (s)", 0.25f, "Brief teleport windup and animation.");
            transferProc = N("Prison Transfer", "Proc Coefficient", 1, "Arrival damage proc coefficient.");
            cageInitial = N("Containment Cage", "Initial Damage (%)", 500, "Initial target damage.");
            cageDps = N("Containment Cage", "Damage Per Second (%)", 200, "Damage per second inside the cage.");
            cageDuration = N("Containment Cage", "Duration (s)", 6, "Cage duration.");
            cageStun = N("Containment Cage", "Stun Duration (s)", 2, "Initial target stun.");
            cagePullRadius = N("Containment Cage", "Pull Radius (m)", 20, "Range at which the cage attracts enemies.");
            cageRadius = N("Containment Cage", "Damage Radius (m)", 10, "Cage damage radius.");
            cageInitialProc = N("Containment Cage", "Initial Proc Coefficient", 1, "Initial target hit proc coefficient.");
            cageTickProc = N("Containment Cage", "Continuous Proc Coefficient", 0.2f, "Proc coefficient per damage tick.");
            cageCooldown = N("Containment Cage", "Cooldown (s)", 20, "Skill cooldown.");
            cageRange = N("Containment Cage", "Target Range (m)", 80, "Maximum target range.");
            cagePull = N("Containment Cage", "Pull Strength", 90, "Maximum inward acceleration in metres per second squared.");
            cageTick = N("Containment Cage", "Damage Interval (s)", 0.25f, "Time between cage damage ticks.");
            cageProjectileSpeed = N("Containment Cage", "Projectile Speed (m/s)", 45, "Speed of the target seeking chain projectile.");
            cageProjectileLifetime = N("Containment Cage", "Projectile Lifetime (s)", 4, "Maximum time to reach the marked enemy.");
            cageProjectileHitRadius = N("Containment Cage", "Projectile Hit Radius (m)", 1.5f, "Distance from the marked target needed to latch.");
        }
        /// <summary>
        /// These stay null until Register runs with enabled on. Refresh and Install test primary as
        /// the sign that registration happened.
        /// </summary>
        private static SkillDef primary, secondary, utility, special;
        /// <summary>
        /// RegisterProjectiles builds the bolt, cage, ring and field-visual prefabs.
        /// LoadNativeEffects and PlayLockdownCast resolve the teleport, targeting and field
        /// effects. Every use checks for null, so a missing prefab skips that shot or effect
        /// instead of throwing.
        /// </summary>
        private static GameObject boltPrefab, cageProjectile, teleportVfx, fieldVfx, targetingVfx, ringVfx, fieldVisualPrefab;
        /// <summary>
        /// Read from the Treebot ProliferationTeleport state. PrisonTransfer uses a fixed sound
        /// name when either value is null or empty.
        /// </summary>
        private static string teleportStartSound, teleportEndSound;
        internal static readonly Type[] States = { typeof(RestraintBolt), typeof(Lockdown), typeof(PrisonTransfer), typeof(ContainmentCage) };
        private static readonly Color LockdownColour = new(0.72f, 0.3f, 1f, 0.92f), CageColour = new(1f, 0.6f, 0.18f, 0.95f);
        /// <summary>
        /// Holds the time at which the slot may fire its next bolt. It is attached to the skill
        /// slot's GameObject the first time the bolt fires.
        /// </summary>
        private sealed class ShotDelay : MonoBehaviour { internal float Until; }
        /// <summary>
        /// Adds an attack-speed-scaled firing gate on top of the base RepeatingSkillDef checks.
        /// Both CanExecute and IsReady consult it, so the skill's ready state and its execution
        /// agree.
        /// </summary>
        private sealed class BoltSkillDef : RemoteDroneSkills.RepeatingSkillDef
        {
            public override bool CanExecute(GenericSkill slot) => Ready(slot) && base.CanExecute(slot);public override bool IsReady(GenericSkill slot) => Ready(slot) && base.IsReady(slot);
            private static bool Ready(GenericSkill slot)
            {
                // A slot that has never fired has no ShotDelay, so it counts as ready.
                ShotDelay delay = slot ? slot.GetComponent<ShotDelay>() : null;
                return !delay || Time.time >= delay.Until;
            }
            public override void OnExecute(GenericSkill slot)
            {
                base.OnExecute(slot);
                // The ShotDelay component is reused on every later shot, so only the Until value
                // changes.
                ShotDelay delay = slot.GetComponent<ShotDelay>() ?? slot.gameObject.AddComponent<ShotDelay>();
                CharacterBody body = slot.GetComponent<CharacterBody>();
                // The interval is floored at 0.05 s and attack speed at 0.1, and a missing body
                // counts as attack speed 1. Example: 0.8 s at attack speed 1.6 gives a next shot
                // 0.5 s later. At attack speed 0.05 the floor of 0.1 makes it 8 s.
                delay.Until = Time.time + Mathf.Max(0.05f, ConfigManager.Get(boltInterval)) / Mathf.Max(0.1f, body ? body.attackSpeed : 1);
            }
        }
        /// <summary>
        /// Lets the special fire only while Target finds an enemy near the aim. This is the same
        /// search that CageTargetIndicator draws and that ContainmentCage repeats on the server.
        /// </summary>
        private sealed class TargetedCageSkillDef : RemoteDroneSkills.RepeatingSkillDef
        {
            public override bool CanExecute(GenericSkill slot) => HasTarget(slot) && base.CanExecute(slot);public override bool IsReady(GenericSkill slot) => HasTarget(slot) && base.IsReady(slot);
            private static bool HasTarget(GenericSkill slot)
            {
                CharacterBody body = slot ? slot.GetComponent<CharacterBody>() : null;
                InputBankTest input = slot ? slot.GetComponent<InputBankTest>() : null;
                // A range config of zero or less is clamped to 0, and with range 0 the search
                // finds nothing, so the skill never becomes ready.
                return body && input && Target(input.GetAimRay(), body, Mathf.Max(0, ConfigManager.Get(cageRange)));
            }
        }
        /// <summary>
        /// Builds a spinning cage of four struts on each cage projectile when it starts. Each strut
        /// runs from the top through two adjacent points on a 0.72 m horizontal circle down to the
        /// bottom.
        /// </summary>
        private sealed class CageProjectileVisual : MonoBehaviour
        {
            private Transform frame;
            private void Start()
            {
                // The struts sit on a child frame that rotates, so the spin does not touch the
                // projectile's own rotation. CageImpact sets that rotation every step to face the
                // target.
                frame = new GameObject("Rotating cage").transform; frame.SetParent(transform, false);
                for (int i = 0; i < 4; i++)
                {
                    // Example for i = 0: a is at (0.72, 0, 0) and b is a quarter turn later at (0,
                    // 0, 0.72). The four quadrants together close the shape.
                    Vector3 a = OnCircle(i * Mathf.PI / 2f, 0.72f, 0), b = OnCircle((i + 1) * Mathf.PI / 2f, 0.72f, 0);
                    LineRenderer line = MakeLine(frame, "Cage strut", CageColour, 0.13f, 4); line.SetPositions(new[]{Vector3.up,a,b,Vector3.down});
                }
            }
            /// <summary>
            /// The frame turns 110 degrees per second about X and 165 degrees per second about Y,
            /// scaled by frame time.
            /// </summary>
            private void Update() { if (frame) frame.Rotate(110 * Time.deltaTime, 165 * Time.deltaTime, 0); }
        }
        /// <summary>
        /// Networked drawing of a Field. Field.Create calls Configure before NetworkServer.Spawn,
        /// the initial serialization carries those values to clients, and OnStartClient builds the
        /// geometry from them. Lockdown gets a static ring with bars. The cage gets inward chevrons
        /// that are re-fitted to the ground as it moves, plus tethers to enemies inside its radius.
        /// </summary>
        private sealed class FieldVisual : NetworkBehaviour
        {
            /// <summary>
            /// Each entry pairs a line with its template points in local space. A template y is a
            /// height above ground and is never overwritten; ProjectBoundary only writes the
            /// projected copy into the line.
            /// </summary>
            private readonly List<(LineRenderer line, Vector3[] points)> boundary = new();
            /// <summary>
            /// links keeps one tether line per enemy body. nearby is rebuilt on every scan and is
            /// used to find which tethers to remove.
            /// </summary>
            private readonly Dictionary<CharacterBody, LineRenderer> links = new();
            private readonly HashSet<CharacterBody> nearby = new();
            /// <summary>
            /// nextProjection and lastProjectionOrigin limit ground re-fitting, and nextScan sets
            /// the pace of tether scans. Neither is serialized.
            /// </summary>
            private bool special; private float radius; private TeamIndex ownerTeam; private GameObject geometry; private Vector3 lastProjectionOrigin; private float nextProjection, nextScan;
            internal void Configure(bool isCage, float fieldRadius, TeamIndex team) { special=isCage;radius=fieldRadius;ownerTeam=team; }
            /// <summary>
            /// Only the initial spawn state is written, in the order bool, float, int that
            /// OnDeserialize reads back. Returning false afterwards means later Configure calls are
            /// never sent to clients.
            /// </summary>
            public override bool OnSerialize(NetworkWriter writer, bool initialState)
            { if (!initialState) { return false; } writer.Write(special); writer.Write(radius); writer.Write((int)ownerTeam); return true; }
            /// <summary>
            /// The team travels as an int and is narrowed through sbyte back to the enum, so a
            /// negative team index survives the round trip.
            /// </summary>
            public override void OnDeserialize(NetworkReader reader, bool initialState)
            { if (initialState) { Configure(reader.ReadBoolean(), reader.ReadSingle(), (TeamIndex)(sbyte)reader.ReadInt32()); } }
            /// <summary>
            /// With a radius of zero or less no geometry is built. LateUpdate then returns early
            /// because geometry stays null.
            /// </summary>
            public override void OnStartClient()
            {
                base.OnStartClient(); if (radius <= 0) { return; }
                geometry = new GameObject(special ? "Containment pull boundary" : "Lockdown root boundary"); geometry.transform.SetParent(transform, false);
                if (!special)
                {
                    // The root perimeter is a looped 96-point circle drawn 0.24 m above ground.
                    LineRenderer line=MakeLine(geometry.transform,"Root perimeter",LockdownColour,0.18f,96,true); Vector3[] points=new Vector3[96];
                    for(int i=0;i<96;i++)points[i]=OnCircle(i*Mathf.PI*2/96,radius,0.24f);boundary.Add((line,points));
                    for(int i=0;i<8;i++)
                    {
                        float angle=i*Mathf.PI/4;LineRenderer bar=MakeLine(geometry.transform,"Lockdown field bar",LockdownColour,0.14f,4);
                        // Each of the eight bars is a bracket. It starts inside the edge by the
                        // smaller of 1 m and 15% of the radius, runs out to the edge, rises to
                        // 1.65 m, then hooks inward by the smaller of 0.35 m and 8% at 1.9 m. At
                        // radius 12 it starts at 11 m and hooks back to 11.65 m.
                        boundary.Add((bar,new[]{OnCircle(angle,radius-Mathf.Min(1,radius*0.15f),0.24f),OnCircle(angle,radius,0.24f),OnCircle(angle,radius,1.65f),OnCircle(angle,radius-Mathf.Min(0.35f,radius*0.08f),1.9f)}));
                    }
                }
                else
                {
                    for(int i=0;i<16;i++)
                    {
                        // There are 16 chevrons, one per 22.5 degree sector. Each arm's outer end
                        // sits at full radius, 82% of half a sector (about 9.2 degrees) to either
                        // side of centre, and the tip sits at 90% of the radius, so the chevrons
                        // point inward.
                        float angle=i*Mathf.PI*2/16,half=Mathf.PI/16;
                        Vector3 a=OnCircle(angle-half*0.82f,radius,0.38f),b=OnCircle(angle,radius*0.9f,0.38f),c=OnCircle(angle+half*0.82f,radius,0.38f);
                        // Each arm gets one sample per metre of length, clamped to between 1 and
                        // 8, so long arms can follow the ground. Example at radius 20: an arm is
                        // about 3.6 m long, so steps is 4 and the line has 9 points with the tip
                        // shared at index 4.
                        int steps=Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a,b)),1,8);Vector3[] points=new Vector3[(steps*2)+1];
                        for(int j=0;j<=steps;j++){float f=j/(float)steps;points[j]=Vector3.Lerp(a,b,f);points[steps+j]=Vector3.Lerp(b,c,f);}
                        LineRenderer line=MakeLine(geometry.transform,"Inward pull chevron",CageColour,0.21f,points.Length);boundary.Add((line,points));
                    }
                }
                // Both kinds are fitted to the ground once here. Only the cage refits later,
                // because LateUpdate returns for lockdown.
                ProjectBoundary();
            }
            /// <summary>
            /// Drops each template point onto the world. It casts down from 6 m above the point's
            /// horizontal position for up to 18 m. When the surface faces upward enough (normal y
            /// above 0.25), the local height of the hit plus the template height becomes the
            /// point's y. Otherwise the template height stays relative to the field centre.
            /// </summary>
            private void ProjectBoundary()
            {
                Transform frame=geometry.transform;
                foreach((LineRenderer line,Vector3[] points)in boundary)
                {
                    for(int i=0;i<points.Length;i++)
                    {
                        Vector3 point=points[i],origin=frame.TransformPoint(new Vector3(point.x,0,point.z));
                        if(Physics.Raycast(origin+Vector3.up*6,Vector3.down,out RaycastHit hit,18,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&hit.normal.y>0.25f)point.y=frame.InverseTransformPoint(hit.point).y+point.y;
                        line.SetPosition(i,point);
                    }
                }
                // The cage refits only after at least 0.12 s and after the field has moved at
                // least 0.25 m, which is 0.0625 squared.
                lastProjectionOrigin=frame.position;nextProjection=Time.time+0.12f;
            }
            /// <summary>
            /// Runs on every instance, server and clients alike, but only for the cage, since
            /// lockdown geometry never changes. Tether scans run every 0.15 s against the
            /// serialized owner team and radius. Tether endpoints follow their bodies every frame.
            /// </summary>
            private void LateUpdate()
            {
                if(!special||!geometry)return;
                if(Time.time>=nextProjection&&(geometry.transform.position-lastProjectionOrigin).sqrMagnitude>=0.0625f)ProjectBoundary();
                if (Time.time >= nextScan)
                {
                    nextScan=Time.time+0.15f;nearby.Clear();
                    SphereSearch search=new(){origin=transform.position,radius=radius,mask=LayerIndex.entityPrecise.mask};
                    search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(ownerTeam)).FilterCandidatesByDistinctHurtBoxEntities();
                    foreach(HurtBox box in search.GetHurtBoxes())
                    {
                        // Skips dead bodies and any body whose core is within 1 m of the centre.
                        // This keeps the followed target, whose core the field sits on, from being
                        // tethered to itself.
                        CharacterBody body=box.healthComponent?box.healthComponent.body:null;if(!body||!body.healthComponent.alive||(body.corePosition-transform.position).sqrMagnitude<1)continue;
                        nearby.Add(body);if(!links.ContainsKey(body))links.Add(body,MakeLine(geometry.transform,"Containment tether",CageColour,0.15f,2));
                    }
                    // The keys are copied to an array so entries can be removed while looping. A
                    // body destroyed since the last scan is absent from nearby, so its tether is
                    // cleaned up here.
                    foreach(CharacterBody body in links.Keys.ToArray()){if(!nearby.Contains(body)){Destroy(links[body].gameObject);links.Remove(body);}}
                }
                // Only endpoint 1 is set, converted into the geometry's local space, because
                // MakeLine lines use local coordinates. Endpoint 0 is never set here.
                foreach(var pair in links){if(!pair.Key)continue;pair.Value.SetPosition(1,geometry.transform.InverseTransformPoint(pair.Key.corePosition));}
            }
        }
        /// <summary>
        /// Marks the enemy that Containment Cage would pick, using the Huntress tracking indicator
        /// as a template. It is shown only to the body with authority, only while the special slot
        /// holds this mod's cage skill and has at least its required stock.
        /// </summary>
        private sealed class CageTargetIndicator : MonoBehaviour
        {
            private Indicator indicator; private CharacterBody body; private InputBankTest input; private SkillLocator skills;
            private void Awake()
            {
                body = GetComponent<CharacterBody>();input=GetComponent<InputBankTest>();skills=GetComponent<SkillLocator>();
                // If the template fails to load, indicator stays null and FixedUpdate does
                // nothing.
                GameObject template=RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");if(template)indicator=new Indicator(gameObject,template);
            }
            private void FixedUpdate()
            {
                if(indicator==null)return;GenericSkill special=skills?skills.special:null;
                bool showing=body&&body.hasEffectiveAuthority&&input&&special&&special.skillDef==RemoteJailerDrone.special&&!(special.stock<RemoteJailerDrone.special.requiredStock);
                // The target comes from the same Target call, range and clamp as
                // TargetedCageSkillDef, so the marked enemy is the one the skill checks. With no
                // result the indicator is switched off.
                indicator.targetTransform=showing?Target(input.GetAimRay(),body,Mathf.Max(0,ConfigManager.Get(cageRange)))?.transform:null;indicator.active=indicator.targetTransform!=null;
            }
            /// <summary>
            /// Hides the marker when the component is disabled, since FixedUpdate no longer runs to
            /// clear it.
            /// </summary>
            private void OnDisable(){if(indicator!=null)indicator.active=false;}
        }
        /// <summary>
        /// Single-step primary. The authority fires one bolt and returns to the main state. Damage
        /// is damageStat times the percent config over 100, so 12 damage at 200% gives 24. Crit is
        /// rolled once here and carried on the projectile to the first hit and every bounce.
        /// </summary>
        public sealed class RestraintBolt : BaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                // Speed is at least 1 m/s. When boltPrefab is missing, no shot is fired, but the
                // state still exits below.
                if(isAuthority&&boltPrefab){Ray ray=GetAimRay();ProjectileManager.instance.FireProjectile(new FireProjectileInfo{projectilePrefab=boltPrefab,position=ray.origin,rotation=Util.QuaternionSafeLookRotation(ray.direction),owner=gameObject,damage=damageStat*Mathf.Max(0,ConfigManager.Get(boltDamage))/100,crit=Util.CheckRoll(critStat,characterBody.master),speedOverride=Mathf.Max(1,ConfigManager.Get(boltSpeed))});RemoteDroneSkills.PlayPhaseFire(this);}
                if(isAuthority)outer.SetNextStateToMain();
            }
        }
        /// <summary>
        /// Server-side hit logic for the bolt, which replaces the cloned prefab's own overlap and
        /// impact components. Each physics step it checks lifetime, steers, sweeps the path since
        /// the last step for world and enemies, and on an enemy hit deals damage, may start a
        /// bounce chain and destroys the bolt.
        /// </summary>
        private sealed class BoltImpact : MonoBehaviour
        {
            private ProjectileController controller;private ProjectileDamage shot;private Rigidbody flight;private Vector3 last;private float age;
            private void Awake(){controller=GetComponent<ProjectileController>();shot=GetComponent<ProjectileDamage>();flight=GetComponent<Rigidbody>();last=transform.position;}
            private void FixedUpdate()
            {
                // Lifetime is counted here from the live config, as well as through the
                // ProjectileSimple lifetime set at registration. Lifetime is floored at 0.1 s.
                if(!NetworkServer.active)return;age+=Time.fixedDeltaTime;if(age>=Mathf.Max(0.1f,ConfigManager.Get(boltLifetime))){Destroy(gameObject);return;}
                // The bolt is removed once its owner has no CharacterBody.
                if(!controller||!controller.owner||!shot)return;CharacterBody owner=controller.owner.GetComponent<CharacterBody>();if(!owner){Destroy(gameObject);return;}
                if(ConfigManager.Get(boltTurnRate)>0&&owner.teamComponent)
                {
                    // Steering picks the alive enemy in line of sight within homing range and
                    // inside a 25 degree cone around the current heading with the smallest angle.
                    // A turn rate of zero or less turns steering off.
                    BullseyeSearch search=new(){teamMaskFilter=TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex),filterByLoS=true,maxDistanceFilter=Mathf.Max(0,ConfigManager.Get(boltHomingRange)),maxAngleFilter=25,searchOrigin=transform.position,searchDirection=transform.forward,sortMode=BullseyeSearch.SortMode.Angle};search.RefreshCandidates();
                    HurtBox target=search.GetResults().FirstOrDefault(h=>h&&h.healthComponent&&h.healthComponent.alive);
                    // Each step turns by at most turn rate times the step, so 65 degrees per
                    // second over a 0.02 s step is 1.3 degrees. Velocity is then reset along the
                    // new heading at the configured speed.
                    if(target){Vector3 direction=(target.transform.position-transform.position).normalized;transform.forward=Vector3.RotateTowards(transform.forward,direction,Mathf.Deg2Rad*ConfigManager.Get(boltTurnRate)*Time.fixedDeltaTime,0);if(flight)flight.velocity=transform.forward*Mathf.Max(1,ConfigManager.Get(boltSpeed));}
                }
                // The world ray covers the segment moved since the last step, and is skipped under
                // 1 cm. On a hit the segment is cut at the hit point, so enemies behind a wall are
                // not swept.
                Vector3 origin=transform.position,delta=origin-last;RaycastHit hit=default;bool worldHit=delta.sqrMagnitude>0.0001f&&Physics.Raycast(last,delta.normalized,out hit,delta.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);if(worldHit){origin=hit.point;delta=origin-last;}
                float radius=Mathf.Max(0.1f,ConfigManager.Get(boltHitRadius));
                // The capsule covers last to origin with the hit radius, floored at 0.1 m, and
                // includes trigger colliders. The first enemy in the returned array takes the hit.
                foreach(Collider collider in Physics.OverlapCapsule(last,origin,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
                {
                    // A HurtBox may sit on the collider or on a parent. Allies, dead targets and
                    // non-hurtbox colliders are skipped and the sweep continues.
                    HurtBox box=collider.GetComponent<HurtBox>()??collider.GetComponentInParent<HurtBox>();if(!box||!box.healthComponent||!Enemy(owner,box.healthComponent.body))continue;
                    HealthComponent component=box.healthComponent;Vector3 position=box.transform.position;
                    // Uses the damage stored on the projectile at fire time, unlike Damage, which
                    // recomputes from the body's current damage.
                    HitBolt(owner,box,shot.damage,shot.crit,controller.procChainMask,gameObject);
                    float coefficient=ConfigManager.Get(boltDamage),bounce=ConfigManager.Get(boltBounceLoss),range=ConfigManager.Get(boltBounceRange);
                    // Damage per percentage point comes from the stored damage divided by the
                    // config percent, and each bounce removes the loss. Example: 24 damage at 200%
                    // gives 0.12 per point, and with a 50 loss the hits go 150%, 100%, 50% (18,
                    // 12, 6 damage) before the coefficient reaches 0. visited starts with the
                    // first victim so the chain never returns to it.
                    if(shot.damage>0&&bounce>0&&coefficient>bounce&&range>0)new BoltBounceOrb{source=owner,damagePerPoint=shot.damage/coefficient,coefficient=coefficient-bounce,loss=bounce,range=range,crit=shot.crit,procChainMask=controller.procChainMask,visited=new HashSet<HealthComponent>{component}}.QueueFrom(position);
                    Destroy(gameObject);return;
                }
                // With no enemy hit, a world hit ends the bolt. Otherwise the current position
                // becomes the start of the next step's sweep.
                if(worldHit)Destroy(gameObject);else last=origin;
            }
        }
        /// <summary>
        /// One link of a bounce chain. Every link shares the same visited set, so each health
        /// component is hit at most once per bolt. A link only jumps to enemies that
        /// IsRootedOrStunned accepts.
        /// </summary>
        private sealed class BoltBounceOrb : Orb
        {
            internal CharacterBody source;internal HashSet<HealthComponent> visited;internal float damagePerPoint,coefficient,loss,range;internal bool crit;internal ProcChainMask procChainMask;
            internal void QueueFrom(Vector3 position)
            {
                // The chain stops when the coefficient reaches zero or below, the source or its
                // team is gone, or no OrbManager exists.
                if(coefficient<=0||!source||!source.teamComponent||!OrbManager.instance)return;
                // A 180 degree angle accepts every direction around the last hit, so
                // searchDirection has no effect. Results are sorted nearest first and limited by
                // line of sight and bounce range.
                BullseyeSearch search=new(){searchOrigin=position,searchDirection=Vector3.forward,maxAngleFilter=180,maxDistanceFilter=range,filterByLoS=true,sortMode=BullseyeSearch.SortMode.Distance,teamMaskFilter=TeamMask.GetEnemyTeams(source.teamComponent.teamIndex)};
                search.RefreshCandidates();target=search.GetResults().FirstOrDefault(box=>box&&box.healthComponent&&!visited.Contains(box.healthComponent)&&Enemy(source,box.healthComponent.body)&&IsRootedOrStunned(box.healthComponent.body));
                // origin is set before AddOrb because Begin uses it to work out the flight time.
                if(!target)return;origin=position;OrbManager.instance.AddOrb(this);
            }
            public override void Begin()
            {
                // Flight time is distance over 70, clamped to between 0.06 and 0.3 s. Example: 10
                // m gives about 0.14 s, 2 m rises to 0.06 s, and 30 m is capped at 0.3 s.
                if(!target)return;duration=Mathf.Clamp(Vector3.Distance(origin,target.transform.position)/70,0.06f,0.3f);
                // The tracer is visual only. Duration is set before this check, so the orb still
                // arrives when the effect is missing.
                GameObject tracer=OrbStorageUtility.Get("Prefabs/Effects/OrbEffects/LightningOrbEffect");if(!tracer)return;
                EffectData effect=new(){origin=origin,genericFloat=duration,scale=1};effect.SetHurtBoxReference(target);EffectManager.SpawnEffect(tracer,effect,true);
            }
            public override void OnArrival()
            {
                // The target is checked again on arrival because it may have died or been
                // destroyed in flight. visited.Add returning false also stops a repeat hit.
                if(!(target&&target.healthComponent&&Enemy(source,target.healthComponent.body))||!visited.Add(target.healthComponent))return;
                // Bounce hits name the drone body as the inflictor, while the first hit names the
                // bolt.
                Vector3 position=target.transform.position;HitBolt(source,target,damagePerPoint*coefficient,crit,procChainMask,source.gameObject);
                new BoltBounceOrb{source=source,visited=visited,damagePerPoint=damagePerPoint,coefficient=coefficient-loss,loss=loss,range=range,crit=crit,procChainMask=procChainMask}.QueueFrom(position);
            }
        }
        /// <summary>
        /// Hold-to-aim secondary. The authority moves a preview each frame and ends the state when
        /// the key is released. The server then aims once more in OnExit and creates the field, so
        /// the placement comes from the server's aim ray.
        /// </summary>
        public sealed class Lockdown : BaseState
        {
            private GameObject preview;
            private Vector3 point;
            public override void OnEnter()
            {
                base.OnEnter();
                // Falls back to reading the indicator directly when LoadNativeEffects has not
                // stored one.
                if(isAuthority){GameObject template=targetingVfx?targetingVfx:NativeStaticEffect("areaIndicatorPrefab");if(template)preview=Instantiate(template);}
            }
            private void Aim()
            {
                // The point is the first world hit within range, or a mid-air point at full range
                // when nothing is hit. Range is floored at 1 m.
                Ray aim=GetAimRay();float range=Mathf.Max(1,ConfigManager.Get(lockdownRange));point=Physics.Raycast(aim,out RaycastHit hit,range,LayerIndex.world.mask)?hit.point:aim.GetPoint(range);
                if(preview){preview.transform.position=point;preview.transform.localScale=Vector3.one*Mathf.Max(0.1f,ConfigManager.Get(lockdownRadius));}
            }
            public override void Update(){base.Update();if(isAuthority)Aim();}
            /// <summary>
            /// Release is checked in the fixed step. Reaching main through any other path leaves
            /// the key still down, and OnExit then creates nothing.
            /// </summary>
            public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&inputBank&&!inputBank.skill2.down)outer.SetNextStateToMain();}
            /// <summary>
            /// The field is made only on the server, when the machine is not being destroyed and
            /// the key is up. An interruption while the key is still held therefore cancels the
            /// cast. The sound plays for the authority either way.
            /// </summary>
            public override void OnExit(){if(preview)Destroy(preview);if(NetworkServer.active&&!outer.destroying&&inputBank&&!inputBank.skill2.down){Aim();Field.Create(characterBody,point,false,Mathf.Max(0.01f,ConfigManager.Get(lockdownDuration)));}if(isAuthority)Util.PlaySound(JailerDroneSkill.enterSoundString,gameObject);base.OnExit();}
            /// <summary>
            /// PrioritySkill keeps lower-priority states from cutting the aim short.
            /// </summary>
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// Hold-to-aim utility. Release starts the cast. After the cast time the server teleports
        /// the drone, damages enemies around the landing point, moves non-boss ones back near the
        /// drone's starting feet position and roots them all with Jailed.
        /// </summary>
        public sealed class PrisonTransfer : BaseState
        {
            private bool released;
            private bool complete;
            private float releasedAt;
            private GameObject preview;
            public override void OnEnter(){base.OnEnter();if(isAuthority){GameObject template=targetingVfx?targetingVfx:NativeStaticEffect("areaIndicatorPrefab");if(template)preview=Instantiate(template);}}
            /// <summary>
            /// Aims along the full 3D aim direction for the configured distance. A 0.7 m sphere
            /// cast stops the point 1 m short of any wall. Example: range 40 with a wall at 15 m
            /// lands at 14 m; a wall closer than 1 m keeps the drone in place.
            /// </summary>
            private Vector3 Aim()
            {
                Vector3 direction=GetAimRay().direction.normalized;float range=Mathf.Max(0,ConfigManager.Get(transferDistance));
                Vector3 point=transform.position+direction*range;
                if(range>0&&Physics.SphereCast(transform.position,0.7f,direction,out RaycastHit hit,range,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))point=transform.position+direction*Mathf.Max(0,hit.distance-1);
                if(preview){preview.transform.position=point;preview.transform.localScale=Vector3.one*Mathf.Max(0.1f,ConfigManager.Get(transferRadius));}
                return point;
            }
            /// <summary>
            /// Aiming freezes at release. The server still calls Aim again at the moment of
            /// teleport.
            /// </summary>
            public override void Update(){base.Update();if(isAuthority&&!released)Aim();}
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if(!released&&inputBank&&!inputBank.skill3.down)
                {
                    // Runs on each machine that runs this state and has input. The start effect is
                    // not transmitted, so each one shows it locally. The animation length is
                    // floored at 0.1 s even when the wait below is zero.
                    released=true;releasedAt=fixedAge;if(preview)Destroy(preview);PlayCrossfade("Gesture, Additive","Create_Cage",Mathf.Max(0.1f,ConfigManager.Get(transferCastTime)));
                    if(teleportVfx)EffectManager.SimpleEffect(teleportVfx,characterBody.corePosition,Quaternion.identity,false);if(isAuthority)Util.PlaySound(string.IsNullOrEmpty(teleportStartSound)?"Play_item_proc_teleportOnLowHealth":teleportStartSound,gameObject);
                }
                // Waits at least the cast time, floored at zero, after release. complete makes the
                // teleport run once. At 0.25 s it fires on the first fixed step at or past 0.25 s
                // after release.
                if(!(released&&!complete)||fixedAge-releasedAt<Mathf.Max(0,ConfigManager.Get(transferCastTime)))return;
                complete=true;
                if(NetworkServer.active)
                {
                    // The start position is captured before the drone moves, because enemies are
                    // sent back to it.
                    Vector3 origin=characterBody.footPosition;Vector3 destination=Aim();
                    GameObject blink=EntityStates.Huntress.BlinkState.blinkPrefab;
                    if(blink)
                    {
                        // One blink effect is spawned about every 2 m along the path, with both
                        // ends included. Example: 14 m gives 7 steps and 8 effects.
                        Vector3 gap=destination-transform.position;int steps=Mathf.Max(1,Mathf.CeilToInt(gap.magnitude/2));Quaternion rotation=Util.QuaternionSafeLookRotation(gap);
                        for(int i=0;i<=steps;i++)EffectManager.SpawnEffect(blink,new EffectData{origin=transform.position+gap*(i/(float)steps),rotation=rotation},true);
                    }
                    TeleportHelper.TeleportBody(characterBody,destination,false);if(teleportVfx)EffectManager.SimpleEffect(teleportVfx,destination,Quaternion.identity,true);Ring(destination,Mathf.Max(0,ConfigManager.Get(transferRadius)));
                    // The search result is copied to an array before any body is moved. slot is
                    // shared across targets so each begins its spiral at a different angle.
                    HurtBox[] targets=Around(destination,Mathf.Max(0,ConfigManager.Get(transferRadius)),characterBody).ToArray();int slot=0;
                    foreach(HurtBox box in targets)
                    {
                        // Damage is dealt before relocation and never crits.
                        CharacterBody target=box.healthComponent.body;Damage(characterBody,box,ConfigManager.Get(transferDamage),ConfigManager.Get(transferProc),false,gameObject);
                        // Return each target where the drone started using a golden-angle spiral
                        // sampled against world collision. It continues past missing floors until it finds a clear landing spot.
                        if(target&&!target.isBoss){for(int attempt=0;attempt<12;attempt++){float angle=(slot++ + attempt*7)*2.399963f,radius=1.5f+0.5f*(attempt/4);Vector3 landing=origin+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius;if(Physics.Raycast(landing+Vector3.up*4,Vector3.down,out RaycastHit ground,9,LayerIndex.world.mask))landing=ground.point+Vector3.up*0.15f;if(!Physics.CheckCapsule(landing+Vector3.up*0.5f,landing+Vector3.up*2,0.5f,LayerIndex.world.mask)){TeleportHelper.TeleportBody(target,landing,false);if(teleportVfx)EffectManager.SimpleEffect(teleportVfx,landing,Quaternion.identity,true);break;}}}
                        // Jailed is applied to every target, including bosses that were not moved
                        // and targets left at the landing point. A target stays there when all 12
                        // spiral samples fail the capsule check. The sample radius is 1.5 m for
                        // attempts 0 to 3, 2 m for 4 to 7 and 2.5 m for 8 to 11.
                        if(target)target.AddTimedBuff(DLC3Content.Buffs.Jailed,Mathf.Max(0.01f,ConfigManager.Get(transferRoot)));
                    }
                }
                if(isAuthority)Util.PlaySound(string.IsNullOrEmpty(teleportEndSound)?"Play_item_proc_teleportOnLowHealth":teleportEndSound,gameObject);
                // The state exits only after the teleport step, so a cast that never completes
                // keeps the state until something interrupts it.
                if(isAuthority)outer.SetNextStateToMain();
            }
            /// <summary>
            /// The preview is also removed when the state is interrupted before release.
            /// </summary>
            public override void OnExit(){if(preview)Destroy(preview);base.OnExit();}
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        }
        public sealed class ContainmentCage : BaseState
        {
            /// <summary>
            /// The server repeats the target search. A hit fires the homing cage projectile at the
            /// chosen hurtbox. No target gives back one special stock, because the skill has
            /// already spent it. The authority plays the sound and returns to main either way.
            /// </summary>
            public override void OnEnter(){base.OnEnter();if(NetworkServer.active){HurtBox target=Target(GetAimRay(),characterBody,Mathf.Max(0,ConfigManager.Get(cageRange)));if(target&&cageProjectile){Vector3 origin=characterBody.corePosition;ProjectileManager.instance.FireProjectile(new FireProjectileInfo{projectilePrefab=cageProjectile,owner=gameObject,target=target.gameObject,position=origin,rotation=Util.QuaternionSafeLookRotation(target.transform.position-origin),damage=characterBody.damage*Mathf.Max(0,ConfigManager.Get(cageInitial))/100,speedOverride=Mathf.Max(1,ConfigManager.Get(cageProjectileSpeed))});}else skillLocator.special.AddOneStock();}if(isAuthority)Util.PlaySound(JailerDroneSkill.enterSoundString,gameObject);if(isAuthority)outer.SetNextStateToMain();}
        }
        /// <summary>
        /// Server-side flight for the cage projectile. Each step it faces the target and resets its
        /// velocity. It latches when the distance is within the hit radius plus one step of travel,
        /// so it cannot pass through. Example: 45 m/s over 0.02 s adds 0.9 m to a 1.5 m radius,
        /// giving 2.4 m.
        /// </summary>
        private sealed class CageImpact : MonoBehaviour
        {
            private ProjectileController projectile;private ProjectileTargetComponent targeting;private Rigidbody flight;private float elapsed;
            private void Awake(){projectile=GetComponent<ProjectileController>();targeting=GetComponent<ProjectileTargetComponent>();flight=GetComponent<Rigidbody>();}
            private void FixedUpdate()
            {
                if(!NetworkServer.active)return;elapsed+=Time.fixedDeltaTime;Transform target=targeting?targeting.target:null;
                // The projectile is removed when the target or owner is gone, or once the floored
                // lifetime is exceeded.
                if(!(target&&projectile&&projectile.owner)||elapsed>Mathf.Max(0.1f,ConfigManager.Get(cageProjectileLifetime))){Destroy(gameObject);return;}
                Vector3 delta=target.position-transform.position;float speed=Mathf.Max(1,ConfigManager.Get(cageProjectileSpeed))*Time.fixedDeltaTime;
                transform.rotation=Util.QuaternionSafeLookRotation(delta);if(flight)flight.velocity=transform.forward*Mathf.Max(1,ConfigManager.Get(cageProjectileSpeed));
                if(delta.magnitude>Mathf.Max(0.2f,ConfigManager.Get(cageProjectileHitRadius))+speed)return;
                HurtBox hurtBox=target.GetComponent<HurtBox>();CharacterBody owner=projectile.owner.GetComponent<CharacterBody>();
                // The target is the hurtbox's own GameObject, so GetComponent finds the HurtBox. A
                // victim that is no longer an enemy gets nothing. Otherwise it takes damage, is
                // stunned only if it has a SetStateOnHurt, and becomes the anchor of a new cage
                // Field.
                if(hurtBox&&Enemy(owner,hurtBox.healthComponent?hurtBox.healthComponent.body:null)){Damage(owner,hurtBox,ConfigManager.Get(cageInitial),ConfigManager.Get(cageInitialProc),false,gameObject);SetStateOnHurt stun=hurtBox.healthComponent.GetComponent<SetStateOnHurt>();if(stun)stun.SetStun(Mathf.Max(0,ConfigManager.Get(cageStun)));Field.Create(owner,hurtBox.transform.position,true,Mathf.Max(0.01f,ConfigManager.Get(cageDuration)),hurtBox.healthComponent.body);}
                Destroy(gameObject);
            }
        }
        /// <summary>
        /// Server-only area logic that is not itself networked. It counts down its duration,
        /// follows its anchor when it is a cage, moves the networked visual to match, runs target
        /// updates on an interval and pulls every physics step. It is destroyed off the server,
        /// when its owner is gone or when time runs out.
        /// </summary>
        private sealed class Field : MonoBehaviour
        {
            /// <summary>
            /// damaged never clears, so lockdown deals its hit once per health component for the
            /// field's whole life. pullTargets is rebuilt on each tick and pulled on every step
            /// between ticks.
            /// </summary>
            private readonly HashSet<HealthComponent> damaged = new();private readonly List<CharacterBody> pullTargets=new();private CharacterBody owner, anchor;private GameObject networkVisual;private bool cage;private float remaining,tick;
            internal static void Create(CharacterBody source, Vector3 point, bool isCage, float duration, CharacterBody target = null)
            {
                // tick starts at zero, so the first FixedUpdate runs UpdateTargets at once.
                GameObject field=new(isCage?"MELREVEX Jailer Containment Cage":"MELREVEX Jailer Lockdown");field.transform.position=point;Field component=field.AddComponent<Field>();component.owner=source;component.anchor=target;component.cage=isCage;component.remaining=duration;
                // Configure must come before NetworkServer.Spawn so the initial serialization
                // carries its values. The drawn radius is the pull radius for a cage, not the
                // smaller damage radius.
                if(fieldVisualPrefab){component.networkVisual=Instantiate(fieldVisualPrefab,point,Quaternion.identity);component.networkVisual.GetComponent<FieldVisual>().Configure(isCage,Mathf.Max(0,ConfigManager.Get(isCage?cagePullRadius:lockdownRadius)),TeamComponent.GetObjectTeam(source.gameObject));NetworkServer.Spawn(component.networkVisual);}
                if(!isCage)PlayLockdownCast(point);
            }
            private void FixedUpdate()
            {
                if(!NetworkServer.active||!owner){Destroy(gameObject);return;}
                if((remaining-=Time.fixedDeltaTime)<=0){Destroy(gameObject);return;}
                // Once the anchor dies, the cage stays where it last was until it expires.
                if(cage&&anchor&&anchor.healthComponent&&anchor.healthComponent.alive)transform.position=anchor.corePosition;
                if(networkVisual)networkVisual.transform.position=transform.position;
                // The interval is added to tick rather than assigned, so leftover time carries
                // over and the average rate matches the interval.
                tick-=Time.fixedDeltaTime;if(tick<=0)UpdateTargets();if(cage)PullEnemies();
            }
            private void UpdateTargets()
            {
                // Lockdown ticks every 0.2 s over its radius. A cage ticks at its floored interval
                // and searches its pull radius, then damages only inside the damage radius.
                float interval=cage?Mathf.Max(0.05f,ConfigManager.Get(cageTick)):0.2f;tick+=interval;float radius=cage?Mathf.Max(0,ConfigManager.Get(cagePullRadius)):Mathf.Max(0,ConfigManager.Get(lockdownRadius));
                pullTargets.Clear();foreach(HurtBox box in Around(transform.position,radius,owner))
                {
                    // Distance is measured from the body's core. The search found the body by its
                    // hurtbox colliders, so the core can lie outside the search radius.
                    CharacterBody body=box.healthComponent.body;float distance=Vector3.Distance(body.corePosition,transform.position);
                    if(!cage)
                    {
                        // Refreshing the root every 0.2 s with a 1 s duration keeps an enemy
                        // rooted while inside and up to about 1 s after it leaves.
                        if(damaged.Add(box.healthComponent))Damage(owner,box,ConfigManager.Get(lockdownDamage),ConfigManager.Get(lockdownProc),false,gameObject);
                        body.AddTimedBuff(DLC3Content.Buffs.Jailed,Mathf.Max(0.01f,ConfigManager.Get(lockdownRoot)));
                    }
                    else
                    {
                        // Per-tick damage is the per-second percent times the interval. Example:
                        // 200% per second over 0.25 s gives 50% per tick, four times a second,
                        // each with the continuous proc coefficient. The anchor is not excluded
                        // from damage.
                        if(distance<=ConfigManager.Get(cageRadius))Damage(owner,box,ConfigManager.Get(cageDps)*interval,ConfigManager.Get(cageTickProc),false,gameObject);
                        // The anchor is never pulled, since the field sits on it.
                        if(body!=anchor&&body.healthComponent.alive)pullTargets.Add(body);
                    }
                }
            }
            /// <summary>
            /// Steers enemies toward the centre. The desired speed is five times the distance,
            /// capped at the smaller of 30 and half the pull strength. The applied force is the gap
            /// between desired and current velocity, capped at pull strength times the step, and
            /// massIsOne is set. Example at strength 90: a resting enemy 4 m out wants 20 m/s and
            /// gains at most 1.8 m/s per 0.02 s step.
            /// </summary>
            private void PullEnemies()
            {
                float maximum=Mathf.Max(0,ConfigManager.Get(cagePull));if(maximum<=0)return;
                float pullRadius=Mathf.Max(0,ConfigManager.Get(cagePullRadius)),speed=Mathf.Min(30,maximum*0.5f);
                foreach(CharacterBody body in pullTargets)
                {
                    if(!body||!body.healthComponent||!body.healthComponent.alive)continue;
                    // pullTargets can be up to one tick old, so bodies that have since left the
                    // pull radius are skipped here.
                    Vector3 toward=transform.position-body.corePosition;if(toward.sqrMagnitude>pullRadius*pullRadius)continue;
                    Vector3 velocity; IPhysMotor motor=body.GetComponent<IPhysMotor>();
                    // Bodies with neither a motor nor a non-kinematic Rigidbody are not pulled.
                    if(motor!=null)velocity=motor.velocity;
                    else { Rigidbody rigidbody=body.GetComponent<Rigidbody>();if(!rigidbody||rigidbody.isKinematic)continue;velocity=rigidbody.velocity; }
                    Vector3 desired=Vector3.ClampMagnitude(toward*5,speed);PhysForceInfo force=PhysForceInfo.Create();force.ignoreGroundStick=true;force.massIsOne=true;force.force=Vector3.ClampMagnitude(desired-velocity,maximum*Time.fixedDeltaTime);
                    if(force.force.sqrMagnitude>0.0001f)body.healthComponent.TakeDamageForce(force);
                }
            }
            /// <summary>
            /// Despawns the visual on every client when the field ends for any reason.
            /// </summary>
            private void OnDestroy(){if(NetworkServer.active&&networkVisual)NetworkServer.Destroy(networkVisual);}
        }
        /// <summary>
        /// Builds the four SkillDefs only when enabled is on. Primary and special use the gated
        /// subclasses above. mustKeyPress makes secondary, utility and special need a fresh press
        /// instead of recasting while held.
        /// </summary>
        internal static void Register()
        {
            if (!enabled.Value)return;
            primary = RemoteDroneSkills.MakeSkill("JailerRestraintBolt", "Restraint Bolt", "Fire a slowing bolt.", typeof(RestraintBolt), P, 0, null, false, ScriptableObject.CreateInstance<BoltSkillDef>(), true);
            secondary = RemoteDroneSkills.MakeSkill("JailerLockdown", "Lockdown", "Deploy a rooting field.", typeof(Lockdown), S, ConfigManager.Get(lockdownCooldown), null, true, null, true);
            utility = RemoteDroneSkills.MakeSkill("JailerPrisonTransfer", "Prison Transfer", "Teleport forward and relocate enemies.", typeof(PrisonTransfer), U, ConfigManager.Get(transferCooldown),null,false,null,true);
            special = RemoteDroneSkills.MakeSkill("JailerContainmentCage", "Containment Cage", "Trap a target and draw enemies inward.", typeof(ContainmentCage), X, ConfigManager.Get(cageCooldown), null, false, ScriptableObject.CreateInstance<TargetedCageSkillDef>(), true);
            secondary.mustKeyPress = utility.mustKeyPress = special.mustKeyPress = true;
            Refresh();
        }
        /// <summary>
        /// These skills use only existing game buffs (Jailed and Slow50), so no buff is registered.
        /// </summary>
        internal static BuffDef[] Buffs => System.Array.Empty<BuffDef>();
        /// <summary>
        /// Can be called again after the config changes. Cooldowns are reapplied clamped at zero.
        /// The description and stats arguments are functions, so each reads the config whenever it
        /// is called. The cage text shows per-tick damage, for example 200 times 0.25 as 50% every
        /// 0.25 seconds.
        /// </summary>
        internal static void Refresh()
        {
            if (!primary) { return; }
            secondary.baseRechargeInterval=Mathf.Max(0,ConfigManager.Get(lockdownCooldown));utility.baseRechargeInterval=Mathf.Max(0,ConfigManager.Get(transferCooldown));special.baseRechargeInterval=Mathf.Max(0,ConfigManager.Get(cageCooldown));
            SurvivorSettings.SetSkillText(primary, () => $"Fire a bolt for <style=cIsDamage>{ConfigManager.Get(boltDamage):0.##}% damage</style>, slowing enemies by <style=cIsUtility>50%</style> for <style=cIsUtility>{ConfigManager.Get(boltSlowDuration):0.##} seconds</style>."+((ConfigManager.Get(boltBounceLoss)>0&&ConfigManager.Get(boltBounceRange)>0&&ConfigManager.Get(boltDamage)>ConfigManager.Get(boltBounceLoss))?$" Bounces to nearby <style=cIsUtility>Rooted</style> or <style=cIsUtility>Stunned</style> enemies, dealing <style=cIsDamage>{ConfigManager.Get(boltBounceLoss):0.##}% base damage less</style> with each bounce.":""));
            SurvivorSettings.SetSkillText(secondary, () => $"Hold to aim a field, then release to deal <style=cIsDamage>{ConfigManager.Get(lockdownDamage):0.##}% damage</style> and <style=cIsUtility>Root</style> enemies within <style=cIsUtility>{ConfigManager.Get(lockdownRadius):0.##}m</style> for <style=cIsUtility>{ConfigManager.Get(lockdownDuration):0.##} seconds</style>.");
            SurvivorSettings.SetSkillText(utility, () => $"Hold to aim and release to <style=cIsUtility>teleport</style> up to <style=cIsUtility>{ConfigManager.Get(transferDistance):0.##}m</style> forwards, dealing <style=cIsDamage>{ConfigManager.Get(transferDamage):0.##}% damage</style> to nearby enemies and transporting them back to your starting position. <style=cIsUtility>Root</style> them for <style=cIsUtility>{ConfigManager.Get(transferRoot):0.##} seconds</style>.");
            SurvivorSettings.SetSkillText(special, () => $"Fire a seeking chain at an enemy for <style=cIsDamage>{ConfigManager.Get(cageInitial):0.##}% damage</style> and <style=cIsUtility>Stun</style> it for <style=cIsUtility>{ConfigManager.Get(cageStun):0.##} seconds</style>. Chain nearby enemies and pull them in, dealing <style=cIsDamage>{ConfigManager.Get(cageDps)*ConfigManager.Get(cageTick):0.##}% damage every {ConfigManager.Get(cageTick):0.##} seconds</style> for <style=cIsUtility>{ConfigManager.Get(cageDuration):0.##} seconds</style>.");
            LookingGlassSkillStats.Register(primary,()=>$"\nShot Interval: {ConfigManager.Get(boltInterval):0.##}s\nProjectile Speed: {ConfigManager.Get(boltSpeed):0.##}m/s\nHit Radius: {ConfigManager.Get(boltHitRadius):0.##}m\nHoming Turn: {ConfigManager.Get(boltTurnRate):0.##}°/s\nBounce Range: {ConfigManager.Get(boltBounceRange):0.##}m",()=>ConfigManager.Get(boltProc));
            LookingGlassSkillStats.Register(secondary,()=>$"\nRadius: {ConfigManager.Get(lockdownRadius):0.##}m\nRoot Refresh: {ConfigManager.Get(lockdownRoot):0.##}s",()=>ConfigManager.Get(lockdownProc));
            LookingGlassSkillStats.Register(utility,()=>$"\nRadius: {ConfigManager.Get(transferRadius):0.##}m\nCast Time: {ConfigManager.Get(transferCastTime):0.##}s",()=>ConfigManager.Get(transferProc));
            LookingGlassSkillStats.Register(special,()=>$"\nPull Radius: {ConfigManager.Get(cagePullRadius):0.##}m\nDamage Radius: {ConfigManager.Get(cageRadius):0.##}m\nContinuous Proc: {ConfigManager.Get(cageTickProc):0.##}",()=>ConfigManager.Get(cageInitialProc));
        }
        /// <summary>
        /// Does nothing unless Register has built the skills. The drone's own first primary icon is
        /// both the secondary icon and the fallback for borrowed icons, and borrowed icons are
        /// tinted. Each skill whose toggle is on gets its machine and slot. The target indicator is
        /// added once and only with the special on.
        /// </summary>
        internal static void Install(GameObject prefab)
        {
            if (!enabled.Value || !primary) { return; }
            // source is null when the prefab has no SkillLocator, primary family or variants.
            SkillLocator original = prefab.GetComponent<SkillLocator>(); Sprite source = original && original.primary && original.primary.skillFamily && original.primary.skillFamily.variants.Length > 0 ? original.primary.skillFamily.variants[0].skillDef.icon:null;
            Color accent=new(0.42f,0.87f,1);
            primary.icon = TintIcon(RemoteDroneSkills.VanillaIcon("RailgunnerBody","Secondary",source), accent);secondary.icon=source;
            utility.icon = TintIcon(RemoteDroneSkills.VanillaIcon("HuntressBody","Utility",source), accent);
            special.icon = TintIcon(RemoteDroneSkills.VanillaIcon("TreebotBody","Special",source), accent);
            // Runs on every Install and overwrites the effect fields each time.
            LoadNativeEffects();
            if (primaryOn.Value) { RemoteDroneSkills.AddMachine(prefab,P);RemoteDroneSkills.SetSkill(prefab,"Primary",primary); }
            if (secondaryOn.Value) { RemoteDroneSkills.AddMachine(prefab,S);RemoteDroneSkills.SetSkill(prefab,"Secondary",secondary); }
            if (utilityOn.Value) { RemoteDroneSkills.AddMachine(prefab,U);RemoteDroneSkills.SetSkill(prefab,"Utility",utility); }
            if (specialOn.Value) { RemoteDroneSkills.AddMachine(prefab,X);RemoteDroneSkills.SetSkill(prefab,"Special",special); }
            if(specialOn.Value&&!prefab.GetComponent<CageTargetIndicator>())prefab.AddComponent<CageTargetIndicator>();
        }
        /// <summary>
        /// Recolours a sprite without needing a readable texture. The whole texture is blitted into
        /// a temporary render texture the same size, the sprite's rect is read back into a new
        /// Texture2D, and each pixel is blended toward the accent. The sprite's pivot is converted
        /// to a fraction of its size.
        /// </summary>
        private static Sprite TintIcon(Sprite source,Color accent)
        {
            if(!source||!source.texture)return source;RenderTexture previous=RenderTexture.active;RenderTexture rendered=null;
            try
            {
                Rect rect=source.textureRect;int width=Mathf.RoundToInt(rect.width),height=Mathf.RoundToInt(rect.height);
                rendered=RenderTexture.GetTemporary(source.texture.width,source.texture.height);Graphics.Blit(source.texture,rendered);RenderTexture.active=rendered;
                Texture2D copy=new(width,height,TextureFormat.RGBA32,false);copy.ReadPixels(rect,0,0);Color[] pixels=copy.GetPixels();
                // Each pixel moves 65% toward the accent scaled by its brightest channel, and its
                // alpha is kept. Example: (0.5, 0.2, 0.1) with this accent becomes about (0.31,
                // 0.35, 0.36).
                for(int i=0;i<pixels.Length;i++){Color pixel=pixels[i];float brightness=Mathf.Max(pixel.r,Mathf.Max(pixel.g,pixel.b));Color tinted=Color.Lerp(pixel,accent*brightness,0.65f);tinted.a=pixel.a;pixels[i]=tinted;}
                // Apply with true for the last argument frees the CPU copy, so the texture can no
                // longer be read back.
                copy.SetPixels(pixels);copy.Apply(false,true);
                return Sprite.Create(copy,new(0,0,width,height),new Vector2(source.pivot.x/source.rect.width,source.pivot.y/source.rect.height),source.pixelsPerUnit);
            }
            catch(Exception exception){Log.Warning("Remote Jailer: icon recolouring failed: "+exception.Message);return source;}
            finally{RenderTexture.active=previous;if(rendered)RenderTexture.ReleaseTemporary(rendered);}
        }
        /// <summary>
        /// Reads a static field of JailerDroneRemoteOpSkill by name through reflection. A missing
        /// field gives null.
        /// </summary>
        private static GameObject NativeStaticEffect(string field)
        {
            Type bodyState = typeof(JailerDroneRemoteOpSkill); System.Reflection.FieldInfo info = AccessTools.Field(bodyState, field); if (info == null) { return null; }
            return ResolveEffectReference(info.GetValue(null));
        }

        /// <summary>
        /// Accepts a GameObject as is, then any public static implicit conversion to GameObject on
        /// the value's type, then a gameObject property. The object cast checks for a real
        /// reference rather than Unity's overloaded null test.
        /// </summary>
        private static GameObject ResolveEffectReference(object value)
        {
            if (value == null)return null;if (value is GameObject direct)return direct;
            var implicitConversion=value.GetType().GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static).FirstOrDefault(method=>method.Name=="op_Implicit"&&method.ReturnType==typeof(GameObject));
            GameObject converted=implicitConversion?.Invoke(null,new[]{value})as GameObject;if((object)converted!=null)return converted;
            return AccessTools.Property(value.GetType(),"gameObject")?.GetValue(value)as GameObject;
        }

        /// <summary>
        /// Shared by both failure paths in PlayLockdownCast, so only one warning is ever logged.
        /// </summary>
        private static bool warnedLockdownCast;

        /// <summary>
        /// Caches the effect once resolved. Until then every cast tries the static field again,
        /// then searches the loaded EntityStateConfiguration assets for this state and deserializes
        /// its field of the same name. The effect is transmitted to clients.
        /// </summary>
        private static void PlayLockdownCast(Vector3 point)
        {
            try
            {
                if (!fieldVfx) fieldVfx = NativeStaticEffect("wallsVFX");
                if (!fieldVfx)
                {
                    Type stateType = typeof(JailerDroneRemoteOpSkill);
                    System.Reflection.FieldInfo wallsInfo = AccessTools.Field(stateType, "wallsVFX");
                    // targetType is a serializable type wrapper, so it is cast to Type before the
                    // comparison.
                    EntityStateConfiguration state = Resources.FindObjectsOfTypeAll<EntityStateConfiguration>().FirstOrDefault(c => c && (Type)c.targetType == stateType);
                    if (state && wallsInfo != null)
                        foreach (SerializedField field in state.serializedFieldsCollection.serializedFields)
                        {
                            if (field.fieldName != wallsInfo.Name) continue;
                            SerializedValue value = field.fieldValue; fieldVfx = ResolveEffectReference(value.GetValue(wallsInfo)); break;
                        }
                }
                if (fieldVfx) EffectManager.SimpleEffect(fieldVfx, point, Quaternion.identity, true);
                else if (!warnedLockdownCast) { warnedLockdownCast = true; Log.Warning("Remote Jailer: vanilla Lockdown cast effect (wallsVFX) was not resolved."); }
            }
            catch (Exception exception)
            {
                // Exceptions are also reported only once, then ignored.
                if (warnedLockdownCast) return;
                warnedLockdownCast = true;
                Log.Warning("Remote Jailer: vanilla Lockdown cast effect failed: " + exception.Message);
            }
        }
        /// <summary>
        /// A throwaway ProliferationTeleport state is created and the initializer built from its
        /// configuration asset is run on it, so its serialized fields hold their configured values
        /// before the effect and sounds are read. A missing asset skips the initializer, and the
        /// fields keep their defaults.
        /// </summary>
        private static void LoadNativeEffects()
        {
            targetingVfx=NativeStaticEffect("areaIndicatorPrefab");
            EntityStates.Treebot.ProliferationTeleport teleport=EntityStateCatalog.InstantiateState(typeof(EntityStates.Treebot.ProliferationTeleport)) as EntityStates.Treebot.ProliferationTeleport;
            if(teleport!=null){RoR2.LegacyResourcesAPI.Load<EntityStateConfiguration>("EntityStateConfigurations/EntityStates.Treebot.ProliferationTeleport")?.BuildInstanceInitializer()?.Invoke(teleport);teleportVfx=RemoteDroneSkills.NativeGameObject(teleport,"teleportationVFX");teleportStartSound=teleport.teleportationStartSound;teleportEndSound=teleport.teleportationEndSound;}
        }
        /// <summary>
        /// Copies the first particle renderer material from HealthOrbEffect, including inactive
        /// children, and tints it through whichever colour property it has. It returns null when
        /// the material or its shader is missing or unsupported. Callers then leave out the bolt
        /// glow or disable the ring.
        /// </summary>
        private static UnityEngine.Material NativeVisualMaterial(Color tint)
        {
            try
            {
                GameObject prefab=RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OrbEffects/HealthOrbEffect");
                ParticleSystemRenderer renderer=prefab?prefab.GetComponentInChildren<ParticleSystemRenderer>(true):null;
                UnityEngine.Material source=renderer?renderer.sharedMaterial:null;
                if(!source||!source.shader||!source.shader.isSupported)return null;
                UnityEngine.Material material=new(source);if(material.HasProperty("_TintColor"))material.SetColor("_TintColor",tint);else if(material.HasProperty("_Color"))material.SetColor("_Color",tint);
                return material;
            }
            catch(Exception exception){Log.Warning("Remote Jailer: native visual material unavailable: "+exception.Message);return null;}
        }
        /// <summary>
        /// Everything here is built only when enabled is on. If the bolt source fails to load, the
        /// method returns before any prefab is made. All four prefab fields then stay null, and the
        /// skills that need them fire nothing.
        /// </summary>
        internal static void RegisterProjectiles(RoR2.ContentManagement.ContentPack content)
        {
            if (!enabled.Value)return;
            GameObject source=RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FMJRamping");if(!source)
            {
                Log.Warning("Remote Jailer: bolt projectile unavailable.");
                return;
            }
            boltPrefab = R2API.PrefabAPI.InstantiateClone(source, "MELREVEXRemoteJailerBolt");
            ProjectileSimple simple = boltPrefab.GetComponent<ProjectileSimple>();
            if (simple) { simple.lifetime = Mathf.Max(0.1f, ConfigManager.Get(boltLifetime)); }
            ProjectileController controller = boltPrefab.GetComponent<ProjectileController>();
            if (controller) { controller.procCoefficient = Mathf.Max(0, ConfigManager.Get(boltProc)); }
            ProjectileOverlapAttack overlap = boltPrefab.GetComponent<ProjectileOverlapAttack>();
            // Both built-in hit components are turned off so the clone deals no damage of its own.
            // BoltImpact handles all hits.
            if (overlap) { overlap.enabled = false; }
            ProjectileSingleTargetImpact impact = boltPrefab.GetComponent<ProjectileSingleTargetImpact>();
            if (impact) { impact.enabled = false; }
            UnityEngine.Material visual=NativeVisualMaterial(new Color(.35f,.85f,1,.85f));
            if(visual)
            {
                // The glow sphere's collider is removed so it cannot collide.
                GameObject core=GameObject.CreatePrimitive(PrimitiveType.Sphere);core.name="Jailer Bolt Glow";core.transform.SetParent(boltPrefab.transform,false);core.transform.localScale=Vector3.one*0.38f;UnityEngine.Object.Destroy(core.GetComponent<Collider>());core.GetComponent<Renderer>().sharedMaterial=visual;
                TrailRenderer trail=boltPrefab.AddComponent<TrailRenderer>();trail.sharedMaterial=visual;trail.time=0.25f;trail.startWidth=0.33f;trail.endWidth=0;
            }
            boltPrefab.AddComponent<BoltImpact>();
            // The template is kept inactive while it is built. Its Rigidbody has no gravity and
            // detects no collisions, because CageImpact sets its velocity and decides hits by
            // distance.
            GameObject template=new("Jailer Cage Projectile Template");template.SetActive(false);template.AddComponent<NetworkIdentity>();Rigidbody rigidbody=template.AddComponent<Rigidbody>();rigidbody.useGravity=false;rigidbody.detectCollisions=false;template.AddComponent<TeamFilter>();template.AddComponent<ProjectileNetworkTransform>();template.AddComponent<ProjectileController>();template.AddComponent<ProjectileDamage>();template.AddComponent<ProjectileTargetComponent>();template.AddComponent<CageImpact>();template.AddComponent<CageProjectileVisual>();
            // The cloned prefab is activated, the scratch template is destroyed, and both
            // projectiles are added to the content pack.
            cageProjectile=R2API.PrefabAPI.InstantiateClone(template,"MELREVEXRemoteJailerChain");cageProjectile.SetActive(true);UnityEngine.Object.Destroy(template);content.projectilePrefabs.Add(new[]{boltPrefab,cageProjectile});
            // applyScale lets the scale in EffectData, which Ring sets to the radius, resize the
            // unit-radius circle. The effect removes itself after 0.65 s.
            ringVfx=new GameObject("MELREVEX Jailer Field Ring");ringVfx.SetActive(false);EffectComponent effect=ringVfx.AddComponent<EffectComponent>();effect.applyScale=true;ringVfx.AddComponent<DestroyOnTimer>().duration=0.65f;
            // The ring points lie on a unit circle. With no material, the line is disabled rather
            // than drawn.
            LineRenderer ring=ringVfx.AddComponent<LineRenderer>();ring.useWorldSpace=false;ring.loop=true;ring.positionCount=64;ring.widthMultiplier=0.05f;UnityEngine.Material ringVisual=NativeVisualMaterial(new Color(.35f,.83f,1,.45f));if(ringVisual)ring.sharedMaterial=ringVisual;else ring.enabled=false;for(int i=0;i<64;i++){float angle=i*Mathf.PI*2/64;ring.SetPosition(i,new Vector3(Mathf.Cos(angle),0.06f,Mathf.Sin(angle)));}
            // Follows the same clone-then-destroy pattern as the other templates. Registering the
            // EffectDef lets EffectManager spawn the ring.
            GameObject ringTemplate=ringVfx;ringVfx=R2API.PrefabAPI.InstantiateClone(ringTemplate,"MELREVEX Jailer Field Ring",false);ringVfx.SetActive(true);UnityEngine.Object.Destroy(ringTemplate);content.effectDefs.Add(new EffectDef(ringVfx));
            // NetworkTransform sends position every 0.05 s so clients follow a moving cage. The
            // prefab is registered as networked so NetworkServer.Spawn in Field.Create can create
            // it on clients.
            GameObject fieldTemplate=new("Jailer Field Visual Template");fieldTemplate.SetActive(false);fieldTemplate.AddComponent<NetworkIdentity>();NetworkTransform networkTransform=fieldTemplate.AddComponent<NetworkTransform>();networkTransform.transformSyncMode=NetworkTransform.TransformSyncMode.SyncTransform;networkTransform.sendInterval=0.05f;fieldTemplate.AddComponent<FieldVisual>();fieldVisualPrefab=R2API.PrefabAPI.InstantiateClone(fieldTemplate,"MELREVEX Jailer Active Field");fieldVisualPrefab.SetActive(true);UnityEngine.Object.Destroy(fieldTemplate);content.networkedObjectPrefabs.Add(new[]{fieldVisualPrefab});
        }
        /// <summary>
        /// Lines use local space so geometry moves with its parent, and the UI default material
        /// with vertex colours. Callers must fill all the positions the line is given.
        /// </summary>
        private static LineRenderer MakeLine(Transform parent,string name,Color colour,float width,int points,bool loop=false)
        {
            LineRenderer line=new GameObject(name).AddComponent<LineRenderer>();line.transform.SetParent(parent,false);line.useWorldSpace=false;line.loop=loop;line.positionCount=points;line.widthMultiplier=width;line.sharedMaterial=Graphic.defaultGraphicMaterial;line.startColor=line.endColor=colour;line.shadowCastingMode=ShadowCastingMode.Off;line.receiveShadows=false;return line;
        }
        /// <summary>
        /// Angle 0 lies on +X and grows toward +Z, with height on Y. Example: angle pi/2 at radius
        /// 2 gives (0, h, 2).
        /// </summary>
        private static Vector3 OnCircle(float angle,float radius,float height)=>new(Mathf.Cos(angle)*radius,height,Mathf.Sin(angle)*radius);
        /// <summary>
        /// A zero radius or a missing prefab spawns nothing.
        /// </summary>
        private static void Ring(Vector3 position,float radius){if(ringVfx&&radius>0)EffectManager.SpawnEffect(ringVfx,new EffectData{origin=position,rotation=Quaternion.identity,scale=radius},true);}
        /// <summary>
        /// Any differing team index counts as an enemy. Around and Target build their filters from
        /// GetEnemyTeams instead.
        /// </summary>
        private static bool Enemy(CharacterBody owner, CharacterBody victim) => owner && victim && victim.healthComponent && victim.healthComponent.alive && owner.teamComponent && victim.teamComponent && owner.teamComponent.teamIndex != victim.teamComponent.teamIndex;
        /// <summary>
        /// Returns one hurtbox per enemy entity whose hurtboxes fall inside the sphere. It returns
        /// an empty sequence when the source or its team is missing.
        /// </summary>
        private static IEnumerable<HurtBox> Around(Vector3 point, float radius, CharacterBody source)
        {
            if (!source || !source.teamComponent) { return Array.Empty<HurtBox>(); }
            return new SphereSearch { origin = point, radius = radius, mask = LayerIndex.entityPrecise.mask }.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(source.teamComponent.teamIndex)).FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes();
        }
        /// <summary>
        /// The coefficient is a percent of the source body's current damage, floored at zero, so 15
        /// damage at 200% deals 30. The hit carries no proc chain, never crits here since every
        /// caller passes false, and is reported to GlobalEventManager for on-hit effects.
        /// </summary>
        private static void Damage(CharacterBody source, HurtBox box, float coefficient, float proc, bool crit, GameObject inflictor)
        {
            if (!box || !Enemy(source, box.healthComponent ? box.healthComponent.body : null)) { return; }
            DamageInfo damage = new() { attacker = source.gameObject, inflictor = inflictor, damage = source.damage * Mathf.Max(0, coefficient) / 100f, crit = crit, procCoefficient = Mathf.Max(0, proc), position = box.transform.position};
            box.healthComponent.TakeDamage(damage);
            GlobalEventManager.instance.OnHitEnemy(damage, box.healthComponent.gameObject);
        }
        /// <summary>
        /// Returns the alive enemy in line of sight within range and 15 degrees of the ray with the
        /// smallest angle. All three cage checks call it so they agree on the target.
        /// </summary>
        private static HurtBox Target(Ray ray, CharacterBody source, float range)
        {
            if (!source || !source.teamComponent) { return null; }
            BullseyeSearch search = new() { teamMaskFilter = TeamMask.GetEnemyTeams(source.teamComponent.teamIndex), filterByLoS = true, maxDistanceFilter = range, maxAngleFilter = 15f, searchOrigin = ray.origin, searchDirection = ray.direction, sortMode = BullseyeSearch.SortMode.Angle };
            search.RefreshCandidates();return search.GetResults().FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive);
        }
        /// <summary>
        /// The damage is already final. The proc coefficient comes from the live config, not from
        /// the prefab, and the slow is applied only if the victim survives the hit.
        /// </summary>
        private static void HitBolt(CharacterBody source, HurtBox box, float damage, bool crit, ProcChainMask procChainMask, GameObject inflictor)
        {
            HealthComponent health = box.healthComponent;CharacterBody victim = health.body;
            DamageInfo info=new(){attacker=source.gameObject,inflictor=inflictor,damage=damage,crit=crit,procCoefficient=Mathf.Max(0,ConfigManager.Get(boltProc)),procChainMask=procChainMask,position=box.transform.position};
            health.TakeDamage(info);GlobalEventManager.instance.OnHitEnemy(info,health.gameObject);
            if(victim&&health.alive)victim.AddTimedBuff(RoR2Content.Buffs.Slow50,Mathf.Max(0.01f,ConfigManager.Get(boltSlowDuration)));
        }
        /// <summary>
        /// Decides which enemies a bolt may bounce to. Jailed, which Lockdown and Prison Transfer
        /// apply, counts, as do the other listed root buffs and a SetStateOnHurt whose target
        /// machine is in StunState.
        /// </summary>
        private static bool IsRootedOrStunned(CharacterBody body) => body.HasBuff(DLC3Content.Buffs.Jailed)||body.HasBuff(RoR2Content.Buffs.Entangle)||body.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot)||body.HasBuff(RoR2Content.Buffs.Nullified)||body.HasBuff(DLC3Content.Buffs.VultureRoot)||(body.GetComponent<SetStateOnHurt>()&&body.GetComponent<SetStateOnHurt>().targetStateMachine&&body.GetComponent<SetStateOnHurt>().targetStateMachine.state is EntityStates.StunState);
    }
}
