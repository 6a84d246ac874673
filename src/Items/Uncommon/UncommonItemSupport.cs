/*
 * Gives uncommon-item code shared gameplay hooks and a way to switch off chosen vanilla item
 * effects. Ensure installs everything once: it relays the common support's hit and stat events,
 * and adds server-side kill, pre-damage and per-body tick events. Suppress records, for each game
 * method, which item-name fields to intercept. When the game finishes loading, InstallBlocks
 * rewrites those methods through BlockIL, so the item count read there goes through Filter and can
 * be forced to zero. The remaining helpers wrap stat edits, rolls, item counts, blasts and buff
 * creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using RaldaLio;
using Tweaks.Items.Common;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Uncommon
{
    static class UncommonItemSupport
    {
        internal static readonly List<UncommonConfig> Configs = new List<UncommonConfig>();
        /// <summary>
        /// A single Harmony instance shared by every patch made here, including those routed
        /// through Patch.
        /// </summary>
        internal static readonly Harmony Harmony = new Harmony("quameTia.sybeVia.Uncommon");
        /// <summary>
        /// Makes Ensure run its setup only once, so handlers and patches are not attached twice.
        /// </summary>
        static bool installed;

        /// <summary>
        /// Hit and Stats are relayed from CommonItemSupport; Kill, BeforeDamage and Tick are raised
        /// only while NetworkServer.active.
        /// </summary>
        internal static event Action<DamageReport> Hit;
        internal static event Action<DamageReport> Kill;
        internal static event Action<CharacterBody> Stats;
        internal static event Action<CharacterBody> Tick;
        internal static event Action<HealthComponent, DamageInfo> BeforeDamage;

        internal static void Ensure()
        {
            if (installed) return;
            installed = true;
            CommonItemSupport.Ensure();
            RoR2Application.onLoad += InstallBlocks;

            CommonItemSupport.Hit += report => Hit?.Invoke(report);
            CommonItemSupport.Stats += body => Stats?.Invoke(body);
            // Tries three static death events on GlobalEventManager in order and subscribes to the
            // first one found; if none exists, OnCharacterDeath gets a postfix that reaches the
            // same handler.
            var deaths = typeof(GlobalEventManager).GetEvent("onDeathProcServer",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
              ?? typeof(GlobalEventManager).GetEvent("onCharacterDeathGlobal",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
              ?? typeof(GlobalEventManager).GetEvent("onCharacterDeathServer",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (deaths != null) deaths.AddEventHandler(null, new Action<DamageReport>(OnDeath));
            else Harmony.Patch(
              ReflectionTools.Method(typeof(GlobalEventManager), "OnCharacterDeath", null, null), null,
              new HarmonyMethod(typeof(UncommonItemSupport), nameof(DeathFallback)));
            // Prefix, so BeforeDamage handlers see and can change the DamageInfo before the game
            // applies it; rejected hits are skipped.
            Harmony.Patch(
              ReflectionTools.Method(typeof(HealthComponent), "TakeDamageProcess", null, null),
              new HarmonyMethod(typeof(UncommonItemSupport), nameof(Damage)));
            // Postfix on every body's FixedUpdate, so Tick runs once per body per physics step on
            // the server.
            Harmony.Patch(
              ReflectionTools.Method(typeof(CharacterBody), "FixedUpdate", null, null), null,
              new HarmonyMethod(typeof(UncommonItemSupport), nameof(Update)));
        }

        static void OnDeath(DamageReport report)
        {
            if (NetworkServer.active) Kill?.Invoke(report);
        }

        static void DeathFallback(DamageReport damageReport) => OnDeath(damageReport);

        static void Damage(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (NetworkServer.active && damageInfo != null && !damageInfo.rejected)
                BeforeDamage?.Invoke(__instance, damageInfo);
        }

        static void Update(CharacterBody __instance)
        {
            if (NetworkServer.active) Tick?.Invoke(__instance);
        }

        internal static void Patch(Type type, string method, Type owner, string prefix = null, string postfix = null)
          => CommonItemSupport.Patch(Harmony, type, method, owner, prefix, postfix);

        /// <summary>
        /// Maps each method to patch to the item-name blocks keyed by field name; for one item in
        /// one method, a later Suppress call replaces the earlier block.
        /// </summary>
        static readonly Dictionary<MethodBase, Dictionary<string, Block>> blocks = new Dictionary<MethodBase, Dictionary<string, Block>>();
        /// <summary>
        /// Indexed by the integer that BlockIL embeds in patched IL; a new entry is added for each
        /// rewritten call site.
        /// </summary>
        static readonly List<Block> ids = new List<Block>();

        sealed class Block
        {
            internal UncommonConfig Config;
            internal Func<bool> When;
        }

        /// <summary>
        /// Does nothing if the config is disabled. Type lookup uses the game's assembly and throws
        /// if the type name is not found.
        /// </summary>
        internal static void Suppress(UncommonConfig config, string type, string method, Func<bool> when)
        {
            if (!config.Enabled.Value) return;
            Ensure();
            var methods = typeof(CharacterBody).Assembly.GetType(type, true)
              .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
              .Where(m => m.Name == method).ToArray();
            // Among overloads with this name, picks the first whose original IL references a field
            // named after the item, otherwise the first overload.
            var patch = methods.FirstOrDefault(m => PatchProcessor.GetOriginalInstructions(m)
              .Any(i => i.operand is FieldInfo f && f.Name == config.ItemName)) ?? methods.FirstOrDefault();
            if (patch == null) throw new MissingMethodException(type, method);
            if (!blocks.TryGetValue(patch, out var list)) blocks[patch] = list = new Dictionary<string, Block>();
            list[config.ItemName] = new Block { Config = config, When = when };
        }

        /// <summary>
        /// Runs from RoR2Application.onLoad, so only blocks recorded before load fires are patched.
        /// </summary>
        static void InstallBlocks()
        {
            foreach (var block in blocks)
              Harmony.Patch(block.Key, transpiler: new HarmonyMethod(typeof(UncommonItemSupport), nameof(BlockIL)));
        }

        /// <summary>
        /// Returns 0 while the config is Active and When is absent or true; otherwise it passes the
        /// original count through unchanged.
        /// </summary>
        static int Filter(int count, int id)
          => ids[id].Config.Active && (ids[id].When == null || ids[id].When()) ? 0 : count;

        /// <summary>
        /// Finds loads of a registered item field and scans the next 11 instructions for a
        /// GetItemCount… call, giving up at the first stloc. After the call it inserts ldc.i4 id
        /// and a call to Filter, which turns the count on the stack into Filter's result.
        /// </summary>
        static IEnumerable<CodeInstruction> BlockIL(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(input);
            var lookup = blocks[__originalMethod];
            for (int i = 0; i < code.Count; i++)
            {
                if (!(code[i].operand is FieldInfo f) || !lookup.TryGetValue(f.Name, out var block)) continue;
                int count = -1;
                for (int j = i + 1; j < Math.Min(code.Count, i + 12); j++)
                {
                    if (code[j].operand is MethodInfo m && m.Name.StartsWith("GetItemCount")) { count = j; break; }
                    if (code[j].opcode == OpCodes.Stloc || code[j].opcode == OpCodes.Stloc_S
                      || code[j].opcode == OpCodes.Stloc_0 || code[j].opcode == OpCodes.Stloc_1
                      || code[j].opcode == OpCodes.Stloc_2 || code[j].opcode == OpCodes.Stloc_3) break;
                }
                if (count < 0) continue;
                int id = ids.Count;
                ids.Add(block);
                code.Insert(count + 1, new CodeInstruction(OpCodes.Ldc_I4, id));
                code.Insert(count + 2, new CodeInstruction(OpCodes.Call,
                  ReflectionTools.Method(typeof(UncommonItemSupport), nameof(Filter), null, null)));
                // For example, a field at 5 with its call at 7 gets inserts at 8 and 9, and
                // scanning resumes at 10, past the inserted code.
                i = count + 2;
            }
            return code;
        }

        internal static float Linear(int n, float a, float b) => CommonItemSupport.Linear(n, a, b);
        internal static void Add(CharacterBody b, string stat, float value)
        {
            if (value != 0f) CommonItemSupport.Set(b, stat, CommonItemSupport.GetStat(b, stat) + value);
        }
        internal static void Scale(CharacterBody b, string stat, float percent)
        {
            // Percent is relative, so 25 multiplies the stat by 1.25 and -50 halves it.
            if (percent != 0f) CommonItemSupport.Set(b, stat, CommonItemSupport.GetStat(b, stat) * (1f + percent / 100f));
        }
        /// <summary>
        /// Advances each skill's recharge by the given seconds; a missing body or skill locator
        /// does nothing.
        /// </summary>
        internal static void Cooldowns(CharacterBody b, float seconds)
        {
            if (!b || !b.skillLocator) return;
            foreach (var skill in b.skillLocator.allSkills) if (skill) skill.RunRecharge(seconds);
        }
        internal static bool Roll(float percent, CharacterBody body)
          => Util.CheckRoll(percent, body ? body.master : null);
        /// <summary>
        /// Returns 0 without a body or inventory; the item is looked up by its catalog name.
        /// </summary>
        internal static int Count(CharacterBody b, string name)
          => b && b.inventory ? b.inventory.GetItemCountEffective(ItemCatalog.FindItemIndex(name)) : 0;
        internal static void Blast(CharacterBody source, Vector3 position, float radius, float damage, float proc,
          ProcType mask)
        {
            // The given proc type is put into the mask, so procs triggered by this blast carry it.
            var procs = new ProcChainMask();
            procs.AddProc(mask);
            new BlastAttack {
                attacker = source.gameObject, teamIndex = source.teamComponent.teamIndex, position = position,
                radius = radius, baseDamage = damage, crit = source.RollCrit(), procCoefficient = proc,
                procChainMask = procs, damageColorIndex = DamageColorIndex.Bleed,
                falloffModel = BlastAttack.FalloffModel.SweetSpot, attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        /// <summary>
        /// Creates a stackable buff, registered through R2API, with a prefixed name. Its tooltip
        /// text is produced by the text delegate each time it is requested. Its icon is copied from
        /// the buff returned by icon once loading finishes, and is left unset if that returns
        /// nothing.
        /// </summary>
        internal static BuffDef Buff(string name, bool debuff, Func<BuffDef> icon, Func<string> text)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "MELREVEX_" + name;
            buff.isDebuff = debuff;
            buff.canStack = true;
            buff.buffColor = debuff ? Color.yellow : Color.white;
            R2API.ContentAddition.AddBuffDef(buff);
            CommonItemSupport.BuffTexts[buff.name] = new CommonItemSupport.BuffText { Title = name,
              Text = i => text() };
            RoR2Application.onLoad += () => { var source = icon(); if (source) buff.iconSprite = source.iconSprite; };
            return buff;
        }
    }
}
