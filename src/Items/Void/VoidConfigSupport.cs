/*
 * Collects per-item configure callbacks keyed by item name and runs them once the game has loaded.
 * Register stores a callback and hooks RoR2Application.onLoad the first time only. Load then
 * builds a VoidConfig for each item that is found and not hidden, runs its callback, and preserves
 * its text. Finally it installs VoidFieldOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Void;

// इ❯✿ VoidConfig registry (configuration on load, field options) ✿❮ इ
internal static class VoidConfigSupport {
    private static readonly Dictionary<string, Action<VoidConfig>> registrations = new();
    private static bool subscribed;

    internal static void Register(string id, Action<VoidConfig> configure) {
        // Dictionary.Add throws on a duplicate id, so each item can be registered only once.
        registrations.Add(id, configure);
        if (subscribed) {
            return;
        }

        subscribed = true;
        RoR2Application.onLoad += Load;
    }

    private static void Load() {
        UncommonItemSupport.Ensure();
        // Ordinal key order fixes the order in which configs are set up, whatever order the
        // registrations arrived in.
        foreach (var pair in registrations.OrderBy(p => p.Key, StringComparer.Ordinal)) {
            ItemDef item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(pair.Key));
            if (!item || item.hidden) {
                continue;
            }

            VoidConfig config = new VoidConfig(item);
            pair.Value(config);
            config.PreserveText();
        }

        VoidFieldOptions.Install();
    }
}
