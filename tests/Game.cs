using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in's static state lives for the whole process, so it is started once, through the
// start's own GameHost, and a test that needs a fresh start runs the start as a child process.
internal static class Game
{
    public static readonly string Folder = NewFolder();
    static readonly Lazy<bool> started = new Lazy<bool>(() =>
    {
        // The user's Items file switches on items whose texts or hooks are installed only at start.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(SettingsPath("Items"), string.Concat(new[] { "01 Common - Eclipse Lite", "01 Common - Elusive Antlers", "Lunar - ITEM_FOCUSCONVERGENCE_NAME", "Hallowed - ITEM_SANGUINECHALICE_NAME" }
            .Select(section => "[Items - " + section + "]\n\nEnabled = true\n\n")));
        GameHost.Start(Folder);
        while (GameHost.Frame <= GameHost.LoadFrame) GameHost.NextFrame();
        return true;
    });

    public static void Start() => _ = started.Value;

    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "vanillatweaks-" + Guid.NewGuid().ToString("N"));

    public static string SettingsPath(string module = null) =>
        Path.Combine(Folder, RaldaLio.VanillaTweaksPlugin.PluginGUID + (module == null ? "" : "." + module) + ".cfg");

    public static bool Logged(string text) => GameHost.Log.Any(line => line.Contains(text));

    public static ConfigEntry<T> Setting<T>(string section, string key)
    {
        Assert.True(Config.ConfigManager.SettingsFile(section).TryGetEntry(section, key, out ConfigEntry<T> entry), key);
        return entry;
    }

    // Runs the check with the setting at the value, then puts the old value back.
    public static void With<T>(ConfigEntry<T> entry, T value, Action check)
    {
        var old = entry.Value;
        entry.Value = value;
        try { check(); } finally { entry.Value = old; }
    }

    // Runs the start (example) in its own process and returns what it printed.
    public static string Run(params string[] args)
    {
        using var process = Launch(args);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public static Process Launch(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(typeof(GameHost).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start);
    }

    // Reads a launched start's output until a line holds the text.
    public static void WaitFor(Process process, string text)
    {
        for (var line = process.StandardOutput.ReadLine(); line != null; line = process.StandardOutput.ReadLine())
            if (line.Contains(text))
            {
                _ = process.StandardOutput.ReadToEndAsync();
                return;
            }
        throw new InvalidOperationException("The start ended before printing " + text);
    }
}
