/*
 * Makes the SlowOnHitVoid root chance and root duration configurable through VoidConfigSupport.
 * Configure defines both settings as base-plus-per-stack pairs and ties them to the native values
 * 5 and 1 used for SlowOnHitVoid in GlobalEventManager.ProcessHitEnemy. It also sets the
 * description text from the current settings.
 */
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
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Tweaks.Items.Uncommon;

namespace Tweaks.Items.Void;

// इ❯✿ Tentabauble (SlowOnHitVoid) ✿❮ इ
// Native diminishing-returns root chance and separate root duration ∘₊✧──◦ ୨୧ ◦──✧₊∘
internal static class Tentabauble {
    private const string
        Body = "RoR2.CharacterBody",
        Health = "RoR2.HealthComponent";

    private const string Events = "RoR2.GlobalEventManager";

    internal static void Init() => VoidConfigSupport.Register("SlowOnHitVoid", Configure);

    private static void Configure(VoidConfig c) {
        var values = c.Values;
        // Both pairs take their base and per-stack defaults from the native values 5 and 1, which
        // the NativeCount calls below are given.
        c.Pair("Root Chance (%)", 5f, 5f,
            "Root chance before the native diminishing-returns calculation and triggering hit's proc coefficient.",
            1f);
        c.Pair("Root Duration", 1f, 1f, "Duration of the root, in seconds.", 1f);
        values.NativeCount(Events, "ProcessHitEnemy", 5f,
            "Root Chance (%)", 1f, "SlowOnHitVoid");
        values.NativeCount(Events, "ProcessHitEnemy", 1f,
            "Root Duration", 1f, "SlowOnHitVoid");
        // The description and pickup text are lambdas, so they follow the current settings.
        c.Describe(() => values.V("Root Chance (%)", "%", "cIsUtility") +
                         " chance on hit to <style=cIsUtility>root</style> enemies for " +
                         values.V("Root Duration", "s", "cIsUtility") +
                         ". <style=cIsVoid>Corrupts all Chronobaubles</style>.",
            () => "Chance on hit to <style=cIsUtility>root enemies</style>. <style=cIsVoid>Corrupts all Chronobaubles</style>.");
    }
}
