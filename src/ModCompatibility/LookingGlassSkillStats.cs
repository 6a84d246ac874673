/*
 * Adds extra skill text and proc coefficients to another mod's per-skill stat lookups, keyed by
 * skill name token. Register fills a shared table, and can also file an entry under a vanilla
 * token and remember an alias to it. Init checks the enable setting and defers Install to game
 * load. Install finds the mod's assembly and checks the shape of four static lookup methods before
 * patching them. On each lookup a common prefix first rewrites an aliased token to its vanilla
 * token; a per-method postfix then overrides the result from the table, so entries only need to
 * exist before a lookup runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using Config;
using RaldaLio;
namespace Tweaks.ModCompatibility;
internal static class LookingGlassSkillStats
{
    /// <summary>
    /// Extra returns text to append, Proc supplies a proc coefficient, and StateName holds the
    /// activation state's full type name, which selects per-skill text cleanup.
    /// </summary>
    private sealed class Entry
    {
        internal Func<string> Extra;
        internal Func<float> Proc;
        internal string StateName;
    }

    private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
    private static readonly Dictionary<string, string> aliases = new Dictionary<string, string>();

    internal static void Register(SkillDef skill, Func<string> extra, Func<float> proc = null,
        string vanillaToken = null)
    {
        // The token is the table key, so a destroyed skill or one without a token is ignored.
        if (!skill || string.IsNullOrEmpty(skill.skillNameToken)) return;
        // StateName stays null when the activation state has no resolved type.
        var entry = new Entry { Extra = extra, Proc = proc, StateName = skill.activationState.stateType?.FullName };
        entries[skill.skillNameToken] = entry;
        if (string.IsNullOrEmpty(vanillaToken)) return;
        // The same Entry object sits under both keys, so either token finds identical data.
        entries[vanillaToken] = entry;
        // An alias is recorded only when the tokens differ, so the prefix never maps a token to
        // itself.
        if (skill.skillNameToken != vanillaToken) aliases[skill.skillNameToken] = vanillaToken;
    }

    internal static void Init()
    {
        var enabled = LookingGlass.BindEnabled();
        if (ConfigManager.Get(enabled)) RoR2Application.onLoad += Install;
    }

    private static void Install()
    {
        var plugin = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
            string.Equals(a.GetName().Name, "LookingGlass", StringComparison.OrdinalIgnoreCase));
        if (plugin == null) return;
        var data = plugin.GetType("LookingGlass.ItemStatsNameSpace.ProcCoefficientData", false);
        string[] names = { "hasExtra", "GetExtraInfo", "hasProcCoefficient", "GetProcCoefficient" };
        Type[] returns = { typeof(bool), typeof(string), typeof(bool), typeof(float) };
        // If the type is missing, every slot is null and the check below rejects the set.
        var methods = names.Select(n => data == null
            ? null : AccessTools.Method(data, n, new[] { typeof(string) })).ToArray();
        // Each method must be static, take one string and return bool, string, bool, float in this
        // order, because post[i] is paired with methods[i].
        if (methods.Where((m, i) => m == null || !m.IsStatic || m.ReturnType != returns[i]).Any())
        {
            Log.Warning("LookingGlass skill stats: unsupported skill stat methods."); return; }
        try
        {
            var harmony = new Harmony("quameTia.sybeVia.LookingGlassSkillStats");
            var post = new[] { "AfterHasExtra", "AfterExtra", "AfterHasProc", "AfterProc" };
            for (var i = 0; i < methods.Length; ++i) harmony.Patch(methods[i],
                prefix: new HarmonyMethod(typeof(LookingGlassSkillStats), nameof(BeforeLookup)),
                postfix: new HarmonyMethod(typeof(LookingGlassSkillStats), post[i]));
        }
        catch (Exception error) { Log.Warning("LookingGlass skill stats could not be loaded: " + error); }
    }

    /// <summary>
    /// __0 is Harmony's name for the first argument; rewriting it by ref means the original method
    /// and the postfix both see the vanilla token.
    /// </summary>
    private static void BeforeLookup(ref string __0)
    {
        string canonical; if (aliases.TryGetValue(__0 ?? "", out canonical)) __0 = canonical;
    }

    private static void AfterHasExtra(string __0, ref bool __result)
    {
        // This can only turn the answer to true; an entry whose text is empty leaves the original
        // answer alone.
        Entry entry; if (entries.TryGetValue(__0 ?? "", out entry) &&
            !string.IsNullOrEmpty(entry.Extra?.Invoke())) __result = true;
    }

    private static void AfterExtra(string __0, ref string __result)
    {
        Entry entry; if (!entries.TryGetValue(__0 ?? "", out entry)) return;
        // Lines from the mod's own text are stripped before the extra text is added, e.g. "Damage:
        // 5\nMid-Air Charged Proc: 1" becomes "Damage: 5".
        if (entry.StateName == "EntityStates.FalseSon.ClubSwing")
            __result = Regex.Replace(__result ?? "", @"\r?\nMid-Air Charged Proc:[^\r\n]*", "");
        if (__0 == "HUNTRESS_SPECIAL_NAME" || __0 == "MAGE_SPECIAL_NAME" ||
            entry.StateName == "EntityStates.FalseSon.LaserFather")
            __result = Regex.Replace(__result ?? "", @"\r?\nTicks:[^\r\n]*", "");
        // The text is appended with no separator, so the Extra text must carry its own leading
        // newline.
        var extra = entry.Extra?.Invoke(); if (!string.IsNullOrEmpty(extra)) __result += extra;
    }

    private static void AfterHasProc(string __0, ref bool __result)
    {
        Entry entry; if (entries.TryGetValue(__0 ?? "", out entry) && entry.Proc != null) __result = true;
    }

    private static void AfterProc(string __0, ref float __result)
    {
        // Proc is invoked on every lookup, so its value can change during a run.
        Entry entry; if (entries.TryGetValue(__0 ?? "", out entry) && entry.Proc != null) __result = entry.Proc();
    }
}
