/*
 * Checks the common and uncommon item tweaks by building a player body with watches, feeding it
 * damage reports through GlobalEventManager, and reading its recalculated damage, item counts and
 * description text. Settings are changed through Game.Setting or Game.With and put back to their
 * defaults afterwards, since they outlive each test.
 */
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
using Xunit;

// Items I: src/Items/Common and src/Items/Uncommon.
public class ItemsCommonUncommonTests
{
    const string Watch = "Items - 01 Common - Delicate Watch", Broken = Watch + " (Broken)", Rework = Watch + " (Wear-Down Rework)", Guillotine = "Items - 02 Uncommon - Old Guillotine";

    // A player (base damage 10, health 100) holding the game's watches.
    static CharacterBody Body(int watches)
    {
        var master = new GameObject("Master").AddComponent<CharacterMaster>();
        master.gameObject.AddComponent<Inventory>().GiveItemPermanent(DLC1Content.Items.FragileDamageBonus, watches);
        var body = new GameObject("Body").AddComponent<CharacterBody>();
        body.bodyIndex = (BodyIndex)9000;
        body.masterObject = master.gameObject;
        body.gameObject.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        body.gameObject.AddComponent<HealthComponent>().health = 100;
        body.baseDamage = 10;
        body.baseMaxHealth = 100;
        // Recalculating here makes damage already include the watches when the body is returned.
        body.RecalculateStats();
        return body;
    }

    /// <summary>
    /// Reports damage against the body's own health component and recalculates, so a watch that
    /// breaks or wears shows in damage at once.
    /// </summary>
    static void Hit(CharacterBody body, float damage)
    {
        GlobalEventManager.ServerDamageDealt(new DamageReport(new DamageInfo { damage = damage }, body.healthComponent, damage, body.healthComponent.combinedHealth));
        body.RecalculateStats();
    }

    static int Count(CharacterBody body, ItemDef def) => body.inventory.GetItemCountPermanent(def);

    [Fact]
    public void DelicateWatchRaisesDamageAsSetAndBreaksAtLowHealth()
    {
        Game.Start();
        Assert.True(Game.Logged("Initialized tweak: DelicateWatch"));
        Assert.Contains("[" + Broken + "]", System.IO.File.ReadAllText(Game.SettingsPath("Items")));
        var body = Body(2);
        // Defaults give 15% per watch, 10 × 1.30 = 13. A 25% first stack with 15% for the second
        // gives 10 × 1.40 = 14.
        Assert.Equal(13f, body.damage, 3);
        var damage = Game.Setting<float>(Watch, "Damage (%)");
        damage.Value = 25;
        try { body.RecalculateStats(); Assert.Equal(14f, body.damage, 3); }
        finally { damage.Value = 15; }
        // At 100 health a 5-point hit breaks nothing. At 25 health both watches become consumed
        // ones, whose 2.5% each gives 10 × 1.05 = 10.5.
        Hit(body, 5);
        Assert.Equal(2, Count(body, DLC1Content.Items.FragileDamageBonus));
        body.healthComponent.health = 25;
        Hit(body, 5);
        Assert.Equal(0, Count(body, DLC1Content.Items.FragileDamageBonus));
        Assert.Equal(2, Count(body, DLC1Content.Items.FragileDamageBonusConsumed));
        Assert.Equal(10.5f, body.damage, 3);
    }

    [Fact]
    public void DescriptionsReadTheSettingsThroughTheLanguageLookup()
    {
        Game.Start();
        const string token = "ITEM_FRAGILEDAMAGEBONUSCONSUMED_DESC";
        // The default text shows 2.5% plus 2.5% per stack; with 0 per stack, the stack part is
        // left out of the text.
        Assert.StartsWith("Gain <style=cIsDamage>2.5%</style> <style=cStack>(+2.5% per stack)</style>", Language.GetString(token));
        var first = Game.Setting<float>(Broken, "Damage (%)");
        var extra = Game.Setting<float>(Broken, "Damage Per Stack (%)");
        first.Value = 4;
        extra.Value = 0;
        try { Assert.StartsWith("Gain <style=cIsDamage>4%</style> <style=cIsDamage>damage</style>.", Language.currentLanguage.GetLocalizedStringByToken(token)); }
        finally { first.Value = extra.Value = 2.5f; }
        // Infusion is found by its internal name, so its own text answers the game's token.
        const string infusion = "Kills permanently increase <style=cIsHealth>health</style> by <style=cIsHealth>";
        Assert.StartsWith(infusion + "1</style>", Language.GetString("ITEM_INFUSION_DESC"));
        Game.With(Game.Setting<float>("Items - 02 Uncommon - Infusion", "Health Per Award"), 3f, () => Assert.StartsWith(infusion + "3</style>", Language.GetString("ITEM_INFUSION_DESC")));
    }

    [Fact]
    public void WearDownReworkLowersTheBonusThenBreaksOneWatchAtATime()
    {
        Game.Start();
        var enabled = Game.Setting<bool>(Rework, "Enabled");
        Assert.False(enabled.Value);
        enabled.Value = true;
        try
        {
            var body = Body(2);
            // With the rework enabled, two watches give 40%, so 10 × 1.4 = 14.
            Assert.Equal(14f, body.damage, 3);
            // Two watches break after 100% + 50% of maximum health; 75% taken halves the bonus.
            Hit(body, 75);
            Assert.Equal(12f, body.damage, 3);
            // 165% breaks one; the 15% left over wears the last watch (threshold 100%).
            Hit(body, 90);
            Assert.Equal(1, Count(body, DLC1Content.Items.FragileDamageBonus));
            Assert.Equal(1, Count(body, DLC1Content.Items.FragileDamageBonusConsumed));
            // The remaining watch keeps 85% of its 20% share, 17%, and the broken one adds 2.5%.
            Assert.Equal(10f * 1.17f * 1.025f, body.damage, 3);
        }
        finally { enabled.Value = false; }
    }

    // Old Guillotine's execute threshold goes through the game's amplification-to-reduction conversion: 3 x 13% executes below 28.1%.
    [Fact]
    public void OldGuillotineExecutesElitesBelowTheConvertedThreshold()
    {
        Game.Start();
        Game.With(Game.Setting<bool>(Guillotine, "Rework"), false, () =>
        {
            var body = new GameObject("Body").AddComponent<CharacterBody>();
            body.gameObject.AddComponent<Inventory>().GiveItemPermanent(RoR2Content.Items.ExecuteLowHealthElite, 3);
            body.RecalculateStats();
            // Three stacks convert to 1 − 100/139 = 0.2806. The text's single stack of 13% becomes
            // 1 − 100/113 = 11.5%, and a 25% setting becomes 1 − 100/125 = 20%.
            Assert.Equal(1f - 100f / 139f, body.executeEliteHealthFraction, 4);
            Assert.StartsWith("Instantly kill <style=cIsDamage>elite monsters</style> below <style=cIsHealth>11.5% health</style>.", Language.GetString("MELREVEX_EXECUTELOWHEALTHELITE_DESC"));
            Game.With(Game.Setting<float>(Guillotine, "Elite Execute Threshold (%)"), 25f, () => Assert.StartsWith("Instantly kill <style=cIsDamage>elite monsters</style> below <style=cIsHealth>20% health</style>.", Language.GetString("MELREVEX_EXECUTELOWHEALTHELITE_DESC")));
        });
    }

    [Fact]
    public void UncommonChanceRollAndCooldownRules()
    {
        // A second argument of 2 reaches the top of 100. ExtraRewardRolls drops from 3 to 1 when
        // its first flag is false. StackCooldown gives 25 for (100, 50, 3) and stops at 0 rather
        // than going negative for (100, 150, 2).
        Assert.Equal(55f, UncommonCalculations.StealthChance(10, .25f, .5f), 3);
        Assert.Equal(100f, UncommonCalculations.StealthChance(10, 2, .5f), 3);
        Assert.Equal(3f, UncommonCalculations.InfusionRequirement(1, 250, 100, 1), 3);
        Assert.Equal(3, UncommonCalculations.ExtraRewardRolls(250, true, true));
        Assert.Equal(1, UncommonCalculations.ExtraRewardRolls(250, false, true));
        Assert.Equal(25f, UncommonCalculations.StackCooldown(100, 50, 3), 3);
        Assert.Equal(0f, UncommonCalculations.StackCooldown(100, 150, 2), 3);
    }
}
