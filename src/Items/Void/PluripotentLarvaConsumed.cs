/*
 * Turns every consumed ExtraLifeVoid back into a working one when a stage starts, if the feature
 * is on. Init creates the config and subscribes OnStageStart to Stage.onStageStartGlobal. The
 * handler walks all character masters on the server, swaps each master's permanent consumed stacks
 * for the same number of regular stacks, and then queues a transform notification.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Void;

// इ❯✿ Pluripotent Larva (Consumed) ✿❮ इ
// The spent-state regeneration subeffect ∘₊✧──◦ ୨୧ ◦──✧₊∘
internal static class PluripotentLarvaConsumed {
    private static UncommonConfig c;

    /// <summary>
    /// Needs the Pluripotent Larva config to be active as well as this one, and the Regenerate Each
    /// Stage setting must also be on.
    /// </summary>
    internal static bool RestoreEnabled =>
        PluripotentLarva.Enabled && c?.Active == true && c.B("Regenerate Each Stage");

    internal static void Init() {
        c = new UncommonConfig("Pluripotent Larva (Consumed)", "ExtraLifeVoidConsumed", true, "Void");
        c.B("Regenerate Each Stage", true,
            "Restore consumed stacks at the start of the next stage. Requires Pluripotent Larva changes to be enabled. Vanilla: false.");
        c.Text(
            () => RestoreEnabled
                ? "At the start of each stage, it transforms into <style=cIsHealing>Pluripotent Larva</style>."
                : "A spent Pluripotent Larva.",
            () => RestoreEnabled
                ? "<style=cIsUtility>Regenerates at the start of the next stage.</style>"
                : "A spent Pluripotent Larva.");
        Stage.onStageStartGlobal += OnStageStart;
    }

    private static void OnStageStart(Stage stage) {
        // Inventory changes are made only on the server and only while a run exists; in any other
        // case the swap is skipped.
        if (!RestoreEnabled || !NetworkServer.active || !Run.instance) {
            return;
        }

        ItemDef regular = DLC1Content.Items.ExtraLifeVoid;
        ItemDef consumed = DLC1Content.Items.ExtraLifeVoidConsumed;
        if (!regular || !consumed) {
            return;
        }

        foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList) {
            if (!master || !master.inventory) {
                continue;
            }

            Inventory inventory = master.inventory;
            // Only permanent stacks are counted and moved: with 2 consumed, 2 are removed and 2
            // regular ones are given.
            int count = inventory.GetItemCountPermanent(consumed.itemIndex);
            if (count <= 0) {
                continue;
            }

            inventory.RemoveItemPermanent(consumed.itemIndex, count);
            inventory.GiveItemPermanent(regular.itemIndex, count);
            // The pickup notification uses the regenerating-scrap transformation type.
            CharacterMasterNotificationQueue.SendTransformNotification(master, consumed.itemIndex, regular.itemIndex,
                CharacterMasterNotificationQueue.TransformationType.RegeneratingScrapRegen);
        }
    }
}
