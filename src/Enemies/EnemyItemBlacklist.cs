/*
 * Adds the AIBlacklist tag to configured items once the game has loaded, so enemy item rolls skip
 * them. Each comma-separated entry is resolved by FindItem. It tries an exact catalog name first,
 * then compares letters and digits against internal names and localized display names. The item's
 * tag array is replaced with a copy that includes the new tag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using Config;

namespace Tweaks.Enemies
{
    internal static class EnemyItemBlacklist
    {
        private const string Section = "Enemies - Item Blacklist";
        private const string DefaultItems =
            "Tougher Times, Safer Spaces, Shuriken, Shipping Request Form, Regenerating Scrap," +
            " Shield Booster, Tesla Coil, N'kuhana's Opinion, Frost Relic, Spare Drone Parts, Empathy Cores";
        private static ConfigEntry<bool> enabled = null!;
        private static ConfigEntry<string> items = null!;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(Section, "Enable Additional Blacklist", true, "Keep the listed items out of enemy item rolls. Existing game restrictions remain in place. Restart to apply.");
            items = ConfigManager.Bind(Section, "Additional Blacklisted Items", DefaultItems,
                "Comma-separated item names or internal names. Applies to enemy item rolls such as Evolution, Void Fields and Simulacrum. Restart to apply.");
            // Deferred to onLoad so the item catalog and language strings are populated before
            // lookup; tags are changed only at that point, hence the restart note.
            RoR2Application.onLoad += Apply;
        }

        private static void Apply()
        {
            if (!ConfigManager.Get<bool>(enabled)) return;
            HashSet<ItemIndex> changed = new HashSet<ItemIndex>();
            foreach (string item in (ConfigManager.Get<string>(items) ?? "").Split(','))
            {
                string name = item.Trim();
                if (name.Length == 0) continue;
                ItemIndex index = FindItem(name);
                // Unresolved names are ignored, and changed skips entries that resolve to an item
                // already handled, such as one written by both display and internal name.
                if (index == ItemIndex.None || !changed.Add(index)) continue;
                ItemDef? def = ItemCatalog.GetItemDef(index); if (!def) continue;
                List<ItemTag> tags = new List<ItemTag>(def.tags ?? Array.Empty<ItemTag>());
                if (tags.Contains(ItemTag.AIBlacklist)) continue;
                tags.Add(ItemTag.AIBlacklist);
                def.tags = tags.ToArray();
            }
        }

        private static ItemIndex FindItem(string name)
        {
            // These two display names are mapped straight to their internal names before the
            // general search.
            switch (Normalize(name))
            {
                case "TESLACOIL": name = "ShockNearby"; break;
                case "SHIELDBOOSTER": name = "ShieldBooster"; break;
            }
            ItemIndex exact = ItemCatalog.FindItemIndex(name);
            if (exact != ItemIndex.None) return exact;

            string wanted = Normalize(name);
            // Scans every item in turn, comparing the normalized internal name and localized name;
            // the first match in index order wins.
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                ItemDef? def = ItemCatalog.GetItemDef((ItemIndex)i);
                if (def && (Normalize(def.name) == wanted || Normalize(Language.GetString(def.nameToken)) == wanted))
                    return (ItemIndex)i;
            }
            return ItemIndex.None;
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased; for example, "N'kuhana's Opinion" becomes
        /// "NKUHANASOPINION", and null gives an empty string.
        /// </summary>
        private static string Normalize(string? value)
        {
            StringBuilder sb = new StringBuilder();
            string text = value ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
    }
}
