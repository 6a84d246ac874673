/*
 * Reworks the Resonance Disc so that, with the rework on, it charges from using each of the four
 * skill slots instead of from kills, and it aims at the nearest visible enemy in range while the
 * config is active. Init installs Harmony prefixes, postfixes and transpilers on the turbine's
 * body behavior, controller and entity states. BindStats runs once content has loaded, captures
 * the game's native static values and registers settings, and ApplyStats writes them back whenever
 * effective settings change. A SkillCharge per server-side body turns skill use into charge buff
 * stacks. A DiscTarget per turbine state machine carries the locked target from aiming through
 * windup to firing.
 */
using EntityStates.LaserTurbine;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Tweaks.Items.Common;
using Tweaks.Items.Uncommon;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.Networking;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Legendary
{
    internal static class ResonanceDisc
    {
        private const int RequiredSkills = 4;
        /// <summary>
        /// Bitmask with one bit per required slot: (1 &lt;&lt; 4) - 1 = 15, binary 1111, meaning
        /// all four slots have been used.
        /// </summary>
        private const int AllSkills = (1 << RequiredSkills) - 1;
        private const string BeamDamage = "Beam Damage (%)", ExplosionDamage = "Explosion Damage (%)", BeamProc = "Proc Coefficient", KillsRequired = "Kills Required",
            KillTimeframe = "Kill Timeframe";

        private static UncommonConfig config;
        /// <summary>
        /// Server-side skill trackers keyed by body behavior. Attach adds entries, Detach removes
        /// them, and ApplyStats resets every one when the rework toggle flips.
        /// </summary>
        private static readonly Dictionary<LaserTurbineBodyBehavior, SkillCharge> charges = new Dictionary<LaserTurbineBodyBehavior, SkillCharge>();
        /// <summary>
        /// The locked target is keyed by the state machine rather than by the state, so the aim,
        /// windup and fire states share one target. Entries go away with the machine.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityStateMachine, DiscTarget> targets = new ConditionalWeakTable<EntityStateMachine, DiscTarget>();
        /// <summary>
        /// Write-back actions built in BindStats. Each one stores either the configured value or
        /// the captured native value into a game field or prefab component.
        /// </summary>
        private static readonly List<Action> applyStats = new List<Action>();
        /// <summary>
        /// The explosion prefab's own blast damage coefficient, used only to show explosion damage
        /// as dealt. It stays 1 if the prefab or component is missing.
        /// </summary>
        private static float blastMultiplier = 1f;
        /// <summary>
        /// Rework state as of the last ApplyStats, so charges are reset only when it actually
        /// changes.
        /// </summary>
        private static bool appliedRework;

        private static bool ReworkActive => config.Active && config.B("Rework");

        internal static void Init()
        {
            config = RareItemSupport.Config("Resonance Disc", "LaserTurbine", true);
            config.B("Rework", true, "Charge the disc by using each of your four skill slots instead of killing enemies.");
            RoR2Application.onLoad += BindStats;
            if (!config.Enabled.Value) return;

            // The prefix may defer OnEnable until the body has a network id. The postfix then
            // starts skill tracking.
            UncommonItemSupport.Patch(typeof(LaserTurbineBodyBehavior), "OnEnable", typeof(ResonanceDisc), nameof(WaitForBodyNetworkId), nameof(Attach));
            UncommonItemSupport.Patch(typeof(LaserTurbineBodyBehavior), "OnDestroy", typeof(ResonanceDisc), nameof(Detach));
            // These two prefixes return false under the rework, which makes Harmony skip the
            // original. Kills then add no charge and native charge spending does nothing, and
            // ConsumeAfterShot clears the charge instead.
            UncommonItemSupport.Patch(typeof(LaserTurbineController), "OnOwnerKilledOtherServer", typeof(ResonanceDisc), nameof(AllowKillCharge));
            UncommonItemSupport.Patch(typeof(LaserTurbineController), "ExpendCharge", typeof(ResonanceDisc), nameof(AllowNativeChargeConsumption));
            UncommonItemSupport.Patch(typeof(AimState), "OnEnter", typeof(ResonanceDisc), null, nameof(SelectTarget));
            // Update gets a prefix that follows or drops the target, plus a transpiler that
            // redirects its GetAimRay calls. FireMainBeamState.OnEnter gets the same transpiler.
            CommonItemSupport.Patch(UncommonItemSupport.Harmony, typeof(ChargeMainBeamState), "Update", typeof(ResonanceDisc), nameof(TrackTarget), null, nameof(ReplaceAimRay));
            CommonItemSupport.Patch(UncommonItemSupport.Harmony, typeof(FireMainBeamState), "OnEnter", typeof(ResonanceDisc), null, null, nameof(ReplaceAimRay));
            UncommonItemSupport.Patch(typeof(FireMainBeamState), "FireBeamServer", typeof(ResonanceDisc), nameof(AllowTargetedBeam), nameof(ConsumeAfterShot));
            CommonItemSupport.BuffTexts["bdLaserTurbineKillCharge"] = new CommonItemSupport.BuffText
            {
                Title = "Resonance Disc Charge",
                Text = icon => ReworkActive
                    ? "Each stack represents one different skill used. Use your primary, secondary, utility, and special to charge the disc. Stacks are consumed when it fires."
                    : "Rapid kills charge the Resonance Disc."
            };

            // Each binding supplies a value for a field read by FireBeamServer. It falls back to
            // the native static value when no stacks are counted or the key is not yet registered.
            string fire = typeof(FireMainBeamState).FullName;
            config.Field(fire, "FireBeamServer", "mainBeamDamageCoefficient", () => DamageCoefficient(BeamDamage, FireMainBeamState.mainBeamDamageCoefficient));
            config.Field(fire, "FireBeamServer", "secondBombDamageCoefficient", () => DamageCoefficient(ExplosionDamage, FireMainBeamState.secondBombDamageCoefficient));
            config.Field(fire, "FireBeamServer", "mainBeamProcCoefficient", BeamProcCoefficient);
            // Kill count and timeframe settings are hidden while the rework makes them irrelevant.
            config.ShowStat = key => !ReworkActive || (key != KillsRequired && key != KillTimeframe);
            config.StatValue = FormatStatValue;
            config.Text(Description, () => ReworkActive ? "Use each of your four skills to charge a powerful disc." : "Rapid kills charge a powerful disc.");
        }

        /// <summary>
        /// Runs on RoR2Application.onLoad, so the native statics and the explosion prefab are read
        /// after the game has loaded them. Keys are registered even when the item is disabled, but
        /// values are written back only when it is enabled.
        /// </summary>
        private static void BindStats()
        {
            float beam = FireMainBeamState.mainBeamDamageCoefficient * 100f, bomb = FireMainBeamState.secondBombDamageCoefficient * 100f,
                proc = FireMainBeamState.mainBeamProcCoefficient;
            config.Pair(BeamDamage, beam, beam, "Damage dealt by each pass of the beam as a percentage of base damage.", 0f);
            config.Pair(ExplosionDamage, bomb, bomb, "Explosion projectile damage as a percentage of base damage, before the bomb's vanilla blast multiplier and falloff.", 0f);
            config.Pair(BeamProc, proc, 0f, "Proc coefficient of each beam pass.", 0f);
            // The vanilla count is captured before any write, so an inactive config restores it.
            // Under the rework the requirement becomes 4, one buff stack per skill slot.
            int vanillaKills = RechargeState.killChargesRequired;
            config.N(KillsRequired, vanillaKills, "Number of rapid kills needed to charge the disc with Rework disabled.", 1f, 100000f);
            applyStats.Add(() => RechargeState.killChargesRequired = ReworkActive ? RequiredSkills
                : config.Active ? Mathf.RoundToInt(config.F(KillsRequired)) : vanillaKills);
            BindNativeNumber(KillTimeframe, RechargeState.killChargeDuration, value => RechargeState.killChargeDuration = Mathf.RoundToInt(value),
                "Seconds for which each kill contributes charge with Rework disabled.", 1f);

            BindNativeNumber("Beam Radius", FireMainBeamState.mainBeamRadius, value => FireMainBeamState.mainBeamRadius = value, "Beam radius in metres.");
            BindNativeNumber("Beam Range", FireMainBeamState.mainBeamMaxDistance, value => FireMainBeamState.mainBeamMaxDistance = value, "Maximum beam distance in metres.");
            BindNativeNumber("Beam Force", FireMainBeamState.mainBeamForce, value => FireMainBeamState.mainBeamForce = value, "Force applied by the beam.");
            BindNativeNumber("Firing Duration", FireMainBeamState.baseDuration, value => FireMainBeamState.baseDuration = value,
                "Seconds between the outgoing and returning beams.");
            BindNativeNumber("Target Search Radius", AimState.targetAcquisitionRadius, value => AimState.targetAcquisitionRadius = value,
                "Distance in metres at which the charged disc searches for enemies.");
            BindNativeNumber("Target Search Interval", ReadyState.baseDuration, value => ReadyState.baseDuration = value,
                "Seconds between target searches while the disc is ready.");
            BindNativeNumber("Beam Windup", ChargeMainBeamState.baseDuration, value => ChargeMainBeamState.baseDuration = value,
                "Seconds between aiming and firing the outgoing beam.");

            // The explosion settings edit the prefab's components directly, so later spawned
            // copies of the projectile carry the configured values.
            GameObject blast = RareItemSupport.StaticPrefab(typeof(FireMainBeamState), "secondBombPrefab");
            if (blast)
            {
                ProjectileImpactExplosion explosion = blast.GetComponent<ProjectileImpactExplosion>();
                if (explosion)
                {
                    blastMultiplier = explosion.blastDamageCoefficient;
                    BindNativeNumber("Explosion Radius", explosion.blastRadius, value => explosion.blastRadius = value, "Explosion radius in metres.");
                    BindNativeNumber("Explosion Proc Coefficient", explosion.blastProcCoefficient,
                        value => explosion.blastProcCoefficient = value, "Proc coefficient of the explosion.");
                }
                ProjectileSimple projectile = blast.GetComponent<ProjectileSimple>();
                if (projectile)
                {
                    BindNativeNumber("Projectile Speed", projectile.desiredForwardSpeed, value => projectile.desiredForwardSpeed = value,
                        "Speed of the explosion projectile in metres per second.");
                    BindNativeNumber("Projectile Lifetime", projectile.lifetime, value => projectile.lifetime = value,
                        "Lifetime of the explosion projectile in seconds.");
                }
            }
            // Applies once now and again on every effective settings change, so later edits are
            // written back too.
            if (config.Enabled.Value)
            {
                ApplyStats();
                Config.ConfigManager.EffectiveSettingsChanged += ApplyStats;
            }
        }

        /// <summary>
        /// Registers a number from min to 100000 with the native value as default. It then queues
        /// an action that writes the configured value while the config is active, and the captured
        /// native value otherwise. For example, Beam Range reverts to its native value when the
        /// config turns inactive.
        /// </summary>
        private static void BindNativeNumber(string key, float native, Action<float> apply, string description, float min = 0f)
        {
            config.N(key, native, description, min, 100000f);
            applyStats.Add(() => apply(config.Active ? config.F(key) : native));
        }

        /// <summary>
        /// Actions run in registration order. When the rework toggle differs from the last applied
        /// state, every tracked charge is cleared so that stacks earned under one rule are not
        /// counted by the other. appliedRework starts false, so the first apply with the rework on
        /// also resets.
        /// </summary>
        private static void ApplyStats()
        {
            foreach (Action apply in applyStats) apply();
            bool rework = ReworkActive;
            if (rework == appliedRework) return;
            foreach (var state in charges.Values) state.Reset();
            appliedRework = rework;
        }

        /// <summary>
        /// Turns a percentage total into a per-stack coefficient: a Total of 600 over 2 stacks
        /// gives 600 / 200 = 3. With no stacks, or before the key is registered, the native
        /// coefficient is used.
        /// </summary>
        private static float DamageCoefficient(string key, float native)
        {
            int count = config.Count(UncommonNative.Body);
            return count > 0 && config.Numbers.ContainsKey(key) ? config.Total(key, count) / (100f * count) : native;
        }

        /// <summary>
        /// Unlike damage, the proc total is returned as is, without dividing by the stack count.
        /// </summary>
        private static float BeamProcCoefficient()
        {
            int count = config.Count(UncommonNative.Body);
            return count > 0 && config.Numbers.ContainsKey(BeamProc) ? config.Total(BeamProc, count) : FireMainBeamState.mainBeamProcCoefficient;
        }

        /// <summary>
        /// Server-only prefix on OnEnable. While the body's netId is still 0, the original is
        /// skipped and a coroutine on the body retries later. Otherwise the original runs.
        /// </summary>
        private static bool WaitForBodyNetworkId(LaserTurbineBodyBehavior __instance)
        {
            if (!NetworkServer.active || !__instance.body) return true;
            NetworkIdentity identity = __instance.body.GetComponent<NetworkIdentity>();
            if (!identity || identity.netId.Value != 0) return true;

            __instance.body.StartCoroutine(AttachAfterBodySpawn(__instance, identity));
            return false;
        }

        /// <summary>
        /// Polls once per frame until the behavior is gone or disabled, the identity is gone, or
        /// the netId is assigned. Only in the last case is OnEnable called again, and this time it
        /// passes the prefix.
        /// </summary>
        private static IEnumerator AttachAfterBodySpawn(LaserTurbineBodyBehavior behavior, NetworkIdentity identity)
        {
            while (behavior && behavior.isActiveAndEnabled && identity && identity.netId.Value == 0) yield return null;
            if (behavior && behavior.isActiveAndEnabled && identity && identity.netId.Value != 0) behavior.OnEnable();
        }

        /// <summary>
        /// Server-only postfix. It needs the controller's state machine, which SkillCharge checks
        /// so that skills are counted only while recharging.
        /// </summary>
        private static void Attach(LaserTurbineBodyBehavior __instance, GameObject ___laserTurbineControllerInstance)
        {
            if (!NetworkServer.active || !___laserTurbineControllerInstance) return;
            EntityStateMachine machine = ___laserTurbineControllerInstance.GetComponent<EntityStateMachine>();
            if (!machine || !__instance.body) return;

            // Clearing any earlier entry first keeps a repeated OnEnable from throwing on
            // Dictionary.Add and from leaving two subscriptions on the same body.
            Detach(__instance);
            charges.Add(__instance, new SkillCharge(__instance.body, machine));
        }

        /// <summary>
        /// Prefix on OnDestroy and cleanup for Attach. It unsubscribes the tracker and clears its
        /// buff stacks if any slot was used.
        /// </summary>
        private static void Detach(LaserTurbineBodyBehavior __instance)
        {
            if (!charges.TryGetValue(__instance, out SkillCharge state)) return;
            charges.Remove(__instance);
            state.Detach();
        }

        private static bool AllowKillCharge() => !ReworkActive;
        private static bool AllowNativeChargeConsumption() => !ReworkActive;

        /// <summary>
        /// Postfix on FireBeamServer, where __3 is that method's fourth argument. Under the rework,
        /// all of the owner's charge stacks are cleared after a shot, but only when that argument
        /// is true and the aim ray had a direction, meaning a target was found.
        /// </summary>
        private static void ConsumeAfterShot(FireMainBeamState __instance, bool __3, Ray ___initialAimRay)
        {
            if (NetworkServer.active && ReworkActive && __3 && ___initialAimRay.direction.sqrMagnitude > 0f)
            {
                CharacterBody body = RareItemSupport.Owner(__instance);
                if (body) body.ClearTimedBuffs(RoR2Content.Buffs.LaserTurbineKillCharge);
            }
        }

        /// <summary>
        /// The smaller of search radius and beam distance, so any accepted target is also within
        /// beam reach: 60 and 100 give 60.
        /// </summary>
        private static float TargetRange => Mathf.Min(AimState.targetAcquisitionRadius, FireMainBeamState.mainBeamMaxDistance);

        private static bool TryTargetDirection(Vector3 origin, HurtBox target, out Vector3 direction)
        {
            direction = Vector3.zero;
            if (!target || !target.healthComponent || !target.healthComponent.alive) return false;

            Vector3 position = target.transform.position;
            direction = position - origin;
            float range = TargetRange;
            // Rejects targets closer than 0.01 m (0.0001 squared), targets beyond range, and
            // targets with world geometry in between.
            return direction.sqrMagnitude > 0.0001f && direction.sqrMagnitude <= range * range &&
                   !Physics.Linecast(origin, position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Returns null when there is no owner, no team or no positive range. Candidates are
        /// hurtboxes of enemy teams within range.
        /// </summary>
        private static HurtBox FindNearestTarget(LaserTurbineBaseState state)
        {
            CharacterBody owner = RareItemSupport.Owner(state);
            float range = TargetRange;
            if (!owner || !owner.teamComponent || range <= 0f) return null;

            Vector3 origin = state.transform.position;
            SphereSearch search = new SphereSearch
            {
                origin = origin,
                radius = range,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            };
            HurtBox[] candidates = search.RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex))
                .GetHurtBoxes();

            HurtBox nearest = null;
            float bestDistance = float.PositiveInfinity;
            foreach (HurtBox candidate in candidates)
            {
                // The cheap distance comparison runs first, so the line-of-sight cast is made only
                // for candidates closer than the best found so far.
                if (candidate && (candidate.transform.position - origin).sqrMagnitude < bestDistance &&
                    TryTargetDirection(origin, candidate, out _))
                {
                    nearest = candidate;
                    bestDistance = (candidate.transform.position - origin).sqrMagnitude;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Postfix on AimState.OnEnter, authority only. It replaces the native foundTarget result
        /// with the nearest valid hurtbox and stores that hurtbox for the later windup and fire
        /// states.
        /// </summary>
        private static void SelectTarget(AimState __instance, ref bool ___foundTarget)
        {
            if (!config.Active || !__instance.isAuthority) return;
            DiscTarget target = targets.GetOrCreateValue(__instance.outer);
            target.HurtBox = FindNearestTarget(__instance);
            // A Unity object converts to bool, so a missing or destroyed hurtbox gives false.
            ___foundTarget = target.HurtBox;
            if (___foundTarget) FaceTarget(__instance, target.HurtBox.transform.position - __instance.transform.position);
        }

        /// <summary>
        /// Prefix on ChargeMainBeamState.Update. If the locked target died, left range or lost line
        /// of sight, a new nearest one is taken. With none, the machine returns to ReadyState and
        /// returning false skips the native Update.
        /// </summary>
        private static bool TrackTarget(ChargeMainBeamState __instance)
        {
            if (!config.Active || !__instance.isAuthority) return true;
            DiscTarget locked = targets.GetOrCreateValue(__instance.outer);
            Vector3 origin = __instance.transform.position;
            if (!TryTargetDirection(origin, locked.HurtBox, out Vector3 direction))
            {
                locked.HurtBox = FindNearestTarget(__instance);
                if (!locked.HurtBox)
                {
                    __instance.outer.SetNextState(new ReadyState());
                    return false;
                }
                direction = locked.HurtBox.transform.position - origin;
            }

            FaceTarget(__instance, direction);
            return true;
        }

        /// <summary>
        /// Only sets the rotation goal, which the SimpleRotateToDirection component then turns
        /// toward. Nothing happens if the component is absent.
        /// </summary>
        private static void FaceTarget(LaserTurbineBaseState state, Vector3 direction)
        {
            SimpleRotateToDirection rotation = state.GetComponent<SimpleRotateToDirection>();
            if (rotation) rotation.targetRotation = Quaternion.LookRotation(direction);
        }

        /// <summary>
        /// Rewrites each call to LaserTurbineBaseState.GetAimRay into a static call to
        /// GetTargetAimRay. The state instance already on the stack as the receiver becomes its
        /// argument, so the stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceAimRay(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            MethodInfo native = AccessTools.Method(typeof(LaserTurbineBaseState), nameof(LaserTurbineBaseState.GetAimRay));
            MethodInfo replacement = AccessTools.Method(typeof(ResonanceDisc), nameof(GetTargetAimRay));
            bool replaced = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(native))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced = true;
                }
                yield return instruction;
            }
            // Throwing makes patching fail loudly when the method holds no such call, rather than
            // leaving native aiming in place.
            if (!replaced) throw new InvalidOperationException("Resonance Disc aim ray call was not found in " +
                __originalMethod.DeclaringType.FullName + "." + __originalMethod.Name);
        }

        /// <summary>
        /// Off authority, or with the config inactive, it returns a ray along the turbine's facing.
        /// </summary>
        private static Ray GetTargetAimRay(LaserTurbineBaseState state)
        {
            Vector3 origin = state.transform.position;
            if (!config.Active || !state.isAuthority) return new Ray(origin, state.transform.forward);

            DiscTarget locked = targets.GetOrCreateValue(state.outer);
            // At firing, the target is picked again so the shot uses the current nearest enemy. If
            // there is none, the machine goes back to ReadyState.
            if (state is FireMainBeamState)
            {
                locked.HurtBox = FindNearestTarget(state);
                if (!locked.HurtBox) state.outer.SetNextState(new ReadyState());
            }
            // A zero direction marks a shot with no target. AllowTargetedBeam and ConsumeAfterShot
            // test for this on initialAimRay.
            Vector3 direction = locked.HurtBox ? locked.HurtBox.transform.position - origin : Vector3.zero;
            return new Ray(origin, direction);
        }

        /// <summary>
        /// Prefix on FireBeamServer. Returning false skips the beam when the config is active and
        /// no target direction was found.
        /// </summary>
        private static bool AllowTargetedBeam(Ray ___initialAimRay) => !config.Active || ___initialAimRay.direction.sqrMagnitude > 0f;

        /// <summary>
        /// Display hook. Explosion damage is shown after the bomb's blast multiplier, and the kill
        /// count and timeframe are rounded the same way ApplyStats rounds them, so 2.6 shows as 3.
        /// </summary>
        private static float FormatStatValue(string key, int stacks, float value)
        {
            if (key == ExplosionDamage) return value * blastMultiplier;
            if ((key == KillsRequired || key == KillTimeframe)) return Mathf.RoundToInt(value);
            return value;
        }

        private static string Description()
        {
            int kills = Mathf.RoundToInt(config.F(KillsRequired));
            float duration = Mathf.RoundToInt(config.F(KillTimeframe));
            string source = ReworkActive
                ? "Use your " + RareItemSupport.Utility("primary, secondary, utility, and special") + " once each to charge a Resonance Disc."
                : "Kill " + RareItemSupport.Utility(kills + (kills == 1 ? " enemy" : " enemies")) +
                  " within " + RareItemSupport.Utility(duration + (duration == 1 ? " second" : " seconds")) + " to charge a Resonance Disc.";
            // Explosion figures include the blast multiplier, as in FormatStatValue: 200 with a
            // multiplier of 1.5 reads 300%. The per-stack part appears only when positive.
            string explosion = RareItemSupport.Damage(LookingGlassStatRegistry.Number(config.F(ExplosionDamage) * blastMultiplier) + "%");
            float explosionGrowth = config.F("Explosion Damage (%) Per Stack") * blastMultiplier;
            if (explosionGrowth > 0f) explosion += " <style=cStack>(+" + LookingGlassStatRegistry.Number(explosionGrowth) + "% per stack)</style>";
            return source + " The charged disc targets the nearest enemy in range with a clear line of sight. Its piercing beam deals " +
                   config.V(BeamDamage, "%", "cIsDamage") + " damage on each pass. The outgoing beam explodes on impact for up to " + explosion + " damage.";
        }

        /// <summary>
        /// Reference holder, so that states can change the stored target in place inside the
        /// ConditionalWeakTable.
        /// </summary>
        private sealed class DiscTarget
        {
            internal HurtBox HurtBox;
        }

        /// <summary>
        /// Counts the distinct skill slots one body uses during recharge and adds one charge buff
        /// stack per new slot.
        /// </summary>
        private sealed class SkillCharge
        {
            private readonly CharacterBody body;
            private readonly EntityStateMachine machine;
            /// <summary>
            /// Bit n set means slot n (0 to 3) has been used since the charge was last emptied.
            /// </summary>
            private int usedSlots;

            internal SkillCharge(CharacterBody body, EntityStateMachine machine)
            {
                this.body = body;
                this.machine = machine;
                body.onSkillActivatedServer += OnSkillActivated;
            }

            internal void Reset()
            {
                usedSlots = 0;
                if (NetworkServer.active && body) body.ClearTimedBuffs(RoR2Content.Buffs.LaserTurbineKillCharge);
            }

            /// <summary>
            /// Unsubscribes and, only if some slot was used, clears the mask and the buffs.
            /// </summary>
            internal void Detach()
            {
                body.onSkillActivatedServer -= OnSkillActivated;
                if (usedSlots != 0) Reset();
            }

            /// <summary>
            /// Runs on the server for each activated skill. It counts only under the rework, while
            /// the controller is in RechargeState and the body has a skill locator. Slots outside 0
            /// to 3 are ignored.
            /// </summary>
            private void OnSkillActivated(GenericSkill skill)
            {
                if (!ReworkActive || !machine || !(machine.state is RechargeState) || !body.skillLocator) return;
                int slot = (int)body.skillLocator.FindSkillSlot(skill);
                if (slot < 0 || slot >= RequiredSkills) return;

                BuffDef buff = RoR2Content.Buffs.LaserTurbineKillCharge;
                // No charge stacks means the buff was cleared, for example by a shot, so the mask
                // starts over instead of blocking slots already used.
                if (body.GetBuffCount(buff) == 0) usedSlots = 0;
                int mask = 1 << slot;
                // A full mask or a repeated slot adds nothing. Primary then special gives mask
                // 1001 = 9 and two stacks, and all four give 15 and four stacks, meeting
                // killChargesRequired of 4.
                if (usedSlots == AllSkills || (usedSlots & mask) != 0) return;

                usedSlots |= mask;
                // Infinite duration, so stacks last until ClearTimedBuffs removes them.
                body.AddTimedBuff(buff, float.PositiveInfinity);
            }
        }
    }
}
