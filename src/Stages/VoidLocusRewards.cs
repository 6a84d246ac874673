/*
 * Builds the Void Locus signal reward. Bind registers a Rarity:Chance text setting, Weights parses
 * and caches it, and Pool turns an item tier into the current run's available pickups filtered by
 * expansion and item rules. Options draws three distinct pickups by weighted rarity from those
 * pools. Drop runs on the server only: it rolls the options from the run's treasure RNG and
 * launches one option droplet per participating player. Bind must run before Weights reads the
 * setting.
 */
using BepInEx.Configuration;
using HarmonyLib;
using MonoMod.Cil;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tweaks.Stages
{
    internal static class VoidLocusRewards
    {
        private const string Defaults = "White:40,Green:30,Red:5,VoidWhite:10,VoidGreen:10,VoidRed:5";
        private static ConfigEntry<string> chances;
        private static string cachedText;
        /// <summary>
        /// Cached together with cachedText, so Weights reparses only when the configured text
        /// changes.
        /// </summary>
        private static Dictionary<string, float> weights;

        internal static void Bind(string section)
        {
            chances = Config.ConfigManager.Bind(section, "Signal Reward Chances", Defaults,
                "Chance for each of the three choices as Rarity:Chance, separated by commas. Rarities: White, Green, Red, Yellow, Lunar, VoidWhite, VoidGreen, VoidRed, VoidYellow. Chances are relative; 0 excludes a rarity.");
        }

        //One item pool per rarity, filtered by expansion and item rules.
        internal static List<PickupIndex> Pool(ItemTier tier)
        {
            // Run.instance is used without a null check, so Pool needs an active run.
            var run = Run.instance;
            List<PickupIndex> drops = tier == ItemTier.Tier1 ? run.availableTier1DropList
                : tier == ItemTier.Tier2 ? run.availableTier2DropList
                : tier == ItemTier.Tier3 ? run.availableTier3DropList
                : tier == ItemTier.Boss ? run.availableBossDropList
                : tier == ItemTier.Lunar ? run.availableLunarItemDropList
                : tier == ItemTier.VoidTier1 ? run.availableVoidTier1DropList
                : tier == ItemTier.VoidTier2 ? run.availableVoidTier2DropList
                : tier == ItemTier.VoidTier3 ? run.availableVoidTier3DropList
                : tier == ItemTier.VoidBoss ? run.availableVoidBossDropList : null;
            // Tiers outside the nine listed get an empty list, so callers only need to test Count.
            if (drops == null) return new List<PickupIndex>();
            bool voidItem = tier == ItemTier.VoidTier1 || tier == ItemTier.VoidTier2
                || tier == ItemTier.VoidTier3 || tier == ItemTier.VoidBoss;
            // Every void tier is empty while DLC1 is off, which also keeps void pool terminals and
            // printers from spawning.
            if (voidItem && !SpawnRequirements.ExpansionEnabled("DLC1")) return new List<PickupIndex>();
            // Pickups with no definition, or whose item fails ItemAllowed, are dropped, and
            // Distinct removes repeats.
            return drops.Where(pickup =>
            {
                var pickupDef = PickupCatalog.GetPickupDef(pickup);
                return pickupDef != null && SpawnRequirements.ItemAllowed(ItemCatalog.GetItemDef(pickupDef.itemIndex));
            }).Distinct().ToList();
        }

        //Parses the config and falls back to defaults when every weight is zero.
        private static Dictionary<string, float> Weights()
        {
            string text = Config.ConfigManager.Get(chances);
            if (weights != null && text == cachedText) return weights;
            cachedText = text;
            weights = CommencementRewards.Parse(text, out bool invalid);
            // A pearl entry is removed and reported as invalid because none of the keys in Options
            // matches it.
            if (weights.Remove("pearl")) invalid = true;
            // An empty result, such as text holding only a pearl entry, is replaced by the parsed
            // defaults. cachedText still keeps the user text, so this fallback is not redone until
            // the setting changes.
            if (weights.Count == 0) weights = CommencementRewards.Parse(Defaults, out _);
            if (invalid) RaldaLio.Log.Warning("Void Locus: invalid signal reward entries were ignored. Use Rarity:Chance, separated by commas.");
            return weights;
        }

        //Weighted draw of three distinct items across the nine legal rarities.
        internal static PickupPickerController.Option[] Options(Xoroshiro128Plus rng)
        {
            // keys and tiers are parallel: index i names the weight for tiers[i], and the weighted
            // selection returns that index.
            string[] keys = { "white", "green", "red", "yellow", "lunar", "voidwhite", "voidgreen", "voidred", "voidyellow" };
            ItemTier[] tiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss, ItemTier.Lunar,
                ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss };
            var commonPools = tiers.Select(Pool).ToArray();
            var pools = commonPools.Select(pool => new List<PickupIndex>(pool)).ToArray();
            var options = new List<PickupPickerController.Option>();
            var set = Weights();
            for (int n = 0; n < 3; n++)
            {
                // The selection is rebuilt for each draw, so rarities whose pools have emptied, or
                // whose weight is missing or zero, drop out.
                var selection = new WeightedSelection<int>(8);
                for (int i = 0; i < keys.Length; i++)
                    if (pools[i].Count > 0 && set.TryGetValue(keys[i], out float weight) && weight > 0f)
                        selection.AddChoice(i, weight);
                if (selection.Count == 0)
                {
                    if (options.Count == 0) return Array.Empty<PickupPickerController.Option>();
                    // Once at least one option exists, an exhausted set repeats a random earlier
                    // option. With only two eligible items, the third choice duplicates one of
                    // them.
                    options.Add(options[rng.RangeInt(0, options.Count)]);
                    continue;
                }
                // Rarity is chosen in proportion to weight: with the defaults and all pools
                // filled, White wins 40 times in 100.
                int rarity = selection.Evaluate(rng.nextNormalizedFloat);
                int pick = rng.RangeInt(0, pools[rarity].Count);
                var pickup = pools[rarity][pick];
                // Removing the drawn pickup from every pool keeps the three choices distinct, even
                // if one pickup appears in several lists.
                foreach (var pool in pools) pool.Remove(pickup);
                options.Add(new PickupPickerController.Option { available = true, pickup = new UniquePickup(pickup) });
            }
            return options.ToArray();
        }

        //Drops one synchronized option pickup per participant.
        internal static void Drop(Vector3 origin)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !Run.instance) return;
            // Seeding a fresh generator from treasureRng consumes one value of the run's treasure
            // stream per drop.
            var rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
            var options = Options(rng);
            if (options.Length == 0) return;
            var prefab = StageInteractableAssets.Prefab("OptionPickup");
            if (!StageFeatureSpawnHelper.PrefabAllowed(prefab, null)) return;
            var pickup = PickupCatalog.GetPickupDef(options[0].pickup.pickupIndex);
            var item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
            // The droplet's tier comes from the first option's item and falls back to Tier1 when
            // that option has no item definition.
            var tier = item ? item.tier : ItemTier.Tier1;
            int players = Run.instance.participatingPlayerCount;
            for (int n = 0; n < players; n++)
            {
                // Yaws are spaced evenly: with four players they are 0, 90, 180 and 270 degrees.
                // Each droplet starts 6 units up and 6 units out along its yaw, and is launched 30
                // up and 8 outward.
                var yaw = Quaternion.AngleAxis(360f * n / Math.Max(players, 1), Vector3.up);
                var position = origin + Vector3.up * 6f + yaw * new Vector3(0f, 0f, 6f);
                var impulse = yaw * new Vector3(0f, 30f, 8f);
                // Every droplet shares the same options array, so all players choose from the same
                // rewards.
                var pickupInfo = new GenericPickupController.CreatePickupInfo
                {
                    pickup = new UniquePickup(PickupCatalog.FindPickupIndex(tier)),
                    pickerOptions = options,
                    prefabOverride = prefab,
                    position = position,
                    rotation = Quaternion.identity
                };
                PickupDropletController.CreatePickupDroplet(pickupInfo, position, impulse);
            }
        }
    }
}
