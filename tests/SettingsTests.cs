using System.IO;
using Config;
using Xunit;

// Jobs 1 and 2: the start, the settings files, module switches, regeneration and migrations.
public class SettingsTests
{
    static string Guid => RaldaLio.VanillaTweaksPlugin.PluginGUID;

    static string Cfg(string folder, string module = null) => Path.Combine(folder, Guid + (module == null ? "" : "." + module) + ".cfg");

    static void Edit(string path, string from, string to)
    {
        var text = File.ReadAllText(path);
        Assert.Contains(from, text);
        File.WriteAllText(path, text.Replace(from, to));
    }

    [Fact]
    public void StartInitializesTweaksAndWritesEverySettingsFile()
    {
        Game.Start();
        Assert.True(Game.Logged(" non-artifact tweak(s)."));
        Assert.True(Game.Logged(" artifact module(s)."));
        foreach (var module in new[] { null, "Debug", "Survivor-Stats", "Items", "Stages", "Directors", "Enemies", "Interactables",
            "Bazaar", "Artifacts", "Others", "RemoteOperation", "ModCompatibility", "Survivors" })
            Assert.True(File.Exists(Game.SettingsPath(module)), module);
        Assert.StartsWith("# Item balance notes", File.ReadAllText(Game.SettingsPath("Items")));
    }

    // The minimum bound with a pair is for its first-stack value; the per-stack entry keeps its 0, so
    // a fresh host sends it as a default.
    [Fact]
    public void PerStackDefaultsOfZeroSurviveTheFirstStacksMinimum()
    {
        Game.Start();
        var items = File.ReadAllText(Game.SettingsPath("Items"));
        foreach (var (section, key) in new[] { ("Items - 03 Legendary - Symbiotic Scorpion", "Target Health Interval (%)"),
            ("Items - Hallowed - Corpse Lily", "Blight Duration"), ("Items - Void - Singularity Band", "Cooldown") })
        {
            var extra = Game.Setting<float>(section, key + " Per Stack");
            Assert.Equal(0f, extra.Value);
            Assert.Equal(extra.DefaultValue, extra.Value);
            Assert.Contains(key + " Per Stack = 0\n", items.Substring(items.IndexOf("[" + section + "]")));
            var first = Game.Setting<float>(section, key);
            Game.With(first, 0f, () => Assert.True(first.Value > 0f, key));
        }
    }

    [Fact]
    public void SectionsGoToTheirModuleFiles()
    {
        Game.Start();
        Assert.Same(ConfigManager.DebugFile, ConfigManager.SettingsFile("Debug - Config"));
        Assert.Same(ConfigManager.SurvivorStatsFile, ConfigManager.SettingsFile("Survivor-Stats - 01 Commando"));
        Assert.Equal(Game.SettingsPath("Interactables"), ConfigManager.SettingsFile("Shrines - Chance").ConfigFilePath);
        Assert.Equal(Game.SettingsPath("RemoteOperation"), ConfigManager.SettingsFile("Remote Operation - Skills").ConfigFilePath);
        Assert.Equal(Game.SettingsPath("Others"), ConfigManager.SettingsFile("Other - Lunar Coins").ConfigFilePath);
        Assert.Same(ConfigManager.File, ConfigManager.SettingsFile("Remote Operations"));
    }

    [Fact]
    public void ModuleSwitchSkipsItsModuleAtTheNextStart()
    {
        var folder = Game.NewFolder();
        Game.Run(folder);
        Edit(Cfg(folder), "Items = true", "Items = false");
        var output = Game.Run(folder);
        Assert.Contains("Module disabled; skipped tweak: DelicateWatch", output);
        Assert.Contains("Initialized tweak: ", output);
    }

    [Fact]
    public void RegenerationKeepsValuesDropsObsoleteOptionsAndTurnsItselfOff()
    {
        var folder = Game.NewFolder();
        Game.Run(folder);
        Edit(Cfg(folder, "Items"), "Damage (%) = 15", "Damage (%) = 33");
        File.AppendAllText(Cfg(folder, "Items"), "\n[Items - Retired]\n\nGone = 1\n");
        // Unbound settings under a startup switch that is off are kept.
        Edit(Cfg(folder, "Survivors"), "Changes Enabled = true", "Changes Enabled = false");
        File.AppendAllText(Cfg(folder, "Survivors"), "\n[Survivors - 01 Commando - Retired]\n\nKept = 5\n");
        File.Delete(Cfg(folder, "Interactables"));
        File.WriteAllText(Cfg(folder, "Shrines"), "[Shrines - Shrine of Chance]\n\nReset Chances On Success = true\n");
        Edit(Cfg(folder, "Debug"), "Regenerate Config On Next Launch = false", "Regenerate Config On Next Launch = true");

        Assert.Contains("one-use regeneration disabled", Game.Run(folder));
        var items = File.ReadAllText(Cfg(folder, "Items"));
        Assert.Contains("Damage (%) = 33", items);
        Assert.DoesNotContain("Gone = 1", items);
        Assert.Contains("Kept = 5", File.ReadAllText(Cfg(folder, "Survivors")));
        Assert.Contains("Reset Chances On Success = true", File.ReadAllText(Cfg(folder, "Interactables")));
        Assert.True(File.Exists(Cfg(folder, "Items") + ".before-regeneration.bak"));
        Assert.Contains("Regenerate Config On Next Launch = false", File.ReadAllText(Cfg(folder, "Debug")));
    }

    [Fact]
    public void EveryLaunchMovesOldCauldronAndDroneSections()
    {
        var folder = Game.NewFolder();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Cfg(folder, "Bazaar"), "[Bazaar - 04 Common Cauldron]\n\nOld = 2\n");
        File.WriteAllText(Cfg(folder, "Others"), "[Other - Remote Drones - Gunner]\n\nOld = 3\n");
        Game.Run(folder);
        var bazaar = File.ReadAllText(Cfg(folder, "Bazaar"));
        Assert.Contains("[Bazaar - 05 Extra Interactables - 08 Common Cauldron]", bazaar);
        Assert.DoesNotContain("[Bazaar - 04 Common Cauldron]", bazaar);
        Assert.Contains("[Remote Operation - Gunner Drone]", File.ReadAllText(Cfg(folder, "RemoteOperation")));
        Assert.DoesNotContain("Remote Drones", File.ReadAllText(Cfg(folder, "Others")));
    }
}
