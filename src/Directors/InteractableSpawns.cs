/*
 * Rewrites interactable spawning on regular, server-side stages from config. A prefix on
 * SceneDirector.Start replaces the stage's base interactable credits with a per-scene value. The
 * card-selection event swaps matching cards for copies whose spawn cards carry new costs and
 * per-stage limits. A postfix on the DirectorCard.cost getter reprices void interactables wherever
 * that getter is read. Copied spawn cards are kept per SceneDirector in Clones and destroyed once
 * that director has populated the scene, or all at once when the run is destroyed.
 */
namespace Tweaks.Directors;

using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Config;
using Tweaks.ModCompatibility.Stages;
using Tweaks.Stages;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

internal static class InteractableSpawns {
    /// <summary>
    /// BeforeDirectorStart compares an entry's section against StageSection to tell vanilla-stage
    /// entries from modded-stage ones, which always overwrite credits.
    /// </summary>
    private const string Section = "Directors - Interactables", StageSection = "Directors - Stage Credits", ModdedStageSection = "Directors - Stage Credits - Modded Stages";
    private static ConfigEntry<bool> enabled;
    /// <summary>
    /// Maps a base scene name, matched without regard to case, to its credits entry and the vanilla
    /// or map-default number shown in its description. Several scenes can share one entry, as
    /// blackbeach and blackbeach2 do, and Add throws if a scene name is registered twice.
    /// </summary>
    private static readonly Dictionary<string, (ConfigEntry<int>, int)> StageCredits = new(StringComparer.OrdinalIgnoreCase);
    private static ConfigEntry<int> lunarPod, voidSeed, voidPotential, cloakedChest, woodsShrine, woodsMaximum, stalk;
    private static ConfigEntry<int> commonPrinter, uncommonPrinter, legendaryPrinter, bossPrinter, gunnerTurret, largeDrones, tc280, tcMaximum, disturbedImpactStageOne;
    private static readonly Dictionary<SceneDirector, List<Object>> Clones = [];
    /// <summary>
    /// MemberwiseClone is protected, so it is fetched by reflection to make shallow DirectorCard
    /// copies; a copy shares every field with its original, the spawn card included, until that
    /// field is reassigned.
    /// </summary>
    private static readonly MethodInfo ObjectCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static void Init() {
        enabled = ConfigManager.BindBool(Section, "Enable Changes", true, "Adjust interactable director costs and limits on regular stages. Hidden realms keep their own settings.");
        lunarPod = Cost("Lunar Pod Cost", 20, 25);
        voidSeed = Cost("Void Seed Cost", 30, 50); voidPotential = Cost("Void Potential Cost", 30, 40);
        cloakedChest = Cost("Cloaked Chest Cost", 5, 10); woodsShrine = Cost("Shrine of the Woods Cost", 20, 15);
        woodsMaximum = Maximum("Shrine of the Woods Maximum Per Stage", 1);
        stalk = Cost("Stalk Cost", 5, 15);
        commonPrinter = Cost("Common Printer Cost", 10, 5); uncommonPrinter = Cost("Uncommon Printer Cost", 10, 10);
        legendaryPrinter = Cost("Legendary Printer Cost", 10, 15); bossPrinter = Cost("Boss Printer Cost", 10, 10);
        gunnerTurret = Cost("Gunner Turret Cost", 5, 10); largeDrones = Cost("Large Drone Cost", 25, 30);
        tc280 = Cost("TC-280 Prototype Cost", 35, 40); tcMaximum = Maximum("TC-280 Prototype Maximum Per Stage", 1);
        // Each call binds one credits entry and maps every listed scene to it. The first number is
        // the default and the second is the vanilla value quoted in the description.
        RegisterStage("Distant Roost", 250, 220, "blackbeach", "blackbeach2"); RegisterStage("Titanic Plains", 250, 220, "golemplains", "golemplains2");
        RegisterStage("Siphoned Forest", 300, 300, "snowyforest"); RegisterStage("Verdant Falls", 280, 280, "lakes");
        RegisterStage("Viscous Falls", 280, 280, "lakesnight"); RegisterStage("Shattered Abodes", 280, 280, "village");
        RegisterStage("Disturbed Impact", 310, 310, "villagenight");
        disturbedImpactStageOne = ConfigManager.Bind(StageSection, "Disturbed Impact Stage One Credits", 280, "Base interactable credits when Disturbed Impact appears as stage one. Additional players increase this by 50% each; the stage-one rebalance then subtracts 10 flat. Vanilla: 310.");
        RegisterStage("Wetland Aspect", 280, 280, "foggyswamp"); RegisterStage("Abandoned Aqueduct", 280, 220, "goolake");
        RegisterStage("Aphelian Sanctuary", 280, 280, "ancientloft"); RegisterStage("Pretender's Precipice", 280, 280, "nest");
        RegisterStage("Reformed Altar", 300, 300, "lemuriantemple"); RegisterStage("Rallypoint Delta", 280, 280, "frozenwall");
        RegisterStage("Scorched Acres", 280, 280, "wispgraveyard"); RegisterStage("Sulfur Pools", 280, 280, "sulfurpools");
        RegisterStage("Damp Caverns", 310, 310, "fungal"); RegisterStage("Tenebrous Quagmire", 340, 340, "mire");
        RegisterStage("Iron Alluvium", 280, 280, "ironalluvium"); RegisterStage("Iron Auroras", 280, 280, "ironalluvium2");
        RegisterStage("Treeborn Colony", 280, 280, "habitat"); RegisterStage("Golden Dieback", 280, 280, "habitatfall");
        RegisterStage("Abyssal Depths", 400, 400, "dampcavesimple"); RegisterStage("Siren's Call", 400, 400, "shipgraveyard");
        RegisterStage("Sundered Grove", 400, 400, "rootjungle"); RegisterStage("Repurposed Crater", 400, 400, "repurposedcrater");
        RegisterStage("Conduit Canyon", 400, 400, "conduitcanyon"); RegisterStage("Lurid Basilica", 400, 400, "sanctum");
        RegisterStage("Sky Meadow", 550, 520, "skymeadow"); RegisterStage("Helminth Hatchery", 570, 570, "helminthroost");
        // Without the ModdedStageFeatures module these scene names never enter StageCredits, so
        // those stages keep their own credits.
        if (ConfigManager.ModuleEnabled(typeof(ModdedStageFeatures))) RegisterModdedStages();
        // Priority.Last runs this prefix after other prefixes on Start, so it sees credits they
        // have already set.
        new Harmony("quameTia.sybeVia.Directors.InteractableSpawns").Patch(AccessTools.Method(typeof(SceneDirector), "Start"), prefix: new(typeof(InteractableSpawns), nameof(BeforeDirectorStart)) { priority = Priority.Last });
        new Harmony("quameTia.sybeVia.Directors.VoidCampInteractables").Patch(AccessTools.PropertyGetter(typeof(DirectorCard), nameof(DirectorCard.cost)), postfix: new(typeof(InteractableSpawns), nameof(VoidCampCost)));
        SceneDirector.onGenerateInteractableCardSelection += ChangeSelection;
        SceneDirector.onPostPopulateSceneServer += ReleaseClones;
        Run.onRunDestroyGlobal += _ => ReleaseAllClones();
    }

    private static ConfigEntry<int> Cost(string key, int value, int vanilla) => ConfigManager.Bind(Section, key, value, $"Credits the director spends to spawn one. Vanilla: {vanilla}.");
    private static ConfigEntry<int> Maximum(string key, int value) => ConfigManager.Bind(Section, key, value, "Maximum natural spawns per regular stage. -1 removes the limit. Vanilla: unlimited.");
    private static void RegisterStage(string name, int value, int vanilla, params string[] sceneNames) => RegisterStage(StageSection, name, value, vanilla, sceneNames);
    /// <summary>
    /// Keys drop apostrophes, so "Pretender's Precipice" becomes "Pretenders Precipice Credits".
    /// Entries outside StageSection quote a map default instead of a vanilla value.
    /// </summary>
    private static void RegisterStage(string section, string name, int value, int mapDefault, params string[] sceneNames) {
        string label = section == StageSection ? "Vanilla" : "Map default";
        var credits = ConfigManager.Bind(section, $"{name.Replace("'", "")} Credits", value, $"Base interactable credits for one player. Additional players increase this by 50% each. {label}: {mapDefault}.");
        foreach (var scene in sceneNames) StageCredits.Add(scene, (credits, mapDefault));
    }
    private static void RegisterModdedStages() {
        RegisterStage(ModdedStageSection, "Desolate Coast", 300, 220, "coast_wormsworms");
        RegisterStage(ModdedStageSection, "Broadcast Perch", 280, 280, "broadcastperch_wormsworms");
        RegisterStage(ModdedStageSection, "Wetland Downpour", 280, 280, "foggyswampdownpour");
        RegisterStage(ModdedStageSection, "Fogbound Lagoon", 280, 280, "FBLScene");
        RegisterStage(ModdedStageSection, "Forlorn Wreckage", 280, 280, "forgottenwreckage_ws");
        RegisterStage(ModdedStageSection, "Sunset Tropics", 400, 400, "tropics_wormsworms");
        RegisterStage(ModdedStageSection, "Midnight Tropics", 400, 480, "tropicsnight_wormsworms");
        RegisterStage(ModdedStageSection, "Stagnant Pipeworks", 400, 400, "swampybog_winslow");
        RegisterStage(ModdedStageSection, "Sleeping Hollows", 400, 450, "swampybognight_winslow");
        RegisterStage(ModdedStageSection, "Sunken Tombs", 400, 400, "sunkentombs_wormsworms");
        RegisterStage(ModdedStageSection, "Ancient Observatory", 570, 570, "observatory_wormsworms");
        RegisterStage(ModdedStageSection, "Hollow Summit", 550, 520, "hollowsummit_wormsworms");
        RegisterStage(ModdedStageSection, "Frozen Summit", 550, 520, "hollowsummitnight_wormsworms");
    }
    /// <summary>
    /// True only on the server during a run, on a scene of type Stage other than the meridian and
    /// moon2 base scenes.
    /// </summary>
    private static bool NormalStage() {
        var scene = SceneInfo.instance ? SceneInfo.instance.sceneDef : null;
        return NetworkServer.active && Run.instance && scene && scene.sceneType == SceneType.Stage && scene.baseSceneName is not ("meridian" or "moon2");
    }
    private static void BeforeDirectorStart() {
        if (!ConfigManager.Get(enabled) || !NormalStage() || !ClassicStageInfo.instance) return;
        var stage = ClassicStageInfo.instance;
        string sceneName = SceneInfo.instance.sceneDef.baseSceneName;
        if (!StageCredits.TryGetValue(sceneName, out var stageCredits)) return;
        // When FirstStageVariantRebalance reports ExternalOwnsVariants, these two night variants
        // are left to it entirely.
        if (sceneName is "lakesnight" or "villagenight" && FirstStageVariantRebalance.ExternalOwnsVariants) return;
        // Disturbed Impact on stage one uses its own entry, but only while the stage info still
        // holds 280. Any other current value falls through to the regular villagenight entry.
        // Negative values are clamped to 0.
        if (sceneName == "villagenight" && Run.instance.stageClearCount == 0 && stage.sceneDirectorInteractibleCredits == 280)
            stage.sceneDirectorInteractibleCredits = Mathf.Max(0, ConfigManager.Get(disturbedImpactStageOne));
        else {
            int credits = ConfigManager.Get(stageCredits.Item1);
            // A vanilla-stage entry whose stored value and Get result both equal the vanilla
            // number writes nothing, so credits set by other code stay. Example: Titanic Plains
            // set to 220 returns here, while its default 250 is written. Modded entries never take
            // this return.
            if (stageCredits.Item1.Definition.Section == StageSection && stageCredits.Item1.Value == stageCredits.Item2 && credits == stageCredits.Item2) return;
            stage.sceneDirectorInteractibleCredits = Mathf.Max(0, credits);
        }
    }
    /// <summary>
    /// Each matching card is swapped for a copy backed by its own spawn-card instance, so the
    /// spawn-card asset that other stages may share is never edited.
    /// </summary>
    private static void ChangeSelection(SceneDirector director, DirectorCardCategorySelection selection) {
        if (!ConfigManager.Get(enabled) || !NormalStage() || !selection) return;
        var clones = new List<Object>();
        var replacements = new Dictionary<DirectorCard, DirectorCard>();
        for (int category = 0; category < selection.categories.Length; category++) {
            var group = selection.categories[category];
            var cards = group.cards;
            if (cards == null) continue;
            for (int cardIndex = 0; cardIndex < cards.Length; cardIndex++) {
                var card = cards[cardIndex];
                if (card == null) continue;
                // A card met earlier in this selection, in any category, reuses the copy already
                // made, so each original gets at most one copy.
                if (replacements.TryGetValue(card, out var replacementCard)) { cards[cardIndex] = replacementCard; continue; }
                var spawn = card.GetSpawnCard() as InteractableSpawnCard;
                if (!spawn) continue;
                int cost = spawn.directorCreditCost; int limit = spawn.maxSpawnsPerStage;
                string name = spawn.name ?? ""; string prefab = spawn.prefab ? spawn.prefab.name : "";
                // Most rules fire only at the vanilla cost, for example the Lunar Pod only at 25,
                // so cards already repriced elsewhere are left alone. The Woods shrine, printer
                // and TC-280 rules have no cost check. Has matches substrings, so the Military,
                // Large and Wild printers must be tested before plain Duplicator, which would
                // match them all. Large drones are recognized only by a category named Drones and
                // a cost of 30.
                if (Has(name, prefab, "LunarChest", "LunarPod") && cost == 25) cost = ConfigManager.Get(lunarPod);
                else if (Has(name, prefab, "VoidCamp", "VoidSeed") && cost == 50) cost = ConfigManager.Get(voidSeed);
                else if (Has(name, prefab, "VoidPotential") && cost == 40) cost = ConfigManager.Get(voidPotential);
                else if (Has(name, prefab, "Stealthed", "CloakedChest") && cost == 10) cost = ConfigManager.Get(cloakedChest);
                else if (Has(name, prefab, "ShrineHealing", "ShrineWoods", "ShrineOfTheWoods")) { cost = ConfigManager.Get(woodsShrine); limit = ConfigManager.Get(woodsMaximum); }
                else if (Has(name, prefab, "VoidCoinBarrel", "VoidStalk") && cost == 15) cost = ConfigManager.Get(stalk);
                else if (Has(name, prefab, "DuplicatorMilitary")) cost = ConfigManager.Get(legendaryPrinter);
                else if (Has(name, prefab, "DuplicatorLarge")) cost = ConfigManager.Get(uncommonPrinter);
                else if (Has(name, prefab, "DuplicatorWild")) cost = ConfigManager.Get(bossPrinter);
                else if (Has(name, prefab, "Duplicator")) cost = ConfigManager.Get(commonPrinter);
                else if (Has(name, prefab, "MegaDrone", "TC280", "TC-280")) { cost = ConfigManager.Get(tc280); limit = ConfigManager.Get(tcMaximum); }
                else if (Has(name, prefab, "Turret1", "GunnerTurret") && cost == 10) cost = ConfigManager.Get(gunnerTurret);
                else if (string.Equals(group.name, "Drones", StringComparison.OrdinalIgnoreCase) && cost == 30) cost = ConfigManager.Get(largeDrones);
                // A configured cost of 0 becomes 1. Limits below -1 become -1, the value meaning
                // no limit.
                cost = Mathf.Max(1, cost); limit = Mathf.Max(-1, limit);
                // Cards that come out unchanged keep their original, and no copy is made.
                if (cost == spawn.directorCreditCost && limit == spawn.maxSpawnsPerStage) continue;
                // Only the new spawn-card instance is a Unity object that needs destroying, so it
                // alone goes into clones.
                var clonedCard = (DirectorCard)ObjectCloneMethod.Invoke(card, null);
                var clonedSpawn = Object.Instantiate(spawn);
                clonedSpawn.directorCreditCost = cost; clonedSpawn.maxSpawnsPerStage = limit;
                clonedCard.spawnCard = clonedSpawn;
                replacements.Add(card, clonedCard); clones.Add(clonedSpawn); cards[cardIndex] = clonedCard;
            }
            group.cards = cards; selection.categories[category] = group;
        }
        if (clones.Count > 0) Clones[director] = clones;
    }
    /// <summary>
    /// Case-insensitive substring test against either the spawn card name or its prefab name.
    /// Callers pass empty strings for missing names.
    /// </summary>
    private static bool Has(string name, string prefab, params string[] words) {
        foreach (var word in words) if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 || prefab.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
    /// <summary>
    /// Catches every read of DirectorCard.cost, including reads of cards ChangeSelection never
    /// touched. The test against the vanilla values 50, 40 and 15 comes first, so most reads return
    /// before the name lookup. At the defaults, a Void Seed read of 50 becomes 30, floored at 1.
    /// </summary>
    private static void VoidCampCost(DirectorCard __instance, ref int __result) {
        if (__result is not (50 or 40 or 15) || __instance == null) return;
        var spawn = __instance.GetSpawnCard(); if (!spawn) return;
        string name = spawn.name ?? "", prefab = spawn.prefab ? spawn.prefab.name : "";
        if (!ConfigManager.Get(enabled) || !NormalStage()) return;
        if (__result == 50 && Has(name, prefab, "VoidCamp", "VoidSeed")) __result = Mathf.Max(1, ConfigManager.Get(voidSeed));
        else if (__result == 40 && Has(name, prefab, "VoidPotential")) __result = Mathf.Max(1, ConfigManager.Get(voidPotential));
        else if (__result == 15 && Has(name, prefab, "VoidCoinBarrel", "VoidStalk")) __result = Mathf.Max(1, ConfigManager.Get(stalk));
    }
    /// <summary>
    /// The entry is removed before destruction, so a repeat call for the same director finds
    /// nothing. Instances that are already destroyed fail the Unity check and are skipped.
    /// </summary>
    private static void ReleaseClones(SceneDirector director) {
        if (!Clones.TryGetValue(director, out var clones)) return;
        Clones.Remove(director);
        foreach (var clone in clones) if (clone) Object.Destroy(clone);
    }
    /// <summary>
    /// Destroys copies still held for any director when the run ends.
    /// </summary>
    private static void ReleaseAllClones() {
        foreach (var clones in Clones.Values) foreach (var clone in clones) if (clone) Object.Destroy(clone);
        Clones.Clear();
    }
}
