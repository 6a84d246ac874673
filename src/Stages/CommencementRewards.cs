/*
 * Picks one random reward from a list of rarity weights and launches it as a pickup droplet from a
 * pillar position. Bind registers the config text. Weights reads that text through ConfigManager,
 * parses it with Parse and Rarity, and caches the result until the text changes. Drop does nothing
 * off the server. It keeps only the rarities that still have allowed items, picks a rarity by
 * weight, then picks an item of that rarity and fires it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Stages
{
    internal static class CommencementRewards
    {
        private const string DefaultWeights = "White:50,Green:20,Red:5,Pearl:10,Lunar:15";
        private static ConfigEntry<string> chances;
        /// <summary>
        /// cachedText and cachedWeights form a one-entry cache keyed on the raw config text, so
        /// parsing and its warning happen again only after the text changes.
        /// </summary>
        private static string cachedText;
        private static Dictionary<string, float> cachedWeights;

        internal static void Bind(string section)
        {
            chances = ConfigManager.Bind(section, "Pillar Reward Chances", DefaultWeights,
                "Reward chances as Rarity:Chance, separated by commas. Rarities: White, Green, Red, Yellow, Lunar, Pearl, " +
                "VoidWhite, VoidGreen, VoidRed, VoidYellow. Pearl has a 20% chance to become an Irradiant Pearl. " +
                "Chances are relative; 0 excludes a reward.");
        }

        /// <summary>
        /// Maps a user-written rarity name to one canonical key, ignoring case and spaces, and
        /// several aliases share a key. Unknown names return null so Parse can flag them. Example:
        /// " Void Common" becomes "voidwhite".
        /// </summary>
        internal static string Rarity(string name)
        {
            switch (name.Trim().Replace(" ", "").ToLowerInvariant())
            {
                case "white": case "common": return "white";
                case "green": case "uncommon": return "green";
                case "red": case "rare": case "legendary": return "red";
                case "yellow": case "boss": return "yellow";
                case "blue": case "lunar": return "lunar";
                case "pearl": return "pearl";
                case "voidwhite": case "voidcommon": return "voidwhite";
                case "voidgreen": case "voiduncommon": return "voidgreen";
                case "voidred": case "voidlegendary": return "voidred";
                case "voidyellow": case "voidboss": return "voidyellow";
                default: return null;
            }
        }

        /// <summary>
        /// Splits on commas, then on colons. An entry needs exactly one colon, a known rarity and a
        /// finite number from 0 to 1,000,000, or it is skipped and invalid is set. Repeated
        /// rarities add up, capped at 1,000,000, so "Green:20,green:5" gives green 25. Null text
        /// counts as empty and returns an empty, invalid result.
        /// </summary>
        internal static Dictionary<string, float> Parse(string text, out bool invalid)
        {
            Dictionary<string, float> result = new Dictionary<string, float>(); invalid = false;
            foreach (string raw in (text ?? "").Split(','))
            {
                string[] parts = raw.Split(':');
                string rarity = parts.Length == 2 ? Rarity(parts[0]) : null;
                if (rarity == null || !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float chance) ||
                    float.IsNaN(chance) || float.IsInfinity(chance) || chance < 0f || chance > 1000000f) { invalid = true; continue; }
                result.TryGetValue(rarity, out float previous); result[rarity] = Math.Min(1000000f, previous + chance);
            }
            return result;
        }

        private static Dictionary<string, float> Weights()
        {
            string text = ConfigManager.Get(chances);
            if (cachedWeights != null && text == cachedText) return cachedWeights;
            // The text is cached even when it parses to nothing, so a bad setting falls back to
            // the defaults and warns once, not on every drop.
            cachedText = text; cachedWeights = Parse(text, out bool invalid);
            if (cachedWeights.Count == 0) cachedWeights = Parse(DefaultWeights, out _);
            if (invalid) RaldaLio.Log.Warning("Commencement: invalid pillar reward entries were ignored. Use Rarity:Chance, separated by commas.");
            return cachedWeights;
        }

        /// <summary>
        /// Returns the run's own drop lists, which is why Drop copies the allowed entries into a
        /// new list instead of filtering in place. Pearl and unknown keys get an empty list, and
        /// Drop handles pearl before it reaches here.
        /// </summary>
        private static List<PickupIndex> Pool(string rarity)
        {
            Run run = Run.instance;
            switch (rarity)
            {
                case "white": return run.availableTier1DropList;
                case "green": return run.availableTier2DropList;
                case "red": return run.availableTier3DropList;
                case "yellow": return run.availableBossDropList;
                case "lunar": return run.availableLunarItemDropList;
                case "voidwhite": return run.availableVoidTier1DropList;
                case "voidgreen": return run.availableVoidTier2DropList;
                case "voidred": return run.availableVoidTier3DropList;
                case "voidyellow": return run.availableVoidBossDropList;
                default: return new List<PickupIndex>();
            }
        }

        internal static void Drop(Vector3 pillarPosition)
        {
            // Each drop seeds its generator from one draw of the run's treasure RNG, so every drop
            // advances that stream by one value whatever happens after.
            if (!NetworkServer.active || !Run.instance) return;
            Xoroshiro128Plus rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
            WeightedSelection<string> selection = new WeightedSelection<string>();
            Dictionary<string, List<PickupIndex>> items = new Dictionary<string, List<PickupIndex>>();
            // Weights are relative only among the rarities that pass the filters below. With the
            // defaults and everything allowed, white wins 50 of 100; if no red item is allowed,
            // the total becomes 95 and white wins 50 of 95.
            foreach (KeyValuePair<string, float> chance in Weights())
            {
                if (chance.Value <= 0f) continue;
                if (chance.Key == "pearl")
                {
                    ItemDef pearl = Stage3SpawnHelper.Item("Pearl");
                    if (SpawnRequirements.ItemAllowed(pearl)) selection.AddChoice(chance.Key, chance.Value);
                    continue;
                }
                // Void rarities are skipped entirely unless the DLC1 expansion is enabled.
                if (chance.Key.StartsWith("void", StringComparison.Ordinal) && !SpawnRequirements.ExpansionEnabled("DLC1")) continue;
                List<PickupIndex> options = new List<PickupIndex>();
                foreach (PickupIndex pickup in Pool(chance.Key))
                {
                    PickupDef def = PickupCatalog.GetPickupDef(pickup);
                    ItemDef item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
                    if (SpawnRequirements.ItemAllowed(item)) options.Add(pickup);
                }
                if (options.Count == 0) continue;
                items[chance.Key] = options;
                selection.AddChoice(chance.Key, chance.Value);
            }
            if (selection.Count == 0) return;
            string pool = selection.Evaluate(rng.nextNormalizedFloat);
            PickupIndex dropped;
            // A pearl pick becomes the irradiant form 20% of the time. It falls back to the plain
            // pearl if that form is not allowed, and drops nothing if neither is. Any other rarity
            // picks uniformly from its filtered list, and the upper bound of RangeInt is
            // exclusive.
            if (pool == "pearl")
            {
                ItemDef item = Stage3SpawnHelper.Item(rng.nextNormalizedFloat < 0.2f ? "ShinyPearl" : "Pearl");
                if (!SpawnRequirements.ItemAllowed(item)) item = Stage3SpawnHelper.Item("Pearl");
                if (!SpawnRequirements.ItemAllowed(item)) return;
                dropped = PickupCatalog.FindPickupIndex(item.itemIndex);
            }
            else { List<PickupIndex> options = items[pool]; dropped = options[rng.RangeInt(0, options.Count)]; }
            // The droplet starts 6 units above and 8 units out from the pillar at a random
            // heading, and flies up and outward along that same heading. Example: a heading of 90
            // degrees turns forward into +x, giving a start of pillar + (8, 6, 0) and a velocity
            // of (10, 25, 0).
            Quaternion orbit = Quaternion.AngleAxis(rng.nextNormalizedFloat * 360f, Vector3.up);
            Vector3 start = pillarPosition + Vector3.up * 6f + orbit * new Vector3(0f, 0f, 8f);
            Vector3 velocity = orbit * new Vector3(0f, 25f, 10f);
            GenericPickupController.CreatePickupInfo pickupInfo = new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup(dropped), position = start, rotation = Quaternion.identity,
            };
            PickupDropletController.CreatePickupDroplet(pickupInfo, start, velocity);
        }
    }
}
