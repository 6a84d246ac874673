using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RoR2;
using RoR2.Orbs;
using Tweaks.Items.Lunar;
using UnityEngine;
using Xunit;

// Items III: src/Items/Lunar, Void, Hallowed and Meal.
public class ItemsLunarVoidHallowedMealTests
{
    static ItemDef transcendence, polylute;
    const string Chalice = "Items - Hallowed - ITEM_SANGUINECHALICE_NAME";

    // The game's catalog holds its items before it loads; these two are the ones tried here (the
    // stand-in catalogs start with the blank lunar and Hallowed placeholders). Two items' changes
    // are switched on in the settings before the start.
    [ModuleInitializer]
    internal static void Content()
    {
        System.IO.Directory.CreateDirectory(Game.Folder);
        System.IO.File.AppendAllText(Game.SettingsPath("Items"),
            "[Items - Lunar - ITEM_FOCUSCONVERGENCE_NAME]\nEnabled = true\n\n[" + Chalice + "]\nEnabled = true\n\n");
        RoR2Content.Items.ShieldOnly = transcendence = Def("ShieldOnly");
        polylute = Def("ChainLightningVoid");
        ItemCatalog.SetItemDefs(ItemCatalog.allItemDefs.Append(transcendence).Append(polylute).ToArray());
    }

    static ItemDef Def(string name)
    {
        var def = ScriptableObject.CreateInstance<ItemDef>();
        def.name = name;
        def.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
        def.pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP";
        return def;
    }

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
        int Strikes(bool chain)
        {
            var orb = new VoidLightningOrb { attacker = attacker, totalStrikes = 7 };
            if (chain) orb.procChainMask.AddProc(ProcType.ChainLightning);
            orb.Begin();
            return orb.totalStrikes;
        }
        Assert.Equal(6, Strikes(true));
        Assert.Equal(7, Strikes(false));
        var first = Game.Setting<float>("Items - Void - Polylute", "Strikes");
        var extra = Game.Setting<float>("Items - Void - Polylute", "Strikes Per Stack");
        first.Value = 0.2f;
        extra.Value = 0.1f;
        try { Assert.Equal(1, Strikes(true)); }
        finally { first.Value = extra.Value = 3; Object.Destroy(attacker); }
    }

    [Fact]
    public void TranscendenceReplenishTimeAddsSecondsAndKeepsTheMinimum()
    {
        Assert.Equal(1f / 3f, Transcendence.ReplenishRate(.5f, 1f, .05f), 5);
        Assert.Equal(20f, Transcendence.ReplenishRate(.5f, -5f, .05f), 3);
        Assert.Equal(0f, Transcendence.ReplenishRate(0f, 1f, .05f));
    }

    // Downside text takes the health colour; the styles around it are kept, flattened to the innermost.
    [Fact]
    public void LunarDownsideHighlightKeepsSurroundingStyles()
    {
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
            body.RecalculateStats();
            body.RecalculateStats();
            Assert.Equal(15f, body.bleedChance);
        });
        Object.Destroy(holder);
    }

    // Focused Convergence's prefixes on a kill zone's controller read its count and leave an empty zone alone.
    [Fact]
    public void FocusedConvergenceLeavesAKillZoneWithoutStacksUnchanged()
    {
        Game.Start();
        var zone = new GameObject("KillZone");
        zone.AddComponent<KillZoneController>();
        var controller = zone.AddComponent(typeof(KillZoneController).GetNestedType("FocusConvergenceController", BindingFlags.NonPublic));
        object[] value = { 40f };
        controller.GetType().GetMethod("ApplyRadius", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, value);
        controller.GetType().GetMethod("ApplyRate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, value);
        Assert.Equal(40f, value[0]);
        Object.Destroy(zone);
    }
}
