/*
 * Acts as the BepInEx entry point that loads configuration and starts tweak modules found by
 * reflection. Awake sets up logging and invokes a static ConfigManager.Init with the plugin's
 * config file. It then runs the Init of each non-artifact tweak class between UncommonNative's
 * BeginRegistration and FinishRegistration. Start later runs only the artifact modules, and Update
 * forwards each frame to ConfigManager.Tick.
 */
using BepInEx;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace RaldaLio
{
    /// <summary>
    /// The three R2API modules are hard dependencies; the other two are soft, so the plugin still
    /// loads without them.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.colors")]
    [BepInDependency("Viliger.RegisterCommandChest", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(RetroactiveMacroGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class VanillaTweaksPlugin : BaseUnityPlugin
    {
        public const string PluginAuthor = "quameTia";
        public const string PluginName = "sybeVia";
        public const string PluginGUID = PluginAuthor + "." + PluginName;
        public const string PluginVersion = "0.5.3";
        internal const string RetroactiveMacroGuid = "Onyx.RetroactiveMacro";

        void Awake()
        {
            Log.Init(Logger);
            var startup = Stopwatch.StartNew();
            InitializeConfigManager();
            Log.Info($"[Startup] Config initialisation: {startup.Elapsed.TotalSeconds:F2} s.");
            Tweaks.Items.Uncommon.UncommonNative.BeginRegistration();
            try
            {
                InitializeTweaks(false);
            }
            finally
            {
                // The finally block pairs FinishRegistration with BeginRegistration even when
                // InitializeTweaks throws.
                Tweaks.Items.Uncommon.UncommonNative.FinishRegistration();
            }
            Log.Info($"[Startup] Awake total: {startup.Elapsed.TotalSeconds:F2} s.");
            Log.Info($"{PluginName} initialized (artifact registration scheduled for Start).");
        }
        void Update()
        {
            global::Config.ConfigManager.Tick();
        }
        /// <summary>
        /// Artifact modules run here, after Awake ran all other tweaks, so the two calls together
        /// cover each Tweaks class once.
        /// </summary>
        void Start()
        {
            InitializeTweaks(true);
        }

        void InitializeConfigManager()
        {
            // The match is by simple class name in any namespace, and needs a static Init taking
            // exactly one ConfigFile.
            var configManagerType = Assembly.GetExecutingAssembly().GetTypes().FirstOrDefault(type =>
                type.IsClass &&
                type.Name == "ConfigManager" &&
                type.GetMethod(
                    "Init",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    new[] { typeof(global::BepInEx.Configuration.ConfigFile) },
                    null) != null);

            if (configManagerType == null)
            {
                Log.Warning("Could not find ConfigManager.Init(ConfigFile); tweak initialization skipped.");
                return;
            }

            var init = configManagerType.GetMethod(
                "Init",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new[] { typeof(global::BepInEx.Configuration.ConfigFile) },
                null);
            // An exception thrown by Init leaves Awake before BeginRegistration is called.
            init.Invoke(null, new object[] { Config });
        }

        void InitializeTweaks(bool artifactsOnly)
        {
            // The ordinal prefix "Tweaks." accepts sub-namespaces but not a namespace such as
            // TweaksExtra, and sorting by FullName keeps the start-up order the same between runs.
            var tweakTypes = Assembly.GetExecutingAssembly().GetTypes()
                .Where(type =>
                    type.IsClass
                    && type.Namespace != null
                    && (type.Namespace == "Tweaks" || type.Namespace.StartsWith("Tweaks.", StringComparison.Ordinal)))
                .OrderBy(type => type.FullName)
                .ToArray();

            var initialized = 0;
            foreach (var type in tweakTypes)
            {
                // Tweaks.RoRArtifacts and its sub-namespaces are handled only when artifactsOnly
                // is true and everything else only when false; for example,
                // Tweaks.Items.Uncommon.X runs in Awake.
                var isArtifactModule = type.Namespace == "Tweaks.RoRArtifacts" || type.Namespace.StartsWith("Tweaks.RoRArtifacts.", StringComparison.Ordinal);
                if (isArtifactModule != artifactsOnly)
                {
                    continue;
                }
                var init = type.GetMethod(
                    "Init",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                // Classes without a static, parameterless, void Init are skipped without a log
                // line.
                if (init == null || init.ReturnType != typeof(void))
                {
                    continue;
                }
                if (!global::Config.ConfigManager.ModuleEnabled(type))
                {
                    Log.Info("Module disabled; skipped tweak: " + type.Name);
                    continue;
                }
                var moduleStopwatch = Stopwatch.StartNew();
                try
                {
                    init.Invoke(null, null);
                    initialized++;
                    Log.Info("Initialized tweak: " + type.Name + " [Startup: " + moduleStopwatch.Elapsed.TotalMilliseconds.ToString("F0") + " ms]");
                }
                catch (Exception ex)
                {
                    Log.Warning("Failed to initialize tweak " + type.FullName + ": " + ex);
                }
            }
            Log.Info("Initialized " + initialized + (artifactsOnly ? " artifact module(s)." : " non-artifact tweak(s)."));
        }
    }
}
