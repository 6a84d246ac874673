/*
 * Makes non-player enemies tougher on the server in two ways. An IL hook on the run's difficulty
 * calculation multiplies the selected difficulty's scaling value by a configured factor. A
 * body-start handler gives each newly seen enemy master permanent BoostHp and BoostDamage stacks.
 * The bonus tier is chosen per body: major boss when the body name contains any configured
 * fragment, otherwise boss when the body is a champion or boss, otherwise regular. Settings are
 * read live through ConfigManager, but the hook and handler are installed only when Enabled is
 * true at startup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Config;

namespace Tweaks.Enemies
{
    internal static class EnemyDifficulty
    {
        private const string Section = "Enemies - Difficulty";
        private static ConfigEntry<bool> enabled = null!, logBosses = null!;
        private static ConfigEntry<float> timeScaling = null!;
        private static ConfigEntry<int> healthBonus = null!, damageBonus = null!, bossHealth = null!, bossDamage = null!, majorHealth = null!, majorDamage = null!;
        private static ConfigEntry<string> majorBodies = null!;
        /// <summary>
        /// Holds the raw list string that majorParsed was built from; IsMajor reparses only when
        /// the config value differs from it.
        /// </summary>
        private static string majorSource = null!;
        private static string[] majorParsed = Array.Empty<string>();

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(Section, "Enabled", true, "Enable the difficulty changes below. Vanilla: false.");
            timeScaling = ConfigManager.Bind(Section, "Time Scaling Multiplier", 1.2f, new ConfigDescription(
                "Multiplies how quickly difficulty rises over time, on top of the selected difficulty (Drizzle 1, Rainstorm 2, Monsoon 3). Stage scaling is unchanged. Vanilla: 1.",
                new AcceptableValueRange<float>(0f, 10f)));
            healthBonus = Percent("Enemy Health Bonus (%)", 30, "Extra maximum health for regular enemies.");
            damageBonus = Percent("Enemy Damage Bonus (%)", 10, "Extra damage for regular enemies.");
            bossHealth = Percent("Boss Health Bonus (%)", 40, "Extra maximum health for bosses: teleporter bosses and other champion-class enemies such as Stone Titans.");
            bossDamage = Percent("Boss Damage Bonus (%)", 10, "Extra damage for bosses.");
            majorHealth = Percent("Major Boss Health Bonus (%)", 60, "Extra maximum health for the major bosses listed below.");
            majorDamage = Percent("Major Boss Damage Bonus (%)", 10, "Extra damage for the major bosses listed below.");
            majorBodies = ConfigManager.Bind(Section, "Major Boss Bodies",
                "Brother, VoidRaidCrab, FalseSonBoss, SolusWing, SolusHeart, ScavLunar, ProvBody, ProvDesperationBody, ProvFinalBody, ReaperBoss",
                "Comma-separated parts of body names treated as major bosses (Mithrix, Voidling, False Son, Solus Wing, Solus Heart, Twisted Scavengers, Providence, Anima Harvester). Matching ignores case.");
            logBosses = ConfigManager.BindBool("Debug - Enemy Difficulty", "Log Boss Bonuses", true, "Log each boss's body name, category and bonus when it spawns.");
            // Turning Enabled on later has no effect until restart, because nothing is hooked
            // here; turning it off is still honoured by the live checks in the hook and handler.
            if (!enabled.Value) return;

            MethodInfo difficulty = RaldaLio.ReflectionTools.Method(typeof(Run), "RecalculateDifficultyCoefficentInternal");
            if (difficulty != null) hooks.Add(new ILHook(difficulty, ScaleTimeIL));
            else RaldaLio.Log.Warning("Enemy difficulty: difficulty calculation not found; time scaling unchanged.");
            CharacterBody.onBodyStartGlobal += BoostEnemy;
        }

        private static ConfigEntry<int> Percent(string key, int value, string description)
        {
            return ConfigManager.Bind(Section, key, value, new ConfigDescription(
                description + " Applied in steps of 10%. Vanilla: 0.", new AcceptableValueRange<int>(0, 10000)));
        }

        private static bool IsMajor(string bodyName)
        {
            string source = ConfigManager.Get<string>(majorBodies) ?? "";
            if (source != majorSource)
            {
                majorSource = source;
                // Splits on commas, trims each part and drops empty ones; for example, "Brother,
                // ,ScavLunar" yields two fragments.
                majorParsed = Array.FindAll(Array.ConvertAll(source.Split(','), part => part.Trim()), part => part.Length > 0);
            }
            foreach (string part in majorParsed)
                if (bodyName.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void ScaleTimeIL(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            int found = 0;
            // Every load of DifficultyDef.scalingValue in the method is wrapped, not only the
            // first, so all uses see the scaled value; with a multiplier of 1.2, a scaling value
            // of 2 reads as 2.4.
            while (c.TryGotoNext(MoveType.After, i => i.MatchLdfld<DifficultyDef>("scalingValue")))
            {
                // Negative multipliers are clamped to 0, and the original value passes through
                // unchanged while disabled.
                c.EmitDelegate<Func<float, float>>(value => ConfigManager.Get<bool>(enabled) ? value * Mathf.Max(0f, ConfigManager.Get<float>(timeScaling)) : value);
                found++;
            }
            if (found == 0) RaldaLio.Log.Warning("Enemy difficulty: time scaling value not found; time scaling unchanged.");
        }

        private sealed class Boosted { }
        private static readonly List<ILHook> hooks = new List<ILHook>();
        /// <summary>
        /// Keyed by master rather than body, so a master whose body is replaced is boosted only
        /// once; the weak table drops entries once their masters are collected.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterMaster, Boosted> boosted = new ConditionalWeakTable<CharacterMaster, Boosted>();

        private static void BoostEnemy(CharacterBody body)
        {
            if (!NetworkServer.active || !ConfigManager.Get<bool>(enabled) || !body || !body.teamComponent) return;
            TeamIndex team = body.teamComponent.teamIndex; if (team == TeamIndex.Player || team == TeamIndex.Neutral || team == TeamIndex.None) return;
            CharacterMaster master = body.master;
            // The marker is added before any items are given, so any later body start for the same
            // master returns here.
            if (!master || !master.inventory || boosted.TryGetValue(master, out _)) return; boosted.Add(master, new Boosted());
            string name = BodyCatalog.GetBodyName(body.bodyIndex) ?? body.name;
            // Major takes precedence over boss: a listed body that is also a champion gets only
            // the major bonuses.
            bool major = IsMajor(name), boss = !major && (body.isChampion || body.isBoss);
            int health = ConfigManager.Get<int>(major ? majorHealth : boss ? bossHealth : healthBonus), damage = ConfigManager.Get<int>(major ? majorDamage : boss ? bossDamage : damageBonus);
            // Percentages become item stacks of 10% each, rounded to the nearest stack: 30 gives 3
            // stacks, 44 gives 4, and 4 gives 0, so no item is given.
            int hp = Mathf.RoundToInt(health / 10f), dmg = Mathf.RoundToInt(damage / 10f);
            if (hp > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, hp);
            if (dmg > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, dmg);
            // The logged figures are the rounded stacks times 10, so they can differ from the
            // configured percent.
            if (major || boss) if (ConfigManager.Get<bool>(logBosses))
                RaldaLio.Log.Info("Enemy difficulty: " + name + " is a " + (major ? "major boss" : "boss") + "; +" + (hp * 10) + "% health, +" + (dmg * 10) + "% damage.");
        }
    }
}
