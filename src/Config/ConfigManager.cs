/*
 * Stores the mod's settings in BepInEx config files: a core file, a debug file, a survivor-stats
 * file and one file per module. Older sections and keys are moved into this layout. Init opens
 * every file with save-on-set turned off, Bind and Register route each setting and record its
 * state, and the first Tick after loading runs CompleteInitialization to prune, save and restore
 * save-on-set. On a network, the host sends chunked snapshots of synced values and a pure client
 * reassembles them, so Get returns host values for synced settings and raises
 * EffectiveSettingsChanged when they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Config
{
    internal static class ConfigManager
    {
        /// <summary>
        /// Per-setting state shared by every entry object with the same section/key id. LocalOnly
        /// keeps the setting out of host sync, and HasHost/HostValue hold the converted host value
        /// while this machine is a client.
        /// </summary>
        private sealed class EntryInfo
        {
            internal string Id;
            internal bool LocalOnly;
            internal bool HasHost;
            internal object HostValue;
        }

        /// <summary>
        /// Compares entries by object identity and hashes with RuntimeHelpers.GetHashCode, so two
        /// entry objects for the same definition (for example after Register rebinds under a client
        /// key) stay separate keys in entryInfo.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<ConfigEntryBase>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(ConfigEntryBase x, ConfigEntryBase y) => ReferenceEquals(x, y);
            public int GetHashCode(ConfigEntryBase obj) => RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// Message type ids: snapshot chunks go host to client and requests go client to host, so
        /// both sides must use the same pair.
        /// </summary>
        private const short SnapshotMessage = 181;
        private const short RequestMessage = 182;
        /// <summary>
        /// Written into every chunk; a client drops chunks carrying any other value and warns only
        /// once.
        /// </summary>
        private const int SyncProtocol = 0x33510002;
        /// <summary>
        /// Soft limit on the estimated payload of one chunk; a single pair bigger than this still
        /// travels alone in its own chunk.
        /// </summary>
        private const int SnapshotChunkBytes = 8000;
        /// <summary>
        /// A client repeats its request after this delay until a snapshot is applied, and every
        /// accepted chunk pushes the next request back by the same amount.
        /// </summary>
        private const float RequestRetrySeconds = 10f;
        /// <summary>
        /// The host ignores repeat requests from a connection within this window unless a full list
        /// is asked for after a regular one.
        /// </summary>
        private const float ResendCooldownSeconds = 8f;
        /// <summary>
        /// Setting changes on the host are coalesced into one broadcast sent this long after the
        /// first change.
        /// </summary>
        private const float BroadcastDelaySeconds = 0.5f;
        private const string FullRequest = "full";

        /// <summary>
        /// Pre-incremented before use, so the first snapshot id is 1; clients ignore ids at or
        /// below the last one they applied.
        /// </summary>
        private static int nextSnapshotId;
        /// <summary>
        /// Reassembly state for the snapshot currently being received; -1 and null mean nothing is
        /// in progress.
        /// </summary>
        private static int receivingSnapshotId = -1;
        private static List<KeyValuePair<string, string>>[] receivingChunks;
        private static int receivedChunks;
        /// <summary>
        /// Set as soon as every chunk of a snapshot has arrived, even if the snapshot is then
        /// rejected for a key-hash mismatch, so its chunks are never assembled again.
        /// </summary>
        private static int lastAppliedSnapshotId = -1;
        /// <summary>
        /// Once set after a key-hash mismatch, every later request on this connection asks for the
        /// full list.
        /// </summary>
        private static bool requestedFull;
        /// <summary>
        /// Time of the pending broadcast, or -1 when none is scheduled.
        /// </summary>
        private static float broadcastAt = -1f;
        /// <summary>
        /// Time and kind of the last snapshot sent to each connection in reply to a request; used
        /// for the resend cooldown.
        /// </summary>
        private static readonly Dictionary<int, (float at, bool full)> lastSnapshotSent =
            new Dictionary<int, (float, bool)>();
        /// <summary>
        /// Connections whose latest request asked for a full list; broadcasts send them full
        /// snapshots instead of default-trimmed ones.
        /// </summary>
        private static readonly HashSet<int> fullConnections = new HashSet<int>();
        private static readonly Dictionary<ConfigEntryBase, EntryInfo> entryInfo =
            new Dictionary<ConfigEntryBase, EntryInfo>(ReferenceComparer.Instance);
        /// <summary>
        /// One EntryInfo per section/key id, shared by all entry objects that resolve to that id.
        /// </summary>
        private static readonly Dictionary<string, EntryInfo> infoById = new Dictionary<string, EntryInfo>();
        /// <summary>
        /// The keys double as the list of every tracked file. The saved flags are written back and
        /// the set cleared in CompleteInitialization's finally block.
        /// </summary>
        private static readonly Dictionary<ConfigFile, bool> originalSaveOnSet = new Dictionary<ConfigFile, bool>();
        /// <summary>
        /// Orphaned definitions that are deleted from their files when initialization completes.
        /// </summary>
        private static readonly HashSet<(ConfigFile File, ConfigDefinition Definition)> retiredSettings =
            new HashSet<(ConfigFile, ConfigDefinition)>();
        /// <summary>
        /// Bound and orphaned definitions each file had when it was tracked, used to tell a
        /// definition that is new this launch from one already on disk.
        /// </summary>
        private static readonly Dictionary<ConfigFile, HashSet<ConfigDefinition>> originalDefinitions =
            new Dictionary<ConfigFile, HashSet<ConfigDefinition>>();
        /// <summary>
        /// Files to save once when initialization completes; nothing is written before then because
        /// save-on-set is off.
        /// </summary>
        private static readonly HashSet<ConfigFile> dirtyFiles = new HashSet<ConfigFile>();
        /// <summary>
        /// Files that got a ".before-regeneration.bak" copy and can be restored from it if saving
        /// fails.
        /// </summary>
        private static readonly HashSet<ConfigFile> backedUpFiles = new HashSet<ConfigFile>();
        /// <summary>
        /// Whether the last applied snapshot was a regular list, where absent settings mean their
        /// defaults.
        /// </summary>
        private static bool hostAbsentIsDefault;
        private static bool warnedProtocol;
        private static NetworkClient currentClient;
        private static bool serverRegistered;
        /// <summary>
        /// True once a host snapshot has been accepted on the current client connection; it gates
        /// UsingHost and stops the request loop.
        /// </summary>
        private static bool received;
        private static bool wasClient;
        private static float nextRequest;
        private static ConfigFile legacyShrinesFile;

        /// <summary>
        /// Only the first entry registered for each id; snapshots and the key hash are built from
        /// this map.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Ids never sent by the host and never overwritten from host snapshots.
        /// </summary>
        private static readonly HashSet<string> localOnly = new HashSet<string>();
        /// <summary>
        /// Raw host strings from the last applied snapshot, keyed by id and already filtered to
        /// known synced settings.
        /// </summary>
        private static readonly Dictionary<string, string> hostValues = new Dictionary<string, string>();
        /// <summary>
        /// Each name gets its own file "&lt;core&gt;.&lt;name&gt;.cfg" next to the core file, and
        /// most are also a module switch label.
        /// </summary>
        private static readonly string[] ModuleNames =
        {
            "Items", "Stages", "Directors", "Enemies", "Interactables", "Bazaar", "Artifacts",
            "Others", "RemoteOperation", "ModCompatibility", "Survivors"
        };
        private static readonly Dictionary<string, ConfigFile> moduleFiles =
            new Dictionary<string, ConfigFile>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ConfigEntry<bool>> moduleSwitches =
            new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
        /// <summary>
        /// Value of each module switch captured when it was bound. Later edits do not change it, so
        /// ModuleEnabled and snapshots report what was active at startup.
        /// </summary>
        private static readonly Dictionary<string, bool> startupModules = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Startup values of switches bound through BindStartupBool, keyed by id.
        /// </summary>
        private static readonly Dictionary<string, bool> startupSwitches = new Dictionary<string, bool>();
        private static ConfigEntry<bool> useDebugOptions;
        private static ConfigEntry<bool> regenerateConfig;
        /// <summary>
        /// Read once at startup; the setting itself is switched off after a successful
        /// regeneration.
        /// </summary>
        private static bool regenerateRequested;
        /// <summary>
        /// Set when the game finishes loading; the next Tick then completes initialization.
        /// </summary>
        private static bool bindingsReady;
        private static bool initializationFinished;
        /// <summary>
        /// Set by any failed migration step; it makes CompleteInitialization abort before saving
        /// anything.
        /// </summary>
        private static bool regenerationFailed;
        /// <summary>
        /// Prepended to the item file after every save unless the file already starts with the
        /// heading line.
        /// </summary>
        private const string ItemBalanceNotes =
            "# Item balance notes\n" +
            "# Most item changes aim to improve multiplayer effectiveness or reduce potential lag,\n" +
            "# and to reduce late-game proc chains that can clear the entire map from a single hit.\n" +
            "# Inspired by Risky Mod. Many damaging items therefore have their proc coefficient\n" +
            "# removed, with other values increased to compensate.\n\n";

        internal static ConfigFile File { get; private set; }
        internal static ConfigFile DebugFile { get; private set; }
        internal static ConfigFile SurvivorStatsFile { get; private set; }
        /// <summary>
        /// Goes through EffectiveValue, so a client follows the host's value of the debug switch.
        /// </summary>
        internal static bool DebugOptionsEnabled => useDebugOptions != null && EffectiveValue(useDebugOptions);
        internal static event Action EffectiveSettingsChanged;

        /// <summary>
        /// Joins section and key with a newline, e.g. "Items - A" and "B" give "Items - A\nB";
        /// other methods split on the newline or replace it with " / " for logs.
        /// </summary>
        private static string Id(ConfigDefinition d) { return d.Section + "\n" + d.Key; }

        /// <summary>
        /// Binds like BindBool but also records the value at bind time, which later decides orphan
        /// pruning and what the host reports.
        /// </summary>
        internal static ConfigEntry<bool> BindStartupBool(
            string section, string key, bool value, string description)
        {
            var entry = BindBool(section, key, value, description);
            startupSwitches[Id(entry.Definition)] = entry.Value;
            return entry;
        }

        /// <summary>
        /// Tracking has to happen before any binding so originalDefinitions reflects the files as
        /// found on disk. Migrations then run, and only afterwards are the core settings bound.
        /// </summary>
        internal static void Init(ConfigFile file)
        {
            File = file ?? throw new ArgumentNullException(nameof(file));
            TrackFile(File);
            var directory = Path.GetDirectoryName(file.ConfigFilePath);
            var coreName = Path.GetFileNameWithoutExtension(file.ConfigFilePath);
            // The debug and survivor-stats files use the core file's name with a suffix, e.g.
            // "X.cfg" gives "X.Debug.cfg".
            DebugFile = OpenFile(Path.Combine(directory, coreName + ".Debug.cfg"));
            SurvivorStatsFile = OpenFile(Path.Combine(directory, coreName + ".Survivor-Stats.cfg"));
            foreach (var module in ModuleNames)
                moduleFiles.Add(module, OpenFile(Path.Combine(directory, coreName + "." + module + ".cfg")));
            // Postfix on every ConfigFile.Save; AfterConfigSave itself filters down to the item
            // file.
            new Harmony("quameTia.3QsVanillaTweaks.ItemConfigNotes").Patch(
                AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save)),
                postfix: new HarmonyMethod(typeof(ConfigManager), nameof(AfterConfigSave)));

            // The "Debug - Config" section routes this setting to the debug file, and the
            // clientSide argument makes it local-only under a "(Client) " key.
            regenerateConfig = BindBool("Debug - Config", "Regenerate Config On Next Launch", false,
                "Refresh config files and remove obsolete options on the next launch, " +
                "keeping your settings. Turns itself off afterwards.", true);
            regenerateRequested = regenerateConfig.Value;
            if (regenerateRequested)
            {
                try
                {
                    // The old shrines file is opened only if it exists, which also tracks and
                    // backs it up and lets MigrateSettings drain it.
                    var shrinesPath = Path.Combine(directory, coreName + ".Shrines.cfg");
                    if (System.IO.File.Exists(shrinesPath)) legacyShrinesFile = OpenFile(shrinesPath);
                    // Every tracked file that exists is copied before any setting is moved, so
                    // CompleteInitialization can restore it if saving fails.
                    foreach (var trackedFile in originalSaveOnSet.Keys)
                        if (System.IO.File.Exists(trackedFile.ConfigFilePath))
                        {
                            System.IO.File.Copy(trackedFile.ConfigFilePath,
                                trackedFile.ConfigFilePath + ".before-regeneration.bak", true);
                            backedUpFiles.Add(trackedFile);
                        }
                    MigrateSettings();
                }
                catch (Exception ex)
                {
                    // Makes CompleteInitialization throw, which skips all saving and turns the
                    // regenerate setting back on.
                    regenerationFailed = true;
                    RaldaLio.Log.Warning("Could not prepare config regeneration: " + ex.Message);
                }
            }
            // These migrations run on every launch, not only when regeneration is requested.
            MigrateCommonCauldronSettings();
            MigrateRemoteOperationSettings();
            if (SurvivorConfigSections.Migrate(moduleFiles["Survivors"])) dirtyFiles.Add(moduleFiles["Survivors"]);

            // Bound straight on the core file and passed through Register, so none of Bind's
            // renaming or routing applies.
            useDebugOptions = Register(File.Bind(
                "00 General", "Use Debug Options", false,
                "Enable the options in the debug config file."));

            // Each switch is registered as a synced setting in the core file's "01 Modules"
            // section, and its value at this point is stored as the startup value.
            AddModule("Survivors", "Survivors", "Enable all survivor changes. Restart to apply.");
            AddModule("Items", "Items", "Enable all item changes. Restart to apply.");
            AddModule("Stages", "Stages", "Enable all stage changes. Restart to apply.");
            AddModule("Directors", "Directors",
                "Enable director and interactable spawning changes. Restart to apply.");
            AddModule("Enemies", "Enemies", "Enable enemy changes. Restart to apply.");
            AddModule("Interactables", "Interactables", "Enable all interactable changes. Restart to apply.");
            AddModule("Bazaar", "Bazaar", "Enable all Bazaar changes. Restart to apply.");
            AddModule("Artifacts", "Artifacts", "Enable artifact changes and added artifacts. Restart to apply.");
            AddModule("Others", "Others", "Enable miscellaneous changes. Restart to apply.");
            AddModule("RemoteOperation", "Remote Operation Drones",
                "Enable player-controlled drone mechanics, skills and stat changes. Restart to apply.");
            AddModule("ModCompatibility", "Mod Compatibility",
                "Enable integrations with other mods. Restart to apply.");

            // Delays pruning and saving until all features have bound their settings during game
            // load; until then orphans cannot be told apart from settings that simply have not
            // been bound yet.
            RoR2Application.onLoad += () => bindingsReady = true;
        }

        /// <summary>
        /// Reads the saved item file back and writes it again with the notes in front. UTF-8
        /// without a byte-order mark keeps the first character a '#', so the StartsWith check sees
        /// the notes on the next save.
        /// </summary>
        private static void AfterConfigSave(ConfigFile __instance)
        {
            if (!moduleFiles.TryGetValue("Items", out var itemFile) || itemFile != __instance) return;
            try
            {
                var text = System.IO.File.ReadAllText(itemFile.ConfigFilePath);
                if (!text.StartsWith("# Item balance notes", StringComparison.Ordinal))
                    System.IO.File.WriteAllText(itemFile.ConfigFilePath, ItemBalanceNotes + text,
                        new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                RaldaLio.Log.Warning("Could not write item config notes: " + ex.Message);
            }
        }

        /// <summary>
        /// The false argument stops the constructor from writing the file; TrackFile queues a save
        /// if the file does not exist yet.
        /// </summary>
        private static ConfigFile OpenFile(string path)
        {
            var created = new ConfigFile(path, false);
            TrackFile(created);
            return created;
        }

        /// <summary>
        /// Adding the same file twice throws. The file's save-on-set is turned off until
        /// initialization completes, so bindings and migrations stay in memory.
        /// </summary>
        private static void TrackFile(ConfigFile file)
        {
            originalSaveOnSet.Add(file, file.SaveOnConfigSet);
            file.SaveOnConfigSet = false;
            originalDefinitions.Add(file, new HashSet<ConfigDefinition>(
                OrphanedSettings(file).Keys.Concat(file.Keys)));
            if (!System.IO.File.Exists(file.ConfigFilePath)) dirtyFiles.Add(file);
        }

        /// <summary>
        /// Module files follow their startup switch and the survivor-stats file follows the
        /// Survivors switch; the core and debug files always count as enabled.
        /// </summary>
        private static bool FileEnabled(ConfigFile file)
        {
            foreach (var module in moduleFiles)
                if (module.Value == file) return startupModules[module.Key];
            return file != SurvivorStatsFile || startupModules["Survivors"];
        }

        /// <summary>
        /// Decides whether regeneration keeps an orphaned definition. Startup switches match when
        /// their section equals the orphan's section or is a " -" prefix of it. If any matching
        /// switch is off, the feature never bound its settings, so the orphan is kept. If all are
        /// on, the longest matching section is used, and the orphan is kept only when nothing but
        /// startup switches is bound in that tree. With no matching switch it returns false and the
        /// orphan is removed.
        /// </summary>
        private static bool PreserveUnbound(ConfigDefinition definition)
        {
            string closest = null;
            foreach (var startup in startupSwitches)
            {
                // The part of the id before the newline is the switch's section.
                var section = startup.Key.Substring(0, startup.Key.IndexOf('\n'));
                if (definition.Section != section && !definition.Section.StartsWith(section + " -", StringComparison.Ordinal))
                    continue;
                if (!startup.Value) return true;
                if (closest == null || section.Length > closest.Length) closest = section;
            }
            return closest != null && !entries.Values.Any(entry =>
                (entry.Definition.Section == closest || entry.Definition.Section.StartsWith(closest + " -", StringComparison.Ordinal)) &&
                !startupSwitches.ContainsKey(Id(entry.Definition)));
        }

        /// <summary>
        /// Runs once, from Tick, after the game has loaded. Its try, catch and finally blocks
        /// restore every file's save-on-set and clear the tracking collections whatever happens.
        /// </summary>
        private static void CompleteInitialization()
        {
            // Set first so a failure below is not retried on the next Tick.
            initializationFinished = true;
            var savedFiles = new List<ConfigFile>();
            try
            {
            // Any earlier migration failure aborts all saving for this launch, including runs
            // where regeneration was not requested.
            if (regenerationFailed) throw new InvalidOperationException(
                "Config regeneration could not be completed; it remains queued for the next launch.");
            if (regenerateRequested)
            {
                // Only enabled files are pruned; a disabled module never bound its settings, so
                // its unbound values stay untouched. Every enabled file is then rewritten.
                foreach (var file in originalSaveOnSet.Keys)
                {
                    if (!FileEnabled(file)) continue;
                    var orphans = OrphanedSettings(file);
                    foreach (var definition in orphans.Keys.ToArray())
                        if (!PreserveUnbound(definition)) orphans.Remove(definition);
                    dirtyFiles.Add(file);
                }
            }
            // Retired definitions are removed even without regeneration, and only files that
            // actually lose one are saved.
            foreach (var retired in retiredSettings)
                if (OrphanedSettings(retired.File).Remove(retired.Definition)) dirtyFiles.Add(retired.File);
            retiredSettings.Clear();
            // The debug file is saved last because it holds the regenerate setting, which is
            // switched off just before that save.
            foreach (var file in dirtyFiles.Where(f => f != DebugFile))
            {
                // Files are recorded before Save so one that fails part-way is still restored.
                savedFiles.Add(file);
                file.Save();
            }
            if (regenerateRequested) regenerateConfig.Value = false;
            if (regenerateRequested || dirtyFiles.Contains(DebugFile))
            {
                savedFiles.Add(DebugFile);
                DebugFile.Save();
            }
            if (regenerateRequested) RaldaLio.Log.Info(
                "Config files refreshed; one-use regeneration disabled.");
            }
            catch (Exception ex)
            {
                // Turning the setting back on queues regeneration again for the next launch.
                if (regenerateRequested) regenerateConfig.Value = true;
                RaldaLio.Log.Warning("Could not finish saving config files: " + ex.Message);
                if (regenerateRequested)
                    foreach (var file in savedFiles)
                        try
                        {
                            // Backed-up files get their pre-regeneration copy back. A file without
                            // a backup did not exist before, so it is deleted.
                            if (backedUpFiles.Contains(file))
                                System.IO.File.Copy(file.ConfigFilePath + ".before-regeneration.bak",
                                    file.ConfigFilePath, true);
                            else if (System.IO.File.Exists(file.ConfigFilePath))
                                System.IO.File.Delete(file.ConfigFilePath);
                        }
                        catch (Exception restoreException)
                        {
                            RaldaLio.Log.Warning("Could not restore config backup for " +
                                file.ConfigFilePath + ": " + restoreException.Message);
                        }
            }
            finally
            {
                // After this, Register no longer marks files dirty and UseMigratedValue does
                // nothing, because originalDefinitions is empty.
                foreach (var state in originalSaveOnSet) state.Key.SaveOnConfigSet = state.Value;
                dirtyFiles.Clear();
                originalSaveOnSet.Clear();
                originalDefinitions.Clear();
                backedUpFiles.Clear();
            }
        }

        /// <summary>
        /// module is the internal key used by moduleSwitches and startupModules, while label is the
        /// key written in the config file.
        /// </summary>
        private static void AddModule(string module, string label, string description)
        {
            var entry = Register(File.Bind("01 Modules", label, true, description));
            moduleSwitches.Add(module, entry);
            startupModules.Add(module, entry.Value);
        }

        /// <summary>
        /// Maps a type's namespace to a module and reports that module's startup switch. Namespaces
        /// that match no module, and a null type, count as enabled. RemoteOperation is tested
        /// before Others because its namespace sits under Tweaks.Others.
        /// </summary>
        internal static bool ModuleEnabled(Type type)
        {
            var ns = type?.Namespace ?? "";
            string module = null;
            if (ns == "Tweaks.Items" || ns.StartsWith("Tweaks.Items.", StringComparison.Ordinal)) module = "Items";
            else if (ns == "Tweaks.Survivors" || ns.StartsWith("Tweaks.Survivors.", StringComparison.Ordinal)) module = "Survivors";
            else if (ns == "Tweaks.Stages" || ns.StartsWith("Tweaks.Stages.", StringComparison.Ordinal)) module = "Stages";
            else if (ns == "Tweaks.Directors" || ns.StartsWith("Tweaks.Directors.", StringComparison.Ordinal)) module = "Directors";
            else if (ns == "Tweaks.Enemies" || ns.StartsWith("Tweaks.Enemies.", StringComparison.Ordinal)) module = "Enemies";
            else if (ns == "Tweaks.Interactables" || ns.StartsWith("Tweaks.Interactables.", StringComparison.Ordinal)) module = "Interactables";
            else if (ns == "Tweaks.Bazaar" || ns.StartsWith("Tweaks.Bazaar.", StringComparison.Ordinal)) module = "Bazaar";
            else if (ns == "Tweaks.RoRArtifacts" || ns.StartsWith("Tweaks.RoRArtifacts.", StringComparison.Ordinal)) module = "Artifacts";
            else if (ns == "Tweaks.ModCompatibility" || ns.StartsWith("Tweaks.ModCompatibility.", StringComparison.Ordinal)) module = "ModCompatibility";
            else if (ns == "Tweaks.Others.RemoteOperation" || ns.StartsWith("Tweaks.Others.RemoteOperation.", StringComparison.Ordinal) ||
                     type?.FullName == "Tweaks.Others.MultiplayerDrones") module = "RemoteOperation";
            else if (ns == "Tweaks.Other" || ns.StartsWith("Tweaks.Other.", StringComparison.Ordinal) || ns == "Tweaks.Others" ||
                ns.StartsWith("Tweaks.Others.", StringComparison.Ordinal)) module = "Others";
            // A module with no recorded startup value, such as one checked before Init adds it,
            // counts as disabled.
            return module == null || startupModules.TryGetValue(module, out var enabled) && enabled;
        }

        /// <summary>
        /// Matches "Debug" or any "Debug -" subsection, ignoring case; null is not a debug section.
        /// </summary>
        private static bool IsDebugSection(string section)
        {
            return string.Equals(section, "Debug", StringComparison.OrdinalIgnoreCase) ||
                   (section != null && section.StartsWith("Debug -", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Uses the text before the first " -" as the top-level name, e.g. "Remote Operation -
        /// Skills" gives RemoteOperation. Old names like "Shrines" and "Other" map to their current
        /// modules, and unknown names return null so the setting lands in the core file.
        /// </summary>
        private static string ModuleForSection(string section)
        {
            var top = (section ?? "").Split(new[] { " -" }, StringSplitOptions.None)[0].Trim();
            switch (top)
            {
                case "Survivors": return "Survivors";
                case "Items": return "Items";
                case "Stages": return "Stages";
                case "Directors": return "Directors";
                case "Enemies": return "Enemies";
                case "Interactables":
                case "Shrines": return "Interactables";
                case "Bazaar": return "Bazaar";
                case "Artifacts": return "Artifacts";
                case "Other":
                case "Others": return "Others";
                case "Remote Operation": return "RemoteOperation";
                case "Mod Compatibility":
                case "ModCompatibility": return "ModCompatibility";
                default: return null;
            }
        }

        /// <summary>
        /// Checks debug sections first, then survivor stats, then modules, and falls back to the
        /// core file. section must not be null.
        /// </summary>
        internal static ConfigFile SettingsFile(string section)
        {
            if (IsDebugSection(section)) return DebugFile;
            if (section.StartsWith("Survivor-Stats -", StringComparison.Ordinal)) return SurvivorStatsFile;
            var module = ModuleForSection(section);
            return module == null ? File : moduleFiles[module];
        }

        /// <summary>
        /// Moves known debug keys into named debug subsections. It expects keys already renamed by
        /// DebugKey, but lists the old names too.
        /// </summary>
        private static string DebugSection(string section, string key)
        {
            if (!IsDebugSection(section)) return section;
            switch (key)
            {
                case "Give Test Item Loadout":
                case "Loadout 1 Enabled":
                    return "Debug - Test Loadout";
                case "Log Stage 1 Selection Weights":
                case "Log Stage Selection Weights":
                    return "Debug - Stage Selection";
                case "Log Stage History": return "Debug - Stage History";
                case "Newt Altar - Log Candidate Positions":
                case "Newt Altar - Show Location Markers":
                case "Newt Altar - Disable Guarantees During Mapping":
                    return "Debug - Newt Altar Mapping";
                default: return section;
            }
        }

        /// <summary>
        /// Renames two old debug keys, e.g. "Give Test Item Loadout" becomes "Loadout 1 Enabled";
        /// keys outside debug sections are returned unchanged.
        /// </summary>
        private static string DebugKey(string section, string key)
        {
            if (IsDebugSection(section) && key == "Give Test Item Loadout") return "Loadout 1 Enabled";
            return IsDebugSection(section) && key == "Log Stage 1 Selection Weights"
                ? "Log Stage Selection Weights" : key;
        }

        /// <summary>
        /// Reads BepInEx's non-public store of values that were loaded but never bound. Callers
        /// change the returned dictionary directly, and it throws if the property cannot be read.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> OrphanedSettings(ConfigFile file)
        {
            var property = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
            return property?.GetValue(file, null) as Dictionary<ConfigDefinition, string> ??
                throw new InvalidOperationException("Cannot access BepInEx unbound configuration entries.");
        }

        /// <summary>
        /// Rewrites an old section name to its current one. For example "Survivors - Commando -
        /// Primary" becomes "Survivors - 01 Commando - Primary", while "Survivors - Commando -
        /// Stats" becomes "Survivor-Stats - 01 Commando", so stat sections move to the stats file.
        /// Sections with no rule are returned as they are.
        /// </summary>
        private static string MigratedSection(string section)
        {
            if (section == "Bazaar - 04 Common Cauldron")
                return "Bazaar - 05 Extra Interactables - 08 Common Cauldron";
            if (section == "Survivors - General") return "Survivors - 00 General";
            foreach (var survivor in new[] { "Commando", "Huntress" })
            {
                var oldSurvivor = "Survivors - " + survivor;
                var prefix = survivor == "Commando" ? "01" : "02";
                var newSurvivor = "Survivors - " + prefix + " " + survivor;
                // Stats sections are checked before the general prefix rule, which would otherwise
                // keep them in the survivors file.
                if (section == oldSurvivor + " - Stats" || section == newSurvivor + " - Stats")
                    return "Survivor-Stats - " + prefix + " " + survivor;
                if (section == oldSurvivor || section.StartsWith(oldSurvivor + " -", StringComparison.Ordinal))
                    return newSurvivor + section.Substring(oldSurvivor.Length);
            }
            if (section == "Stages - General - Void Seeds") return "Interactables - Void Seeds";
            if (section.StartsWith("Shrines -", StringComparison.Ordinal))
                return "Interactables" + section.Substring("Shrines".Length);
            if (section == "Other - Multiplayer Drones") return "Remote Operation - General";
            if (section == "Other - Remote Drones") return "Remote Operation - Skills";
            if (section == "Other - Remote Drones - Disconnect") return "Remote Operation - Disconnect";
            if (section == "Other - Remote Drones - Gunner" || section.StartsWith("Other - Remote Drones - Gunner -", StringComparison.Ordinal))
                return "Remote Operation - Gunner Drone" + section.Substring("Other - Remote Drones - Gunner".Length);
            if (section == "Other - Remote Drones - Healing" || section.StartsWith("Other - Remote Drones - Healing -", StringComparison.Ordinal))
                return "Remote Operation - Healing Drone" + section.Substring("Other - Remote Drones - Healing".Length);
            if (section == "Other - Remote Drones - Junk" || section.StartsWith("Other - Remote Drones - Junk -", StringComparison.Ordinal))
                return "Remote Operation - Junk Drone" + section.Substring("Other - Remote Drones - Junk".Length);
            return section;
        }

        /// <summary>
        /// Renames old cauldron sections in the Bazaar file on every launch. A value already stored
        /// under the new section wins, and the old orphan is removed either way.
        /// </summary>
        private static void MigrateCommonCauldronSettings()
        {
            var file = moduleFiles["Bazaar"];
            var orphans = OrphanedSettings(file);
            foreach (var entry in orphans.ToArray())
            {
                if (entry.Key.Section != "Bazaar - 04 Common Cauldron") continue;
                var migrated = new ConfigDefinition(
                    "Bazaar - 05 Extra Interactables - 08 Common Cauldron", entry.Key.Key);
                if (!orphans.ContainsKey(migrated)) orphans.Add(migrated, entry.Value);
                orphans.Remove(entry.Key);
                dirtyFiles.Add(file);
            }
        }

        /// <summary>
        /// Moves unbound remote-operation settings out of the Others and core files into the
        /// RemoteOperation file, using MigratedSection's names. A value already in the target wins,
        /// but the source orphan is still removed. Failures are caught per source file and flag the
        /// regeneration as failed.
        /// </summary>
        private static void MigrateRemoteOperationSettings()
        {
            var target = moduleFiles["RemoteOperation"];
            foreach (var source in new[] { moduleFiles["Others"], File })
            {
                try
                {
                    var orphans = OrphanedSettings(source);
                    foreach (var entry in orphans.ToArray())
                    {
                        var section = MigratedSection(entry.Key.Section);
                        if (!section.StartsWith("Remote Operation", StringComparison.Ordinal)) continue;
                        var migrated = new ConfigDefinition(section, entry.Key.Key);
                        var targetOrphans = OrphanedSettings(target);
                        if (!targetOrphans.ContainsKey(migrated) && !target.ContainsKey(migrated))
                            targetOrphans.Add(migrated, entry.Value);
                        orphans.Remove(entry.Key);
                        dirtyFiles.Add(source);
                        dirtyFiles.Add(target);
                    }
                }
                catch (Exception ex)
                {
                    regenerationFailed = true;
                    RaldaLio.Log.Warning("Could not move remote-operation settings: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Regeneration-only migration. For each file it collects bound and unbound values, works
        /// out each one's current key, section and file, and copies values that need to move into
        /// the target's unbound store without overwriting. The moved originals are then removed.
        /// The core file comes last, so values arriving there from other files are present before
        /// it is processed.
        /// </summary>
        private static void MigrateSettings()
        {
            foreach (var file in new[] { SurvivorStatsFile, DebugFile }.Concat(moduleFiles.Values)
                .Concat(legacyShrinesFile == null ? Array.Empty<ConfigFile>() : new[] { legacyShrinesFile })
                .Concat(new[] { File }))
                try
                {
                    var retained = new Dictionary<ConfigDefinition, string>(OrphanedSettings(file));
                    // Bound entries override the stored string with their current value, converted
                    // to text so it can be re-read by a later Bind.
                    foreach (var pair in file) retained[pair.Key] = TomlTypeConverter.ConvertToString(pair.Value.BoxedValue, pair.Value.SettingType);
                    var movedKeys = new List<ConfigDefinition>();
                    var affectedFiles = new HashSet<ConfigFile>();
                    foreach (var entry in retained)
                    {
                        var key = DebugKey(entry.Key.Section, entry.Key.Key);
                        var newSection = MigratedSection(DebugSection(entry.Key.Section, key));
                        // These three interval settings are removed without being copied anywhere.
                        if (key == "Damage Interval" &&
                            (newSection == "Survivors - 01 Commando - Double Tap" ||
                             newSection == "Survivors - 02 Huntress - Strafe" ||
                             newSection == "Survivors - 02 Huntress - Flurry"))
                        {
                            movedKeys.Add(entry.Key);
                            continue;
                        }
                        if (newSection == "01 Modules" && key == "Shrines") key = "Interactables";
                        // "Use Debug Options" found in the debug file or a debug section goes to
                        // the core file's "00 General" section.
                        var useDebugSetting = key == "Use Debug Options" &&
                            (file == DebugFile || IsDebugSection(entry.Key.Section));
                        if (useDebugSetting) newSection = "00 General";
                        var target = useDebugSetting ? File : SettingsFile(newSection);
                        var targetDefinition = new ConfigDefinition(newSection, key);
                        // Settings already in their right place are skipped and not counted as
                        // moved.
                        if (file == target && entry.Key.Equals(targetDefinition)) continue;
                        var targetOrphans = OrphanedSettings(target);
                        // An existing value at the target wins, so when several sources map to the
                        // same definition the first one processed is kept.
                        if (!targetOrphans.ContainsKey(targetDefinition) && !target.ContainsKey(targetDefinition))
                            targetOrphans.Add(targetDefinition, entry.Value);
                        movedKeys.Add(entry.Key);
                        affectedFiles.Add(target);
                    }
                    if (movedKeys.Count == 0) continue;
                    foreach (var target in affectedFiles) dirtyFiles.Add(target);
                    // Removal waits until the loop is done; the loop reads a copy, and the file's
                    // own stores are changed only here.
                    foreach (var key in movedKeys)
                    {
                        OrphanedSettings(file).Remove(key);
                        file.Remove(key);
                    }
                    dirtyFiles.Add(file);
                    RaldaLio.Log.Info("Moved " + movedKeys.Count + " config setting(s) from " +
                        Path.GetFileName(file.ConfigFilePath) + ".");
                }
                catch (Exception ex)
                {
                    regenerationFailed = true;
                    RaldaLio.Log.Warning("Could not migrate configuration from " +
                        file.ConfigFilePath + ": " + ex.Message);
                }
        }

        /// <summary>
        /// Strips any number of "(Client) " prefixes and " (Client)" suffixes, ignoring case, e.g.
        /// "(Client) Foo (Client)" gives "Foo".
        /// </summary>
        private static string ClientLabelBase(string key)
        {
            while (key.StartsWith("(Client) ", StringComparison.OrdinalIgnoreCase))
                key = key.Substring("(Client) ".Length);
            while (key.EndsWith(" (Client)", StringComparison.OrdinalIgnoreCase))
                key = key.Substring(0, key.Length - " (Client)".Length);
            return key;
        }

        /// <summary>
        /// Client-side settings, and any key already carrying a client marker, get the key
        /// "(Client) &lt;base&gt;". A value found under the key as given, under the bare base or
        /// under "&lt;base&gt; (Client)" moves to the new key unless the new key already has a
        /// value, live or unbound. The first one found, in that order, wins, and all old
        /// definitions are removed. Other keys are returned unchanged.
        /// </summary>
        private static string PrepareClientKey(ConfigFile file, string section, string key, bool clientSide)
        {
            var baseKey = ClientLabelBase(key);
            if (!clientSide && baseKey == key) return key;
            var newDefinition = new ConfigDefinition(section, "(Client) " + baseKey);
            var orphans = OrphanedSettings(file);
            var newReserved = file.ContainsKey(newDefinition) || orphans.ContainsKey(newDefinition);
            foreach (var oldKey in new[] { key, baseKey, baseKey + " (Client)" }.Distinct())
            {
                var oldDefinition = new ConfigDefinition(section, oldKey);
                if (oldDefinition.Equals(newDefinition)) continue;
                var hasLive = file.ContainsKey(oldDefinition);
                var hasOrphan = orphans.TryGetValue(oldDefinition, out var value);
                if (!hasLive && !hasOrphan) continue;
                if (!newReserved)
                {
                    if (hasLive)
                    {
                        var source = file.First(
                            pair => pair.Key.Equals(oldDefinition)).Value;
                        // A live value is turned into text and stored as unbound, so the following
                        // Bind under the new key picks it up.
                        value = TomlTypeConverter.ConvertToString(source.BoxedValue, source.SettingType);
                    }
                    orphans[newDefinition] = value;
                    newReserved = true;
                }
                orphans.Remove(oldDefinition);
                if (hasLive) file.Remove(oldDefinition);
                // The file is queued for saving only when the old definition was on disk, either
                // as unbound or among the definitions recorded at startup.
                if (hasOrphan || originalDefinitions.TryGetValue(file, out var original) && original.Contains(oldDefinition))
                    dirtyFiles.Add(file);
            }
            return newDefinition.Key;
        }

        /// <summary>
        /// Queues every unbound definition in the section and its " -" subsections for deletion
        /// when initialization completes. Only definitions unbound at the time of the call are
        /// queued.
        /// </summary>
        internal static void RetireUnboundSectionTree(string section)
        {
            var file = SettingsFile(section);
            foreach (var definition in OrphanedSettings(file).Keys)
                if (definition.Section == section || definition.Section.StartsWith(section + " -", StringComparison.Ordinal))
                    retiredSettings.Add((file, definition));
        }

        /// <summary>
        /// Returns an unbound value and queues its definition for deletion. fallback is returned
        /// when the value is missing or cannot be converted to T.
        /// </summary>
        internal static T ReadRetiredValue<T>(string section, string key, T fallback)
        {
            var file = SettingsFile(section);
            var definition = new ConfigDefinition(section, key);
            retiredSettings.Add((file, definition));
            if (!OrphanedSettings(file).TryGetValue(definition, out var raw)) return fallback;
            try { return (T)TomlTypeConverter.ConvertToValue(raw, typeof(T)); }
            catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Moves a value read from an old location into a newly bound entry. It acts only during
        /// startup, only when the entry's definition was not in the file at startup, and only if
        /// the values differ. For example, old value 5 and new default 3 set the entry to 5, while
        /// a definition already on disk keeps the user's value.
        /// </summary>
        internal static void UseMigratedValue<T>(ConfigEntry<T> entry, T previous)
        {
            if (!originalDefinitions.TryGetValue(entry.ConfigFile, out var original) ||
                original.Contains(entry.Definition) ||
                EqualityComparer<T>.Default.Equals(entry.Value, previous)) return;
            entry.Value = previous;
        }

        /// <summary>
        /// Key renaming runs before section routing because DebugSection looks at the renamed key.
        /// The file is chosen from the section before SurvivorConfigSections.Sorted, and the
        /// description uses that unsorted section and the key without client markers.
        /// </summary>
        internal static ConfigEntry<T> Bind<T>(
            string section, string key, T defaultValue, string description,
            bool clientSide = false)
        {
            key = DebugKey(section, key);
            section = DebugSection(section, key);
            var file = SettingsFile(section);
            var originalSection = section;
            section = SurvivorConfigSections.Sorted(section);
            key = PrepareClientKey(file, section, key, clientSide);
            return Register(file.Bind(section, key, defaultValue,
                VanillaConfigDescriptions.Add(originalSection, ClientLabelBase(key), description)), clientSide);
        }

        /// <summary>
        /// Same steps as the string overload, for callers that pass a ConfigDescription.
        /// </summary>
        internal static ConfigEntry<T> Bind<T>(
            string section, string key, T defaultValue, ConfigDescription description,
            bool clientSide = false)
        {
            key = DebugKey(section, key);
            section = DebugSection(section, key);
            var file = SettingsFile(section);
            var originalSection = section;
            section = SurvivorConfigSections.Sorted(section);
            key = PrepareClientKey(file, section, key, clientSide);
            return Register(file.Bind(section, key, defaultValue,
                VanillaConfigDescriptions.Add(originalSection, ClientLabelBase(key), description)), clientSide);
        }

        /// <summary>
        /// A setting that is not synced is handled as client-side, so it is local-only and gets the
        /// "(Client) " key.
        /// </summary>
        internal static ConfigEntry<bool> BindBool(
            string section, string key, bool defaultValue, string description,
            bool clientSide = false, bool synced = true)
        {
            return Bind(section, key, defaultValue, description, clientSide || !synced);
        }

        /// <summary>
        /// Final step for every binding. Client-side entries are rebound under the client key if
        /// needed, with the current value as the new default. A definition new to its file during
        /// startup queues that file for saving. The shared EntryInfo is linked, and only the first
        /// entry per id is stored and gets the change handler.
        /// </summary>
        internal static ConfigEntry<T> Register<T>(ConfigEntry<T> entry, bool clientSide = false)
        {
            if (clientSide)
            {
                var key = PrepareClientKey(entry.ConfigFile, entry.Definition.Section, entry.Definition.Key, true);
                if (key != entry.Definition.Key)
                    entry = entry.ConfigFile.Bind(entry.Definition.Section, key, entry.Value,
                        entry.Description);
            }
            if (!initializationFinished &&
                originalDefinitions.TryGetValue(entry.ConfigFile, out var original) &&
                !original.Contains(entry.Definition))
                dirtyFiles.Add(entry.ConfigFile);
            var id = Id(entry.Definition);
            if (!infoById.TryGetValue(id, out var info))
            {
                info = new EntryInfo { Id = id };
                infoById.Add(id, info);
            }
            entryInfo[entry] = info;
            if (!entries.ContainsKey(id))
            {
                entries.Add(id, entry);
                // Invalidates the cached key hash because the set of synced ids may have changed.
                syncedKeyHash = null;
                // On the host, any change schedules a broadcast. A client following the host skips
                // the notification for synced settings, because the host value hides the local
                // edit. The debug switch always notifies, since local-only debug settings read its
                // local value.
                entry.SettingChanged += (_, _) =>
                {
                    if (!initializationFinished) dirtyFiles.Add(entry.ConfigFile);
                    if (NetworkServer.active) ScheduleBroadcast();
                    if (!(UsingHost && !info.LocalOnly) || (object)entry == useDebugOptions) NotifyChanged();
                };
            }
            // LocalOnly is never cleared once set, so binding an id as client-side once keeps it
            // out of sync.
            if (clientSide && !info.LocalOnly)
            {
                localOnly.Add(id);
                info.LocalOnly = true;
                syncedKeyHash = null;
            }
            return entry;
        }

        /// <summary>
        /// True only for a connected non-host that has accepted a snapshot; the host itself always
        /// uses its local values.
        /// </summary>
        private static bool UsingHost => received && NetworkClient.active && !NetworkServer.active;

        /// <summary>
        /// Entry objects not seen by Register fall back to lookup by id, and the result is cached,
        /// even when it is null.
        /// </summary>
        private static EntryInfo Info(ConfigEntryBase entry)
        {
            if (entryInfo.TryGetValue(entry, out var info)) return info;
            infoById.TryGetValue(Id(entry.Definition), out info);
            entryInfo[entry] = info;
            return info;
        }

        /// <summary>Resolves per-machine values; use plain Value for startup-only settings.</summary>
        internal static T Get<T>(ConfigEntry<T> entry)
        {
            // Debug-file booleans other than the regenerate setting read false unless debug
            // options are on. Local-only ones check the local debug switch, and synced ones check
            // its effective value, which may come from the host.
            if (entry == null) return default;
            if (typeof(T) == typeof(bool) && entry.ConfigFile == DebugFile && (object)entry != regenerateConfig)
            {
                var gate = Info(entry);
                var debugOptions = gate != null && gate.LocalOnly
                    ? useDebugOptions != null && useDebugOptions.Value
                    : DebugOptionsEnabled;
                if (!debugOptions) return (T)(object)false;
            }
            return EffectiveValue(entry);
        }

        /// <summary>
        /// The host value is used only when following a host, for a synced setting that has a host
        /// value of the right type; in every other case the local value is returned.
        /// </summary>
        private static T EffectiveValue<T>(ConfigEntry<T> entry)
        {
            if (entry == null) return default;
            if (!UsingHost) return entry.Value;
            var info = Info(entry);
            if (info != null && !info.LocalOnly && info.HasHost && info.HostValue is T value) return value;
            return entry.Value;
        }

        /// <summary>
        /// Clears all host values, then parses the host string for each synced entry. An unparsable
        /// value is logged and the local value is used. A missing value becomes the default on
        /// regular lists and the local value on full lists.
        /// </summary>
        private static void ApplyHostValues(bool absentIsDefault)
        {
            foreach (var info in infoById.Values)
            {
                info.HasHost = false;
                info.HostValue = null;
            }
            foreach (var pair in entries)
            {
                if (!infoById.TryGetValue(pair.Key, out var info) || info.LocalOnly) continue;
                var entry = pair.Value;
                if (hostValues.TryGetValue(pair.Key, out var text))
                {
                    try
                    {
                        info.HostValue = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
                        info.HasHost = true;
                    }
                    catch (Exception ex)
                    {
                        RaldaLio.Log.Warning("Invalid host config value for " +
                            pair.Key.Replace("\n", " / ") + ": " + ex.Message);
                    }
                }
                else if (absentIsDefault)
                {
                    info.HostValue = entry.DefaultValue;
                    info.HasHost = true;
                }
            }
        }

        private static void ClearHostValues()
        {
            hostValues.Clear();
            foreach (var info in infoById.Values)
            {
                info.HasHost = false;
                info.HostValue = null;
            }
        }

        private static int? syncedKeyHash;

        // Deterministic FNV-1a; string.GetHashCode is randomized per process.
        private static int SyncedKeyHash()
        {
            if (syncedKeyHash is int cached) return cached;
            // Standard FNV offset basis and prime for 32-bit hashes.
            uint hash = 2166136261;
            foreach (var key in entries.Keys.Where(k => !localOnly.Contains(k)).OrderBy(k => k, StringComparer.Ordinal))
            {
                foreach (var c in key)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                // Mixed in after each key, so ["ab", "c"] and ["a", "bc"] hash differently.
                hash ^= 0xFFFF;
                hash *= 16777619;
            }
            syncedKeyHash = (int)hash;
            return syncedKeyHash.Value;
        }

        /// <summary>
        /// Expected to be called repeatedly. It completes initialization, keeps the host's request
        /// handler and broadcast timer running, and drives the client's snapshot request loop.
        /// </summary>
        internal static void Tick()
        {
            if (bindingsReady && !initializationFinished) CompleteInitialization();
            if (NetworkServer.active && !serverRegistered)
            {
                NetworkServer.RegisterHandler(RequestMessage, OnRequest);
                serverRegistered = true;
            }
            // Leaving the host role drops per-connection state and any pending broadcast, and the
            // handler is registered again next time.
            if (!NetworkServer.active)
            {
                serverRegistered = false;
                lastSnapshotSent.Clear();
                fullConnections.Clear();
                broadcastAt = -1f;
            }
            else if (broadcastAt >= 0f && Time.unscaledTime >= broadcastAt)
            {
                broadcastAt = -1f;
                Broadcast();
            }

            // A host is both client and server, so only a client without a server counts here.
            var inClient = NetworkClient.active && !NetworkServer.active;
            if (!inClient)
            {
                // Dropping back from client mode clears host values and notifies listeners, so
                // they return to local settings.
                if (wasClient || received)
                {
                    ClearHostValues();
                    received = false;
                    NotifyChanged();
                }
                ResetReceiving();
                lastAppliedSnapshotId = -1;
                requestedFull = false;
                currentClient = null;
            }
            else
            {
                var client = NetworkManager.singleton != null ? NetworkManager.singleton.client : null;
                // A new client object means a new connection, so all received state is reset and
                // the snapshot handler registered on it.
                if (client != null && !ReferenceEquals(client, currentClient))
                {
                    currentClient = client;
                    if (received) NotifyChanged();
                    received = false;
                    ClearHostValues();
                    ResetReceiving();
                    lastAppliedSnapshotId = -1;
                    requestedFull = false;
                    client.RegisterHandler(SnapshotMessage, OnSnapshot);
                    nextRequest = 0f;
                }
                // Asks again after every retry interval until a snapshot is accepted; the payload
                // asks for the full list once a mismatch has been seen.
                if (currentClient != null && currentClient.isConnected && !received && Time.unscaledTime >= nextRequest)
                {
                    currentClient.Send(RequestMessage, new SettingsMessage { payload = requestedFull ? FullRequest : "" });
                    nextRequest = Time.unscaledTime + RequestRetrySeconds;
                }
            }
            wasClient = inClient;
        }

        private static void ResetReceiving()
        {
            receivingChunks = null;
            receivingSnapshotId = -1;
            receivedChunks = 0;
        }

        /// <summary>
        /// An unreadable payload counts as a regular request. The connection's latest preference
        /// decides what later broadcasts send it. Example with the 8 s cooldown: a regular request
        /// at t=0 is answered and another at t=5 ignored, but a full request at t=5 is answered.
        /// </summary>
        private static void OnRequest(NetworkMessage message)
        {
            if (!NetworkServer.active || message.conn == null) return;
            var full = false;
            try { full = message.ReadMessage<SettingsMessage>().payload == FullRequest; }
            catch (Exception) { }

            var connection = message.conn.connectionId;
            var now = Time.unscaledTime;
            if (full) fullConnections.Add(connection); else fullConnections.Remove(connection);
            if (lastSnapshotSent.TryGetValue(connection, out var sent) &&
                now - sent.at < ResendCooldownSeconds && (!full || sent.full)) return;
            lastSnapshotSent[connection] = (now, full);
            var conn = message.conn;
            SendSnapshot(full, (type, packet) => conn.Send(type, packet));
        }

        /// <summary>
        /// Later changes before the scheduled time do not push it back, so a burst of edits gives
        /// one broadcast.
        /// </summary>
        private static void ScheduleBroadcast()
        {
            if (broadcastAt < 0f) broadcastAt = Time.unscaledTime + BroadcastDelaySeconds;
        }

        /// <summary>
        /// Builds at most one regular and one full message list, only when a connection needs it,
        /// and sends the same list to every connection of that kind. Each list built gets its own
        /// snapshot id.
        /// </summary>
        private static void Broadcast()
        {
            if (!NetworkServer.active) return;
            List<SnapshotChunkMessage> regular = null;
            List<SnapshotChunkMessage> full = null;
            foreach (var connection in NetworkServer.connections)
            {
                if (connection == null) continue;
                var messages = fullConnections.Contains(connection.connectionId)
                    ? full ?? (full = BuildMessages(true))
                    : regular ?? (regular = BuildMessages(false));
                foreach (var packet in messages) connection.Send(SnapshotMessage, packet);
            }
        }

        private static void SendSnapshot(bool full, Action<short, MessageBase> send)
        {
            foreach (var packet in BuildMessages(full)) send(SnapshotMessage, packet);
        }

        /// <summary>
        /// Packs pairs into chunks in order, estimating each pair as its UTF-8 key and value bytes
        /// plus 4. Costs 5000 then 4000 give two chunks, because 9000 exceeds 8000. An empty
        /// snapshot still makes one empty chunk, so the client can finish receiving. Every chunk
        /// carries the same id, count and key hash.
        /// </summary>
        private static List<SnapshotChunkMessage> BuildMessages(bool full)
        {
            var snapshot = BuildSnapshot(full);
            var chunks = new List<List<KeyValuePair<string, string>>>();
            var current = new List<KeyValuePair<string, string>>();
            var bytes = 0;
            foreach (var pair in snapshot)
            {
                var cost = Encoding.UTF8.GetByteCount(pair.Key) + Encoding.UTF8.GetByteCount(pair.Value) + 4;
                if (current.Count > 0 && bytes + cost > SnapshotChunkBytes)
                {
                    chunks.Add(current);
                    current = new List<KeyValuePair<string, string>>();
                    bytes = 0;
                }
                current.Add(pair);
                bytes += cost;
            }
            chunks.Add(current);

            var snapshotId = ++nextSnapshotId;
            var keyHash = SyncedKeyHash();
            var messages = new List<SnapshotChunkMessage>(chunks.Count);
            for (var i = 0; i < chunks.Count; i++)
            {
                messages.Add(new SnapshotChunkMessage
                {
                    protocol = SyncProtocol,
                    snapshotId = snapshotId,
                    index = i,
                    count = chunks.Count,
                    keyHash = keyHash,
                    full = full,
                    values = chunks[i]
                });
            }
            return messages;
        }

        /// <summary>
        /// Module and startup switches report their startup values, not current edits. Regular
        /// lists leave out values equal to their default text, but always include startup switches
        /// so clients can compare them.
        /// </summary>
        private static List<KeyValuePair<string, string>> BuildSnapshot(bool full)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var source in entries.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (localOnly.Contains(source.Key)) continue;
                var boxed = source.Value.BoxedValue;
                var isStartupSwitch = false;
                foreach (var module in moduleSwitches)
                    if (source.Value == module.Value)
                    {
                        boxed = startupModules[module.Key];
                        isStartupSwitch = true;
                        break;
                    }
                if (startupSwitches.TryGetValue(source.Key, out var startupValue))
                {
                    boxed = startupValue;
                    isStartupSwitch = true;
                }
                var text = TomlTypeConverter.ConvertToString(boxed, source.Value.SettingType);
                if (!full && !isStartupSwitch && text == TomlTypeConverter.ConvertToString(source.Value.DefaultValue, source.Value.SettingType))
                    continue;
                pairs.Add(new KeyValuePair<string, string>(source.Key, text));
            }
            return pairs;
        }

        /// <summary>
        /// Ignored on the host. Stale chunks, from a snapshot already applied or older than the one
        /// being assembled, are dropped.
        /// </summary>
        private static void OnSnapshot(NetworkMessage message)
        {
            if (NetworkServer.active) return;
            var chunk = message.ReadMessage<SnapshotChunkMessage>();
            if (chunk.protocol != SyncProtocol)
            {
                if (!warnedProtocol)
                {
                    warnedProtocol = true;
                    RaldaLio.Log.Warning(
                        "The host uses a different 3QsVanillaTweaks settings format. Install the same version as the host.");
                }
                return;
            }
            // Rejects counts and indexes outside the allowed range, and chunks whose value list
            // failed to deserialize.
            if (chunk.count < 1 || chunk.count > 4096 || chunk.index < 0 || chunk.index >= chunk.count ||
                chunk.values == null) return;
            if (chunk.snapshotId <= lastAppliedSnapshotId ||
                receivingSnapshotId >= 0 && chunk.snapshotId < receivingSnapshotId) return;
            nextRequest = Time.unscaledTime + RequestRetrySeconds;
            // A different snapshot means the host retried.
            if (chunk.snapshotId != receivingSnapshotId || receivingChunks == null || receivingChunks.Length != chunk.count)
            {
                receivingSnapshotId = chunk.snapshotId;
                receivingChunks = new List<KeyValuePair<string, string>>[chunk.count];
                receivedChunks = 0;
            }
            // A repeated index is ignored, so duplicates cannot complete a snapshot early.
            if (receivingChunks[chunk.index] == null)
            {
                receivingChunks[chunk.index] = chunk.values;
                receivedChunks++;
            }
            if (receivedChunks != receivingChunks.Length) return;
            var chunks = receivingChunks;
            ResetReceiving();
            lastAppliedSnapshotId = chunk.snapshotId;

            // Normal partial lists require compatible definitions.
            if (!chunk.full && chunk.keyHash != SyncedKeyHash())
            {
                if (!requestedFull)
                {
                    requestedFull = true;
                    RaldaLio.Log.Info(
                        "Host settings list differs from this game's; requesting the complete list.");
                    if (currentClient != null && currentClient.isConnected)
                        currentClient.Send(RequestMessage, new SettingsMessage { payload = FullRequest });
                    nextRequest = Time.unscaledTime + RequestRetrySeconds;
                }
                return;
            }

            // Unknown ids and local-only ids from the host are dropped before comparing.
            var map = new Dictionary<string, string>();
            foreach (var values in chunks)
                foreach (var pair in values)
                    if (pair.Key != null && pair.Value != null && !localOnly.Contains(pair.Key) && entries.ContainsKey(pair.Key))
                        map[pair.Key] = pair.Value;
            var absentIsDefault = !chunk.full;
            // received is set even when nothing changed, which stops the request loop without
            // reapplying values or notifying.
            var changed = !received || absentIsDefault != hostAbsentIsDefault || map.Count != hostValues.Count;
            if (!changed)
                foreach (var pair in map)
                    if (!hostValues.TryGetValue(pair.Key, out var old) || old != pair.Value) { changed = true; break; }
            received = true;
            if (!changed) { return; }

            hostValues.Clear();
            foreach (var pair in map) hostValues.Add(pair.Key, pair.Value);
            hostAbsentIsDefault = absentIsDefault;
            ApplyHostValues(absentIsDefault);
            CheckModuleCompatibility();
            RaldaLio.Log.Info("Received host settings: " + hostValues.Count +
                (absentIsDefault
                    ? " non-default value(s); other settings use their defaults."
                    : " value(s) (complete list)."));
            NotifyChanged();
        }

        private static string warnedModuleMismatch;

        /// <summary>
        /// Compares the host's startup switch values with this machine's. The warning is logged
        /// once for each distinct set of mismatches and reset once they match.
        /// </summary>
        private static void CheckModuleCompatibility()
        {
            var mismatches = new List<string>();
            foreach (var module in moduleSwitches)
                if (hostValues.TryGetValue(Id(module.Value.Definition), out var text) && bool.TryParse(text, out var enabled) &&
                    enabled != startupModules[module.Key])
                    mismatches.Add(module.Key);
            foreach (var switchValue in startupSwitches)
                if (hostValues.TryGetValue(switchValue.Key, out var text) && bool.TryParse(text, out var enabled) &&
                    enabled != switchValue.Value)
                    mismatches.Add(switchValue.Key.Replace("\n", " / "));
            var warning = string.Join(", ", mismatches);
            if (warning.Length == 0) { warnedModuleMismatch = null; return; }
            if (warning == warnedModuleMismatch) return;
            warnedModuleMismatch = warning;
            RaldaLio.Log.Warning("Startup switches differ from the host: " + warning +
                ". Match the host's switches and restart the game.");
        }

        private static void NotifyChanged()
        {
            EffectiveSettingsChanged?.Invoke();
        }

        /// <summary>
        /// Request body: "full" asks for a complete list, anything else for a regular one; null is
        /// sent as an empty string.
        /// </summary>
        private sealed class SettingsMessage : MessageBase
        {
            public string payload;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(payload ?? "");
            }

            public override void Deserialize(NetworkReader reader)
            {
                payload = reader.ReadString();
            }
        }

        /// <summary>
        /// Wire format: protocol, id, index, count, hash and full flag, then the pair count and
        /// each key and value.
        /// </summary>
        private sealed class SnapshotChunkMessage : MessageBase
        {
            public int protocol;
            public int snapshotId;
            public int index;
            public int count;
            public int keyHash;
            public bool full;
            public List<KeyValuePair<string, string>> values;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(protocol);
                writer.Write(snapshotId);
                writer.Write(index);
                writer.Write(count);
                writer.Write(keyHash);
                writer.Write(full);
                // A null list is written as zero pairs, and null strings are written as empty.
                writer.Write(values?.Count ?? 0);
                if (values == null) return;
                foreach (var pair in values)
                {
                    writer.Write(pair.Key ?? "");
                    writer.Write(pair.Value ?? "");
                }
            }

            public override void Deserialize(NetworkReader reader)
            {
                protocol = reader.ReadInt32();
                // With a foreign protocol nothing more is read, the other fields keep their
                // defaults, and OnSnapshot then drops the chunk.
                if (protocol != SyncProtocol) return;
                snapshotId = reader.ReadInt32();
                index = reader.ReadInt32();
                count = reader.ReadInt32();
                keyHash = reader.ReadInt32();
                full = reader.ReadBoolean();
                var valueCount = reader.ReadInt32();
                // An out-of-range pair count leaves values null, which OnSnapshot rejects.
                if (valueCount < 0 || valueCount > 100000)
                {
                    values = null;
                    return;
                }
                values = new List<KeyValuePair<string, string>>(valueCount);
                for (var i = 0; i < valueCount; i++)
                {
                    var key = reader.ReadString();
                    var value = reader.ReadString();
                    values.Add(new KeyValuePair<string, string>(key, value));
                }
            }
        }
    }
}
