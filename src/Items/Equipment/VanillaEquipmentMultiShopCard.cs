/*
 * Reworks the Executive Card equipment on game load. It sets a configurable cashback, keeps
 * multishop terminals open after a purchase while any player holds the card, and reopens closed
 * multishops when a holder appears. Harmony patches on MultiShopController Start and OnPurchase
 * keep a ShopRecord component per shop, which holds a snapshot of each terminal's pickup so the
 * terminal can be restored later. A transpiler swaps the cashback constant in two purchase methods
 * for a call to CashbackFraction. If the plugin identified by RetroactiveMacroGuid is loaded, its
 * Executive Card settings are read for the text and no ShopWatcher is created; otherwise
 * ShopWatcher polls for new holders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using Tweaks.Items.Boss;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Items;

namespace Tweaks.Items.Equipment
{
    internal static class VanillaEquipmentMultiShopCard
    {
        /// <summary>
        /// Looked up in Chainloader.PluginInfos; a match with a live Instance disables
        /// RetroactiveEnabled and skips the ShopWatcher.
        /// </summary>
        private const string RetroactiveMacroGuid = "Onyx.RetroactiveMacro";
        /// <summary>
        /// Stays null until Load passes the catalog check; the properties that read it test for
        /// null so they fall back before that.
        /// </summary>
        private static EquipmentConfig config;
        /// <summary>
        /// Holds every ShopRecord between OnEnable and OnDestroy; ReopenClosedShops walks a copy of
        /// it.
        /// </summary>
        private static readonly HashSet<ShopRecord> shops = new HashSet<ShopRecord>();
        private static readonly FieldInfo terminalsField = AccessTools.Field(typeof(MultiShopController), "terminalGameObjects");
        private static readonly MethodInfo setShopAvailable = AccessTools.PropertySetter(typeof(MultiShopController), nameof(MultiShopController.Networkavailable));
        private static readonly FieldInfo terminalPurchasedField = AccessTools.Field(typeof(ShopTerminalBehavior), "hasBeenPurchased");
        /// <summary>
        /// Reflection handles to non-public members; updateTerminalDisplay is invoked with ?. so a
        /// missing method just skips the display refresh.
        /// </summary>
        private static readonly MethodInfo updateTerminalDisplay = AccessTools.Method(typeof(ShopTerminalBehavior), "UpdatePickupDisplayAndAnimations");
        private static bool retroactiveMacroLoaded;
        private static bool macroReopensShops;
        private static bool macroExcludesEquipmentShops;

        internal static void Init() => RoR2Application.onLoad += Load;

        private static void Load()
        {
            EquipmentConfig.MarkLoaded();
            // When the catalog has no such equipment, nothing is configured or patched.
            var equipment = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex("MultiShopCard")); if (!equipment) return;
            // The && short-circuit means retroactiveMacro is only dereferenced below when the flag
            // is true.
            retroactiveMacroLoaded = Chainloader.PluginInfos.TryGetValue(RetroactiveMacroGuid, out PluginInfo retroactiveMacro) && retroactiveMacro.Instance;
            ConfigEntry<bool> macroReopenEntry;
            // If the other plugin lacks this entry, macroReopensShops keeps its default false.
            if (retroactiveMacroLoaded && retroactiveMacro.Instance.Config.TryGetEntry("Executive Card", "Change Credit Card", out macroReopenEntry))
                macroReopensShops = macroReopenEntry.Value;
            ConfigEntry<bool> macroExcludeEntry;
            if (retroactiveMacroLoaded
                && retroactiveMacro.Instance.Config.TryGetEntry("Executive Card", "Exclude Equipment Shops", out macroExcludeEntry))
                macroExcludesEquipmentShops = macroExcludeEntry.Value;
            config = new EquipmentConfig("Executive Card", "MultiShopCard");
            config.Flag("Keep Multishops Open For Everyone", true,
                "While any player holds an Executive Card, unbought terminals stay open for everyone after a purchase.");
            config.Flag("Reopen Previously Closed Multishops", true,
                "When a player gains an Executive Card, reopen unbought terminals in multishops that were already closed. "
                + "RetroactiveMacro handles reopening when its plugin is loaded.");
            // Range 0 to 100; the default 10 matches the 0.1 literal that CashbackIL replaces.
            config.N("Cashback (%)", 10, "Percentage of the purchase cost refunded to the Executive Card holder. Vanilla: 10%.", 0, 100);
            config.Text(Description, PickupDescription);

            Harmony h = new Harmony("quameTia.sybeVia.ExecutiveCardMultishops");
            h.Patch(AccessTools.Method(typeof(MultiShopController), "Start"),
                postfix: new HarmonyMethod(typeof(VanillaEquipmentMultiShopCard), nameof(AfterShopStart)));
            h.Patch(AccessTools.Method(typeof(MultiShopController), "OnPurchase"),
                prefix: new HarmonyMethod(typeof(VanillaEquipmentMultiShopCard), nameof(BeforePurchase)),
                postfix: new HarmonyMethod(typeof(VanillaEquipmentMultiShopCard), nameof(AfterPurchase)));
            // One transpiler serves both targets; AccessTools.Method returns null when
            // FunctionalCoupler has no such method, so that patch is optional.
            HarmonyMethod cashback = new HarmonyMethod(typeof(VanillaEquipmentMultiShopCard), nameof(CashbackIL));
            h.Patch(AccessTools.Method(typeof(MultiShopCardUtils), "OnPurchase"), transpiler: cashback);
            MethodInfo extra = AccessTools.Method(typeof(FunctionalCoupler), "ExtraExecutiveCard");
            if (extra != null) h.Patch(extra, transpiler: cashback);

            // Returning here leaves reopening to the other plugin, so no watcher GameObject exists
            // in that case.
            if (retroactiveMacroLoaded)
            {
                RaldaLio.Log.Info("Executive Card: RetroactiveMacro handles previously closed multishops.");
                return;
            }

            var watcher = new GameObject("melreVex Executive Card Shop Watcher");
            // Keeps the watcher alive across scene loads so it keeps polling between stages.
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            watcher.AddComponent<ShopWatcher>();
        }

        private static bool KeepOpenEnabled { get { return config != null && config.Active && config.B("Keep Multishops Open For Everyone"); } }
        private static bool RetroactiveEnabled
        {
            // Always false while the other plugin is loaded, even if this config asks for
            // reopening.
            get { return !retroactiveMacroLoaded && config != null && config.Active && config.B("Reopen Previously Closed Multishops"); }
        }
        /// <summary>
        /// Formats with up to two decimals, e.g. 12.5 gives "12.5%" and 10 gives "10%".
        /// </summary>
        private static string CashbackText { get { return "<style=cIsUtility>" + config.F("Cashback (%)").ToString("0.##", CultureInfo.InvariantCulture) + "%</style>"; } }

        /// <summary>
        /// Built on each call, so the text follows the current config and the other plugin's
        /// settings read at load.
        /// </summary>
        private static string Description()
        {
            string text = "Whenever you make a gold purchase, get " + CashbackText + " of the spent gold back.";
            text += KeepOpenEnabled ? " While any player holds the card, purchases from <style=cIsUtility>multishop terminals</style> leave the other terminals <style=cIsUtility>open for everyone</style>."
                                    : " If you buy from a <style=cIsUtility>multishop terminal</style>, the other terminals <style=cIsUtility>remain open</style>.";
            if (macroReopensShops)
            {
                text += " While held, <style=cIsUtility>previously closed multishops reopen</style>";
                text += macroExcludesEquipmentShops ? ", except equipment multishops." : ".";
            }
            else if (RetroactiveEnabled)
                text += " When you gain this equipment, <style=cIsUtility>previously closed multishops reopen</style>.";
            return text;
        }

        private static string PickupDescription()
            => "Gain " + CashbackText + " cashback on gold purchases. Multishops <style=cIsUtility>remain open</style>."
               + ((macroReopensShops || RetroactiveEnabled) ? " Reopen closed multishops." : "");

        /// <summary>
        /// Converts percent to fraction, e.g. 25 gives 0.25; when inactive it returns the vanilla
        /// 0.1.
        /// </summary>
        private static float CashbackFraction() => config != null && config.Active ? config.F("Cashback (%)") / 100f : .1f;

        /// <summary>
        /// Each ldc.r4 within 0.00001 of 0.1 becomes a call to the parameterless CashbackFraction,
        /// which pushes a float just like the constant did.
        /// </summary>
        private static IEnumerable<CodeInstruction> CashbackIL(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && Math.Abs(value - .1f) < .00001f)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(VanillaEquipmentMultiShopCard), nameof(CashbackFraction));
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Players without an inventory or with equipment disabled are skipped; the current
        /// equipment is checked first, then every slot in each accessible set.
        /// </summary>
        private static bool AnyPlayerHoldsCard()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                Inventory inventory = player && player.master ? player.master.inventory : null;
                if (!inventory || inventory.GetEquipmentDisabled()) continue;
                if (inventory.currentEquipmentIndex == DLC1Content.Equipment.MultiShopCard.equipmentIndex) return true;
                for (uint slot = 0; slot < inventory.equipmentSlotCount; slot++)
                    for (uint set = 0; set < inventory.accessibleEquipmentSetCount; set++)
                    {
                        EquipmentLocation location = new EquipmentLocation { slot = slot, set = set };
                        if (inventory.GetEquipment(ref location).equipmentIndex == DLC1Content.Equipment.MultiShopCard.equipmentIndex) return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Server only and never for triple drone vendors; the snapshot is taken at spawn, before
        /// any purchase changes terminals.
        /// </summary>
        private static void AfterShopStart(MultiShopController __instance)
        {
            if (!NetworkServer.active || __instance.isTripleDroneVendor) return;
            ShopRecord record = __instance.GetComponent<ShopRecord>();
            if (!record) record = __instance.gameObject.AddComponent<ShopRecord>();
            record.Capture(__instance);
        }

        /// <summary>
        /// Runs before vanilla OnPurchase: Capture marks the bought terminal so it is never
        /// restored, then SetCloseOnTerminalPurchase is called with false for that interaction
        /// while a holder exists.
        /// </summary>
        private static void BeforePurchase(MultiShopController __instance, CostTypeDef.PayCostContext payCostContext)
        {
            if (!NetworkServer.active || !(KeepOpenEnabled || RetroactiveEnabled) || __instance.isTripleDroneVendor) return;
            ShopRecord record = __instance.GetComponent<ShopRecord>();
            if (!record) record = __instance.gameObject.AddComponent<ShopRecord>();
            record.Capture(__instance, payCostContext.purchaseInteraction);
            if (KeepOpenEnabled && AnyPlayerHoldsCard()) __instance.SetCloseOnTerminalPurchase(payCostContext.purchaseInteraction, false);
        }

        /// <summary>
        /// Runs after vanilla handling; shops with no ShopRecord are left alone.
        /// </summary>
        private static void AfterPurchase(MultiShopController __instance)
        {
            if (!NetworkServer.active || !KeepOpenEnabled || __instance.isTripleDroneVendor) return;
            ShopRecord record = __instance.GetComponent<ShopRecord>();
            if (!record) return;
            if (AnyPlayerHoldsCard()) record.Reopen();
        }

        /// <summary>
        /// Iterates a copy so records enabled or destroyed during reopening do not break
        /// enumeration; the truthiness check skips destroyed components.
        /// </summary>
        private static void ReopenClosedShops()
        {
            if (!NetworkServer.active || !RetroactiveEnabled || shops.Count == 0) return;
            foreach (ShopRecord record in new List<ShopRecord>(shops))
                if (record) record.Reopen();
        }

        private sealed class ShopWatcher : MonoBehaviour
        {
            private float nextCheck;
            private bool previouslyHeldCard;
            private bool previouslyEnabled;

            private void Update()
            {
                // Throttled to once per 0.5 s of unscaled time, so pausing does not stall or speed
                // the check.
                if (Time.unscaledTime < nextCheck) return;
                nextCheck = Time.unscaledTime + .5f;
                bool holdsCard = NetworkServer.active && AnyPlayerHoldsCard();
                bool retroactiveEnabled = RetroactiveEnabled;
                // Reopens only on a rising edge: the card appears, or the setting turns on while
                // held. E.g. pickup at one check gives holdsCard true after false, one reopen;
                // later checks do nothing until the card is lost and regained.
                if (holdsCard && retroactiveEnabled && (!previouslyHeldCard || !previouslyEnabled)) ReopenClosedShops();
                previouslyHeldCard = holdsCard;
                previouslyEnabled = retroactiveEnabled;
            }
        }

        /// <summary>
        /// Per-shop snapshot indexed in parallel with the controller's terminal array: pickup,
        /// hidden flag and bought flag for each terminal.
        /// </summary>
        private sealed class ShopRecord : MonoBehaviour
        {
            private MultiShopController controller;
            private GameObject[] terminals;
            private UniquePickup[] contents;
            private bool[] hidden;
            private bool[] bought;

            private void OnEnable() => shops.Add(this);
            private void OnDestroy() => shops.Remove(this);

            /// <summary>
            /// Arrays are reallocated only on the first call or when the terminal count changes,
            /// which also resets the bought flags.
            /// </summary>
            internal void Capture(MultiShopController shop, PurchaseInteraction purchased = null)
            {
                controller = shop;
                GameObject[] currentTerminals = terminalsField.GetValue(shop) as GameObject[];
                if (currentTerminals == null) return;
                if (contents == null || contents.Length != currentTerminals.Length)
                {
                    terminals = currentTerminals;
                    contents = new UniquePickup[currentTerminals.Length];
                    hidden = new bool[currentTerminals.Length];
                    bought = new bool[currentTerminals.Length];
                }
                for (int i = 0; i < currentTerminals.Length; i++)
                {
                    GameObject terminal = currentTerminals[i];
                    if (!terminal) continue;
                    PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>();
                    // The purchased terminal is marked bought and its contents are not overwritten
                    // with whatever the purchase leaves behind.
                    if (purchase == purchased) { bought[i] = true; continue; }
                    ShopTerminalBehavior behavior = terminal.GetComponent<ShopTerminalBehavior>();
                    // Once bought, a terminal's snapshot is frozen; unbought ones refresh on every
                    // capture.
                    if (!bought[i] && behavior)
                    {
                        contents[i] = behavior.CurrentPickup();
                        hidden[i] = behavior.pickupIndexIsHidden;
                    }
                }
            }

            /// <summary>
            /// A terminal is restored only if it is not bought, has a valid snapshot, is not
            /// flagged hasBeenPurchased and is not locked by teleporter activation.
            /// </summary>
            internal void Reopen()
            {
                if (!controller || contents == null) return;
                bool changed = false;
                for (int i = 0; i < terminals.Length; i++)
                {
                    GameObject terminal = terminals[i];
                    if (!terminal || bought[i] || !contents[i].pickupIndex.isValid) continue;
                    PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>();
                    if (!purchase || terminal.GetComponent<ShopTerminalBehavior>() is not ShopTerminalBehavior behavior) continue;
                    if (terminalPurchasedField != null && terminalPurchasedField.GetValue(behavior) is true) continue;
                    // Terminals set to close on teleporter activation stay closed once the
                    // teleporter is past Idle.
                    if (purchase.setUnavailableOnTeleporterActivated && TeleporterInteraction.instance
                        && TeleporterInteraction.instance.activationState > TeleporterInteraction.ActivationState.Idle) continue;
                    // Counts as changed so the controller is marked available even when nothing
                    // needed restoring.
                    if (purchase.available) { changed = true; continue; }
                    // Order matters: the pickup is restored before availability and the display
                    // refresh, so the terminal shows the snapshot item.
                    behavior.SetPickup(contents[i], hidden[i]);
                    purchase.SetAvailable(true);
                    updateTerminalDisplay?.Invoke(behavior, null);
                    changed = true;
                }
                // Marks the whole shop available again through its networked setter when at least
                // one terminal is usable.
                if (changed) setShopAvailable.Invoke(controller, new object[] { true });
            }
        }
    }
}
