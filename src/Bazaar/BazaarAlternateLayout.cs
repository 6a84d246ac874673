/*
 * Adds an extra uncommon cauldron, legendary cauldron and Lunar Seer to the Bazaar, and reprices
 * or hides its native objects. Bind creates every config entry, registers PrepareSeer to run on
 * game load, and registers AfterStageStart as a stage-start hook. PrepareSeer builds the networked
 * seer clone that SpawnSeer later needs. On the server, each new Bazaar Stage schedules Spawn for
 * the next frame. Spawn places the extra pieces, then applies costs and slot settings to native
 * seers, cauldrons, lunar shop terminals and the exit portal. Costs are applied in every case, but
 * slot visibility only while BazaarAlternateMode is active.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using R2API;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;
using Tweaks.Stages;

namespace Tweaks.Bazaar
{
    internal static class BazaarAlternateLayout
    {
        private const string UncommonCauldronPath = "RoR2/Base/LunarCauldrons/LunarCauldron, WhiteToGreen.prefab";
        private const string LegendaryCauldronPath = "RoR2/Base/LunarCauldrons/LunarCauldron, GreenToRed Variant.prefab";
        private const string SeerPath = "RoR2/Base/bazaar/SeerStation.prefab";
        /// <summary>
        /// One slot per lunar shop terminal. ApplyShopSlots hands these out in scene order and
        /// stops once all five are used, so this length caps how many terminals are managed.
        /// </summary>
        private static readonly BazaarAlternateMode.Slot[] shopSlots = new BazaarAlternateMode.Slot[5];
        private static BazaarSpawnHelper.Settings uncommon, legendary, seer;
        private static BazaarAlternateMode.Slot seer1, seer2, vanillaUncommon, vanillaLegendary, exitPortal;
        private static ConfigEntry<int> seer1Cost, seer2Cost, uncommonCost, legendaryCost;
        private static GameObject seerPrefab;
        /// <summary>
        /// The last Stage handled, so a repeated start call for the same Stage instance does not
        /// spawn a second set of objects.
        /// </summary>
        private static Stage lastStage;

        internal static void Bind()
        {
            uncommon = BazaarSpawnHelper.BindFormerUnlockOnly("Uncommon Cauldron 2", UncommonCauldronPath, -108.25f, -23.18f, -4.46f, -0.05f, 0f, -1f, "-108.25, -23.93, -4.46, 0, 132.8624, 0", 0f);
            legendary = BazaarSpawnHelper.BindFormerUnlockOnly("Legendary Cauldron 2", LegendaryCauldronPath, -100.24f, -23.31f, -5.78f, -0.4f, 0f, -0.92f, "-100.49, -24.06, -6.53, 0, 183.498566, 0", 0f);
            seer = BazaarSpawnHelper.BindFormerUnlockOnly("Lunar Seer 3", SeerPath, -133.58f, -24.68f, -4.65f, 0.56f, 0f, -0.83f, "-131.83, -25.43, -7.64999962, 0, 145.992508, 0", 50f);
            seer1 = BazaarAlternateMode.BindSlot("Lunar Seer 1", "Lunar Seer 1");
            seer2 = BazaarAlternateMode.BindSlot("Lunar Seer 2", "Lunar Seer 2");
            vanillaUncommon = BazaarAlternateMode.BindSlot("Uncommon Cauldron 1", "Uncommon Cauldron 1");
            vanillaLegendary = BazaarAlternateMode.BindSlot("Legendary Cauldron 1", "Legendary Cauldron 1");
            exitPortal = BazaarAlternateMode.BindSlot("Exit Portal", "Exit Portal");
            // Slots are numbered from 1, so index 0 becomes "Lunar Shop Slot 1" and index 4
            // becomes "Lunar Shop Slot 5".
            for (int index = 0; index < shopSlots.Length; index++)
            {
                string slotName = "Lunar Shop Slot " + (index + 1);
                shopSlots[index] = BazaarAlternateMode.BindSlot(slotName, slotName);
            }
            seer1Cost = BazaarUseCosts.BindCoinPrice("Bazaar - Lunar Seer 1", 1, "Lunar coins per use. Vanilla: 3.");
            seer2Cost = BazaarUseCosts.BindCoinPrice("Bazaar - Lunar Seer 2", 1, "Lunar coins per use. Vanilla: 3.");
            uncommonCost = BazaarUseCosts.BindSurcharge("Bazaar - Uncommon Cauldron", 0);
            legendaryCost = BazaarUseCosts.BindSurcharge("Bazaar - 03 Legendary Cauldron", 0);
            // The seer clone is built after game load rather than here. Until then, or if building
            // it fails, seerPrefab stays null and SpawnSeer does nothing.
            RoR2Application.onLoad += PrepareSeer;
            // AfterStageStart is referenced by name, so renaming that method means changing this
            // string too.
            BazaarSpawnHelper.Register(typeof(BazaarAlternateLayout), "AlternateLayout", nameof(AfterStageStart));
        }

        private static void PrepareSeer()
        {
            try
            {
                GameObject prefab = StageFeatureSpawnHelper.LoadPrefab(SeerPath);
                // The third argument registers the clone for networking, so the server's spawns of
                // it can replicate to clients.
                seerPrefab = PrefabAPI.InstantiateClone(prefab, "melreVex_ExtraBazaarSeer", true);
            }
            catch (Exception exception)
            {
                RaldaLio.Log.Warning("The extra Bazaar seer could not be prepared: " + exception.Message);
            }
        }

        private static void AfterStageStart(Stage __instance)
        {
            // Only the server spawns, and only in the Bazaar. The lastStage check stops a second
            // run for the same Stage.
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || lastStage == __instance) return;
            lastStage = __instance;
            // Spawning is deferred through a coroutine owned by the Stage, so it stops if that
            // Stage is destroyed first.
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, Spawn));
        }

        private static void Spawn()
        {
            BazaarController bazaar = BazaarController.instance;
            // nativeSeers is captured before SpawnSeer extends bazaar.seerStations.
            // ApplyVanillaSettings therefore sees only the scene's own seers, and indices 0 and 1
            // never point to the extra one.
            SeerStationController[] nativeSeers = bazaar && bazaar.seerStations != null ? bazaar.seerStations : Array.Empty<SeerStationController>();
            SpawnCauldron(uncommon);
            SpawnCauldron(legendary);
            SpawnSeer(bazaar, nativeSeers);
            if (bazaar) ApplyVanillaSettings(bazaar, nativeSeers);
        }

        private static void SpawnSeer(BazaarController bazaar, SeerStationController[] nativeSeers)
        {
            if (!BazaarSpawnHelper.Roll(seer) || !seerPrefab) return;
            // Picks the first native seer that still exists, using Unity's null check. It is the
            // template for exit settings and is null if there is none.
            SeerStationController existing = Array.Find(nativeSeers, station => station);
            // The target is chosen against the native seers' destinations, so it tends to differ
            // from theirs.
            SceneDef target = ChooseTarget(bazaar, nativeSeers);
            GameObject spawned = BazaarSpawnHelper.Spawn(seer, seerPrefab, seer.Name, seer.Position, seer.Forward, clone =>
            {
                SeerStationController station = clone.GetComponentInChildren<SeerStationController>(true);
                PurchaseInteraction purchase = station.GetComponent<PurchaseInteraction>();
                station.explicitTargetSceneExitController = existing ? existing.explicitTargetSceneExitController : null;
                // Without a template exit, falls back to the first SceneExitController whose name
                // starts with PortalShop.
                if (!station.explicitTargetSceneExitController) station.explicitTargetSceneExitController = Array.Find(UnityEngine.Object.FindObjectsOfType<SceneExitController>(), exit => exit.name.StartsWith("PortalShop", StringComparison.OrdinalIgnoreCase));
                // The fallback flag copies the template's value, or is turned on when there is no
                // template.
                station.fallBackToFirstActiveExitController = !existing || existing.fallBackToFirstActiveExitController;
                // When no eligible scene exists, the seer is made unpurchasable instead of being
                // left without a destination.
                if (target) station.SetTargetScene(target);
                else purchase.SetAvailable(false);
            });
            if (spawned && bazaar)
            {
                // Appends the new station, so later reads of bazaar.seerStations include it.
                List<SeerStationController> stations = new List<SeerStationController>(nativeSeers) { spawned.GetComponentInChildren<SeerStationController>(true) };
                bazaar.seerStations = stations.ToArray();
            }
        }

        private static void ApplyVanillaSettings(BazaarController bazaar, SeerStationController[] nativeSeers)
        {
            // Native seers are matched by array position: the first gets seer1 and its cost, the
            // second gets seer2. Missing or destroyed entries are skipped.
            if (nativeSeers.Length > 0 && nativeSeers[0]) ApplyScenePurchase(nativeSeers[0].GetComponent<PurchaseInteraction>(), seer1, seer1Cost);
            if (nativeSeers.Length > 1 && nativeSeers[1]) ApplyScenePurchase(nativeSeers[1].GetComponent<PurchaseInteraction>(), seer2, seer2Cost);
            foreach (PurchaseInteraction purchase in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
            {
                // Skips any purchase under a BazaarUseCosts.SpawnedSlot, so the vanilla cauldron
                // settings below never reach it.
                if (purchase.GetComponentInParent<BazaarUseCosts.SpawnedSlot>()) continue;
                // Walks from the purchase up through its parents until the root. The nearest
                // object whose name contains WhiteToGreen or GreenToRed decides the cauldron type,
                // and the walk stops there.
                for (Transform current = purchase.transform; current; current = current.parent)
                {
                    if (current.name.IndexOf("WhiteToGreen", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ApplyScenePurchase(purchase, vanillaUncommon, uncommonCost);
                        break;
                    }
                    if (current.name.IndexOf("GreenToRed", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ApplyScenePurchase(purchase, vanillaLegendary, legendaryCost);
                        break;
                    }
                }
            }
            if (!BazaarAlternateMode.Active) return;
            ApplyShopSlots(bazaar);
            // Every exit whose name starts with PortalShop receives the exitPortal slot.
            foreach (SceneExitController exit in UnityEngine.Object.FindObjectsOfType<SceneExitController>())
                if (exit.name.StartsWith("PortalShop", StringComparison.OrdinalIgnoreCase)) ApplySceneSlot(exit, exitPortal);
        }

        private static void ApplyShopSlots(BazaarController bazaar)
        {
            GameObject[] rootObjects = bazaar.gameObject.scene.GetRootGameObjects();
            // Root objects are sorted by hierarchy position so slot numbering follows scene order.
            // For example, terminals under the first root get slots 1 and 2 before any terminal
            // under the next root.
            Array.Sort(rootObjects, (left, right) => left.transform.GetSiblingIndex().CompareTo(right.transform.GetSiblingIndex()));
            int assigned = 0;
            foreach (GameObject rootObject in rootObjects)
            {
                foreach (ShopTerminalBehavior terminal in rootObject.GetComponentsInChildren<ShopTerminalBehavior>())
                {
                    // Inactive terminals, and terminals that LunarShop.IsBud rejects, take no
                    // slot.
                    if (!terminal.gameObject.activeInHierarchy || !LunarShop.IsBud(terminal)) continue;
                    PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>();
                    if (!purchase) continue;
                    ApplySceneSlot(purchase, shopSlots[assigned++]);
                    // With seven eligible terminals, only the first five are assigned. With three,
                    // slots 4 and 5 go unused.
                    if (assigned == shopSlots.Length) return;
                }
            }
        }

        private static void ApplyScenePurchase(PurchaseInteraction purchase, BazaarAlternateMode.Slot slot, ConfigEntry<int> cost)
        {
            if (!purchase) return;
            BazaarUseCosts.Apply(purchase, cost);
            // The cost is applied whatever the mode, but the slot's visibility rule only in
            // alternate mode.
            if (BazaarAlternateMode.Active) ApplySceneSlot(purchase, slot);
        }

        private static void ApplySceneSlot(Component component, BazaarAlternateMode.Slot slot)
        {
            // Acts on the nearest networked ancestor, so the whole networked object is hidden or
            // published rather than just the child holding the component. Falls back to the
            // component's own object.
            NetworkIdentity identity = component.GetComponentInParent<NetworkIdentity>();
            GameObject attached = identity ? identity.gameObject : component.gameObject;
            bool spawns = ConfigManager.Get<bool>(slot.Spawns);
            if (!spawns)
            {
                attached.SetActive(false);
                BazaarAlternateMode.PublishSceneObject(attached, false);
            }
            else
            {
                BazaarAlternateMode.PublishSceneObject(attached, true);
                BazaarAlternateMode.LockSpawn(attached, slot);
            }
        }

        private static SceneDef ChooseTarget(BazaarController bazaar, SeerStationController[] stations)
        {
            Run run = Run.instance;
            // Returning null means no destination, and SpawnSeer then disables the new seer.
            if (!run || !run.nextStageScene) return null;
            HashSet<int> used = new HashSet<int>();
            // Collects the destinations already shown by active seers, as scene indices.
            foreach (SeerStationController station in stations) if (station && station.gameObject.activeInHierarchy) used.Add(station.ReturnTargetSceneDefIndex());
            List<SceneDef> available = new List<SceneDef>();
            foreach (SceneDef scene in SceneCatalog.allSceneDefs)
            {
                // Keeps scenes that are not filtered out of the Bazaar, are not of scene type 6,
                // share the next stage's stageOrder, and that the run allows picking.
                if (!scene || scene.filterOutOfBazaar || scene.sceneType == (SceneType)6 || scene.stageOrder != run.nextStageScene.stageOrder || !run.CanPickStage(scene)) continue;
                // Uses BazaarController's own unlock check through reflection when both are
                // available. Otherwise a scene counts as unlocked once four stages are cleared, or
                // if it is not locked before looping.
                bool unlocked = bazaar && unlockedBeforeLoop != null ? (bool)unlockedBeforeLoop.Invoke(bazaar, new object[] { scene }) : run.stageClearCount >= 4 || !scene.isLockedBeforeLooping;
                if (unlocked) available.Add(scene);
            }
            if (available.Count == 0) return null;
            List<SceneDef> unused = available.FindAll(scene => !used.Contains((int)scene.sceneDefIndex));
            // Example: with candidates A, B and C and seers on A and B, only C remains. If all
            // three are taken, any of them can be picked.
            List<SceneDef> source = unused.Count > 0 ? unused : available;
            // The upper bound is exclusive, so the index falls between 0 and Count minus 1. The
            // draw advances the run's shared stageRng.
            return source[run.stageRng.RangeInt(0, source.Count)];
        }

        private static void SpawnCauldron(BazaarSpawnHelper.Settings settings)
        {
            // A failed roll spawns nothing, and cauldrons need no setup callback.
            if (BazaarSpawnHelper.Roll(settings)) BazaarSpawnHelper.Spawn(settings, settings.Path, settings.Name, settings.Position, settings.Forward, null);
        }

        /// <summary>
        /// Handle to BazaarController's IsUnlockedBeforeLooping. ChooseTarget checks it for null
        /// and uses its own rule when it is missing.
        /// </summary>
        private static readonly MethodInfo unlockedBeforeLoop = ReflectionTools.Method(typeof(BazaarController), "IsUnlockedBeforeLooping", null, null);
    }
}
