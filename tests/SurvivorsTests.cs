/*
 * Checks the survivor tweaks: their settings sections and files, the skill descriptions built from
 * them, the values pushed into skill definitions and entity-state statics, and the helpers that
 * parse stock and reload texts and format damage. DoubleTapDef loads Commando's body prefab and
 * takes the first variant of its first GenericSkill, and tests read Game.With changes back from
 * it. Drifter's private description builder is reached by reflection with a Profile built by hand.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Config;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using RoR2.Skills;
using Tweaks.Survivors;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// The survivor changes, their settings files, descriptions and hooks.
public class SurvivorsTests
{
    const string DoubleTap = "Survivors - 01 Commando - 01 Primary - Double Tap";

    /// <summary>
    /// WaitForCompletion makes the Addressables load synchronous.
    /// </summary>
    static SkillDef DoubleTapDef => Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion()
        .GetComponent<GenericSkill>().skillFamily.variants[0].skillDef;

    [Fact]
    public void CommandoSettingsDescriptionAndDamageFollowTheConfig()
    {
        Game.Start();
        Assert.True(Game.Logged("Initialized tweak: Commando"));
        Assert.Contains("[" + DoubleTap + "]", File.ReadAllText(Game.SettingsPath("Survivors")));
        Assert.Contains("[Survivor-Stats - 01 Commando]", File.ReadAllText(Game.SettingsPath("Survivor-Stats")));
        Assert.True(ConfigManager.SurvivorStatsFile.ContainsKey(new ConfigDefinition("Survivor-Stats - 01 Commando", "Health Per Level")));
        var other = new GameObject("OtherBody").AddComponent<CharacterBody>();
        other.baseMaxHealth = 42;
        Game.With(Game.Setting<float>(DoubleTap, "Damage (%)"), 150f, () =>
        {
            // Commando's stats go to Commando's bodies only (compared by body index).
            Assert.Equal(42f, other.baseMaxHealth);
            Assert.Equal("Shoot for <style=cIsDamage>150% damage</style>.", Language.GetString(DoubleTapDef.skillDescriptionToken));
            new FirePistol2().OnEnter();
            // The same 150% shows up in the text and, after OnEnter, as the static coefficient
            // 1.5.
            Assert.Equal(1.5f, FirePistol2.damageCoefficient);
        });
    }

    [Fact]
    public void StockSettingsAndAgileReachTheSkillDefinition()
    {
        Game.Start();
        var def = DoubleTapDef;
        Game.With(Game.Setting<int>(DoubleTap, "Base Stocks"), 4, () => Game.With(Game.Setting<string>(DoubleTap, "Stocks Consumed On Use"), "All", () =>
            Game.With(Game.Setting<bool>(DoubleTap, "Agile"), true, () =>
            {
                // 4 base stocks and "All" make all three counts 4. Agile stops the sprint cancel,
                // adds its keyword and prefixes the text.
                Assert.Equal((4, 4, 4), (def.baseMaxStock, def.stockToConsume, def.requiredStock));
                Assert.False(def.cancelSprintingOnActivation);
                Assert.Contains("KEYWORD_AGILE", def.keywordTokens);
                Assert.StartsWith("<style=cIsUtility>Agile.</style> Shoot", Language.GetString(def.skillDescriptionToken));
            })));
        // Once the Game.With calls return, the defaults of 1, 1 and 1 are back and the keyword is
        // gone.
        Assert.Equal((1, 1, 1), (def.baseMaxStock, def.stockToConsume, def.requiredStock));
        Assert.DoesNotContain("KEYWORD_AGILE", def.keywordTokens);

        // Drifter's Cleanup (skill 1) cancels sprinting, so its text leaves Agile out even with Agile on. Its
        // settings stay in a file of their own: entries bound through ConfigManager would change the synced key set.
        var cleanup = ScriptableObject.CreateInstance<SkillDef>();
        cleanup.activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Drifter.AimMagicBag));
        var skill = new SurvivorSettings.Skill("Survivors - 18 Drifter - Cleanup", cleanup, cleanup.activationState.stateType, null);
        var file = new ConfigFile(Path.Combine(Game.NewFolder(), "drifter.cfg"), false);
        // The private agile field gets an entry from this file that is turned on, to show the text
        // still leaves Agile out.
        typeof(SurvivorSettings.Skill).GetField("agile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(skill, file.Bind(skill.Section, "Agile", true, ""));
        var profile = Activator.CreateInstance(typeof(Drifter).GetNestedType("Profile", BindingFlags.NonPublic));
        profile.GetType().GetField("Index").SetValue(profile, 1);
        profile.GetType().GetField("Skill").SetValue(profile, skill);
        ((System.Collections.Generic.Dictionary<string, ConfigEntry<int>>)profile.GetType().GetField("Ints").GetValue(profile))["Number Of Debris"] = file.Bind(skill.Section, "Number Of Debris", 4, "");
        Assert.DoesNotContain("Agile.", (string)typeof(Drifter).GetMethod("Description", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { profile }));
    }

    [Fact]
    public void StockAndReloadTextsBecomeClampedCounts()
    {
        // "all" and 5 both give the maximum 3, and −2 gives 0. An empty text falls back to 5,
        // which is then clamped to 3.
        Assert.Equal(new[] { 3, 3, 0, 3, 2 }, new[] { SurvivorSettings.Stock("all", 3, 1), SurvivorSettings.Stock("5", 3, 1),
            SurvivorSettings.Stock("-2", 3, 1), SurvivorSettings.Stock("", 3, 5), SurvivorSettings.Stock("2", 3, 1) });
        // null gives the fallback 2, 50% of 3 gives 1, 150% gives 3, and −10% gives 0. " 2 " is
        // trimmed, and the unparsable "x" returns the fallback 7 even though it is above 3.
        Assert.Equal(new[] { 2, 1, 3, 0, 2, 7 }, new[] { SurvivorSettings.Reload(null, 3, 2), SurvivorSettings.Reload("50%", 3),
            SurvivorSettings.Reload("150%", 3), SurvivorSettings.Reload("-10%", 3), SurvivorSettings.Reload(" 2 ", 3), SurvivorSettings.Reload("x", 3, 7) });
    }

    [Fact]
    public void DamageTextShowsTicksOrDamagePerSecond()
    {
        Game.Start();
        Assert.Equal("<style=cIsDamage>50% damage</style>", SurvivorSettings.DamageText(50f, .25f, false));
        Game.With(SurvivorSettings.TickDescriptions, true, () => Assert.Equal("<style=cIsDamage>50% damage</style> every <style=cIsUtility>0.25 seconds</style>", SurvivorSettings.DamageText(50f, .25f)));
        // 50% every 0.25 s is 50 ÷ 0.25 = 200% per second.
        Game.With(SurvivorSettings.TickDescriptions, false, () => Assert.Equal("<style=cIsDamage>200% damage per second</style>", SurvivorSettings.DamageText(50f, .25f)));
    }

    [Fact]
    public void PierceCompoundsAndCookingSparesHalfASecond()
    {
        // 20% over 2 pierces compounds to 1.2 × 1.2 = 1.44.
        Assert.Equal(1.44f, SurvivorSettings.PierceMultiplier(20f, 2), 4);
        // Against 3, the value 0.3 gives 3, 1.5 gives 2, and 4, past the end, gives 0.
        Assert.Equal(new[] { 3f, 2f, 0f }, new[] { SurvivorSettings.CookRemaining(.3f, 3f), SurvivorSettings.CookRemaining(1.5f, 3f), SurvivorSettings.CookRemaining(4f, 3f) });
    }

    [Fact]
    public void SurvivorSectionsGetSlotPrefixes()
    {
        // The slot prefix goes in after the survivor. Names already sorted, bare survivor
        // sections, general sections and other groups stay as given.
        Assert.Equal(DoubleTap, SurvivorConfigSections.Sorted("Survivors - 01 Commando - Double Tap"));
        Assert.Equal("Survivors - 20 Acolyte - 04 Special - Sacrifice - Dark Summons - Banish", SurvivorConfigSections.Sorted("Survivors - 20 Acolyte - Banish"));
        Assert.Equal("Survivors - 03 Bandit - 00 General and Passive - Backstab", SurvivorConfigSections.Sorted("Survivors - 03 Bandit - Backstab"));
        foreach (var same in new[] { DoubleTap, "Survivors - 03 Bandit", "Survivors - 00 General - Ticks", "Items - Double Tap" })
            Assert.Equal(same, SurvivorConfigSections.Sorted(same));
    }

    [Fact]
    public void MigrationMovesOldSectionsWithoutOverwritingNewValues()
    {
        var path = Path.Combine(Game.NewFolder(), "migrate.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The old section holds Cooldown 3 and Agile false, while the new section already has
        // Agile true.
        File.WriteAllText(path, "[Survivors - 01 Commando - Double Tap]\nCooldown = 3\nAgile = false\n\n[" + DoubleTap + "]\nAgile = true\n");
        var file = new ConfigFile(path, false);
        // Migrate returns true when it moved something. Cooldown moves over, the new Agile true
        // wins, and a second run finds nothing to move.
        Assert.True(SurvivorConfigSections.Migrate(file));
        Assert.Equal(3f, file.Bind(DoubleTap, "Cooldown", 1f, "").Value);
        Assert.True(file.Bind(DoubleTap, "Agile", false, "").Value);
        Assert.False(SurvivorConfigSections.Migrate(file));
    }
}
