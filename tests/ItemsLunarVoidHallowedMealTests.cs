/*
 * Checks the lunar, void, hallowed and meal item tweaks through the game's own entry points. These
 * are language lookups for descriptions, VoidLightningOrb.Begin for Polylute, a server stage start
 * for Benthic Bloom, stat recalculation for Sanguine Chalice and a holdout zone update for Focused
 * Convergence. Pure helpers such as Transcendence.ReplenishRate and
 * LunarDescriptionColours.Highlight are called with fixed inputs. Changed settings go back to
 * their defaults in finally blocks or through Game.With.
 */
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using RoR2.Orbs;
using Tweaks.Items.Lunar;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// Items III: src/Items/Lunar, Void, Hallowed and Meal.
public class ItemsLunarVoidHallowedMealTests
{
    /// <summary>
    /// Short names for the game's item definitions, read from the content classes on each use.
    /// </summary>
    static ItemDef polylute => DLC1Content.Items.ChainLightningVoid;
    static ItemDef hoof => RoR2Content.Items.Hoof;
    static ItemDef feather => RoR2Content.Items.Feather;
    static ItemDef transcendence => RoR2Content.Items.ShieldOnly;
    /// <summary>
    /// The chalice's section is keyed by its name token, as the lunar equipment sections are.
    /// </summary>
    const string Chalice = "Items - Hallowed - ITEM_SANGUINECHALICE_NAME";

    [Fact]
    public void LunarAndVoidDescriptionsShowTheSettingsThroughTheLanguageLookup()
    {
        Game.Start();
        Assert.True(Game.Logged("Initialized tweak: Transcendence") && Game.Logged("Initialized tweak: Polylute"));
        Assert.Contains("[Items - Void - Polylute]", System.IO.File.ReadAllText(Game.SettingsPath("Items")));
        Assert.StartsWith("Increase <style=cIsHealing>maximum health</style> by <style=cIsHealing>50%</style> <style=cStack>(+50% per stack)</style>.",
            Language.GetString(transcendence.descriptionToken));
        var health = Game.Setting<float>("Items - Lunar - Transcendence", "Maximum Health Increase (%)");
        var strikes = Game.Setting<float>("Items - Void - Polylute", "Strikes Per Stack");
        health.Value = 80;
        strikes.Value = 2;
        try
        {
            // With 80% and 2 per stack the text follows the settings, while the first strike
            // count, 3, keeps its default.
            Assert.StartsWith("Increase <style=cIsHealing>maximum health</style> by <style=cIsHealing>80%</style>", Language.GetString("ITEM_SHIELDONLY_DESC"));
            Assert.Equal("<style=cIsUtility>25%</style> chance to fire <style=cIsDamage>lightning</style> for <style=cIsDamage>60%</style> TOTAL damage, striking the target "
                + "<style=cIsUtility>3</style> <style=cStack>(+2 per stack)</style> times. <style=cIsVoid>Corrupts all Ukuleles</style>.",
                Language.currentLanguage.GetLocalizedStringByToken(polylute.descriptionToken));
        }
        finally { health.Value = 50; strikes.Value = 3; }
    }

    // Polylute's hook on the orb's Begin: strikes per the holder's stacks, at least one, only on chain-lightning procs.
    [Fact]
    public void PolyluteOrbStrikesFollowStacksAndSettings()
    {
        Game.Start();
        var attacker = new GameObject("Attacker");
        attacker.AddComponent<CharacterBody>();
        attacker.AddComponent<Inventory>().GiveItemPermanent(polylute, 2);
        // Each call makes a fresh orb preset to 7 strikes, so the result shows whether Begin
        // replaced the count; the test expects that only with the chain-lightning proc.
        int Strikes(bool chain)
        {
            var orb = new VoidLightningOrb { attacker = attacker, totalStrikes = 7 };
            if (chain) orb.procChainMask.AddProc(ProcType.ChainLightning);
            orb.Begin();
            return orb.totalStrikes;
        }
        // Two stacks at the defaults give 3 + 3 = 6; without the proc the preset 7 stays.
        Assert.Equal(6, Strikes(true));
        Assert.Equal(7, Strikes(false));
        var first = Game.Setting<float>("Items - Void - Polylute", "Strikes");
        var extra = Game.Setting<float>("Items - Void - Polylute", "Strikes Per Stack");
        first.Value = 0.2f;
        extra.Value = 0.1f;
        // 0.2 + 0.1 = 0.3 strikes is raised to the minimum of one.
        try { Assert.Equal(1, Strikes(true)); }
        finally { first.Value = extra.Value = 3; Object.Destroy(attacker); }
    }

    // Benthic Bloom's hook on the master's per-stage upgrades, reached by a stage starting on the server:
    // each common becomes one of the run's uncommons, one copy per selection.
    [Fact]
    public void BenthicBloomUpgradesItemsWhenAStageBeginsOnTheServer()
    {
        Game.Start();
        Run.instance = new GameObject("Run").AddComponent<Run>();
        Run.instance.availableTier2DropList.Add(PickupCatalog.FindPickupIndex(feather.itemIndex));
        var master = new GameObject("Master").AddComponent<CharacterMaster>();
        var inventory = master.gameObject.AddComponent<Inventory>();
        // The tiers make CloverVoid a void item and Feather an uncommon, and the Tier2 drop list
        // holds only Feather, so both hooves must become feathers.
        DLC1Content.Items.CloverVoid.tier = ItemTier.VoidTier3;
        feather.tier = ItemTier.Tier2;
        inventory.GiveItemPermanent(DLC1Content.Items.CloverVoid);
        inventory.GiveItemPermanent(hoof, 2);
        // The stage is created while the server listens, and the frame runs before Shutdown in
        // finally, so the upgrade happens on the server.
        Assert.True(NetworkServer.Listen(0));
        new GameObject("Stage").AddComponent<Stage>();
        try { GameHost.NextFrame(); }
        finally { NetworkServer.Shutdown(); Object.Destroy(master.gameObject); Run.instance = null; }
        Assert.Equal(0, inventory.GetItemCountPermanent(hoof));
        Assert.Equal(2, inventory.GetItemCountPermanent(feather));
    }

    [Fact]
    public void TranscendenceReplenishTimeAddsSecondsAndKeepsTheMinimum()
    {
        // A rate of 0.5 is 2 seconds; adding 1 gives 3, so 1/3. Adding −5 would drop below zero,
        // so the 0.05-second minimum gives 20. A zero rate stays zero.
        Assert.Equal(1f / 3f, Transcendence.ReplenishRate(.5f, 1f, .05f), 5);
        Assert.Equal(20f, Transcendence.ReplenishRate(.5f, -5f, .05f), 3);
        Assert.Equal(0f, Transcendence.ReplenishRate(0f, 1f, .05f));
    }

    // Downside text takes the health colour; the styles around it are kept, flattened to the innermost.
    [Fact]
    public void LunarDownsideHighlightKeepsSurroundingStyles()
    {
        // The match inside the nested cStack span becomes a cIsHealth span, and the text around it
        // keeps cIsDamage in separate flat spans. With no match the input comes back unchanged.
        Assert.Equal("<style=cIsDamage>Hit </style><style=cIsHealth>lose 5%</style><style=cIsDamage> more</style>",
            LunarDescriptionColours.Highlight("<style=cIsDamage>Hit <style=cStack>lose 5%</style> more</style>", @"lose \d+%"));
        Assert.Equal("no match <style=cIsUtility>here</style>", LunarDescriptionColours.Highlight("no match <style=cIsUtility>here</style>", "absent"));
    }

    // The lunar load runs through every lunar item and equipment in the catalog, Corpsebloom included.
    [Fact]
    public void LunarLoadConfiguresCorpsebloomAndTheLunarEquipment()
    {
        Game.Start();
        var items = System.IO.File.ReadAllText(Game.SettingsPath("Items"));
        Assert.Contains("[Items - Lunar - ITEM_REPEATHEAL_NAME]", items);
        // Each lunar equipment needs its own section in the items settings file.
        foreach (var name in new[] { "BURNNEARBY", "CRIPPLEWARD", "METEOR", "SPAWNALTAR", "TONIC" })
            Assert.Contains("[Items - Lunar - Equipment - EQUIPMENT_" + name + "_NAME]", items);
    }

    // Sanguine Chalice adds its bleed chance above the vanilla 10 on each stat recalculation of a holder.
    [Fact]
    public void SanguineChaliceAddsTheConfiguredBleedChanceToAHolder()
    {
        Game.Start();
        var holder = new GameObject("Holder");
        var body = holder.AddComponent<CharacterBody>();
        holder.AddComponent<Inventory>().GiveItemPermanent(ItemCatalog.FindItemIndex("SanguineChalice"), 1);
        Game.With(Game.Setting<float>(Chalice, "Bleed Chance (%)"), 25f, () =>
        {
            // Two recalculations in a row must still give 25 − 10 = 15, so the bonus is set, not
            // added again on each call.
            body.RecalculateStats();
            body.RecalculateStats();
            Assert.Equal(15f, body.bleedChance);
        });
        Object.Destroy(holder);
    }

    // Focused Convergence's prefixes on a charging zone's controller, reached by the zone's radius and rate:
    // they read its count and leave a zone without stacks alone.
    [Fact]
    public void FocusedConvergenceLeavesAZoneWithoutStacksUnchanged()
    {
        Game.Start();
        var zone = new GameObject("HoldoutZone");
        // The object is inactive while the controller is added, so Unity runs its Awake only on
        // SetActive(true), after the fields are in place.
        zone.SetActive(false);
        var holdout = zone.AddComponent<HoldoutZoneController>();
        holdout.applyFocusConvergence = true;
        holdout.baseRadius = 40;
        holdout.baseChargeDuration = 60;
        zone.SetActive(true);
        holdout.DoUpdate(0.1f);
        // With no stacks the radius stays 40 and the rate is 1/60, from the 60-second duration.
        Assert.Equal(40f, holdout.currentRadius);
        Assert.Equal(1f / 60f, holdout.currentChargeRateServer, 5);
        Object.Destroy(zone);
    }
}
