/*
 * Checks the LookingGlass integration and a debug tool. Item stat lines are tested by placing a
 * LookingGlass ItemStatsDef in ItemDefinitions.allItemDefinitions at an item's index and
 * formatting it. That shows the plugin's text while the item's tweak is enabled and LookingGlass's
 * own line otherwise. Skill tooltips, the stat text helpers and the F8 coordinate overlay are
 * checked through ProcCoefficientData, LookingGlassStatRegistry and the game log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Config;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using RoR2.Skills;
using Tweaks.DebugStuff;
using Tweaks.ModCompatibility;
using UnityEngine;
using Xunit;

// Mod compatibility (LookingGlass) and debug tools.
public class ModCompatibilityTests
{
    [Fact]
    public void LookingGlassItemStatsComeFromThePluginsFormatterWhileTheItemIsConfigured()
    {
        Game.Start();
        Assert.True(Game.Logged("LookingGlass compatibility: installed generic registered-item stat formatter."));
        const string steak = "Items - 01 Common - Bison Steak";
        // LookingGlass's own definition for Bison Steak: 25 health per stack.
        var native = new ItemStatsDef { calculateValues = (_, count) => new List<float> { 25f * count } };
        native.descriptions.Add("Health: ");
        native.measurementUnits.Add("");
        ItemDefinitions.allItemDefinitions[(int)RoR2Content.Items.FlatHealth.itemIndex] = native;
        // Formats 3 stacks: the native line is 25 × 3 = 75, and with the tweak on it is 40 + 2 ×
        // 10 = 60.
        string Formatted() { var text = "Bison Steak"; ItemStats.GetItemStatsFormatted(native, 3, ref text, null); return text; }
        Assert.Equal("Bison Steak\nHealth: 75", Formatted());
        Game.With(Game.Setting<bool>(steak, "Enabled"), true, () =>
            Game.With(Game.Setting<float>(steak, "Maximum Health"), 40f, () =>
                Game.With(Game.Setting<float>(steak, "Maximum Health Per Stack"), 10f, () =>
                    Assert.Equal("Bison Steak\nMaximum Health: <color=#E5C962>60</color>", Formatted()))));
    }

    [Fact]
    public void EclipseLiteAndElusiveAntlersShowTheirSettingsInLookingGlassAndTheirDescriptions()
    {
        Game.Start();
        const string eclipse = "Items - 01 Common - Eclipse Lite", antlers = "Items - 01 Common - Elusive Antlers";
        string Formatted(string item)
        {
            // Each call replaces the item's entry with a fresh definition that only reports the
            // stack count, so any other text comes from the plugin.
            var native = new ItemStatsDef { calculateValues = (_, count) => new List<float> { count } };
            native.descriptions.Add("Stacks: ");
            native.measurementUnits.Add("");
            ItemDefinitions.allItemDefinitions[(int)ItemCatalog.FindItemIndex(item)] = native;
            var text = "";
            ItemStats.GetItemStatsFormatted(native, 3, ref text, null);
            return text;
        }
        Assert.StartsWith("Whenever a skill <style=cIsUtility>recharges</style>, gain a <style=cIsHealing>temporary barrier</style> for <style=cIsHealing>1%</style> <style=cStack>(+1% per stack)</style>",
            Language.GetString("ITEM_BARRIERONCOOLDOWN_DESC"));
        Game.With(Game.Setting<float>(eclipse, "Barrier Per Cooldown Second (%)"), 2f, () =>
            Game.With(Game.Setting<float>(eclipse, "Barrier Per Cooldown Second Per Stack (%)"), .5f, () =>
            {
                // At 3 stacks: 2 + 2 × 0.5 = 3% barrier.
                Assert.Equal("\nBarrier Per Cooldown Second: <color=#A5EE77>3%</color>", Formatted("BarrierOnCooldown"));
                Assert.Contains("<style=cIsHealing>2%</style> <style=cStack>(+0.5% per stack)</style>", Language.GetString("ITEM_BARRIERONCOOLDOWN_DESC"));
            }));
        Game.With(Game.Setting<int>(antlers, "Maximum Buffs"), 4, () =>
            Game.With(Game.Setting<int>(antlers, "Maximum Buffs Per Stack"), 2, () =>
            {
                // At 3 stacks: 4 + 2 × 2 = 8 buffs.
                Assert.Equal("\nMaximum Buffs: <color=#E5C962>8</color>", Formatted("SpeedBoostPickup"));
                Assert.Contains("up to <style=cIsUtility>4</style> <style=cStack>(+2 per stack)</style> buffs", Language.GetString("ITEM_SPEEDBOOSTPICKUP_DESC"));
            }));
        // Switched off, LookingGlass's own line is back.
        Game.With(Game.Setting<bool>(antlers, "Enabled"), false, () => Assert.Equal("\nStacks: 3", Formatted("SpeedBoostPickup")));
    }

    [Fact]
    public void LookingGlassSkillTooltipsUseRegisteredProcAndExtraThroughTheVanillaAlias()
    {
        Game.Start();
        var skill = ScriptableObject.CreateInstance<SkillDef>();
        skill.skillNameToken = "MODCOMPAT_TEST_SKILL_NAME";
        ProcCoefficientData.extraInfo["MODCOMPAT_VANILLA_NAME"] = "\nRange: 20m";
        // The last argument names the vanilla skill whose extra info comes first, so the result
        // joins its Range line with the registered Blast Radius line.
        LookingGlassSkillStats.Register(skill, () => "\nBlast Radius: 6m", () => 0.7f, "MODCOMPAT_VANILLA_NAME");
        Assert.True(ProcCoefficientData.hasProcCoefficient("MODCOMPAT_TEST_SKILL_NAME"));
        Assert.Equal(0.7f, ProcCoefficientData.GetProcCoefficient("MODCOMPAT_TEST_SKILL_NAME"));
        Assert.Equal("\nRange: 20m\nBlast Radius: 6m", ProcCoefficientData.GetExtraInfo("MODCOMPAT_TEST_SKILL_NAME"));
        Assert.False(ProcCoefficientData.hasProcCoefficient("MODCOMPAT_UNREGISTERED_NAME"));
    }

    [Fact]
    public void StatTextKeepsItsLabelsAndOnlyRewritesTheNumbers()
    {
        // An existing label keeps its sign and unit; style tags between label and number stay.
        Assert.Equal("Damage: <style=cIsDamage>+<color=#fff>30</color>%</style>",
            LookingGlassStatRegistry.AddValue("Damage: <style=cIsDamage>+25%</style>", "Damage", 30f, "%", "#fff"));
        // A new label goes on its own line with sign and suffix inside the colour.
        Assert.Equal("Shield: 5\nRadius: <color=#fff>+12.5m</color>", LookingGlassStatRegistry.AddValue("Shield: 5", "Radius", 12.5f, "m", "#fff", "+"));
        // The value is rounded to two decimals, 1.234 to 1.23, and the trailing newline is reused
        // rather than doubled.
        Assert.Equal("A\nRadius: <color=#fff>1.23</color>", LookingGlassStatRegistry.AddValue("A\n", "Radius", 1.234f, "", "#fff"));
        // Every match is replaced, whatever the case of the label.
        Assert.Equal("crit: <color=#c>7</color> / Crit: -<color=#c>7</color>", LookingGlassStatRegistry.ReplaceValue("crit: 1.5 / Crit: -2", "Crit:", 7f, "#c"));
    }

    [Fact]
    public void PlayerCoordinatesAnswerTheirKeyOnlyWithDebugOptionsOn()
    {
        Game.Start();
        var body = new GameObject("Coordinates Body").AddComponent<CharacterBody>();
        body.transform.position = new Vector3(1.26f, 0f, -3f);
        // The private static localUsersList is read by reflection so a LocalUser with a cached
        // body can be added; the finally block clears the whole list.
        var users = (List<LocalUser>)typeof(LocalUserManager).GetField("localUsersList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        users.Add(new LocalUser { cachedBody = body });
        // A frame with the key pressed: Unity sends Update to the tool's overlay.
        int Frame()
        {
            // Only lines logged after this count are checked, and F8 is held down for just that
            // one frame.
            var before = GameHost.Log.Count;
            Input.keysDown.Add(KeyCode.F8);
            GameHost.NextFrame();
            Input.keysDown.Clear();
            // 1.26 with one decimal place prints as 1.3, so the line matches only under the
            // one-place setting.
            return GameHost.Log.Skip(before).Count(line => line.Contains("[Player Coordinates]") && line.Contains("Position: 1.3, 0.0, -3.0"));
        }
        try
        {
            // With debug options off the key gives no line; with them on, one frame gives exactly
            // one.
            Assert.Equal(0, Frame());
            Game.With(Game.Setting<bool>("00 General", "Use Debug Options"), true, () =>
                Game.With(Game.Setting<int>("Debug - Player Coordinates", "Decimal Places"), 1, () => Assert.Equal(1, Frame())));
        }
        finally { users.Clear(); }
    }
}
