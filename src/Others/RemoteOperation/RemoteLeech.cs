/*
 * Applies a stacking leech debuff on the server. Apply attaches a LeechStatus to the victim, or
 * reuses the one it has, and adds a stack to it; each stack ticks damage credited to its source
 * and carries a healing percent. A Harmony prefix and postfix around HealthComponent.TakeDamage
 * measure the combined health a hit removed. When the victim has a LeechStatus, the postfix heals
 * the attacker by the summed healing percent of that amount. Register creates the shared BuffDef
 * and damage color, and Install patches once; the buff count is only written while the BuffDef has
 * a valid buffIndex.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteLeech
    {
        private static readonly Color LeechGreen = new Color(0.14f, 0.49f, 0.27f);
        private static DamageColorIndex leechDamageColor;
        private static bool damageColorRegistered;
        private static bool patched;

        internal static BuffDef Buff { get; private set; }

        /// <summary>
        /// Tries the listed vanilla buff fields in order through reflection and borrows the first
        /// icon found; returns null if none resolve, which leaves the debuff without an icon.
        /// </summary>
        private static Sprite GetLeechIcon()
        {
            string[] names = { "LifeSteal", "Poisoned", "Bleeding", "Weak" };
            for (int i = 0; i < names.Length; i++)
            {
                System.Reflection.FieldInfo field = typeof(RoR2Content.Buffs).GetField(names[i], BindingFlags.Static | BindingFlags.Public);
                if (field?.GetValue(null) is BuffDef buff && buff && buff.iconSprite)
                {
                    return buff.iconSprite;
                }
            }
            return null;
        }

        /// <summary>
        /// Can be called again: the damage color is registered only once, and an existing BuffDef
        /// only gets a missing icon filled in. canStack lets the shown count follow the number of
        /// stacks.
        /// </summary>
        internal static void Register()
        {
            if (!damageColorRegistered)
            {
                leechDamageColor = ColorsAPI.RegisterDamageColor(LeechGreen);
                damageColorRegistered = true;
            }

            if (Buff)
            {
                if (!Buff.iconSprite)
                {
                    Buff.iconSprite = GetLeechIcon();
                }
                return;
            }

            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "MELREVEXRemoteLeech";
            Buff.buffColor = LeechGreen;
            Buff.isDebuff = true;
            Buff.canStack = true;
            Buff.iconSprite = GetLeechIcon();
        }

        internal static void Install()
        {
            // Retries the icon lookup in case no source icon was available when Register ran.
            if (Buff && !Buff.iconSprite)
            {
                Buff.iconSprite = GetLeechIcon();
            }

            if (patched)
            {
                return;
            }

            // Set before patching, so a repeated call never attaches a second prefix and postfix.
            patched = true;
            MethodInfo target = AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamage));
            Harmony harmony = new Harmony("quameTia.sybeVia.RemoteLeech");
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(RemoteLeech), nameof(BeforeDamage)),
                postfix: new HarmonyMethod(typeof(RemoteLeech), nameof(AfterDamage)));
        }

        internal static void Apply(CharacterBody victim, CharacterBody source, float duration, float tickInterval, float tickDamagePercent, float healingPercent)
        {
            if (!NetworkServer.active || !Buff || !victim || !victim.healthComponent || !source)
            {
                return;
            }

            // One component per victim; later applications add stacks to the existing component.
            LeechStatus status = victim.GetComponent<LeechStatus>() ?? victim.gameObject.AddComponent<LeechStatus>();
            status.Add(source, duration, tickInterval, tickDamagePercent, healingPercent);
        }

        /// <summary>
        /// Harmony hands __state from the prefix to the postfix; it holds combined health, health
        /// plus shield, before the hit.
        /// </summary>
        private static void BeforeDamage(HealthComponent __instance, out float __state)
        {
            __state = __instance ? __instance.combinedHealth : 0f;
        }

        private static void AfterDamage(HealthComponent __instance, DamageInfo damageInfo, float __state)
        {
            if (!NetworkServer.active || !__instance || !__instance.body || damageInfo == null || !damageInfo.attacker)
            {
                return;
            }

            LeechStatus status = __instance.GetComponent<LeechStatus>();
            if (!status)
            {
                return;
            }

            // Uses health actually lost, so a fully absorbed hit heals nothing. Example: 500
            // before and 380 after gives 120; with stacks at 10% and 5%, the attacker heals 18.
            float dealt = Mathf.Max(0f, __state - __instance.combinedHealth);
            if (dealt <= 0f)
            {
                return;
            }

            HealthComponent attackerHealth = damageInfo.attacker.GetComponent<HealthComponent>();
            // Skips healing when the attacker is the victim itself or is dead. Leech ticks name
            // the stack's source as attacker, so they also heal that source.
            if (attackerHealth && attackerHealth != __instance && attackerHealth.alive)
            {
                float heal = dealt * status.TotalHealingPercent / 100f;
                if (heal > 0f)
                {
                    // Uses the default proc chain mask, with the last argument set to true.
                    attackerHealth.Heal(heal, default, true);
                }
            }
        }

        public sealed class LeechStatus : MonoBehaviour
        {
            private readonly List<Stack> stacks = new List<Stack>();
            private CharacterBody victim;
            /// <summary>
            /// Starts at -1 so the first RefreshBuff always writes a count; after that,
            /// SetBuffCount runs only when the stack count changes.
            /// </summary>
            private int appliedCount = -1;

            internal float TotalHealingPercent
            {
                get
                {
                    float total = 0f;
                    for (int i = 0; i < stacks.Count; i++)
                    {
                        total += stacks[i].HealingPercent;
                    }
                    return total;
                }
            }

            private void Awake()
            {
                victim = GetComponent<CharacterBody>();
            }

            /// <summary>
            /// Each new application resets every existing stack to the new duration, so stacks run
            /// out together. Durations and intervals have a floor of 0.05 seconds, and the
            /// percentages a floor of 0.
            /// </summary>
            internal void Add(CharacterBody source, float duration, float interval, float damage, float healing)
            {
                float full = Mathf.Max(0.05f, duration);
                for (int i = 0; i < stacks.Count; i++)
                {
                    stacks[i].Remaining = full;
                }
                stacks.Add(new Stack
                {
                    Source = source,
                    Remaining = full,
                    Interval = Mathf.Max(0.05f, interval),
                    NextTick = Mathf.Max(0.05f, interval),
                    DamagePercent = Mathf.Max(0f, damage),
                    HealingPercent = Mathf.Max(0f, healing)
                });
                RefreshBuff();
            }

            private void RefreshBuff()
            {
                if (!NetworkServer.active || !victim || !Buff || Buff.buffIndex == BuffIndex.None || appliedCount == stacks.Count)
                {
                    return;
                }

                appliedCount = stacks.Count;
                victim.SetBuffCount(Buff.buffIndex, stacks.Count);
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active)
                {
                    return;
                }

                // A missing or dead victim ends everything: stacks are cleared, the buff count
                // drops to zero, and the component removes itself.
                if (!victim || !victim.healthComponent || !victim.healthComponent.alive)
                {
                    stacks.Clear();
                    RefreshBuff();
                    Destroy(this);
                    return;
                }

                float dt = Time.fixedDeltaTime;
                // Walks backwards so RemoveAt does not skip the next stack.
                for (int i = stacks.Count - 1; i >= 0; i--)
                {
                    Stack stack = stacks[i];
                    stack.Remaining -= dt;
                    if (stack.Remaining <= 0f)
                    {
                        stacks.RemoveAt(i);
                        continue;
                    }

                    stack.NextTick -= dt;
                    if (stack.NextTick <= 0f)
                    {
                        // Adds the interval instead of resetting it, so ticks keep their schedule;
                        // a stack ticks at most once per physics step.
                        stack.NextTick += stack.Interval;
                        if (stack.Source && stack.DamagePercent > 0f)
                        {
                            // Tick damage is a percent of the source's current damage stat, so
                            // damage 12 at 50% gives 6 per tick. Proc coefficient 0 keeps ticks
                            // from triggering item effects.
                            DamageInfo info = new DamageInfo
                            {
                                attacker = stack.Source.gameObject,
                                inflictor = gameObject,
                                damage = stack.Source.damage * stack.DamagePercent / 100f,
                                procCoefficient = 0f,
                                position = victim.corePosition,
                                damageColorIndex = leechDamageColor
                            };
                            // This call passes through the patched TakeDamage, so every tick also
                            // heals the source through AfterDamage.
                            victim.healthComponent.TakeDamage(info);
                        }
                    }
                }

                RefreshBuff();
                if (stacks.Count == 0)
                {
                    Destroy(this);
                }
            }

            /// <summary>
            /// Clears the buff whenever the component goes away, including when the whole object is
            /// destroyed.
            /// </summary>
            private void OnDestroy()
            {
                if (NetworkServer.active && victim && Buff && Buff.buffIndex != BuffIndex.None)
                {
                    victim.SetBuffCount(Buff.buffIndex, 0);
                }
            }

            /// <summary>
            /// Holds the state of one application; Remaining and NextTick are seconds that
            /// FixedUpdate counts down.
            /// </summary>
            private sealed class Stack
            {
                internal CharacterBody Source;
                internal float Remaining;
                internal float Interval;
                internal float NextTick;
                internal float DamagePercent;
                internal float HealingPercent;
            }
        }
    }
}
