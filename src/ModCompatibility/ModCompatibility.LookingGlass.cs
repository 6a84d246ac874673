/*
 * Hooks LookingGlass, when it is loaded and the setting is on, so that item stat text comes from
 * LookingGlassStatRegistry and item tooltips show the full description plus registry stats. Init
 * binds the setting, finds the LookingGlass assembly among the loaded ones and locates
 * GetItemStatsFormatted by its shape. It then configures the registry context and patches the
 * tooltip body getter and the formatter. Harmony runs the formatter postfix even when the prefix
 * has skipped the original, so Format sees both native and registry-built text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
#nullable enable

namespace Tweaks.ModCompatibility;

internal static class LookingGlass
{
    /// <summary>
    /// Shared by all three hooks, so only the first failure among them is logged.
    /// </summary>
    private static bool warned;
    /// <summary>
    /// Items whose tooltip is replaced with the full description even when the registry has no
    /// stats for them.
    /// </summary>
    private static readonly HashSet<ItemIndex> FullDescriptionItems = new();

    internal static void RegisterFullDescription(ItemIndex item)
    {
        // ItemIndex.None is ignored; repeat calls are harmless because this is a set.
        if (item != ItemIndex.None)
            FullDescriptionItems.Add(item);
    }
    internal static ConfigEntry<bool> BindEnabled()
    {
        var enabled = ConfigManager.BindBool("Mod Compatibility - General", "LookingGlass Enabled", true,
            "Show item and skill stats that match this mod's changes in LookingGlass.");
        // OrphanedEntries is private, so it is read by reflection; if the property is not found,
        // nothing is removed. Removing the key from the "Mod Compatibility - LookingGlass" section
        // drops that value from the entries the file retains.
        var orphanedProperty = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
        var orphaned = orphanedProperty?.GetValue(enabled.ConfigFile, null) as Dictionary<ConfigDefinition, string>;
        orphaned?.Remove(new ConfigDefinition("Mod Compatibility - LookingGlass", "Enabled"));
        return enabled;
    }

    internal static void Init()
    {
        var enabled = BindEnabled();
        // Checked once at startup; when off, no hook is installed.
        if (!ConfigManager.Get(enabled))
            return;
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, "LookingGlass", StringComparison.OrdinalIgnoreCase));
        if (assembly == null)
        {
            RaldaLio.Log.Info("LookingGlass compatibility: not installed; skipping.");
            return;
        }
        var itemType = assembly.GetType("LookingGlass.ItemStatsNameSpace.ItemStats", false);
        // The hooks bind __2, so only a void method with four parameters and a ref string third
        // parameter is accepted.
        var method = itemType?.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == "GetItemStatsFormatted" && m.ReturnType == typeof(void) && m.GetParameters().Length == 4 && m.GetParameters()[2].ParameterType == typeof(string).MakeByRefType());
        if (method == null)
        {
            RaldaLio.Log.Warning("LookingGlass compatibility: unsupported GetItemStatsFormatted signature.");
            return;
        }
        try
        {
            LookingGlassStatRegistry.ConfigureContext(assembly);
            // The tooltip patch goes in first, so if the formatter patch throws, the tooltip hook
            // stays installed and only the warning below is logged.
            new Harmony("quameTia.sybeVia.LookingGlass.Tooltips")
                .Patch(AccessTools.PropertyGetter(typeof(TooltipProvider), "bodyText"),
                    postfix: new HarmonyMethod(typeof(LookingGlass), nameof(FullItemTooltip)));
            var format = typeof(LookingGlass).GetMethod(nameof(AfterFormatting), BindingFlags.Static | BindingFlags.NonPublic)!;
            new Harmony("quameTia.sybeVia.LookingGlass")
                .Patch(method, prefix: new HarmonyMethod(typeof(LookingGlass), nameof(BeforeFormatting)), postfix: new HarmonyMethod(format));
            RaldaLio.Log.Info("LookingGlass compatibility: installed generic registered-item stat formatter.");
        }
        catch (Exception e)
        {
            RaldaLio.Log.Warning("LookingGlass compatibility: failed to install hook: " + e);
        }
    }

    /// <summary>
    /// Harmony postfix on TooltipProvider.bodyText; it replaces __result only for item icons whose
    /// item is known to the registry or listed in FullDescriptionItems.
    /// </summary>
    private static void FullItemTooltip(TooltipProvider __instance, ref string __result)
    {
        try
        {
            var icon = __instance.GetComponent<ItemIcon>();
            if (!icon)
                return;
            var item = ItemCatalog.GetItemDef(icon.itemIndex);
            if (!item)
                return;
            // This defaults to the local player's master. When the icon sits under a
            // ScoreboardStrip, any live CharacterMaster field on that strip replaces it, with the
            // last one found winning.
            var master = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
            foreach (var behaviour in icon.GetComponentsInParent<MonoBehaviour>())
            {
                if (!behaviour || behaviour.GetType().Name != "ScoreboardStrip")
                    continue;
                foreach (var field in behaviour.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (typeof(CharacterMaster).IsAssignableFrom(field.FieldType) && field.GetValue(behaviour) is CharacterMaster strip && strip)
                        master = strip;
            }
            // Reads the private itemCount field; if the field does not exist, one stack is
            // assumed.
            var count = (int)(AccessTools.Field(typeof(ItemIcon), "itemCount")?.GetValue(icon) ?? 1);
            // TryFormatKnownItem runs first so mechanics is filled in. A full-description item
            // without stats gets the description alone.
            if (LookingGlassStatRegistry.TryFormatKnownItem(item.itemIndex, master, count, out var mechanics) || FullDescriptionItems.Contains(item.itemIndex))
            {
                var description = Language.GetString(item.descriptionToken);
                // Leading newlines are trimmed so exactly one blank line separates the two parts;
                // for example, "\nShield: 8%" is appended as "\n\nShield: 8%".
                __result = description + (string.IsNullOrEmpty(mechanics) ? "" : "\n\n" + mechanics!.TrimStart('\n'));
            }
        }
        catch (Exception e)
        {
            // Errors are swallowed, so __result keeps the game's text and the warning appears
            // once.
            if (!warned)
            {
                warned = true;
                RaldaLio.Log.Warning("LookingGlass full item tooltip failed: " + e);
            }
        }
    }

    /// <summary>
    /// __2 binds the third parameter by position, which is why Init only accepts a ref string
    /// there. Returning false skips LookingGlass's own formatter so the registry text is used.
    /// Returning true, on a miss or on an error, keeps the native text. Harmony writes __args back
    /// into ref parameters after a patch that takes it, so both hooks store the text there too.
    /// </summary>
    private static bool BeforeFormatting(ref string __2, object?[] __args, MethodBase __originalMethod)
    {
        try
        {
            // On a miss LookingGlass formats the item itself, and AfterFormatting still
            // post-processes that text.
            if (!LookingGlassStatRegistry.TryFormatItem(__2, __args, __originalMethod, out var result))
                return true;
            __args[2] = __2 = result!;
            return false;
        }
        catch (Exception e)
        {
            if (!warned)
            {
                warned = true;
                RaldaLio.Log.Warning("LookingGlass item override failed; retaining its native formatter: " + e);
            }
            return true;
        }
    }

    /// <summary>
    /// Rewrites whatever text the formatter or the prefix produced, storing it through both __2 and
    /// __args as the prefix does.
    /// </summary>
    private static void AfterFormatting(ref string __2, object?[] __args, MethodBase __originalMethod)
    {
        try
        {
            __args[2] = __2 = LookingGlassStatRegistry.Format(__2);
        }
        catch (Exception e)
        {
            if (warned) return;
            warned = true;
            RaldaLio.Log.Warning("LookingGlass compatibility: stat formatting failed: " + e);
        }
    }
}
