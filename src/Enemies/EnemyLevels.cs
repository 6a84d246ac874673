/*
 * Changes enemy levelling in two independent ways. An IL hook in the run's difficulty calculation
 * replaces the ambient level cap with a configured value. A Harmony prefix and postfix around
 * CharacterBody.RecalculateStats snapshot health before each recalculation. On the server, the
 * postfix puts a non-player body's health back to its earlier value when its level rose. The
 * per-body Snapshot in the weak table only records whether a body has been recalculated before, so
 * its first recalculation is never altered.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Config;

namespace Tweaks.Enemies
{
    internal static class EnemyLevels
    {
        private static ConfigEntry<bool> enabled = null!, noHealing = null!;
        private static ConfigEntry<int> cap = null!;
        private static readonly List<ILHook> hooks = new List<ILHook>();

        private sealed class Snapshot { internal float Level, Health, FullHealth; internal bool Seen; }
        private static readonly ConditionalWeakTable<CharacterBody, Snapshot> snapshots = new ConditionalWeakTable<CharacterBody, Snapshot>();

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Enemies - Levels", "Enabled", true, "Enable enemy level changes.");
            cap = ConfigManager.Bind("Enemies - Levels", "Level Cap", 9999, new ConfigDescription(
                "Maximum ambient enemy level. Vanilla: 99.", new AcceptableValueRange<int>(1, 9999)));
            noHealing = ConfigManager.BindBool("Enemies - Levels", "No Healing On Level Up", true,
                "Enemies no longer gain health when their level increases. Other healing is unchanged. Vanilla: false.");
            hooks.Add(new ILHook(
                AccessTools.Method(typeof(Run), "RecalculateDifficultyCoefficentInternal"),
                il =>
                {
                    ILCursor c = new ILCursor(il);
                    // A missing cap load throws inside the IL manipulator, so the error is raised
                    // while the hook is built in Init rather than leaving the cap silently
                    // unchanged.
                    if (!c.TryGotoNext(MoveType.After, i => i.MatchLdsfld<Run>("ambientLevelCap")))
                        throw new System.InvalidOperationException("Enemy level cap IL not found.");
                    c.EmitDelegate<System.Func<int, int>>(original =>
                        ConfigManager.Get<bool>(enabled) ? ConfigManager.Get<int>(cap) : original);
                }));
            Harmony harmony = new Harmony("melreVex.EnemyLevels");
            harmony.Patch(
                original: AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)),
                prefix: new HarmonyMethod(typeof(EnemyLevels), nameof(Before)),
                postfix: new HarmonyMethod(typeof(EnemyLevels), nameof(After)));
        }

        private static void Before(CharacterBody __instance, out Snapshot __state)
        {
            // The shared entry only carries Seen across calls; the values handed to After are a
            // fresh copy taken before recalculation.
            Snapshot state = snapshots.GetOrCreateValue(__instance);
            __state = new Snapshot
            {
                Seen = state.Seen,
                Level = __instance.level,
                Health = __instance.healthComponent ? __instance.healthComponent.health : 0f,
                FullHealth = __instance.maxHealth,
            };
            state.Seen = true;
        }

        private static void After(CharacterBody __instance, Snapshot __state)
        {
            if (!__state.Seen || !NetworkServer.active || !ConfigManager.Get<bool>(enabled)
                || !ConfigManager.Get<bool>(noHealing) || !__instance.healthComponent || !__instance.teamComponent
                || __instance.teamComponent.teamIndex == TeamIndex.Player || __state.Level <= 0f) return;
            // For example, a body has 400 of 1000 health at level 5; if it reads 500 after
            // recalculating at level 6, it is set back to 400, while a value below 400 is kept.
            if (__instance.level <= __state.Level) return;
            // Bodies at full health, within 0.1%, are left alone so they stay full after
            // levelling.
            if (__state.FullHealth > 0f && __state.Health >= __state.FullHealth * 0.999f) return;
            // Write a health value, not a heal: nothing for proc or heal-on-hit items to react to.
            __instance.healthComponent.Networkhealth = Mathf.Min(__instance.healthComponent.health, __state.Health);
        }
    }
}
