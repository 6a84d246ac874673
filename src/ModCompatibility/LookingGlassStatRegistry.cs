/*
 * Rewrites item stat text produced by another mod in two ways. Label definitions: Format looks for
 * a registered label in the text and passes its formatter a stack count from the local user's
 * body. Context definitions: TryFormatItem inspects the arguments of a method call and decides
 * which registered item the call concerns. It matches an ItemIndex or ItemDef argument, or an
 * object stored for the item in dictionary fields that ConfigureContext gathered, then passes the
 * formatter a master and a count. ReplaceValue, AddValue and Number are helpers that formatters
 * use to splice coloured numbers into the text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
namespace Tweaks.ModCompatibility;
internal static class LookingGlassStatRegistry
{
    private sealed class Definition
    {
        internal Func<ItemIndex> Item;
        internal string UniqueStatLabel;
        internal Func<int, string, string> Formatter;
    }

    /// <summary>
    /// A null Active means the definition is always on.
    /// </summary>
    private sealed class ContextDefinition
    {
        internal Func<ItemIndex> Item;
        internal Func<bool> Active;
        internal Func<CharacterMaster, int, string, string> Formatter;
    }

    private static readonly List<Definition> Definitions = new();
    private static readonly List<ContextDefinition> ContextDefinitions = new();
    /// <summary>
    /// These are static dictionary fields found by ConfigureContext; their values are read on each
    /// call, so later changes to those tables are seen.
    /// </summary>
    private static readonly List<FieldInfo> definitionTables = new();

    internal static void Register(Func<ItemIndex> item, string uniqueStatLabel, Func<int, string, string> formatter)
    {
        if (item == null || string.IsNullOrEmpty(uniqueStatLabel) || formatter == null)
            throw new ArgumentException("LookingGlass stat definition is incomplete.");
        // Registering a label again replaces the earlier definition, so each label has one
        // formatter.
        Definitions.RemoveAll(d => d.UniqueStatLabel == uniqueStatLabel);
        Definitions.Add(new Definition { Item = item, UniqueStatLabel = uniqueStatLabel, Formatter = formatter });
    }

    internal static void RegisterItem(Func<ItemIndex> item, Func<CharacterMaster, int, string, string> formatter,
        Func<bool> active = null)
    {
        // There is no deduplication; in both lookup loops the earliest registration for an item
        // wins.
        ContextDefinitions.Add(new ContextDefinition { Item = item, Formatter = formatter, Active = active });
    }

    internal static void ConfigureContext(Assembly assembly)
    {
        Type[] types;
        // An assembly that loads only partly still yields the types that did load.
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException error) { types = error.Types.Where(t => t != null).ToArray(); }
        // Types qualify when the full name contains "ItemStats" or the simple name contains
        // "ItemDefinitions", ignoring case. Every static IDictionary field on them is kept.
        foreach (var type in types.Where(t => t.FullName.IndexOf("ItemStats", StringComparison.OrdinalIgnoreCase) >= 0
            || t.Name.IndexOf("ItemDefinitions", StringComparison.OrdinalIgnoreCase) >= 0))
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (typeof(IDictionary).IsAssignableFrom(field.FieldType)) definitionTables.Add(field);
    }

    internal static bool MatchesDefinition(IDictionary table, ItemIndex item, object[] arguments)
    {
        // Tables may be keyed by ItemIndex or by int, so both keys are tried.
        var definition = table.Contains(item) ? table[item] : table.Contains((int)item) ? table[(int)item] : null;
        // Comparing as object is reference equality, so an argument must be the very instance
        // stored for the item.
        return definition != null && arguments.Any(argument => argument == definition);
    }

    internal static bool TryFormatItem(string text, object[] arguments, MethodBase method, out string result)
    {
        result = text;
        // result already holds the input, so a false return leaves the text unchanged.
        if (arguments == null || ContextDefinitions.Count == 0) return false;
        var master = arguments.OfType<CharacterMaster>().FirstOrDefault();
        if (!master) { var body = arguments.OfType<CharacterBody>().FirstOrDefault(); if (body) master = body.master; }
        int? ambiguousCount = null;
        // An int parameter whose name contains "count" or "stack" is taken as the count; if
        // several exist, the last one wins.
        foreach (var parameter in method.GetParameters())
        {
            var argument = arguments[parameter.Position]; if (argument is not int candidate) continue;
            if (parameter.Name.IndexOf("count", StringComparison.OrdinalIgnoreCase) >= 0 ||
                parameter.Name.IndexOf("stack", StringComparison.OrdinalIgnoreCase) >= 0) ambiguousCount = candidate;
        }
        // If no such parameter exists, the first int argument is used; with none at all, the count
        // stays null and the inventory decides below.
        ambiguousCount ??= arguments.OfType<int>().Select(n => (int?)n).FirstOrDefault();
        foreach (var definition in ContextDefinitions)
        {
            if (definition.Active is { } active && !active()) continue;
            var item = definition.Item(); if (item == ItemIndex.None) continue;
            bool match = arguments.Any(a => a is ItemIndex value && value == item || a is ItemDef itemDef && itemDef.itemIndex == item);
            if (!match) foreach (var field in definitionTables)
            {
                if (field.GetValue(null) is not IDictionary table) continue;
                if (MatchesDefinition(table, item, arguments)) { match = true; break; }
            }
            if (!match) continue;
            // The local user's master is fetched only after a match, for calls that passed neither
            // a master nor a body.
            if (!master) master = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            // Given no int argument and an inventory holding 3 of the item, usedCount is 3; with
            // no inventory it is 1. A negative count is clamped to 0 next.
            var usedCount = ambiguousCount ?? (master && master.inventory ? master.inventory.GetItemCountEffective(item) : 1);
            result = definition.Formatter(master, Math.Max(0, usedCount), text); return true;
        }
        return false;
    }

    /// <summary>
    /// This path does not match arguments: the caller names the item and count, and the formatter
    /// starts from empty text.
    /// </summary>
    internal static bool TryFormatKnownItem(ItemIndex item, CharacterMaster master, int count, out string stats)
    {
        foreach (var definition in ContextDefinitions)
            if ((definition.Active == null || definition.Active()) && definition.Item() == item)
            { stats = definition.Formatter(master, Math.Max(0, count), ""); return true; }
        stats = null; return false;
    }

    internal static string Format(string originalText)
    {
        if (string.IsNullOrEmpty(originalText)) return originalText;
        foreach (var definition in Definitions)
        {
            // The first definition whose label appears in the text wins, in registration order,
            // and only that one formats it.
            if (originalText.IndexOf(definition.UniqueStatLabel, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var count = 1; var user = LocalUserManager.GetFirstLocalUser();
            var inventory = user?.cachedBody != null ? user.cachedBody.inventory : null;
            if (inventory)
            {
                // This reads the permanent count, unlike the effective count used by the context
                // path. It is floored at 1, so an item not held still formats as one stack.
                var item = definition.Item(); if (item != ItemIndex.None) count = Math.Max(1, inventory.GetItemCountPermanent(item));
            }
            return definition.Formatter(count, originalText);
        }
        return originalText;
    }

    internal static string ReplaceValue(string text, string label, float value, string color, string suffix = "")
    {
        // Group 1 holds the label, optional spaces or tabs, any rich-text tags and an optional
        // sign. With label "Damage:" and value 15, "Damage: <b>+12.5%" becomes "Damage:
        // <b>+<color=#fff>15</color>%" when color is #fff. Every match is replaced.
        var pattern = @"(" + Regex.Escape(label) + @"[ \t]*(?:<[^>]+>)*[+\-]?)\d+(?:\.\d+)?";
        return Regex.Replace(text, pattern, m => m.Groups[1].Value + "<color=" + color + ">" + Number(value) +
            "</color>" + suffix, RegexOptions.IgnoreCase);
    }

    internal static string AddValue(string text, string label, float value, string suffix, string color, string sign = "")
    {
        // An existing "label:" is updated in place; the sign and any text after the old number are
        // kept.
        if (text.IndexOf(label + ":", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(text, label + ":", value, color);
        // AddValue("Stacks: 2", "Chance", 12.5f, "%", "#0f0") gives "Stacks: 2\nChance:
        // <color=#0f0>12.5%</color>"; a newline is added only if the text does not already end
        // with one.
        return text + (text.EndsWith("\n", StringComparison.Ordinal) ? "" : "\n") +
            label + ": <color=" + color + ">" + sign + Number(value) + suffix + "</color>";
    }

    /// <summary>
    /// Up to two decimals, trailing zeros dropped, with '.' as separator in any locale: 3 gives "3"
    /// and 1.234 gives "1.23".
    /// </summary>
    internal static string Number(float value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
