/*
 * Collects one configure callback per legendary item id and runs them once the game has loaded.
 * Items are processed in ordinal id order, and ids with no item or with a hidden item are skipped.
 * After every item is configured, LegendaryFieldOptions is installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Tweaks.Items.Uncommon;
namespace Tweaks.Items.Legendary
{
  internal static class LegendaryConfigSupport
  {
    private static readonly Dictionary<string, Action<LegendaryConfig>> registrations =
      new Dictionary<string, Action<LegendaryConfig>>();
    private static bool subscribed;

    internal static void Register(string id, Action<LegendaryConfig> configure)
    {
      // Dictionary.Add throws on a duplicate id, so each item may register only once.
      registrations.Add(id, configure);
      // The load handler is subscribed only on the first registration, so Load runs once for all
      // items.
      if (subscribed) return;
      subscribed = true;
      RoR2Application.onLoad += Load;
    }

    private static void Load()
    {
      UncommonItemSupport.Ensure();

      // Ordinal sorting fixes the order in which configs are created, independent of registration
      // order.
      foreach (KeyValuePair<string, Action<LegendaryConfig>> r in registrations.OrderBy(p => p.Key,
        StringComparer.Ordinal))
      {
        ItemDef item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(r.Key));
        if (!item || item.hidden) continue;
        LegendaryConfig c = new LegendaryConfig(item);
        r.Value(c);
        // PreserveText runs after each item's callback, so any text bindings set there are
        // included.
        c.PreserveText();
      }

      LegendaryFieldOptions.Install();
    }
  }
}
