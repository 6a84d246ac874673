/*
 * Changes three kinds of shrine by patching game methods with Harmony; each class binds its own
 * config entries in Init and then installs its patches. The Shrine of Blood payout is replaced
 * with gold based on the health actually lost plus a multiple of the difficulty-scaled small chest
 * price, using a thread-static snapshot taken before the interaction. The Shrine of Chance gets
 * per-shrine weights and its own drop table for the length of each purchase, and weight shifts
 * toward rarer tiers after failures. The Shrine of Combat scales the gold its monsters give and,
 * once they are defeated, drops one copy of a single weighted item for each participating player.
 * Each patch that alters gameplay returns early unless NetworkServer.active is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Tweaks.DebugStuff;
using Tweaks.Stages;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Interactables
{
    /// <summary>
    /// Replaces the Shrine of Blood payout. The interaction prefix snapshots the activator's
    /// combined health, the transpiled AddShrineStack hands its computed gold to Payout, and the
    /// finalizer restores the previous snapshot.
    /// </summary>
    internal static class ShrineOfBlood
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> goldPerHealth;
        private static ConfigEntry<float> chestBonus;
        /// <summary>
        /// Filled on the first payout and reused after that; holds the base small chest price
        /// before difficulty scaling.
        /// </summary>
        private static int? smallChestCost;
        /// <summary>
        /// Snapshot of the interaction in progress. It is thread-static, and it is saved and
        /// restored around each interaction so a nested interaction leaves no stale snapshot
        /// behind.
        /// </summary>
        [ThreadStatic] private static Payment active;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Interactables - Shrine of Blood", "Enabled", true, "Enable changes to Shrine of Blood.");
            goldPerHealth = ConfigManager.Bind("Interactables - Shrine of Blood", "Gold Per Health Lost", 1f,
                new ConfigDescription("Gold awarded per point of health lost.", new AcceptableValueRange<float>(0, 1000)));
            chestBonus = ConfigManager.Bind("Interactables - Shrine of Blood", "Small Chest Bonus", 1f,
                new ConfigDescription("Extra gold flat gold given in multiples of a small chest's current cost.", new AcceptableValueRange<float>(0, 1000)));

            // The Patch arguments are prefix, postfix, transpiler and finalizer. AfterInteraction
            // is therefore a finalizer and still runs if OnInteractionBegin throws, and
            // ChangePayout is a transpiler.
            var harmony = new Harmony("quameTia.sybeVia.Interactables.Blood");
            harmony.Patch(ReflectionTools.Method(typeof(PurchaseInteraction), "OnInteractionBegin"),
                new HarmonyMethod(typeof(ShrineOfBlood), nameof(BeforeInteraction)), null, null,
                new HarmonyMethod(typeof(ShrineOfBlood), nameof(AfterInteraction)));
            harmony.Patch(ReflectionTools.Method(typeof(ShrineBloodBehavior), "AddShrineStack"), null, null,
                new HarmonyMethod(typeof(ShrineOfBlood), nameof(ChangePayout)));
        }

        /// <summary>
        /// The previous snapshot goes into __state before any early return, so the finalizer can
        /// always put it back even when no new snapshot is taken. combinedHealth is read before the
        /// original method runs, so Payout can subtract the health that remains by then.
        /// </summary>
        private static void BeforeInteraction(PurchaseInteraction __instance, Interactor activator, out Payment __state)
        {
            __state = active;
            if (!NetworkServer.active || !Run.instance || !ConfigManager.Get(enabled) || !activator) return;
            ShrineBloodBehavior shrine = __instance.GetComponent<ShrineBloodBehavior>();
            HealthComponent health = activator.GetComponent<HealthComponent>();
            if (shrine && health) active = new Payment { Shrine = shrine, Health = health, Before = health.combinedHealth };
        }

        private static void AfterInteraction(Payment __state) => active = __state;

        /// <summary>
        /// Inserts a call after every conv.u4. The converted gold stays on the stack, ldarg.0 (the
        /// shrine) and ldarg.1 (the activator) are pushed, and Payout consumes all three and leaves
        /// its own uint in their place. Exactly one conv.u4 must exist; otherwise the exception is
        /// thrown when Harmony finishes enumerating, and the patch fails.
        /// </summary>
        private static IEnumerable<CodeInstruction> ChangePayout(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Conv_U4) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(ShrineOfBlood), nameof(Payout)));
                replaced++;
            }
            if (replaced != 1) throw new InvalidOperationException("Could not find the Shrine of Blood gold calculation.");
        }

        /// <summary>
        /// Returns the game's own value when the feature is off, when not on the server, or when
        /// components are missing.
        /// </summary>
        private static uint Payout(uint original, ShrineBloodBehavior shrine, Interactor activator)
        {
            if (!NetworkServer.active || !Run.instance || !ConfigManager.Get(enabled) || !activator) return original;
            HealthComponent health = activator.GetComponent<HealthComponent>();
            PurchaseInteraction purchase = shrine.GetComponent<PurchaseInteraction>();
            if (!health || !purchase) return original;
            // A matching snapshot gives the health actually lost, clamped to 0 if the activator
            // healed. Without one, the shrine cost is treated as a percentage of full combined
            // health: 800 full health at cost 50 gives 400.
            float lost = active != null && active.Shrine == shrine && active.Health == health
                ? Mathf.Max(0f, active.Before - health.combinedHealth)
                : health.fullCombinedHealth * purchase.cost / 100f;
            // The price is read once from the small chest spawn card's prefab. If the prefab has
            // no PurchaseInteraction, or loading throws, 25 is cached instead, so the warning is
            // logged once rather than on every payout.
            if (!smallChestCost.HasValue)
            {
                try
                {
                    SpawnCard card = StageFeatureSpawnHelper.LoadSpawnCard("iscChest1");
                    PurchaseInteraction chest = card.prefab.GetComponent<PurchaseInteraction>();
                    smallChestCost = chest ? chest.cost : 25;
                }
                catch (Exception e)
                {
                    smallChestCost = 25;
                    Log.Warning("Could not read the small chest price; using 25: " + e.Message);
                }
            }
            // The chest price is scaled by the run's difficulty before the bonus multiplier
            // applies.
            return CalculateGold(lost, ConfigManager.Get(goldPerHealth), Run.instance.GetDifficultyScaledCost(smallChestCost.Value), ConfigManager.Get(chestBonus));
        }

        /// <summary>
        /// Sums health gold and chest bonus in double precision, clamping negatives to 0 and the
        /// total to the uint range before the cast. Example: 120 health lost at 1 gold each, plus a
        /// 40-gold chest at bonus 1, gives 160.
        /// </summary>
        internal static uint CalculateGold(float healthLost, float perHealth, int chestCost, float bonus)
        {
            double gold = Math.Max(0d, healthLost) * perHealth + Math.Max(0, chestCost) * bonus;
            return (uint)Math.Min(uint.MaxValue, Math.Max(0d, gold));
        }

        /// <summary>
        /// Ties a health reading to one shrine and one HealthComponent; Payout uses it only when
        /// both match.
        /// </summary>
        internal sealed class Payment
        {
            internal ShrineBloodBehavior Shrine;
            internal HealthComponent Health;
            internal float Before;
        }
    }

    /// <summary>
    /// Replaces Shrine of Chance odds with five percentage weights stored per shrine, in this
    /// order: Nothing, Equipment, Common, Uncommon, Legendary.
    /// </summary>
    internal static class ShrineOfChance
    {
        private static ConfigEntry<bool> enabled, improve, reset;
        private static ConfigEntry<int> payouts;
        private static ConfigEntry<float> costScaling, x, y, z;
        /// <summary>
        /// Starting-chance entries, indexed in the same order as the weights.
        /// </summary>
        private static readonly ConfigEntry<float>[] initial = new ConfigEntry<float>[5];
        /// <summary>
        /// Odds of the shrine currently inside AddShrineStack, so the purchase event handler can
        /// find which shrine's weights to change.
        /// </summary>
        [ThreadStatic] private static Odds active;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Interactables - Shrine of Chance", "Enabled", true, "Enable the Shrine of Chance changes.");
            improve = ConfigManager.BindBool("Interactables - Shrine of Chance", "Improve Rewards On Failure", true, "Improve the reward chances each time the shrine fails.");
            reset = ConfigManager.BindBool("Interactables - Shrine of Chance", "Reset Chances On Success", false, "Restore the starting chances after a successful purchase.");
            payouts = ConfigManager.Bind("Interactables - Shrine of Chance", "Maximum Payouts", 2,
                new ConfigDescription("Number of successful purchases before the shrine is exhausted.", new AcceptableValueRange<int>(1, 1000)));
            costScaling = ConfigManager.Bind("Interactables - Shrine of Chance", "Cost Multiplier Per Purchase", 1.4f,
                new ConfigDescription("Multiply the cost by this amount after each purchase.", new AcceptableValueRange<float>(1, 100)));
            string[] labels = { "Nothing", "Equipment", "Common", "Uncommon", "Legendary" };
            float[] values = { 50, 0, 40, 9, 1 };
            for (int i = 0; i < initial.Length; i++)
                initial[i] = Percent("Interactables - Shrine of Chance", labels[i] + " Starting Chance (%)", values[i], "Starting chance of " + labels[i].ToLowerInvariant() + ". Starting chances are scaled together to total 100%.");
            x = Percent("Interactables - Shrine of Chance", "X - Chance Removed On Failure (%)", 10, "Percentage points moved from the lowest item rarity above 1% to higher rarities. If no lower rarity is above 1%, reduce Nothing instead.");
            y = Percent("Interactables - Shrine of Chance", "Y - Uncommon Increase (%)", 9, "Share of X added to Uncommon while Common remains. Y and Z are scaled together to total X.");
            z = Percent("Interactables - Shrine of Chance", "Z - Legendary Increase (%)", 1, "Share of X added to Legendary while Common remains. Once Common is gone, Legendary receives all of X.");
            var harmony = new Harmony("quameTia.sybeVia.Interactables.Chance");
            // Start gets a postfix. AddShrineStack gets a prefix and a finalizer, so the swapped
            // drop table and failure chance are restored even if the purchase throws.
            harmony.Patch(ReflectionTools.Method(typeof(ShrineChanceBehavior), "Start"), null, new HarmonyMethod(typeof(ShrineOfChance), nameof(Configure)));
            harmony.Patch(ReflectionTools.Method(typeof(ShrineChanceBehavior), "AddShrineStack"), new HarmonyMethod(typeof(ShrineOfChance), nameof(BeforePurchase)), null, null,
                new HarmonyMethod(typeof(ShrineOfChance), nameof(AfterPurchase)));
            ShrineChanceBehavior.onShrineChancePurchaseGlobal += OnResult;
        }

        private static ConfigEntry<float> Percent(string section, string key, float value, string description) =>
            ConfigManager.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(0, 100)));

        /// <summary>
        /// Overwrites the shrine's purchase limit and per-purchase cost multiplier with the
        /// configured values.
        /// </summary>
        private static void Configure(ShrineChanceBehavior __instance)
        {
            if (!NetworkServer.active || !ConfigManager.Get(enabled)) return;
            __instance.maxPurchaseCount = ConfigManager.Get(payouts);
            __instance.costMultiplierPerPurchase = ConfigManager.Get(costScaling);
        }

        /// <summary>
        /// Scales the configured starting chances to total 100: 25, 0, 20, 4.5, 0.5 (sum 50) each
        /// double to 50, 0, 40, 9, 1. If they total 0, Nothing is set to 100, which makes every
        /// purchase fail.
        /// </summary>
        private static float[] StartingWeights()
        {
            float[] values = new float[initial.Length];
            float sum = 0;
            for (int i = 0; i < values.Length; i++) sum += values[i] = ConfigManager.Get(initial[i]);
            if (sum <= 0) { values[0] = 100; return values; }
            for (int i = 0; i < values.Length; i++) values[i] *= 100 / sum;
            return values;
        }

        /// <summary>
        /// __state stays null unless the swap happens, which tells AfterPurchase to leave the
        /// shrine alone. Configure runs again here, so config edits made after Start apply to the
        /// next purchase.
        /// </summary>
        private static void BeforePurchase(ShrineChanceBehavior __instance, Interactor activator, out PurchaseState __state)
        {
            __state = null;
            if (!NetworkServer.active || !Run.instance || !ConfigManager.Get(enabled) || !activator) return;
            CharacterBody body = activator.GetComponent<CharacterBody>();
            if (!body || !body.inventory) return;
            Configure(__instance);
            Odds odds = __instance.GetComponent<Odds>();
            // On the first purchase at this shrine, weights start from the config and a dedicated
            // table is created that reads them through Owner. The table keeps the original table's
            // canDropBeReplaced setting.
            if (!odds)
            {
                odds = __instance.gameObject.AddComponent<Odds>();
                odds.Weights = StartingWeights();
                odds.Table = ScriptableObject.CreateInstance<ChanceTable>();
                odds.Table.Owner = odds;
                odds.Table.canDropBeReplaced = __instance.dropTable && __instance.dropTable.canDropBeReplaced;
            }
            // The originals are saved before being overwritten so AfterPurchase can restore them;
            // Previous keeps any outer active Odds.
            __state = new PurchaseState { Previous = active, Table = __instance.dropTable, Failure = __instance.failureChance };
            active = odds;
            __instance.dropTable = odds.Table;
            // The Nothing weight becomes the failure chance, so 50 becomes 0.5.
            __instance.failureChance = odds.Weights[0] / 100;
            // Attempts counts purchases at this shrine and is passed only to the chance records.
            odds.Attempts++;
            ChanceShrineChances.Record(odds.gameObject, odds.Attempts, "Before purchase", odds.Weights);
        }

        private static void AfterPurchase(ShrineChanceBehavior __instance, PurchaseState __state)
        {
            if (__state == null) return;
            __instance.dropTable = __state.Table;
            __instance.failureChance = __state.Failure;
            active = __state.Previous;
        }

        /// <summary>
        /// On success the weights can revert to the starting chances; on failure they can improve.
        /// Either way, the next purchase reads the changed weights.
        /// </summary>
        private static void OnResult(bool failed, Interactor activator)
        {
            if (!NetworkServer.active || !active) return;
            if (!failed) { if (ConfigManager.Get(reset)) active.Weights = StartingWeights(); }
            else if (ConfigManager.Get(improve)) Improve(active.Weights, ConfigManager.Get(x), ConfigManager.Get(y), ConfigManager.Get(z));
            ChanceShrineChances.Record(active.gameObject, active.Attempts, failed ? "After failure; next purchase" : "After success; next purchase", active.Weights);
        }

        /// <summary>
        /// Moves up to amount percentage points toward rarer tiers without changing the total. The
        /// source is Common while it is above 1, then Uncommon while it is above 1, then Nothing.
        /// Only points taken from Common are split between Uncommon and Legendary by the two
        /// shares; otherwise Legendary gets all of them. Example: from 50, 0, 40, 9, 1 with 10, 9,
        /// 1, Common drops to 30, Uncommon rises to 18 and Legendary to 2.
        /// </summary>
        internal static void Improve(float[] weights, float amount, float uncommonShare, float legendaryShare)
        {
            if (amount <= 0 || uncommonShare + legendaryShare <= 0) return;
            int source = weights[2] > 1 ? 2 : (weights[3] > 1 ? 3 : 0);
            // Capped at what the source holds, so no weight goes negative; a Common at 1 or less
            // is never taken from.
            float moved = Mathf.Min(amount, weights[source]);
            weights[source] -= moved;
            if (source == 2)
            {
                float uncommon = moved * uncommonShare / (uncommonShare + legendaryShare);
                weights[3] += uncommon;
                weights[4] += moved - uncommon;
            }
            else weights[4] += moved;
        }

        /// <summary>
        /// Per-shrine state kept as a component, so it lives and dies with the shrine; destroying
        /// it also destroys the ScriptableObject table it created.
        /// </summary>
        internal sealed class Odds : MonoBehaviour
        {
            internal float[] Weights;
            internal ChanceTable Table;
            internal int Attempts;
            private void OnDestroy() { if (Table) Destroy(Table); }
        }

        /// <summary>
        /// Drop table whose tier choice follows the owning shrine's current weights. The Nothing
        /// weight is not used here, because failure is decided by the shrine's failureChance.
        /// </summary>
        internal sealed class ChanceTable : PickupDropTable
        {
            internal Odds Owner;
            public override int GetPickupCount() => Run.instance ? Run.instance.availableTier1DropList.Count + Run.instance.availableTier2DropList.Count + Run.instance.availableTier3DropList.Count + Run.instance.availableEquipmentDropList.Count : 0;
            /// <summary>
            /// Picks a tier list with probability proportional to its weight, skipping zero weights
            /// and empty lists, then picks uniformly inside that list. With weights 0, 40, 9, 1 for
            /// Equipment through Legendary, Common is chosen 80% of the time.
            /// </summary>
            public override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng)
            {
                Run run = Run.instance;
                if (!run || !Owner) return UniquePickup.none;
                var choices = new WeightedSelection<List<PickupIndex>>(8);
                Add(run.availableEquipmentDropList, Owner.Weights[1]);
                Add(run.availableTier1DropList, Owner.Weights[2]);
                Add(run.availableTier2DropList, Owner.Weights[3]);
                Add(run.availableTier3DropList, Owner.Weights[4]);
                if (choices.Count == 0) return UniquePickup.none;
                List<PickupIndex> pool = choices.Evaluate(rng.nextNormalizedFloat);
                return new UniquePickup(pool[rng.RangeInt(0, pool.Count)]);

                void Add(List<PickupIndex> items, float weight)
                { if (weight > 0 && items.Count > 0) choices.AddChoice(items, weight); }
            }
        }

        /// <summary>
        /// Holds the values BeforePurchase replaced, so AfterPurchase can restore them.
        /// </summary>
        internal sealed class PurchaseState { internal Odds Previous; internal PickupDropTable Table; internal float Failure; }
    }

    /// <summary>
    /// Adjusts the Shrine of Combat encounter's gold and grants a weighted item drop per player
    /// after its monsters are defeated.
    /// </summary>
    internal static class ShrineOfCombat
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> goldReward;
        /// <summary>
        /// Reward weights, in the same order as the pools built in AfterDefeated.
        /// </summary>
        private static readonly ConfigEntry<float>[] chances = new ConfigEntry<float>[9];
        /// <summary>
        /// Reads the shrine's private purchase counter, which limits each activation to one reward.
        /// </summary>
        private static readonly FieldInfo PurchaseCount = ReflectionTools.Field(typeof(ShrineCombatBehavior), "purchaseCount");

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Interactables - Shrine of Combat", "Enabled", true, "Drop one copy of the same item per player when the shrine's monsters are defeated.");
            goldReward = ConfigManager.Bind("Interactables - Shrine of Combat", "Enemy Gold Reward (%)", 50f,
                new ConfigDescription("Gold awarded by shrine enemies, as a percentage of their normal reward. Experience is unchanged. Vanilla: 100%.", new AcceptableValueRange<float>(0, 100000)));
            string[] names = { "Common", "Uncommon", "Legendary", "Boss", "Lunar", "Void Common", "Void Uncommon", "Void Legendary", "Void Boss" };
            float[] values = { 65, 34, 1, 0, 0, 0, 0, 0, 0 };
            for (int i = 0; i < chances.Length; i++)
                chances[i] = ConfigManager.Bind("Interactables - Shrine of Combat", names[i] + " Reward Weight", values[i],
                    new ConfigDescription("Relative chance of a " + names[i].ToLowerInvariant() + " reward. Set to 0 to exclude this rarity.", new AcceptableValueRange<float>(0, 100)));
            var harmony = new Harmony("quameTia.sybeVia.Interactables.Combat");
            harmony.Patch(ReflectionTools.Method(typeof(ShrineCombatBehavior), "AddShrineStack"), new HarmonyMethod(typeof(ShrineOfCombat), nameof(BeforeActivation)));
            harmony.Patch(ReflectionTools.Method(typeof(ShrineCombatBehavior), "OnDefeatedServer"), null, new HarmonyMethod(typeof(ShrineOfCombat), nameof(AfterDefeated)));
        }

        private static void BeforeActivation(ShrineCombatBehavior __instance)
        {
            if (!NetworkServer.active || !__instance) return;
            // The gold percentage is passed as a delegate; while the feature is disabled it yields
            // 100, the normal reward.
            ShrineEncounterRewards.ConfigureGold(__instance.GetComponent<CombatDirector>(), () => ConfigManager.Get(enabled) ? ConfigManager.Get(goldReward) : 100f);
        }

        private static void AfterDefeated(ShrineCombatBehavior __instance)
        {
            if (!NetworkServer.active || !Run.instance || !ConfigManager.Get(enabled) || !__instance) return;
            // Rewards remembers the highest purchase count already paid, so a repeated defeat
            // callback for the same activation drops nothing. Count 1 with LastPurchase 0 pays out
            // and stores 1; a second call with count 1 returns early.
            int count = (int)PurchaseCount.GetValue(__instance);
            Rewards record = __instance.GetComponent<Rewards>();
            if (!record) record = __instance.gameObject.AddComponent<Rewards>();
            if (count <= record.LastPurchase) return;
            record.LastPurchase = count;
            Run run = Run.instance;
            // A new generator is seeded from the run's treasure RNG, advancing that RNG once per
            // reward.
            var rng = new Xoroshiro128Plus(run.treasureRng.nextUlong);
            var weighted = new WeightedSelection<List<PickupIndex>>(8);
            List<PickupIndex>[] pools = { run.availableTier1DropList, run.availableTier2DropList, run.availableTier3DropList, run.availableBossDropList, run.availableLunarItemDropList,
                run.availableVoidTier1DropList, run.availableVoidTier2DropList, run.availableVoidTier3DropList, run.availableVoidBossDropList };
            // Each rarity with a positive weight offers its pickups that resolve to an ItemDef
            // allowed by SpawnRequirements; a rarity left empty after filtering is not offered.
            for (int i = 0; i < pools.Length; i++)
            {
                float weight = ConfigManager.Get(chances[i]);
                if (weight <= 0) continue;
                var allowed = new List<PickupIndex>();
                foreach (PickupIndex index in pools[i])
                {
                    PickupDef def = PickupCatalog.GetPickupDef(index);
                    ItemDef item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
                    if (item && SpawnRequirements.ItemAllowed(item)) allowed.Add(index);
                }
                if (allowed.Count > 0) weighted.AddChoice(allowed, weight);
            }
            if (weighted.Count == 0) return;
            List<PickupIndex> pool = weighted.Evaluate(rng.nextNormalizedFloat);
            // One pickup is chosen for everyone, so each player gets a copy of the same item.
            var pickup = new UniquePickup(pool[rng.RangeInt(0, pool.Count)]);
            int players = run.participatingPlayerCount;
            Bounds bounds = ShrineEncounterRewards.BoundsFor(__instance.gameObject);
            // A random starting angle, passed to Launch with each player's index and the player
            // count.
            float offset = rng.nextNormalizedFloat * 360;
            ShrineEncounterRewards.PlayRewardEffect(bounds.center);
            for (int player = 0; player < players; player++) ShrineEncounterRewards.Launch(pickup, bounds, player, players, offset);
        }

        /// <summary>
        /// Last purchase count that produced a reward; it starts at 0.
        /// </summary>
        internal sealed class Rewards : MonoBehaviour { internal int LastPurchase; }
    }
}
