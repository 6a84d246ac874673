/*
 * Charges lunar coins for using Bazaar interactables by patching PurchaseInteraction,
 * GenericInteraction (portals), TrialGongInteraction and the scrapper's PickupPickerController
 * through Harmony. For each purchase, the server records a surcharge in serverFees and broadcasts
 * it as a FeeMessage. Clients store it in clientFees by network id, so their interactability
 * checks and prompt text match the server's. Portal, gong and scrapper fees are read straight from
 * config whenever they are needed. Apply must run on the server after a purchase spawns, and both
 * tables are cleared when a run is destroyed.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using RaldaLio;
using Config;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Tweaks.Bazaar {
  internal static class BazaarUseCosts {
    internal sealed class SpawnedSlot: MonoBehaviour {}
    /// <summary>
    /// Writes the network id and then the price, and Deserialize reads them back in that same
    /// order.
    /// </summary>
    sealed class FeeMessage: MessageBase {
      internal NetworkInstanceId Id;
      internal int Price;
      public override void Serialize(NetworkWriter writer) {
        writer.Write(Id);
        writer.Write(Price);
      }
      public override void Deserialize(NetworkReader reader) {
        Id = reader.ReadNetworkId();
        Price = reader.ReadInt32();
      }
    }
    /// <summary>
    /// The same id is used to send fees and to register the client handler, so both sides must
    /// agree on it.
    /// </summary>
    const short FeeMessageId = 189;
    static ConfigEntry<int> scrapperFee;
    static ConfigEntry<int> exitFee;
    static ConfigEntry<int> nullPortalFee;
    static ConfigEntry<int> gongFee;
    /// <summary>
    /// Holds only surcharges on purchases whose own cost is not lunar coins, keyed by the live
    /// component on the server.
    /// </summary>
    static readonly Dictionary<PurchaseInteraction, int> serverFees = new Dictionary<PurchaseInteraction, int>();
    /// <summary>
    /// Keyed by netId because a client identifies a purchase only by its network identity.
    /// </summary>
    static readonly Dictionary<NetworkInstanceId, int> clientFees = new Dictionary<NetworkInstanceId, int>();
    internal static void Init() {
      exitFee = BindCoinPrice("Bazaar - Exit Portal", 0, "Lunar coins to use the Bazaar's Blue Portal. Vanilla: free.");
      nullPortalFee = BindCoinPrice("Bazaar - Null Portal", 0, "Lunar coins to use the portal to the Void Fields. Vanilla: free.");
      gongFee = BindCoinPrice("Bazaar - Ritual Gong", 0, "Lunar coins to use the Ritual Gong. Vanilla: free.");
      ConfigManager.RetireUnboundSectionTree("Bazaar - Lunar Shop Upgrade");
      Harmony harmony = new Harmony("quameTia.sybeVia.Bazaar.UseCosts");
      Type type = typeof(PurchaseInteraction);
      // This postfix can only turn an affordable result into an unaffordable one and never the
      // reverse.
      harmony.Patch(ReflectionTools.Method(type, "CanBeAffordedByInteractor"),
          postfix: new HarmonyMethod(typeof(BazaarUseCosts), nameof(AfterPurchaseAffordability)));

      harmony.Patch(ReflectionTools.Method(type, "GetInteractability"),
          postfix: new HarmonyMethod(typeof(BazaarUseCosts), nameof(AfterInteractability)));
      // Runs at very high priority so an unpaid fee blocks the purchase before lower-priority
      // prefixes see it.
      harmony.Patch(ReflectionTools.Method(type, "OnInteractionBegin"),
          prefix: new HarmonyMethod(typeof(BazaarUseCosts), nameof(BeforePurchase)) { priority = Priority.VeryHigh });
      // Priority.First makes the fee text get appended before other postfixes edit the string.
      harmony.Patch(ReflectionTools.Method(type, "GetContextString"),
          postfix: new HarmonyMethod(typeof(BazaarUseCosts), nameof(AfterContext)) { priority = Priority.First });
      harmony.Patch(ReflectionTools.Method(type, "OnDestroy"), prefix: new HarmonyMethod(typeof(BazaarUseCosts), nameof(RemovePurchaseFee)));
      // Clearing at run end keeps entries for destroyed objects out of the next run.
      Run.onRunDestroyGlobal += _ => { serverFees.Clear(); clientFees.Clear(); };
      // Polled every frame because the NetworkManager's client can be replaced at any time, and
      // each new one needs the handler.
      RoR2Application.onUpdate += RegisterClient;
      // A player who loads the scene after the fees were broadcast still receives every current
      // fee.
      NetworkUser.onNetworkUserLoadedSceneServer += SendFees;
      PatchFee(harmony, typeof(GenericInteraction), nameof(BeforePortalUse));
      PatchFee(harmony, typeof(TrialGongInteraction), nameof(BeforeGongUse));
      PatchFee(harmony, typeof(PickupPickerController), nameof(BeforeScrapperUse), nameof(AfterScrapperUse));
    }
    /// <summary>
    /// Patches interactability, context text and the interaction start of one type. The start
    /// prefix runs last, so other prefixes can still cancel the interaction before a charge is
    /// made.
    /// </summary>
    static void PatchFee(Harmony harmony, Type type, string begin, string after = null) {
      Type owner = typeof(BazaarUseCosts);
      // GenericInteraction implements the IInteractable methods explicitly, so they are found
      // under their interface-qualified names.
      string prefix = type == typeof(GenericInteraction) ? "RoR2.IInteractable." : "";
      harmony.Patch(ReflectionTools.Method(type, prefix + "GetInteractability"),
          postfix: new HarmonyMethod(owner, nameof(AfterInteractability)));
      harmony.Patch(ReflectionTools.Method(type, prefix + "GetContextString"),
          postfix: new HarmonyMethod(owner, nameof(AfterContext)) { priority = Priority.First });
      harmony.Patch(ReflectionTools.Method(type, prefix + "OnInteractionBegin"),
          new HarmonyMethod(owner, begin) { priority = Priority.Last },
          after != null ? new HarmonyMethod(owner, after) : null);
    }
    /// <summary>
    /// Reads the value stored under the retired key "Use Cost" and carries it into the new key. The
    /// new key is limited to 0–999.
    /// </summary>
    internal static ConfigEntry<int> BindCoinPrice(string section, int cost, string description) {
      int migrated = ConfigManager.ReadRetiredValue<int>(section, "Use Cost", cost);
      ConfigEntry<int> entry = ConfigManager.Bind(section, "Lunar Coin Use Cost", cost, new ConfigDescription(description, new AcceptableValueRange<int>(0, 999)));
      ConfigManager.UseMigratedValue(entry, migrated); return entry;
    }
    internal static ConfigEntry<int> BindSurcharge(string section, int cost = 0) {
      ConfigManager.ReadRetiredValue<int>(section, "Use Cost", -1);
      return ConfigManager.Bind(section, "Lunar Coin Use Cost", cost, new ConfigDescription("Lunar coins charged in addition to the usual payment. Vanilla coin surcharge: 0.", new AcceptableValueRange<int>(0, 999)));
    }
    /// <summary>
    /// Names are matched by prefix first and then exactly. Scrapper stores its entry in scrapperFee
    /// and returns null, so Apply never adds that fee to a purchase.
    /// </summary>
    internal static ConfigEntry<int> BindSpawn(string section, string name) {
      if (name.StartsWith("Lunar Pod", StringComparison.Ordinal)) return BindCoinPrice(section, 1, "Lunar coins to open the pod. Vanilla: 1.");
      if (name.StartsWith("Lunar Seer", StringComparison.Ordinal)) return BindCoinPrice(section, 1, "Lunar coins per use. Vanilla: 3.");
      if (name.StartsWith("Shrine of the Woods", StringComparison.Ordinal)) return BindCoinPrice(section, 1, "Lunar coins per use in the Bazaar. Vanilla uses gold.");
      switch (name) {
      case "Cleansing Pool": return BindSurcharge(section, 1);
      case "Shrine of Order": return BindCoinPrice(section, 1, "Starting lunar-coin price. Later uses follow the shrine's price scaling. Vanilla: 1.");
      case "Scrapper": scrapperFee = BindCoinPrice(section, 0, "Lunar coins to open the scrapping menu. Vanilla: free."); return null;
      case "Wandering Chef": return null;
      default: return BindSurcharge(section);
      }
    }
    /// <summary>
    /// When the purchase already costs lunar coins, the configured price replaces that cost.
    /// Otherwise it becomes an extra coin charge, paid by a listener on onPurchase. For example, a
    /// price of 2 on a gold purchase deducts 2 coins once the purchase goes through.
    /// </summary>
    internal static void Apply(PurchaseInteraction purchase, ConfigEntry<int> entry) {
      if (!NetworkServer.active || !purchase || entry == null) return;
      int price = ConfigManager.Get(entry);
      if (purchase.costType == CostTypeIndex.LunarCoin) { purchase.Networkcost = price; return; }
      // The duplicate check stops a second listener being added, which would charge the buyer
      // twice.
      if (price == 0 || serverFees.ContainsKey(purchase)) return;
      serverFees.Add(purchase, price);
      if (purchase.onPurchase == null) purchase.onPurchase = new PurchaseEvent();
      purchase.onPurchase.AddListener(activator => Pay(price, activator));
      SendFee(purchase, price);
    }
    /// <summary>
    /// Runs before OnDestroy so that a destroyed purchase leaves no entry behind on either side.
    /// </summary>
    static void RemovePurchaseFee(PurchaseInteraction __instance) {
      if (NetworkServer.active) serverFees.Remove(__instance); else clientFees.Remove(__instance.netId);
    }
    /// <summary>
    /// Returns 0 outside the Bazaar even when an entry exists.
    /// </summary>
    static int PurchaseFee(PurchaseInteraction purchase) {
      if (!BazaarSpawnHelper.InBazaar()) return 0;
      int price;
      return NetworkServer.active
        ? (serverFees.TryGetValue(purchase, out price) ? price : 0)
        : (clientFees.TryGetValue(purchase.netId, out price) ? price : 0);
    }
    /// <summary>
    /// Only the server refuses an unpaid purchase, so clients always let the original method run.
    /// </summary>
    static bool BeforePurchase(PurchaseInteraction __instance, Interactor activator) => !NetworkServer.active || CanPay(PurchaseFee(__instance), activator);
    static void AfterPurchaseAffordability(PurchaseInteraction __instance, Interactor activator, ref bool __result) {
      if (__result) __result = CanPay(PurchaseFee(__instance), activator);
    }
    /// <summary>
    /// Checks and charges in a single call for code that completes a purchase by its own path.
    /// </summary>
    internal static bool TryPayPurchaseFee(PurchaseInteraction purchase, Interactor activator) {
      int price = PurchaseFee(purchase);
      if (!CanPay(price, activator)) return false;
      Pay(price, activator);
      return true;
    }
    internal static void SendFee(PurchaseInteraction purchase) {
      int price; if (purchase && serverFees.TryGetValue(purchase, out price)) SendFee(purchase, price);
    }
    /// <summary>
    /// Objects without a network id cannot be matched on clients, so they are skipped. A fee goes
    /// to one connection when one is given, or to everyone otherwise.
    /// </summary>
    static void SendFee(PurchaseInteraction purchase, int price, NetworkConnection connection = null) {
      if (!purchase || purchase.netId.IsEmpty()) return;
      FeeMessage message = new FeeMessage { Id = purchase.netId, Price = price };
      if (connection != null) connection.Send(FeeMessageId, message); else NetworkServer.SendToAll(FeeMessageId, message);
    }
    static void SendFees(NetworkUser user) {
      if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || !user || user.connectionToClient == null) return;
      foreach (KeyValuePair<PurchaseInteraction, int> fee in serverFees) SendFee(fee.Key, fee.Value, user.connectionToClient);
    }
    static NetworkClient registeredClient;
    static void RegisterClient() {
      NetworkManager manager = NetworkManager.singleton;
      NetworkClient client = manager ? manager.client : null;
      // Registration happens once for each client instance, and fees from an earlier client are
      // dropped.
      if (ReferenceEquals(client, registeredClient)) return;
      registeredClient = client;
      clientFees.Clear(); client?.RegisterHandler(FeeMessageId, ReceiveFee);
    }
    static void ReceiveFee(NetworkMessage message) {
      // A host already reads serverFees, so it ignores the echo of its own broadcast.
      if (NetworkServer.active) return;
      FeeMessage fee = message.ReadMessage<FeeMessage>(); clientFees[fee.Id] = fee.Price;
    }
    /// <summary>
    /// Portals are told apart by their context token. A PickupPickerController counts as the
    /// scrapper only when a ScrapperController sits on the same object.
    /// </summary>
    static int Fee(Component interaction) {
      if (!BazaarSpawnHelper.InBazaar()) return 0;
      if (interaction is PurchaseInteraction purchase) return PurchaseFee(purchase);
      if (interaction is GenericInteraction generic) {
        if (generic.contextToken == "PORTAL_SHOP_CONTEXT") return ConfigManager.Get(exitFee);
        if (generic.contextToken == "PORTAL_ARENA_CONTEXT") return ConfigManager.Get(nullPortalFee);
      }
      if (interaction is TrialGongInteraction) return ConfigManager.Get(gongFee);
      if (interaction is PickupPickerController && interaction.GetComponent<ScrapperController>()) return ConfigManager.Get(scrapperFee);
      return 0;
    }
    /// <summary>
    /// Yields a network user only for player-controlled bodies, and null for anything else.
    /// </summary>
    static NetworkUser Buyer(Interactor activator) {
      CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
      return body && body.master ? body.master.playerCharacterMasterController?.networkUser : null;
    }
    /// <summary>
    /// A price of zero is free for any activator. A nonzero price needs a player buyer who can
    /// afford it in lunar coins.
    /// </summary>
    internal static bool CanPay(int price, Interactor activator) => price == 0 || Buyer(activator) && CostTypeCatalog.GetCostTypeDef(CostTypeIndex.LunarCoin).IsAffordable(price, activator);
    internal static void Pay(int price, Interactor activator) {
      // Price is checked to be above zero first, so the cast to uint never wraps.
      NetworkUser buyer = price > 0 ? Buyer(activator) : null; if (buyer) buyer.DeductLunarCoins((uint)price);
    }
    /// <summary>
    /// Produces the styled lunar-coin cost wrapped in parentheses, with a leading space so it can
    /// be appended to prompt text.
    /// </summary>
    internal static string FormatFee(int price) {
      System.Text.StringBuilder cost = new System.Text.StringBuilder();
      CostTypeCatalog.GetCostTypeDef(CostTypeIndex.LunarCoin).BuildCostStringStyled(price, cost, false, true);
      return " (" + cost + ")";
    }
    /// <summary>
    /// __0 is the interactor argument. Only an Available result is downgraded, so other blocking
    /// states stay as they are.
    /// </summary>
    static void AfterInteractability(Component __instance, Interactor __0, ref Interactability __result) {
      if (__result == Interactability.Available && !CanPay(Fee(__instance), __0)) __result = Interactability.ConditionsNotMet;
    }
    static void AfterContext(Component __instance, ref string __result) {
      int price = Fee(__instance);
      if (price > 0) __result += FormatFee(price);
    }
    static bool BeforePortalUse(GenericInteraction __instance, Interactor __0) => ChargeForInteraction(__instance, __0);
    static bool BeforeGongUse(TrialGongInteraction __instance, Interactor __0) => ChargeForInteraction(__instance, __0);
    /// <summary>
    /// Re-checks interactability, which includes the patched fee check, before charging. Returning
    /// false skips the original method, so the interaction never proceeds unpaid.
    /// </summary>
    static bool ChargeForInteraction(Component interaction, Interactor activator) {
      int price = Fee(interaction);
      if (!NetworkServer.active || price == 0) return true;
      if (((IInteractable)interaction).GetInteractability(activator) != Interactability.Available) return false;
      Pay(price, activator); return true;
    }
    /// <summary>
    /// The scrapper charge waits for the postfix, because opening the menu can still fail. __state
    /// carries the price into AfterScrapperUse.
    /// </summary>
    static bool BeforeScrapperUse(PickupPickerController __instance, Interactor __0, out int __state) {
      __state = 0;
      int price = Fee(__instance);
      if (!NetworkServer.active || price == 0) return true;
      NetworkUIPromptController prompt = __instance.GetComponent<NetworkUIPromptController>();
      // A prompt already in use is refused here so that no one pays for a menu they cannot open.
      if (!prompt || prompt.inUse || __instance.GetInteractability(__0) != Interactability.Available) return false;
      __state = price; return true;
    }
    /// <summary>
    /// Charges only when the original method ran and the prompt now belongs to this buyer's master,
    /// meaning the menu actually opened for them.
    /// </summary>
    static void AfterScrapperUse(PickupPickerController __instance, Interactor __0, int __state, bool __runOriginal) {
      if (!__runOriginal || __state == 0) return;
      NetworkUIPromptController prompt = __instance.GetComponent<NetworkUIPromptController>();
      NetworkUser buyer = Buyer(__0);
      if (prompt && buyer && prompt.currentParticipantMaster == buyer.master) Pay(__state, __0);
    }
  }
}
