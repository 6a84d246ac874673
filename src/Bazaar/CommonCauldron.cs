/*
 * Spawns up to two reconfigured cauldrons in Bazaar that cost two green items and drop three tier
 * 1 items, and limits each paid purchase to one payout. Init binds the two config entries,
 * prepares a cloned prefab at game load and installs three Harmony patches. At stage start the
 * payout records are cleared and the cauldrons spawn a frame later; ConfigureCauldron names each
 * instance so the patches can find it. The PurchaseInteraction transpiler clears an instance's
 * record when a purchase goes through, and the DropPickup prefix lets only the first drop after
 * that run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using R2API;
using RoR2;
using RaldaLio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Tweaks.Bazaar
{
    /// <summary>
    /// Adds up to two extra Green-to-White cauldrons to Bazaar. They use the vanilla cauldron model
    /// and PurchaseInteraction behaviour, but pay three common shop drops on the same click.
    /// </summary>
    internal static class CommonCauldron
    {
        internal const string LegacySection = "Bazaar - 04 Common Cauldron";
        internal const string Section = "Bazaar - 05 Extra Interactables - 08 Common Cauldron";
        private const string PrefabPath = "RoR2/Base/LunarCauldrons/LunarCauldron, RedToWhite Variant.prefab";
        private static Stage spawnedStage;
        private static GameObject prefab;
        private static BazaarSpawnHelper.Settings first, second;
        /// <summary>
        /// Instance ids of spawned cauldrons that have already dropped items since their latest
        /// purchase. The set is cleared each stage because ids from the previous stage's objects no
        /// longer apply.
        /// </summary>
        private static readonly HashSet<int> PaidCauldrons = new HashSet<int>();

        internal static void Init()
        {
            first = BazaarSpawnHelper.Bind(Section, "Common Cauldron", PrefabPath,
                50.0f, -120.71f, -24.03f, -6.87f, -0.258f, 0, -0.966f,
                true, false, 0.0f, "-117.210014, -24.2996559, -6.869999, 0, 89.92999, 0",
                "Common Cauldron", LegacySection, "Add Green-to-White Cauldron",
                "Allow the extra cauldron that trades two uncommon items for three common items.");
            // The second cauldron has a reduced binding, but its settings go through the same Roll
            // and Spawn path as the first.
            second = BazaarSpawnHelper.BindFormerUnlockOnly("Common Cauldron 2", PrefabPath,
                -122.77f, -22.82f, -5.53f, 0.99f, 0, -0.5f, "-121.639633, -23.8940716, -6.592497, 5.00000143, 156.796082, 0", 0.0f);
            // Runs at game load. If preparation fails, prefab stays null and SpawnCauldrons spawns
            // nothing.
            RoR2Application.onLoad += PreparePrefab;

            Harmony harmony = new Harmony("quameTia.sybeVia.Bazaar.CommonCauldron");
            harmony.Patch(ReflectionTools.Method(typeof(Stage), "Start"), postfix: new HarmonyMethod(typeof(CommonCauldron), nameof(OnStageStart)));
            harmony.Patch(ReflectionTools.Method(typeof(ShopTerminalBehavior), nameof(ShopTerminalBehavior.DropPickup), new Type[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(CommonCauldron), nameof(BeforeCustomCauldronDrop)));
            harmony.Patch(ReflectionTools.Method(typeof(PurchaseInteraction), nameof(PurchaseInteraction.OnInteractionBegin)),
                transpiler: new HarmonyMethod(typeof(CommonCauldron), nameof(PurchaseIL)));
            Log.Info("Bazaar extra common cauldron registered.");
        }

        private static void PreparePrefab()
        {
            try
            {
                GameObject original = Addressables.LoadAssetAsync<GameObject>(PrefabPath).WaitForCompletion();
                if (!original) throw new InvalidOperationException("The cauldron prefab could not be loaded.");
                // InstantiateClone makes a copy, so the vanilla Red-to-White cauldron keeps its
                // own values. The clone's name differs from the one the patches search for;
                // ConfigureCauldron gives each spawned instance that name.
                prefab = PrefabAPI.InstantiateClone(original, "melreVex_BazaarGreenToWhiteCauldron", true);
                PurchaseInteraction purchase = prefab.GetComponent<PurchaseInteraction>();
                ShopTerminalBehavior terminal = prefab.GetComponent<ShopTerminalBehavior>();
                purchase.costType = CostTypeIndex.GreenItem;
                purchase.cost = 2;
                terminal.itemTier = ItemTier.Tier1;
                terminal.dropTable = null;
                terminal.dropAmount = 3;
                terminal.debt = 1;
            }
            catch (Exception exception)
            {
                prefab = null;
                Log.Warning("Could not prepare the Bazaar common cauldron: " + exception.Message);
            }
        }

        /// <summary>
        /// Harmony prefix for DropPickup: returning true runs the original and false skips it.
        /// Calls off the server, calls outside Bazaar, and terminals not under an object named by
        /// ConfigureCauldron all pass through.
        /// </summary>
        private static bool BeforeCustomCauldronDrop(ShopTerminalBehavior __instance)
        {
            if (!NetworkServer.active || __instance == null || !InBazaar()) return true;
            Transform root = __instance.transform;
            Transform custom = null;
            // Walks up through the parents, so a terminal on a child object still maps to the
            // cauldron root.
            while (root != null)
            {
                if (root.gameObject.name == "melreVex_GreenToWhiteCauldron") { custom = root; break; }
                root = root.parent;
            }
            if (custom == null) return true;
            int id = custom.gameObject.GetInstanceID();
            // Add fails when this cauldron has already dropped since its last purchase. Example: a
            // purchase clears id 42, the first DropPickup adds 42 and drops, and a second
            // DropPickup before the next purchase finds 42 and returns false.
            if (!PaidCauldrons.Add(id))
            {
                Log.Info("Prevented duplicate common cauldron payout for the current purchase (already dispensed 3 items).");
                return false;
            }
            // These are set on the instance just before the original runs, so the permitted drop
            // uses three items and debt 1.
            __instance.dropAmount = 3; __instance.debt = 1;
            return true;
        }

        /// <summary>
        /// Called from the injected IL at the point where OnInteractionBegin loads onPurchase.
        /// Removing the id allows exactly one more DropPickup payout for that cauldron.
        /// </summary>
        private static void BeginPaidPurchase(PurchaseInteraction purchase)
        {
            if (!NetworkServer.active || !purchase || !InBazaar()) return;
            Transform root = purchase.transform;
            while (root)
            {
                if (root.gameObject.name == "melreVex_GreenToWhiteCauldron")
                {
                    PaidCauldrons.Remove(root.gameObject.GetInstanceID()); return;
                }
                root = root.parent;
            }
        }

        /// <summary>
        /// Transpiler on OnInteractionBegin. Before the ldfld of onPurchase it emits ldarg.0, which
        /// is the PurchaseInteraction instance, and a call to BeginPaidPurchase, which takes that
        /// argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> PurchaseIL(IEnumerable<CodeInstruction> instructions)
        {
            int found = 0;
            foreach (CodeInstruction original in instructions)
            {
                bool publicPurchaseCallback = original.opcode == OpCodes.Ldfld &&
                    original.operand is FieldInfo field && field.DeclaringType == typeof(PurchaseInteraction) && field.Name == "onPurchase";
                if (publicPurchaseCallback)
                {
                    // Register the payment before the onPurchase event is loaded and invoked.
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the new first instruction, so jumps into
                    // this spot, and any try region that starts here, also include the inserted
                    // call.
                    load.labels.AddRange(original.labels); original.labels.Clear();
                    load.blocks.AddRange(original.blocks); original.blocks.Clear();
                    yield return load;
                    yield return new CodeInstruction(OpCodes.Call,
                        ReflectionTools.Method(typeof(CommonCauldron), nameof(BeginPaidPurchase)));
                    found++;
                }
                yield return original;
            }
            // Any count other than one means the method body no longer matches the expected shape.
            // Throwing stops the patch rather than injecting the call in the wrong place or not at
            // all.
            if (found != 1) throw new InvalidOperationException("Common cauldron paid-purchase anchor changed: " + found);
        }

        private static bool InBazaar()
        {
            SceneDef scene = SceneCatalog.mostRecentSceneDef;
            // A null scene, for example while loading, counts as not in Bazaar; the name is
            // compared without regard to case.
            return scene != null && string.Equals(scene.baseSceneName, "bazaar", StringComparison.OrdinalIgnoreCase);
        }

        private static void OnStageStart(Stage __instance)
        {
            // Postfix on Stage.Start. The spawnedStage guard keeps repeated calls for one Stage
            // from spawning a second set of cauldrons.
            if (!NetworkServer.active || !InBazaar() || spawnedStage == __instance) return;
            spawnedStage = __instance;
            // A new stage starts; clear instance ids from the previous one.
            PaidCauldrons.Clear();
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, SpawnCauldrons));
        }

        private static void SpawnCauldrons()
        {
            if (!prefab) return;
            // Each entry rolls on its own, so zero, one or both cauldrons can appear.
            foreach (var settings in new[] { first, second })
                if (BazaarSpawnHelper.Roll(settings))
                    BazaarSpawnHelper.Spawn(settings, prefab, settings.Name, settings.Position, settings.Forward, ConfigureCauldron);
        }

        private static void ConfigureCauldron(GameObject instance)
        {
            // BeforeCustomCauldronDrop and BeginPaidPurchase search for this exact name when they
            // walk up the hierarchy.
            instance.name = "melreVex_GreenToWhiteCauldron";
            PurchaseInteraction purchase = instance.GetComponent<PurchaseInteraction>();
            ShopTerminalBehavior terminal = instance.GetComponent<ShopTerminalBehavior>();
            if (!purchase || !terminal) throw new InvalidOperationException("The common cauldron has no shop or purchase component.");
            // The Network-prefixed setters mark the cost values for syncing to clients, while the
            // terminal fields below are set directly.
            purchase.NetworkcostType = CostTypeIndex.GreenItem;
            purchase.Networkcost = 2;
            terminal.itemTier = ItemTier.Tier1; terminal.dropTable = null;
            terminal.dropAmount = 3; terminal.debt = 1;
        }
    }
}
