/*
 * Replaces the CloverVoid item's per-stage upgrade routine with a configurable one, through a
 * Harmony prefix on CharacterMaster.TryCloverVoidUpgrades. On the server, the prefix first checks
 * whether this stage entry qualifies. It then turns the source item's stack count into a number of
 * upgrades, and UpgradeItems repeatedly picks an inventory stack and transforms it into an item
 * from the next tier's run drop pool. While SwapActive holds, LunarBadLuck stacks grant the
 * upgrades and the item's text and stat show Purity's cooldown values instead. Init must run
 * first, because every other member reads the config entries it binds.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using Config;
using Tweaks.ModCompatibility;
using Tweaks.Items.Common;
using Tweaks.Items.Lunar;
using Tweaks.Items.Uncommon;
using Object = UnityEngine.Object;

/// <summary>
/// Benthic Bloom eligibility, destination pool, timing and optional swap with Purity's
/// cooldown reduction. Purity keeps its luck change.
/// </summary>
namespace Tweaks.Items.Void {
    internal static class BenthicBloom {
        /// <summary>
        /// Upgrade selections per stage and per extra stack, plus the copy limit per selection.
        /// UpgradeItems maps a maxPerStack of 0 to int.MaxValue, so that selection takes the whole
        /// stack.
        /// </summary>
        static ConfigEntry<int>  baseUpgrades, extraUpgrades, maxPerStack;
        static ConfigEntry<bool> countIncreasesOnly, differentStacks, prioritiseScrap,
                                 sameType, upgradeVoid, allowClovers, swapEffects;
        /// <summary>
        /// Set only after the prefix has been patched in Init, so SwapActive stays false until the
        /// patch is in place.
        /// </summary>
        static bool installed;
        static UncommonConfig settings;

        /// <summary>
        /// Appended to both the description and the pickup text in either mode, so the corruption
        /// note shows whether or not the swap is on.
        /// </summary>
        const string BenthicCorruption = " <style=cIsVoid>Corrupts all 57 Leaf Clovers</style>.";

        /// <summary>
        /// The swap counts as active only after Init here has run, Purity reports its stats
        /// patched, and the swap option is on.
        /// </summary>
        internal static bool SwapActive =>
            installed && Purity.StatsPatched && ConfigManager.Get(swapEffects);
        /// <summary>
        /// True when either the effect swap or the item's own Enabled option is on.
        /// </summary>
        static bool Active => SwapActive || settings.Active;

        internal static void Init() {
            // Created first because its Section names the config section that every entry below is
            // bound under.
            settings = new UncommonConfig("Benthic Bloom", "CloverVoid", true, "Void");
            string s = settings.Section;
            baseUpgrades = CommonItemSupport.Int(s, "Number Of Items Upgraded", 5,
                "Upgrade selections per stage. Each selection upgrades items from one stack. Vanilla: 3.", 0);
            extraUpgrades = CommonItemSupport.Int(s, "Number Of Items Upgraded Per Stack", 3,
                "Additional upgrade selections for each extra stack of the item granting upgrades. Vanilla: 3.", 0);
            countIncreasesOnly = ConfigManager.BindBool(s, "Only Upgrade When Stage Count Increments", false,
                "Upgrade on entry to a stage only if the run's stage count has increased since the previous entry. Vanilla: false.");
            maxPerStack = CommonItemSupport.Int(s, "Maximum Items Consumed Per Chosen Stack", 1,
                "Maximum copies upgraded per selection. Set to 0 to upgrade the entire chosen stack. Vanilla: 0.", 0);
            differentStacks = ConfigManager.BindBool(s, "Choose Different Stacks", false,
                "Choose each item stack at most once per stage when the per-selection limit is above 0. Vanilla: true.");
            prioritiseScrap = ConfigManager.BindBool(s, "Prioritise Scrap To Upgrade", true,
                "Choose from eligible common and uncommon scrap stacks first. Vanilla: false.");
            sameType = ConfigManager.BindBool(s, "Keep Same Item Type", true,
                "Prefer upgrades that share a Damage, Healing, or Utility tag. Scrap and items with no matching upgrades use the full destination pool. Vanilla: true.");
            upgradeVoid = ConfigManager.BindBool(s, "Upgrade Void Items", false,
                "Allow Void common and uncommon items to upgrade within Void rarities. Vanilla: false.");
            allowClovers = ConfigManager.BindBool(s, "Can Upgrade Into Clovers Or Blooms", true,
                "Allow uncommon items to upgrade into 57 Leaf Clover, and into Benthic Bloom when Upgrade Void Items is on. Vanilla: allows 57 Leaf Clover.");
            swapEffects = ConfigManager.BindBool("Items - Effect Swaps", "Swap Benthic Bloom And Purity Effects", true,
                "Move Purity's configured cooldown reduction to Benthic Bloom and Benthic Bloom's configured upgrades to Purity. Purity keeps its luck change and Benthic Bloom keeps its corruption. Turn this off to use the individual item Enabled settings.");
            // Whenever Active is on, the prefix returns false, which skips the game's own upgrade
            // method. With both the swap and Enabled off, it returns true and the original runs
            // unchanged.
            UncommonItemSupport.Harmony.Patch(
                RaldaLio.ReflectionTools.Method(typeof(CharacterMaster), "TryCloverVoidUpgrades"),
                prefix: new HarmonyMethod(typeof(BenthicBloom), nameof(BeforeUpgrades)));
            installed = true;
            // The text providers are lambdas, so SwapActive and the config values are read each
            // time the text is requested, not once here.
            RegisterText(settings, () => Active,
                () => (SwapActive ? Purity.CooldownDescription() : UpgradeDescription()) + BenthicCorruption,
                () => (SwapActive ? Purity.CooldownPickup() : UpgradePickup()) + BenthicCorruption);
            // Resolves the item index lazily and yields ItemIndex.None when CloverVoid is not
            // loaded. The stat line follows the same SwapActive choice as the text and is shown
            // only while Active.
            LookingGlassStatRegistry.RegisterItem(
                () => DLC1Content.Items.CloverVoid ? DLC1Content.Items.CloverVoid.itemIndex : ItemIndex.None,
                (_, stacks, text) => SwapActive
                    ? Purity.CooldownStat(stacks)
                    : UpgradeStat(stacks),
                () => Active
            );
        }

        internal static string UpgradeDescription() {
            // Example with base 5, extra 3 and max 1, style tags aside: "Upgrade 5 (+3 per stack)
            // random items to the next higher rarity at the start of each stage." With max 0 it
            // says "random item stacks" and adds no copy sentence. With max 2 it appends "Upgrade
            // up to 2 copies per selection."
            int max = ConfigManager.Get(maxPerStack), extra = ConfigManager.Get(extraUpgrades);
            string count = "<style=cIsUtility>" + ConfigManager.Get(baseUpgrades) + "</style>";
            if (extra > 0) count += " <style=cStack>(+" + extra + " per stack)</style>";
            return "Upgrade " + count + (max == 1 ? " random items" : " random item stacks")
                + " to the next <style=cIsUtility>higher rarity</style> " + UpgradeTiming()
                + (max > 1 ? " Upgrade up to " + max + " copies per selection." : "");
        }

        /// <summary>
        /// The wording follows countIncreasesOnly, the same option that BeforeUpgrades checks
        /// before upgrading.
        /// </summary>
        static string UpgradeTiming() => ConfigManager.Get(countIncreasesOnly)
            ? "when entering a stage after the stage count increases."
            : "at the start of each stage.";

        internal static string UpgradePickup() => "Upgrade random items " + UpgradeTiming();

        /// <summary>
        /// Passes the stack count given by the stat registry through UpgradeCount, so the shown
        /// number matches what BeforeUpgrades would use for that many stacks.
        /// </summary>
        internal static string UpgradeStat(int stacks) => LookingGlassStatRegistry.AddValue(
            "", "Upgrades Per Stage",
            UpgradeCount(stacks), "", "#91C8DD", "");

        /// <summary>
        /// Base upgrades plus the per-stack extra for each additional stack, capped at
        /// int.MaxValue; no stacks give no upgrades.
        /// </summary>
        static int UpgradeCount(int stacks) => stacks <= 0 ? 0
            : (int)System.Math.Min(int.MaxValue,
                ConfigManager.Get(baseUpgrades)
                + (long)(stacks - 1) * ConfigManager.Get(extraUpgrades));

        /// <summary>
        /// Harmony prefix. ___cloverVoidRng binds by name to the patched instance's rng field and
        /// is passed by ref, so a generator created here is stored back on the master. It returns
        /// true only when neither the swap nor Enabled is on. Otherwise it returns false on every
        /// path, so the original never runs, even when no upgrade happens.
        /// </summary>
        static bool BeforeUpgrades(
            CharacterMaster __instance, ref Xoroshiro128Plus ___cloverVoidRng) {
            if (!Active) return true;
            Run run = Run.instance;
            Inventory inventory = __instance.inventory;
            // Clients, and masters without a run or inventory, do nothing and still skip the
            // original.
            if (!NetworkServer.active || !run || !inventory) return false;
            // Called on every entry that gets this far, even when countIncreasesOnly is off. This
            // keeps the stored clear count current, so turning the option on mid-run compares
            // against the latest entry.
            bool stageCountIncreased = StageCountIncreased(run);
            if (ConfigManager.Get(countIncreasesOnly) && !stageCountIncreased)
                return false;
            // LunarBadLuck stacks grant the upgrades while swapped; CloverVoid stacks grant them
            // otherwise.
            var source = SwapActive
                ? RoR2Content.Items.LunarBadLuck
                : DLC1Content.Items.CloverVoid;
            // Example: 3 stacks with base 5 and extra 3 give 5 + 2 × 3 = 11 upgrades. The long
            // cast in UpgradeCount keeps a large extra-times-stacks product from wrapping before
            // the int.MaxValue cap.
            int upgrades = UpgradeCount(inventory.GetItemCountEffective(source));
            if (upgrades <= 0) return false;
            // A null field is seeded from run.seed and written back through the ref, so later
            // stages continue the same sequence instead of reseeding.
            if (___cloverVoidRng == null)
                ___cloverVoidRng = new Xoroshiro128Plus(run.seed);
            // The sound plays only when at least one copy was actually transformed and the master
            // has a body.
            if (UpgradeItems(run, inventory, ___cloverVoidRng, upgrades)) {
                CharacterBody body = __instance.GetBody();
                if (body) Util.PlaySound("Play_item_proc_extraLife", body.gameObject);
            }
            return false;
        }

        static bool StageCountIncreased(Run run) {
            // Worked case: entering a stage with stageClearCount 3, after an earlier entry stored
            // 2, yields true and stores 3. The record starts with Count 0, so the first stage of a
            // run (clear count 0) yields false and gives no upgrades while countIncreasesOnly is
            // on.
            StageVisit visit = stageVisits.GetOrCreateValue(run);
            // Compare the cleared-stage count once per stage entry, so repeated calls
            // on the same stage return the same answer.
            if (visit.Stage != Stage.instance) {
                visit.Stage = Stage.instance;
                visit.CountIncreased = run.stageClearCount > visit.Count;
                visit.Count = run.stageClearCount;
            }
            return visit.CountIncreased;
        }

        /// <summary>
        /// Per-run record holding the last Stage object seen, the clear count stored at that entry,
        /// and the result computed then.
        /// </summary>
        sealed class StageVisit {
            internal Stage Stage;
            internal int Count;
            internal bool CountIncreased;
        }

        /// <summary>
        /// Weak keys let a finished Run be collected together with its record, and GetOrCreateValue
        /// gives each new Run a fresh StageVisit.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Run, StageVisit>
            stageVisits = new System.Runtime.CompilerServices.ConditionalWeakTable<
                Run, StageVisit>();

        /// <summary>
        /// Upgrades items one selection at a time into the next rarity's run drop pool
        /// until the upgrades are used up or no eligible stack remains. Returns whether
        /// any item was transformed.
        /// </summary>
        static bool UpgradeItems(
            Run run, Inventory inventory, Xoroshiro128Plus rng, int upgrades) {
            bool voidItems = ConfigManager.Get(upgradeVoid);
            bool cloverNodes = ConfigManager.Get(allowClovers);
            // Pools are keyed by source tier and hold items of the next tier: Tier1 sources draw
            // Tier2 items and Tier2 sources draw Tier3 items. Any tier without a key fails the
            // TryGetValue below and is never selected.
            var pools = new Dictionary<ItemTier, List<ItemDef>> {
                [ItemTier.Tier1] = ReadPool(run.availableTier2DropList, ItemTier.Tier2),
                [ItemTier.Tier2] = ReadPool(run.availableTier3DropList, ItemTier.Tier3),
            };
            ItemDef clover = RoR2Content.Items.Clover;
            // With allowClovers off, the Clover is dropped from the Tier2 destinations. If it was
            // not in the drop list, Remove changes nothing.
            if (clover && !cloverNodes)
                pools[ItemTier.Tier2].Remove(clover);
            // Void tiers get pools only when upgradeVoid is on, mapping VoidTier1 to VoidTier2
            // items and VoidTier2 to VoidTier3 items.
            if (voidItems) {
                pools[ItemTier.VoidTier1] = ReadPool(run.availableVoidTier2DropList, ItemTier.VoidTier2);
                var voidLegendaries = ReadPool(run.availableVoidTier3DropList, ItemTier.VoidTier3);
                ItemDef bloom = DLC1Content.Items.CloverVoid;
                if (bloom) {
                    // When clovers are allowed and the run has the Bloom available, it becomes a
                    // destination for both VoidTier2 and Tier2 sources. Otherwise it is taken out
                    // of the void legendary pool, even if the drop list held it.
                    if (cloverNodes && run.IsItemAvailable(bloom.itemIndex)) {
                        if (!voidLegendaries.Contains(bloom)) voidLegendaries.Add(bloom);
                        pools[ItemTier.Tier2].Add(bloom);
                    } else voidLegendaries.Remove(bloom);
                }
                pools[ItemTier.VoidTier2] = voidLegendaries;
            }

            int maxCopies = ConfigManager.Get(maxPerStack);
            // differentStacks only matters with a nonzero limit, since a limit of 0 already
            // targets the whole stack in one selection.
            bool avoidRepeats = maxCopies > 0 && ConfigManager.Get(differentStacks);
            bool scrapFirst = ConfigManager.Get(prioritiseScrap);
            bool linkedTypes = ConfigManager.Get(sameType);
            // Stacks barred for the rest of this call: every stack that failed to transform and,
            // with avoidRepeats, every stack picked. Barring failed stacks is what ends the loop
            // when nothing can transform, since upgrades only drops on success.
            var chosen = new HashSet<ItemIndex>();
            var eligible = new List<ItemDef>();
            var scrap = new List<ItemDef>();
            var matching = new List<ItemDef>();
            bool changed = false;
            // Each pass either spends an upgrade or grows chosen. The loop therefore ends when
            // upgrades reach 0 or no unbarred eligible stack is left.
            while (upgrades > 0) {
                eligible.Clear();
                scrap.Clear();
                // The candidate lists are rebuilt on every pass because each transformation
                // changes the inventory's counts.
                foreach (ItemIndex index in inventory.itemAcquisitionOrder) {
                    if (chosen.Contains(index) || inventory.GetItemCountEffective(index) <= 0)
                        continue;
                    ItemDef source = ItemCatalog.GetItemDef(index);
                    // Skips missing definitions, items that cannot be removed, and tiers with no
                    // pool or an empty pool.
                    if (!source || !source.canRemove
                        || !pools.TryGetValue(source.tier, out var pool)
                        || pool.Count == 0) continue;
                    eligible.Add(source);
                    // Only Tier1 and Tier2 scrap is gathered, and only when prioritiseScrap is on.
                    if (scrapFirst && (source.tier == ItemTier.Tier1
                        || source.tier == ItemTier.Tier2) && IsScrap(source))
                        scrap.Add(source);
                }
                // Example: with 2 scrap stacks and 5 other eligible stacks, the pick is among the
                // 2 scrap stacks. Once they are used up or barred, all eligible stacks are
                // considered again.
                List<ItemDef> sources = scrap.Count > 0 ? scrap : eligible;
                if (sources.Count == 0) break;

                // RangeInt excludes its upper bound, so the index runs from 0 to Count - 1.
                ItemDef selected = sources[rng.RangeInt(0, sources.Count)];
                List<ItemDef> destinations = pools[selected.tier];
                // Scrap always draws from the whole destination pool. Other items draw from
                // destinations sharing a Damage, Healing or Utility tag, and fall back to the
                // whole pool when none match. matching is reused across passes, hence the Clear.
                if (linkedTypes && !IsScrap(selected)) {
                    matching.Clear();
                    foreach (ItemDef destination in destinations)
                        if (SharesType(selected, destination)) matching.Add(destination);
                    if (matching.Count > 0) destinations = matching;
                }
                ItemDef upgraded = destinations[rng.RangeInt(0, destinations.Count)];
                // A limit of 0 becomes int.MaxValue here, so the whole selected stack is
                // converted.
                var transformation = new Inventory.ItemTransformation {
                    originalItemIndex = selected.itemIndex,
                    newItemIndex = upgraded.itemIndex,
                    maxToTransform = maxCopies == 0 ? int.MaxValue : maxCopies,
                    transformationType = ItemTransformationTypeIndex.TierScrapped,
                };
                // Counts as a success only when TryTransform returns true and at least one copy
                // was moved.
                bool transformed = transformation.TryTransform(inventory, out var result)
                    && result.totalTransformed > 0;
                if (avoidRepeats || !transformed) chosen.Add(selected.itemIndex);
                if (transformed) {
                    changed = true;
                    upgrades--;
                }
            }
            // Tells BeforeUpgrades whether to play the sound.
            return changed;
        }

        /// <summary>
        /// Reads the distinct items of the given tier from a run drop list.
        /// </summary>
        static List<ItemDef> ReadPool(
            IEnumerable<PickupIndex> pickups, ItemTier tier) {
            // Entries whose pickup or item definition is missing, or whose item belongs to another
            // tier, are skipped. Contains keeps each item once, even if the drop list repeats it.
            var result = new List<ItemDef>();
            foreach (PickupIndex pickup in pickups) {
                PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup);
                ItemDef definition = pickupDef == null ? null
                    : ItemCatalog.GetItemDef(pickupDef.itemIndex);
                if (definition && definition.tier == tier
                    && !result.Contains(definition)) result.Add(definition);
            }
            return result;
        }

        /// <summary>
        /// True for either scrap tag.
        /// </summary>
        static bool IsScrap(ItemDef item) =>
            item.ContainsTag(ItemTag.Scrap) || item.ContainsTag(ItemTag.PriorityScrap);

        /// <summary>
        /// Example: a source tagged Damage and Utility matches a target tagged only Utility, but
        /// not one tagged only Healing.
        /// </summary>
        static bool SharesType(ItemDef source, ItemDef target) =>
            source.ContainsTag(ItemTag.Damage) && target.ContainsTag(ItemTag.Damage)
            || source.ContainsTag(ItemTag.Healing) && target.ContainsTag(ItemTag.Healing)
            || source.ContainsTag(ItemTag.Utility) && target.ContainsTag(ItemTag.Utility);

        /// <summary>Replaces the item's description and pickup text while active, falling back to the original text otherwise.</summary>
        internal static void RegisterText(UncommonConfig config,
            System.Func<bool> active, System.Func<string> description, System.Func<string> pickup) {
            // Deferred to RoR2Application.onLoad, where config.Item is read; nothing is changed if
            // the item is missing.
            RoR2Application.onLoad += () => {
                ItemDef item = config.Item;
                if (!item) return;
                // The original tokens and their text are captured before the tokens are renamed,
                // so the fallback is the text resolved at load time.
                string vanillaDescriptionToken = item.descriptionToken;
                string vanillaPickupToken = item.pickupToken;
                string oldDescription = Language.GetString(vanillaDescriptionToken);
                string oldPickup = Language.GetString(vanillaPickupToken);
                item.descriptionToken = "MELREVEX_" + config.ItemName.ToUpperInvariant() + "_DESC";
                item.pickupToken = "MELREVEX_" + config.ItemName.ToUpperInvariant() + "_PICKUP";
                System.Func<string> desc = () => active() ? description() : oldDescription;
                System.Func<string> pick = () => active() ? pickup() : oldPickup;
                // The same provider is registered for both the original and the new token, so a
                // lookup through either gives the current text.
                CommonItemSupport.Text(vanillaDescriptionToken, desc);
                CommonItemSupport.Text(item.descriptionToken, desc);
                CommonItemSupport.Text(vanillaPickupToken, pick);
                CommonItemSupport.Text(item.pickupToken, pick);
            };
        }
    }
}
