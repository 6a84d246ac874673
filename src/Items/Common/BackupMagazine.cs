/*
 * Changes how many bonus secondary-skill stocks Backup Magazine grants by patching
 * CharacterBody.RecalculateStats. Init binds a first-stack entry and a per-stack entry. It
 * installs the transpiler only when the section is enabled at startup, and it registers a
 * description built from the current values. The transpiler passes the native item count through
 * Count, which returns a stock total built from those entries, or the count unchanged while the
 * settings are inactive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Config;
using UnityEngine;

namespace Tweaks.Items.Common
{
    internal static class BackupMagazine
    {
        private static VanillaCommonConfig settings;
        private static ConfigEntry<int> stocks, extra;

        internal static void Init()
        {
            settings = new VanillaCommonConfig("Backup Magazine", false);
            stocks = settings.Integer("Secondary Stocks", 1, "Bonus secondary stocks from one magazine. Vanilla: 1.", 0, 10000);
            extra = settings.Integer("Secondary Stocks Per Stack", 1, "Additional secondary stocks per stack. Vanilla: 1.", 0, 10000);
            if (settings.Enabled.Value) CommonItemSupport.Patch(CommonItemSupport.Harmony("BackupMagazine"), typeof(CharacterBody), "RecalculateStats", typeof(BackupMagazine), null, null, "IL");
            settings.Describe("ITEM_SECONDARYSKILLMAGAZINE_DESC", () => "Add <style=cIsUtility>" + ConfigManager.Get(stocks) + "</style> <style=cStack>(+" + ConfigManager.Get(extra) + " per stack)</style> <style=cIsUtility>secondary stocks</style>.");
        }

        /// <summary>
        /// Runs right after the native count read, so its result replaces the count that
        /// RecalculateStats goes on to use; while inactive, n is returned as is.
        /// </summary>
        private static int Count(int n) => settings.Active ? (int)CommonItemSupport.Linear(n, ConfigManager.Get(stocks), ConfigManager.Get(extra)) : n;

        private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> source)
        {
            var code = new List<CodeInstruction>(source);
            // The first reference to the item's field marks where the count is read, and the call
            // is searched for only in the next eight instructions. A missing anchor or call
            // throws, so the patch fails loudly instead of editing the wrong spot.
            var anchor = code.FindIndex(i => i.operand is FieldInfo f && f.Name == nameof(RoR2Content.Items.SecondarySkillMagazine));
            if (anchor < 0) throw new InvalidOperationException("Backup Magazine count missing");
            for (var i = anchor; i < Math.Min(anchor + 8, code.Count); i++) if (code[i].operand is MethodInfo m && m.Name == nameof(Inventory.GetItemCountEffective))
                {
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BackupMagazine), nameof(Count))));
                    return code;
                }
            throw new InvalidOperationException("Backup Magazine count read missing");
        }
    }
}
