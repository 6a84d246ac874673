/*
 * Checks the plugin's start and its configuration handling by running it. Game.Start serves the
 * shared instance, and Game.Run starts a fresh one in a new folder when a test edits files between
 * launches and reads the launch output. Edit asserts that the replaced text is present, so a
 * changed default fails the test instead of making the edit a no-op. A pair of MonoBehaviours
 * records Unity messages into one shared list to check the frame loop that GameHost.NextFrame
 * drives, coroutines included.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Config;
using UnityEngine;
using Xunit;

// The start, the settings files, module switches, regeneration and migrations.
public class SettingsTests
{
    static string Guid => RaldaLio.VanillaTweaksPlugin.PluginGUID;

    /// <summary>
    /// Without a module this is the main file "&lt;guid&gt;.cfg". With "Items" it is
    /// "&lt;guid&gt;.Items.cfg".
    /// </summary>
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
        // null stands for the main file, as it does for Cfg's module.
        foreach (var module in new[] { null, "Debug", "Survivor-Stats", "Items", "Stages", "Directors", "Enemies", "Interactables",
            "Bazaar", "Artifacts", "Others", "RemoteOperation", "ModCompatibility", "Survivors" })
            Assert.True(File.Exists(Game.SettingsPath(module)), module);
        Assert.StartsWith("# Item balance notes", File.ReadAllText(Game.SettingsPath("Items")));
    }

    class ListenerBase : MonoBehaviour
    {
        /// <summary>
        /// The list is static and shared by both classes, so the base class's OnDestroy records
        /// into the same list. Tests clear it before use.
        /// </summary>
        internal static readonly List<string> Messages = new List<string>();
        /// <summary>
        /// OnDestroy is declared on the base class, to show that a message defined on a base type
        /// is still sent.
        /// </summary>
        void OnDestroy() => Messages.Add("OnDestroy");
    }

    sealed class Listener : ListenerBase
    {
        void Awake() => Messages.Add("Awake");
        void OnEnable() => Messages.Add("OnEnable");
        void Start() => Messages.Add("Start");
        void FixedUpdate() => Messages.Add("FixedUpdate");
        void Update() => Messages.Add("Update");
        void LateUpdate() => Messages.Add("LateUpdate");
        void OnDisable() => Messages.Add("OnDisable");
    }

    sealed class Thrower : MonoBehaviour
    {
        /// <summary>
        /// This behaviour throws every frame, so the test can show that the Listener's messages in
        /// the same frame still arrive.
        /// </summary>
        void Update() => throw new InvalidOperationException("Update failed");
    }

    /// <summary>
    /// Each label marks one kind of yield. null waits a frame, a nested IEnumerator runs to its end
    /// before the outer resumes, and the two waits go by game time and real time. The last loop
    /// ticks until the object dies.
    /// </summary>
    static IEnumerator Routine(List<string> heard)
    {
        heard.Add("started");
        yield return null;
        heard.Add("resumed");
        yield return Nested(heard);
        heard.Add("after nested");
        yield return new WaitForSeconds(0.5f);
        heard.Add("0.5 s");
        yield return new WaitForSecondsRealtime(0.05f);
        heard.Add("0.05 s real");
        while (true) { yield return null; heard.Add("tick"); }
    }

    static IEnumerator Nested(List<string> heard)
    {
        yield return null;
        heard.Add("nested");
    }

    // The start's frames play Unity's part: messages in Unity's order, one behaviour's exception
    // stops no other, and coroutines wait a frame, by game time or by real time.
    [Fact]
    public void FramesSendUnitysMessagesAndRunCoroutines()
    {
        Game.Start();
        var heard = ListenerBase.Messages;
        string Heard() { var text = string.Join(" ", heard); heard.Clear(); return text; }
        heard.Clear();
        var thrower = new GameObject().AddComponent<Thrower>();
        var listener = new GameObject().AddComponent<Listener>();
        // Awake and OnEnable arrive during AddComponent, before any frame.
        Assert.Equal("Awake OnEnable", Heard());
        GameHost.NextFrame();
        UnityEngine.Object.Destroy(thrower.gameObject);
        // Start comes in the first frame, before FixedUpdate, and the Thrower's exception in
        // Update did not stop the Listener's Update.
        Assert.Equal("Start FixedUpdate Update LateUpdate", Heard());

        listener.StartCoroutine(Routine(heard));
        GameHost.NextFrame();
        GameHost.NextFrame();
        // The routine runs at once up to its first yield ("started"). A null yield resumes after
        // Update and before LateUpdate. The nested routine needs another frame, and the outer one
        // continues in the same step.
        Assert.Equal("started FixedUpdate Update resumed LateUpdate FixedUpdate Update nested after nested LateUpdate", Heard());
        float waitFrom = Time.time, before, real;
        // The real-time wait begins in the frame that ends this loop, so its reference is read before that frame.
        do { before = Time.time; real = Time.realtimeSinceStartup; GameHost.NextFrame(); } while (!heard.Contains("0.5 s"));
        // before is the time of the last frame that did not end the wait, so the wait ended on the
        // first frame at or past waitFrom + 0.5.
        Assert.True(before < waitFrom + 0.5f && Time.time >= waitFrom + 0.5f);
        while (!heard.Contains("0.05 s real")) GameHost.NextFrame();
        Assert.True(Time.realtimeSinceStartup - real >= 0.05f);

        heard.Clear();
        // Deactivating sends OnDisable, reactivating sends OnEnable and then the updates, without
        // a second Start. Disabling the component sends OnDisable, so the later destroy adds only
        // OnDestroy.
        listener.gameObject.SetActive(false);
        GameHost.NextFrame();
        listener.gameObject.SetActive(true);
        GameHost.NextFrame();
        listener.enabled = false;
        GameHost.NextFrame();
        UnityEngine.Object.Destroy(listener.gameObject);
        GameHost.NextFrame();
        Assert.Equal("OnDisable OnEnable FixedUpdate Update LateUpdate OnDisable OnDestroy", Heard());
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
            // The search starts at the section's header, so the same key in an earlier section
            // cannot match.
            Assert.Contains(key + " Per Stack = 0\n", items.Substring(items.IndexOf("[" + section + "]")));
            var first = Game.Setting<float>(section, key);
            // Setting the first-stack value to 0 reads back above 0, so the minimum bound applies
            // there.
            Game.With(first, 0f, () => Assert.True(first.Value > 0f, key));
        }
    }

    [Fact]
    public void SectionsGoToTheirModuleFiles()
    {
        Game.Start();
        // Sections are routed by their name's prefix. "Remote Operations" does not start with
        // "Remote Operation - ", so it lands in the main file.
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
        // The switch lives in the main file and takes effect only at the next launch, which is why
        // the game runs twice.
        Edit(Cfg(folder), "Items = true", "Items = false");
        var output = Game.Run(folder);
        Assert.Contains("Module disabled; skipped tweak: DelicateWatch", output);
        Assert.Contains("Initialized tweak: ", output);
        // At the game's load a content pack provider that fails for want of game content is named with its cause.
        Assert.Contains("[Game] content pack provider quameTia.sybeVia.Captain failed: Object reference not set", output);
    }

    [Fact]
    public void RegenerationKeepsValuesDropsObsoleteOptionsAndTurnsItselfOff()
    {
        var folder = Game.NewFolder();
        Game.Run(folder);
        // The launch after these edits must keep an edited value, drop a retired section, keep
        // unbound entries under a switch that is off, and rebuild a deleted module file, taking
        // its setting from the old Shrines file.
        Edit(Cfg(folder, "Items"), "Damage (%) = 15", "Damage (%) = 33");
        File.AppendAllText(Cfg(folder, "Items"), "\n[Items - Retired]\n\nGone = 1\n");
        // Unbound settings under a startup switch that is off are kept.
        Edit(Cfg(folder, "Survivors"), "Changes Enabled = true", "Changes Enabled = false");
        File.AppendAllText(Cfg(folder, "Survivors"), "\n[Survivors - 01 Commando - Retired]\n\nKept = 5\n");
        File.Delete(Cfg(folder, "Interactables"));
        File.WriteAllText(Cfg(folder, "Shrines"), "[Shrines - Shrine of Chance]\n\nReset Chances On Success = true\n");
        // The one-use switch is turned on; the run must turn it back off.
        Edit(Cfg(folder, "Debug"), "Regenerate Config On Next Launch = false", "Regenerate Config On Next Launch = true");

        Assert.Contains("one-use regeneration disabled", Game.Run(folder));
        var items = File.ReadAllText(Cfg(folder, "Items"));
        Assert.Contains("Damage (%) = 33", items);
        Assert.DoesNotContain("Gone = 1", items);
        Assert.Contains("Kept = 5", File.ReadAllText(Cfg(folder, "Survivors")));
        Assert.Contains("Reset Chances On Success = true", File.ReadAllText(Cfg(folder, "Interactables")));
        // Each file is backed up before it is rewritten.
        Assert.True(File.Exists(Cfg(folder, "Items") + ".before-regeneration.bak"));
        Assert.Contains("Regenerate Config On Next Launch = false", File.ReadAllText(Cfg(folder, "Debug")));
    }

    [Fact]
    public void EveryLaunchMovesOldCauldronAndDroneSections()
    {
        var folder = Game.NewFolder();
        Directory.CreateDirectory(folder);
        // The files hold only old section names before any launch. The launch renames them, and
        // the drone section also moves to another file.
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
