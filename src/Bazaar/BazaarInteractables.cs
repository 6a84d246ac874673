/*
 * Adds three optional interactables to the Bazaar. Each one lives in its own static class, and all
 * three are built the same way. Init binds that class's settings, which are a config section, a
 * prefab path and placement numbers, through BazaarSpawnHelper.Bind. It then passes the class and
 * the name of its AfterStageStart handler to BazaarSpawnHelper.Register. When the handler runs on
 * the server, in the Bazaar, for a stage it has not handled yet, it starts a coroutine on that
 * stage through BazaarSpawnHelper.SpawnNextFrame. That callback rolls against the settings and, on
 * success, spawns the prefab at the configured position and facing.
 */
using BepInEx.Configuration;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Bazaar
{
    internal static class Scrapper
    {
        /// <summary>
        /// Settings are filled by Init and read by the spawn callback, so Init has to run before
        /// any stage handler fires.
        /// </summary>
        private static BazaarSpawnHelper.Settings settings;
        /// <summary>
        /// The last stage already handled, compared by reference. A repeat call for the same Stage
        /// object does nothing, while a later Bazaar visit brings a new Stage and can spawn again.
        /// </summary>
        private static Stage lastStage;
        internal static void Init()
        {
            settings = BazaarSpawnHelper.Bind(
                "Bazaar - 05 Extra Interactables - 03 Scrapper", "03 Scrapper",
                "RoR2/Base/Scrapper/Scrapper.prefab",
                100f, -90f, -23.9f, -6f, 1f, 0f, -0.22f, true, true, 0f,
                "-90.70811, -25.44257, -11.5818949, 356.89032, 102.661507, 355.3265");
            // Only the class and the handler's name are passed, so renaming AfterStageStart needs
            // no change here because nameof tracks it.
            BazaarSpawnHelper.Register(typeof(Scrapper), nameof(Scrapper), nameof(AfterStageStart));
        }
        private static void AfterStageStart(Stage __instance)
        {
            // Spawning is server-only. Setting lastStage before the coroutine starts keeps a
            // second call for the same stage from queuing another spawn.
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || __instance == lastStage) return;
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, () =>
            {
                // Roll decides from the settings whether this visit gets the interactable. Spawn
                // is then given the path, name, position and facing taken from those same
                // settings.
                if (BazaarSpawnHelper.Roll(settings))
                    BazaarSpawnHelper.Spawn(settings, settings.Path, settings.Name, settings.Position, settings.Forward);
            }));
        }
    }

    internal static class ShrineOfOrder
    {
        private static BazaarSpawnHelper.Settings settings;
        /// <summary>
        /// This class has its own lastStage, separate from the other two, so each interactable
        /// tracks its own handled stage.
        /// </summary>
        private static Stage lastStage;
        internal static void Init()
        {
            settings = BazaarSpawnHelper.Bind(
                "Bazaar - 05 Extra Interactables - 01 Shrine of Order", "01 Shrine of Order",
                "RoR2/Base/ShrineRestack/ShrineRestack.prefab",
                50f, -75f, -24.9f, -68f, -0.7f, 0f, 0.6f, true, true, 0f,
                "-75.00001, -23.8620872, -68, 5, 130.1438, 0");
            BazaarSpawnHelper.Register(typeof(ShrineOfOrder), nameof(ShrineOfOrder), nameof(AfterStageStart));
        }
        private static void AfterStageStart(Stage __instance)
        {
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || __instance == lastStage) return;
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, () =>
            {
                if (BazaarSpawnHelper.Roll(settings))
                    BazaarSpawnHelper.Spawn(settings, settings.Path, settings.Name, settings.Position, settings.Forward);
            }));
        }
    }

    internal static class VoidCradle
    {
        private static BazaarSpawnHelper.Settings settings;
        private static Stage lastStage;
        internal static void Init()
        {
            // This call passes fewer arguments than the other two, so whatever Bind uses for the
            // omitted trailing parameters applies to the Void Cradle.
            settings = BazaarSpawnHelper.Bind(
                "Bazaar - 05 Extra Interactables - 05 Void Cradle", "05 Void Cradle",
                "RoR2/DLC1/VoidChest/VoidChest.prefab",
                15f, 44.4f, -274.8f, 13.1f, -0.2f, 0f, -0.97f);
            BazaarSpawnHelper.Register(typeof(VoidCradle), nameof(VoidCradle), nameof(AfterStageStart));
        }
        private static void AfterStageStart(Stage __instance)
        {
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || __instance == lastStage) return;
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, () =>
            {
                if (BazaarSpawnHelper.Roll(settings))
                    BazaarSpawnHelper.Spawn(settings, settings.Path, settings.Name, settings.Position, settings.Forward);
            }));
        }
    }
}
