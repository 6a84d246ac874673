/*
 * On the server, gives each player's master up to five configurable item loadouts once per run,
 * for testing. Init binds an enabled flag and an item list for each loadout and subscribes to body
 * start. When a player body starts, the handler parses each enabled loadout not yet granted to
 * that master. It gives the items that pass SpawnRequirements.ItemAllowed and records the grant in
 * a per-master bit mask. The mask map is cleared when a new run is seen, so a respawn in the same
 * run receives nothing again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using UnityEngine.Networking;
using Config;

namespace Tweaks.DebugStuff {
    internal static class TestLoadout {
        private const string Section = "Debug - Test Loadout";
        /// <summary>
        /// These are parallel arrays indexed 0–4; their length drives both loops, and defaultItems
        /// and purposes in Init must have at least as many entries.
        /// </summary>
        private static readonly ConfigEntry<bool>[] enabled = new ConfigEntry<bool>[5];
        private static readonly ConfigEntry<string>[] items = new ConfigEntry<string>[5];
        /// <summary>
        /// Bit i set means loadout i+1 has been granted. The map is keyed by master because a
        /// respawn creates a new body.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, int> grantedLoadouts = new Dictionary<CharacterMaster, int>();
        private static Run lastLoadoutRun;

        internal static void Init() {
            string[] defaultItems = {
                "Mocha:40, Hopoo Feather:100, Alien Head:50, Dio's Best Friend:10, Rejuvenation Rack:10, Weeping Fungus:10, Ceremonial Dagger:10, Lens-Maker's Glasses:10, Laser Scope:10",
                "Paul's Goat Hoof:2, Hopoo Feather:100, Alien Head:50, Dio's Best Friend:10, Rejuvenation Rack:10, Weeping Fungus:10",
                "Paul's Goat Hoof:5, Hopoo Feather:5, Energy Drink:3",
                "Lens-Maker's Glasses:10, Soldier's Syringe:10, AtG Missile Mk. 1:1, Ukulele:1",
                "Tougher Times:10, Repulsion Armor Plate:5, Dio's Best Friend:3, Cautious Slug:5, Bustling Fungus:5" };
            string[] purposes = { "General testing", "Skill testing without damage items", "Movement testing", "Proc testing", "Defence testing" };
            for (int i = 0; i < enabled.Length; i++) {
                string label = "Loadout " + (i + 1);
                enabled[i] = ConfigManager.BindBool(Section, label + " Enabled", true,
                    "Give each player this loadout once per run. Enabled loadouts combine.", false);
                items[i] = ConfigManager.Bind(Section, label + " Items", defaultItems[i],
                    purposes[i] + ". Comma-separated Item:Count entries. Use item names or internal names. Example: Mocha:40, Feather:5.", false);
            }
            CharacterBody.onBodyStartGlobal += OnPlayerBodyStart;
        }

        private static void OnPlayerBodyStart(CharacterBody body) {
            if (!NetworkServer.active || Run.instance == null || body == null || body.master == null || body.inventory == null || body.master.playerCharacterMasterController == null) return;
            // A new run is detected lazily by comparing against the last run seen, and that run's
            // grants are then forgotten.
            if (lastLoadoutRun != Run.instance) { grantedLoadouts.Clear(); lastLoadoutRun = Run.instance; }
            CharacterMaster master = body.master; int grantedMask;
            grantedLoadouts.TryGetValue(master, out grantedMask);
            for (int loadout = 0; loadout < enabled.Length; loadout++) {
                // For example, loadout index 2 ("Loadout 3") uses bit 1<<2 = 4.
                int bit = 1 << loadout;
                if ((grantedMask & bit) != 0 || !ConfigManager.Get(enabled[loadout])) continue;
                // The list is reparsed on every grant, so edits made mid-run affect loadouts not
                // yet granted, and parse warnings can repeat.
                var parsed = ParseItems(ConfigManager.Get(items[loadout]), loadout + 1);
                foreach (var choice in parsed) {
                    if (SpawnRequirements.ItemAllowed(ItemCatalog.GetItemDef(choice.Key)))
                        body.inventory.GiveItemPermanent(choice.Key, choice.Value);
                }
                // The loadout is marked as granted even if some or all of its items were skipped.
                grantedMask |= bit;
                grantedLoadouts[master] = grantedMask;
                RaldaLio.Log.Info("Debug: granted test loadout " + (loadout + 1) + " to " + master.name + ".");
            }
        }

        /// <summary>
        /// Splits on commas, then on the last colon, so item names may contain colons. A separator
        /// at index 0 or a missing colon is rejected. A count of 0 passes the check but is dropped
        /// after the lookup, so unknown names still warn. Duplicates are summed with a cap:
        /// "Feather:5, Feather:3" gives 8, and overflow clamps to int.MaxValue through a long.
        /// </summary>
        private static Dictionary<ItemIndex, int> ParseItems(string list, int loadout) {
            var result = new Dictionary<ItemIndex, int>();
            foreach (string raw in (list ?? "").Split(',')) {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                int separator = raw.LastIndexOf(':');
                if (separator <= 0 || !int.TryParse(raw.Substring(separator + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) || count < 0) {
                    Warn(loadout, raw, "use Item:Count with a non-negative whole number"); continue;
                }
                string name = raw.Substring(0, separator).Trim();
                ItemIndex index = FindItem(name);
                if (index == ItemIndex.None) { Warn(loadout, raw, "item not found"); continue; }
                if (count == 0) continue;
                result.TryGetValue(index, out int current);
                result[index] = (int)Math.Min(int.MaxValue, (long)current + count);
            }
            return result;
        }

        /// <summary>
        /// Tries the catalog lookup with the name as given first. Otherwise it compares normalised
        /// keys against each item's internal and localised names and returns the first match in
        /// index order. An empty key returns None without scanning.
        /// </summary>
        private static ItemIndex FindItem(string name) {
            ItemIndex exact = ItemCatalog.FindItemIndex(name);
            if (exact != ItemIndex.None) return exact;
            string key = Normalise(name);
            if (key.Length == 0) return ItemIndex.None;
            for (int i = 0; i < ItemCatalog.itemCount; i++) {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)i);
                if (item && (Normalise(item.name) == key || Normalise(Language.GetString(item.nameToken)) == key)) return (ItemIndex)i;
            }
            return ItemIndex.None;
        }
        /// <summary>
        /// Keeps only letters and digits, in upper case, so "Lens-Maker's Glasses" becomes
        /// "LENSMAKERSGLASSES" and "lens makers glasses" matches it.
        /// </summary>
        private static string Normalise(string name) {
            var text = new StringBuilder(); string raw = name ?? "";
            for (int i = 0; i < raw.Length; i++) { char c = raw[i]; if (char.IsLetterOrDigit(c)) text.Append(char.ToUpperInvariant(c)); }
            return text.ToString();
        }
        /// <summary>
        /// The loadout is the 1-based number shown in the config labels.
        /// </summary>
        private static void Warn(int loadout, string entry, string reason) => RaldaLio.Log.Warning("Debug loadout " + loadout + ": skipped '" + entry.Trim() + "' (" + reason + ").");
    }
}
