/*
 * Limits another mod's interactable highlights to a configurable range around the local character,
 * and can hide them while the character is blinded. Init binds the settings and defers Install to
 * game load. Install resolves the mod's types and members by reflection, patches its Enable method
 * with a prefix that vetoes blocked objects, and then subscribes Update. Update runs every 0.2 s
 * on the mod's tracked list: it turns off highlights that have become blocked and re-enables ones
 * that came back into range. Both paths use Blocked, so the patch and the sweep agree.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap; using BepInEx.Configuration; using HarmonyLib; using RoR2;
using Config; using UnityEngine;
using RaldaLio;
namespace Tweaks.ModCompatibility;
internal static class QoLChests
{
    private const string Section = "Mod Compatibility - Interactables - QoL Chests";
    private static ConfigEntry<float> range; private static ConfigEntry<bool> disableWhileBlind;
    private static PropertyInfo trackedProperty, configInstance; private static FieldInfo removeWhenUsed;
    private static MethodInfo enableMethod, disableMethod; private static Type usedType, hideType, fadeType;
    private static float nextUpdate; private static bool warned;
    internal static void Init()
    {
        range = ConfigManager.Bind(Section, "Glow Range (m)", 100f, new ConfigDescription(
            "Maximum distance from your character at which QoL Chests highlights interactables.",
            new AcceptableValueRange<float>(0f, 1000f)));
        disableWhileBlind = ConfigManager.BindBool(Section, "Disable Glow While Blind", true,
            "Hide QoL Chests highlights while you have Hex of Blindness or the Blinded status.", synced: true);
        RoR2Application.onLoad += Install;
    }

    private static void Install()
    {
        // The handler unsubscribes itself, so Install runs only once.
        RoR2Application.onLoad -= Install;
        if (!Chainloader.PluginInfos.TryGetValue("Faust.QoLChests", out var plugin)) return;
        try
        {
            var assembly = plugin.Instance.GetType().Assembly;
            // Passing true makes a missing type throw, which lands in the catch below.
            var highlightType = assembly.GetType("Faust.QoLChests.Handlers.HighlightHandler", true);
            var stateType = assembly.GetType("Faust.QoLChests.Handlers.InteractableStateHandler", true);
            var configType = assembly.GetType("Faust.QoLChests.Configs.ModConfig", true);
            enableMethod = AccessTools.Method(highlightType, "Enable", new[] { typeof(GameObject), typeof(bool) });
            disableMethod = AccessTools.Method(highlightType, "Disable", new[] { typeof(GameObject) });
            trackedProperty = AccessTools.Property(stateType, "InteractablesToHighlight");
            configInstance = AccessTools.Property(configType, "Instance");
            removeWhenUsed = AccessTools.Field(configType, "RemoveHighlightFromUsed");
            usedType = assembly.GetType("Faust.QoLChests.Components.InteractableUsed", true);
            hideType = assembly.GetType("Faust.QoLChests.Components.HideWithDelay", true);
            fadeType = assembly.GetType("Faust.QoLChests.Components.FadeWithDelay", true);
            // AccessTools returns null for members it cannot find, so those members are checked
            // explicitly.
            if (enableMethod == null || disableMethod == null || trackedProperty == null ||
                configInstance == null || removeWhenUsed == null) throw new MissingMemberException("QoLChests highlight API changed.");
            new Harmony("quameTia.sybeVia.QoLChestsRange").Patch(enableMethod,
                prefix: new HarmonyMethod(typeof(QoLChests), nameof(BeforeEnable)));
            // Update is subscribed only after every member resolved and the patch succeeded, so
            // the fields it uses are set.
            RoR2Application.onUpdate += Update;
        }
        catch (Exception error) { Log.Warning("QoL Chests glow range could not be installed: " + error); }
    }

    /// <summary>
    /// Returning false from a Harmony prefix skips the original Enable. A null or destroyed
    /// interactable is skipped as well.
    /// </summary>
    private static bool BeforeEnable(GameObject interactable) =>
        interactable && !Blocked(interactable.transform.position);

    /// <summary>
    /// The index is looked up lazily; if the catalog has no "Blindness" item it stays None and the
    /// lookup is retried on the next call.
    /// </summary>
    private static ItemIndex blindnessItem = ItemIndex.None;

    private static bool Blocked(Vector3 position)
    {
        // Without a local body, every highlight counts as blocked.
        var body = LocalUserManager.GetFirstLocalUser()?.cachedBody; if (!body) return true;
        if (ConfigManager.Get(disableWhileBlind))
        {
            if (blindnessItem == ItemIndex.None) blindnessItem = ItemCatalog.FindItemIndex("Blindness");
            if (body.HasBuff(DLC1Content.Buffs.Blinded) || (blindnessItem != ItemIndex.None &&
                body.inventory && body.inventory.GetItemCountEffective(blindnessItem) > 0)) return true;
        }
        // A negative setting is clamped to 0, and squared distances are compared. At 100 m the
        // limit is 10000, so an object 120 m away (14400) is blocked.
        var limit = Mathf.Max(0f, ConfigManager.Get(range));
        return (position - body.corePosition).sqrMagnitude > limit * limit;
    }

    private static void Update()
    {
        // Unscaled time keeps the cadence independent of the game's time scale.
        if (Time.unscaledTime < nextUpdate) return; nextUpdate = Time.unscaledTime + 0.2f;
        try
        {
            if (trackedProperty.GetValue(null, null) is not IEnumerable tracked) return;
            object instance = configInstance.GetValue(null, null);
            // If the field does not hold a ConfigEntry<bool>, remove is null and the used check is
            // skipped.
            var remove = removeWhenUsed.GetValue(instance) as ConfigEntry<bool>;
            foreach (object item in tracked)
            {
                if (item is not GameObject interactable || !interactable) continue;
                var highlight = interactable.GetComponent<Highlight>(); if (!highlight) continue;
                if (Blocked(interactable.transform.position))
                { if (highlight.enabled && highlight.isOn) disableMethod.Invoke(null, new object[] { interactable }); }
                else if (!highlight.enabled || !highlight.isOn)
                {
                    // Objects with the mod's delayed-hide or fade components are left alone. Used
                    // objects are also left alone when the mod removes highlights from used ones,
                    // so the sweep does not restore what the mod is taking away.
                    if (interactable.GetComponent(hideType) || interactable.GetComponent(fadeType) ||
                        (remove != null && remove.Value && interactable.GetComponent(usedType))) continue;
                    // This call also passes through the BeforeEnable prefix.
                    enableMethod.Invoke(null, new object[] { interactable, false });
                }
            }
        }
        catch (Exception error) { if (warned) return; warned = true;
            Log.Warning("QoL Chests glow range update failed: " + error); }
    }
}
