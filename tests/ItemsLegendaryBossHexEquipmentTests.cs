/*
 * Tests that start the plug-in once through Game.Start and then check what its hooks do in play:
 * Laser Scope's stat changes, item and equipment descriptions rebuilt from the settings, the
 * Back-up's summoned drones, and the Hex diminishing formula. Every test that changes a setting
 * puts back its default in a finally block, because all tests share the one started game and the
 * later asserts expect those defaults.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using Tweaks.Items.Hex;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// Items II: src/Items/Legendary, Boss, Hex, Equipment and the legendary modules at src's root.
public class ItemsLegendaryBossHexEquipmentTests
{
    /// <summary>
    /// These are the section names in the Items settings file; Game.Setting finds entries by
    /// section and key, and its assert fails with the key when one is missing.
    /// </summary>
    const string Scope = "Items - 03 Legendary - Laser Scope", Core = "Items - 03 Legendary - Orphaned Core", Elephant = "Items - Equipment - Jade Elephant";
    static ItemDef orphanedCore => DLC3Content.Items.PhysicsProjectile;
    static EquipmentDef jadeElephant => RoR2Content.Equipment.GainArmor;

    // A 500-health body with Laser Scopes (the game's loaded def) and two Titanic Knurls beside other items.
    static CharacterBody Scoped(int stacks)
    {
        var body = new GameObject("Body").AddComponent<CharacterBody>();
        var inventory = body.gameObject.AddComponent<Inventory>();
        // With zero stacks the body carries no Laser Scope, which gives the baseline that the crit
        // check compares against.
        inventory.GiveItemPermanent(DLC1Content.Items.CritDamage, stacks);
        foreach (var other in new[] { RoR2Content.Items.Crowbar, RoR2Content.Items.BoostHp, DLC1Content.Items.OutOfCombatArmor }) inventory.GiveItemPermanent(other);
        inventory.GiveItemPermanent(RoR2Content.Items.Knurl, 2);
        // A base crit of 1% keeps the item's share visible: 1 plus the item's 10% is the 11
        // expected below.
        body.baseCrit = 1;
        body.baseMaxHealth = 500;
        // The stats read by the tests exist only after this call, because RecalculateStats is
        // where the hook and the transpilers run.
        body.RecalculateStats();
        return body;
    }

    // Laser Scope's On.RoR2.CharacterBody.RecalculateStats hook: crit chance and crit damage by stacks, as set;
    // its orig runs RecalculateStats with the other modules' transpilers (Titanic Knurl's health).
    [Fact]
    public void RecalculateStatsRunsLaserScopesHookAndTheTranspilers()
    {
        Game.Start();
        Assert.True(Game.Logged("Initialized tweak: LaserScope"));
        Assert.Contains("[" + Scope + "]", System.IO.File.ReadAllText(Game.SettingsPath("Items")));
        var body = Scoped(3);
        // With default settings (0 extra chance per stack), three stacks give 1 + 10 = 11.
        Assert.Equal(11f, body.crit, 3);
        Assert.Equal(2f, body.critMultiplier, 3);
        // 10% and 10% per stack: 500 x 1.2.
        Assert.Equal(600f, body.maxHealth, 3);
        // Without stacks only the base 1% is left, so the hook adds nothing.
        Assert.Equal(1f, Scoped(0).crit, 3);
        var chance = Game.Setting<float>(Scope, "Crit Chance Per Stack");
        var damage = Game.Setting<float>(Scope, "Crit Damage Per Stack (%)");
        chance.Value = 5;
        damage.Value = 50;
        try
        {
            // The body is built again after the settings change, because the crit values come from
            // RecalculateStats.
            body = Scoped(3);
            // The first stack gives 10 and each further stack gives 5: 1 + 10 + 2 x 5 = 21.
            Assert.Equal(21f, body.crit, 3);
            // Configured 100% + 2 x 50% in place of vanilla's 3 x 100%, the same on every recalculation.
            Assert.Equal(1f, body.critMultiplier, 3);
            body.RecalculateStats();
            Assert.Equal(1f, body.critMultiplier, 3);
            // Titanic Knurl's health does not move when Laser Scope's settings change.
            Assert.Equal(600f, body.maxHealth, 3);
            Assert.StartsWith("Gain <style=cIsDamage>+10% critical strike chance</style> <style=cStack>(+5% per stack)</style>.", Language.GetString("ITEM_CRITDAMAGE_DESC"));
        }
        finally { chance.Value = 0; damage.Value = 100; }
    }

    [Fact]
    public void ItemAndEquipmentDescriptionsShowTheSettingsThroughTheLanguageLookup()
    {
        Game.Start();
        Assert.StartsWith("Gain a friendly <style=cIsUtility>Solus unit</style> that rams enemies for <style=cIsDamage>400%</style> <style=cStack>(+400% per stack)</style> damage.",
            Language.GetString(orphanedCore.descriptionToken));
        Assert.Equal("Gain <style=cIsHealing>500 armor</style> for <style=cIsUtility>5 seconds</style>.", Language.GetString(jadeElephant.descriptionToken));
        // Jade Elephant's default cooldown, read straight from its def.
        Assert.Equal(30f, jadeElephant.cooldown);
        // Alien Head, moved to the uncommon tier at the load: its def and its pickup alike.
        Assert.Equal(ItemTier.Tier2, RoR2Content.Items.AlienHead.tier);
        // The pickup catalog entry reports the same tier as the def, so both were changed.
        Assert.Equal(ItemTier.Tier2, PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(RoR2Content.Items.AlienHead.itemIndex)).itemTier);
        var damage = Game.Setting<float>(Core, "Damage (%)");
        var interval = Game.Setting<float>(Core, "Cleanse Interval");
        var armour = Game.Setting<float>(Elephant, "Armour");
        var cooldown = Game.Setting<float>(Elephant, "Cooldown");
        damage.Value = 250;
        interval.Value = 12;
        armour.Value = 800;
        cooldown.Value = 20;
        // The finally block restores the defaults 400, 30, 500 and 30 that the first asserts of
        // this test read.
        try
        {
            // This reads through the current language's own lookup, a second path besides
            // Language.GetString, and it also shows the new values.
            var core = Language.currentLanguage.GetLocalizedStringByToken("ITEM_PHYSICSPROJECTILE_DESC");
            Assert.Contains("rams enemies for <style=cIsDamage>250%</style>", core);
            Assert.Contains("every <style=cIsUtility>12 seconds</style> <style=cStack>(-10% time per stack)</style>.", core);
            Assert.Equal("Gain <style=cIsHealing>800 armor</style> for <style=cIsUtility>5 seconds</style>.", Language.GetString(jadeElephant.descriptionToken));
            Assert.Equal(20f, jadeElephant.cooldown);
        }
        finally { damage.Value = 400; interval.Value = 30; armour.Value = 500; cooldown.Value = 30; }
    }

    // The Back-up's hook on its Fire member, reached by using the equipment: drones as set, each with its lifetime.
    [Fact]
    public void TheBackUpCallsItsDronesWhenTheEquipmentIsUsed()
    {
        Game.Start();
        // The owner master holds the inventory that has the equipment; the body below points to it
        // through masterObject.
        var owner = new GameObject("Owner").AddComponent<CharacterMaster>();
        owner.gameObject.AddComponent<Inventory>().SetEquipmentIndex(RoR2Content.Equipment.DroneBackup.equipmentIndex);
        var body = new GameObject("Body").AddComponent<CharacterBody>();
        body.masterObject = owner.gameObject;
        var drones = new List<CharacterMaster>();
        // Summoned drones are collected from the global server-side summon event.
        System.Action<MasterSummon.MasterSummonReport> summoned = report => drones.Add(report.summonMasterInstance);
        MasterSummon.onServerMasterSummonGlobal += summoned;
        // The server is started on port 0 because the summons are reported through a server event;
        // it is shut down in finally.
        Assert.True(NetworkServer.Listen(0));
        try { body.gameObject.AddComponent<EquipmentSlot>().ExecuteAllIfReady(); }
        finally { NetworkServer.Shutdown(); MasterSummon.onServerMasterSummonGlobal -= summoned; }
        // Four drones are summoned with the default settings.
        Assert.Equal(4, drones.Count);
        // Each drone gets a suicide timer, and its lifetime falls between 25 and 28 seconds.
        Assert.All(drones, drone => Assert.InRange(drone.GetComponent<MasterSuicideOnTimer>().lifeTimer, 25f, 28f));
    }

    // Hex penalties stack as odds: always below 100%, none without stacks.
    [Fact]
    public void HexPenaltiesDiminish()
    {
        // A single stack gives the base percent unchanged.
        Assert.Equal(30f, HexMechanics.DiminishingPercent(30, 30, 1), 3);
        // The expected value fits the odds rule: 25% is odds of 1:3, two stacks give 2:3, and that
        // is 40%.
        Assert.Equal(40f, HexMechanics.DiminishingPercent(25, 25, 2), 3);
        // Zero stacks give no penalty, whatever the percents are.
        Assert.Equal(0f, HexMechanics.DiminishingPercent(25, 25, 0), 3);
        // Even inputs above 100 stay just below 100%.
        Assert.InRange(HexMechanics.DiminishingPercent(150, 100, 3), 99f, 99.999f);
    }
}
