/*
 * Sets up configuration and behaviour changes for the Hex items. Acceleration, Blindness, Famine
 * and Leaping register callbacks through HexConfigSupport. The others build an UncommonConfig
 * through HexMechanics.Create and patch game methods directly. The stat hooks rebuild the vanilla
 * contribution from the stack count and swap in a configured one. Greed and Loss can replace the
 * vanilla effect with a rework: reduced gold income, or permanent item loss when a teleporter
 * starts charging. Haunting and Mimicry can restrict spawned enemies to attacking only the holder.
 * Runtime checks go through Active, so these changes apply only while the item's config is active.
 */
#pragma warning restore SA1600

namespace Tweaks.Items.Hex
{
    using System;
    using System.Linq;
    using HarmonyLib;
    using RoR2;
    using Tweaks.Items.Uncommon;
    using UnityEngine;
    using UnityEngine.Networking;

    internal static class HexOfAcceleration
    {
        static HexConfig c;
        internal static void Init() => HexConfigSupport.Register("SlipperyGround", Configure);

        static void Configure(HexConfig settings)
        {
            c = settings;
            c.Pair("Acceleration Penalty (%)", 40, 30, "Vanilla acceleration reduction; retains vanilla stacking.");
            UncommonItemSupport.Stats += Stats;
        }

        /// <summary>
        /// Reads a static field on CharacterBody by name and takes its "value" property if present,
        /// otherwise its "value" field, converted to float.
        /// </summary>
        static float ConVar(string name)
        {
            object value = AccessTools.Field(typeof(CharacterBody), name).GetValue(null);
            return Convert.ToSingle(AccessTools.Property(value.GetType(), "value")?.GetValue(value) ?? AccessTools.Field(value.GetType(), "value").GetValue(value));
        }

        /// <summary>
        /// Applies the configured acceleration penalty as a ratio against the vanilla one, so
        /// acceleration is rescaled rather than rebuilt from its base. Bodies with zero move speed
        /// are skipped.
        /// </summary>
        static void Stats(CharacterBody body)
        {
            int count = c.Values.Count(body);
            if (count <= 0 || body.moveSpeed == 0) return;
            // Recomputes the vanilla factor from the stack count and the two CharacterBody
            // statics.
            float native = Util.ConvertAmplificationPercentageIntoReductionNormalizedInverted(count * ConVar("slipperyHexMult") - ConVar("slipperyHexSub"));
            // Dividing by 100 turns the configured percentage into a fraction before the same
            // conversion is applied.
            float replacement = Util.ConvertAmplificationPercentageIntoReductionNormalizedInverted(c.Values.Total("Acceleration Penalty (%)", count) / 100);
            // A zero native factor is skipped, which avoids dividing by zero.
            if (native > 0) body.acceleration *= replacement / native;
        }
    }

    internal static class HexOfBlindness
    {
        static HexConfig c;
        internal static void Init() => HexConfigSupport.Register("Blindness", Configure);

        static void Configure(HexConfig settings)
        {
            c = settings;
            c.Number("Maximum Vision Distance", 100, "Vision radius at one stack, in metres.");
            c.Number("Vision Divisor Per Additional Stack", 2, "Each additional stack divides vision range by this value.");
            UncommonItemSupport.Stats += Stats;
        }

        /// <summary>
        /// Rebuilds the vanilla vision cap, which is min(100, base) halved for each extra stack,
        /// and adds the difference from the configured cap, so other changes to visionDistance are
        /// kept. The divisor is floored at 0.01 to avoid division by zero. Example: base 200, three
        /// stacks, cap 100 and divisor 3 give a native value of 100/4 = 25 and a replacement of
        /// 100/9 ≈ 11.1, so vision drops by about 13.9.
        /// </summary>
        static void Stats(CharacterBody body)
        {
            int count = c.Values.Count(body);
            if (count <= 0) return;
            float native = Mathf.Min(100, body.baseVisionDistance) / Mathf.Pow(2, count - 1);
            float replacement = Mathf.Min(c.Values.F("Maximum Vision Distance"), body.baseVisionDistance)
                / Mathf.Pow(Mathf.Max(0.01f, c.Values.F("Vision Divisor Per Additional Stack")), count - 1);
            // Blinded caps both values at 15, so the adjustment compares the capped amounts.
            if (body.HasBuff(DLC1Content.Buffs.Blinded)) { native = Mathf.Min(native, 15); replacement = Mathf.Min(replacement, 15); }
            body.visionDistance += replacement - native;
        }
    }

    internal static class HexOfFamine
    {
        internal static void Init() => HexConfigSupport.Register("LowerHealing", Configure);

        static void Configure(HexConfig c)
        {
            c.Pair("Healing Reduction (%)", 40, 40, "Healing and regeneration penalty; retains vanilla stacking.");
            // Both registrations target the literal 40 in GetLowerHealingCoefficient: one supplies
            // the base percentage and one the per-stack percentage. The trailing null and 1
            // arguments set the second apart from the first.
            c.Values.Literal("RoR2.Items.LowerHealingUtils", "GetLowerHealingCoefficient", 40, () => c.Values.F("Healing Reduction (%)"));
            c.Values.Literal("RoR2.Items.LowerHealingUtils", "GetLowerHealingCoefficient", 40, () => c.Values.F("Healing Reduction (%) Per Stack"), null, 1);
        }
    }

    internal static class HexOfGreed
    {
        static UncommonConfig c;
        /// <summary>
        /// Holds leftover fractional gold for each master. A ConditionalWeakTable does not keep its
        /// keys alive, so entries go away with their masters.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CharacterMaster, Remainder> fractions = new();
        sealed class Remainder { internal double Value; }

        internal static void Init()
        {
            c = HexMechanics.Create("Hex of Greed", "ShareItemsWithEnemies");
            c.B("Rework", true, "Reduce the holder's gold income instead of sharing items with enemies. False restores the configurable vanilla effect.");
            c.Pair("Gold Reduction (%)", 25, 25, "Rework: gold income reduction with diminishing stacking. Applies before gold is converted to experience.", 0);
            // While Rework is on, the gold stat is shown as the diminishing total for the stack
            // count instead of the raw first-stack value.
            c.StatValue = (key, count, value) => c.B("Rework") && key == "Gold Reduction (%)" ? HexMechanics.Penalty(c, key, count) : value;
            c.N("Vanilla Share Interval", 15, "Vanilla: 15 seconds.", .1f);
            c.N("Vanilla Targets", 3, "Vanilla: 3 enemies.", 0);
            c.N("Vanilla Items Per Stack", 1, "Vanilla: 1 shared item per stack.", 0);
            c.N("Vanilla Search Radius", 65, "Vanilla: 65 metres.", 0);
            c.Literal("RoR2.Items.ShareItemsWithEnemiesBehaviour", "OnEnable", 15, () => c.F("Vanilla Share Interval"));
            c.Literal("RoR2.Items.ShareItemsWithEnemiesBehaviour", "FixedUpdate", 15, () => c.F("Vanilla Share Interval"));
            // The 7.5 literal is derived as half the interval, so it follows any change to the
            // interval.
            c.Literal("RoR2.Items.ShareItemsWithEnemiesBehaviour", "FixedUpdate", 7.5f, () => c.F("Vanilla Share Interval") / 2);
            c.Literal("RoR2.Items.ShareItemsWithEnemiesBehaviour", "ShareItemsWithEnemies", 65, () => c.F("Vanilla Search Radius"));
            c.Literal("RoR2.Items.ShareItemsWithEnemiesBehaviour", "ShareItemsWithEnemies", 3, () => c.F("Vanilla Targets"));
            HexMechanics.Patch(typeof(CharacterBody).Assembly.GetType("RoR2.Items.ShareItemsWithEnemiesBehaviour"), "FixedUpdate", typeof(HexOfGreed), nameof(Native));
            HexMechanics.Patch(typeof(CharacterBody).Assembly.GetType("RoR2.Items.ShareItemsWithEnemiesBehaviour"), "ShareItemsWithEnemies", typeof(HexOfGreed), nameof(Amount));
            // The gold prefix is installed only when the item is enabled at startup.
            // Priority.First runs it before other prefixes, so those that run later receive the
            // reduced amount through the ref parameter.
            if (c.Enabled.Value) UncommonItemSupport.Harmony.Patch(AccessTools.Method(typeof(CharacterMaster), nameof(CharacterMaster.GiveMoney), [typeof(uint), typeof(bool)]),
                prefix: new HarmonyMethod(typeof(HexOfGreed), nameof(Money)) { priority = Priority.First });
            HexMechanics.Text(c, () => c.B("Rework") ? "Gain " + HexMechanics.PenaltyText(c, "Gold Reduction (%)") + " less gold."
                : "Every " + c.V("Vanilla Share Interval", "s") + ", share " + c.V("Vanilla Items Per Stack") + " <style=cStack>(per stack)</style> items with " + c.V("Vanilla Targets") + " nearby enemies.",
                () => c.B("Rework") ? "Gain less gold." : "Periodically share your items with nearby enemies.");
        }

        /// <summary>
        /// Returning false skips the vanilla FixedUpdate while the rework is active.
        /// </summary>
        static bool Native() => !c.Active || !c.B("Rework");
        /// <summary>
        /// Scales the number of shared items. Example: 3 items times 1.5 is 4.5, which
        /// Mathf.RoundToInt rounds to the even value, 4.
        /// </summary>
        static void Amount(ref int amount) { if (c.Active) amount = Mathf.RoundToInt(amount * c.F("Vanilla Items Per Stack")); }
        /// <summary>
        /// Reduces gold by the diminishing penalty and carries the fraction forward. Example: one
        /// stack at 25% gives a multiplier of 0.75, so 10 gold pays 7 and stores 0.5; the next 10
        /// gold gives 7.5 + 0.5 = 8 exactly. A master without an inventory is left untouched.
        /// </summary>
        static void Money(CharacterMaster __instance, ref uint amount)
        {
            if (!(c.Active && c.B("Rework")) || !__instance.inventory) return;
            int stacks = __instance.inventory.GetItemCountEffective(c.Item);
            // Dropping the remainder when the hex is gone stops an old fraction from carrying over
            // if the hex is gained again.
            if (stacks <= 0) { fractions.Remove(__instance); return; }
            double multiplier = 1 - HexMechanics.Penalty(c, "Gold Reduction (%)", stacks) / 100d;
            Remainder remainder = fractions.GetOrCreateValue(__instance);
            double total = amount * multiplier + remainder.Value;
            amount = (uint)Math.Floor(total);
            remainder.Value = total - amount;
        }
    }

    internal static class HexOfHaunting
    {
        static UncommonConfig c;
        internal static void Init()
        {
            c = HexMechanics.Create("Hex of Haunting", "HexHaunting");
            c.B("Target Holder Only", true, "Poltergeists can target and damage only the Hex holder. False restores vanilla targeting.");
            c.N("Haunt Cooldown", 60, "Vanilla: 60 seconds.", .1f);
            c.N("Cooldown Reduction Per Stack (%)", 25, "Vanilla: 25, using vanilla hyperbolic cooldown reduction.");
            c.Field("RoR2.Items.HexHauntingBehaviour", "GetCooldownValue", "baseHauntCooldown", () => c.F("Haunt Cooldown"));
            c.Field("RoR2.Items.HexHauntingBehaviour", "GetCooldownValue", "cooldownReductionPerStack", () => c.F("Cooldown Reduction Per Stack (%)"));
            HexOwnerTargets.Ensure();
            // Trigger runs as a prefix and Spawned as a postfix on the same OnTriggerStay.
            HexMechanics.Patch(typeof(HauntedInteractable), "OnTriggerStay", typeof(HexOfHaunting), nameof(Trigger), nameof(Spawned));
            HexMechanics.Text(c, () => "Haunts nearby interactables every " + c.V("Haunt Cooldown", "s") + ". Haunts appear " + c.V("Cooldown Reduction Per Stack (%)", "%") + " <style=cStack>(per stack)</style> more frequently."
                + (Restricted() ? " Poltergeists only attack you." : ""),
                () => "Nearby interactables become haunted." + (Restricted() ? " Poltergeists only attack you." : ""));
        }

        static bool Restricted() => c.Active && c.B("Target Holder Only");
        /// <summary>
        /// While restricted, only the holder's collider lets OnTriggerStay run; with no owner body,
        /// the original is always skipped.
        /// </summary>
        static bool Trigger(HauntedInteractable __instance, Collider other)
            => !Restricted() || __instance.ownerBody && other.GetComponent<CharacterBody>() == __instance.ownerBody;
        /// <summary>
        /// Passes Restricted as a delegate rather than its current result, so the restriction is
        /// evaluated wherever HexOwnerTargets uses it.
        /// </summary>
        static void Spawned(HauntedInteractable __instance)
        { if (__instance.ownerBody && __instance.poltergeistMasterInstance) HexOwnerTargets.Mark(__instance.poltergeistMasterInstance, __instance.ownerBody.master, Restricted); }
    }

    internal static class HexOfLeaping
    {
        internal static void Init() => HexConfigSupport.Register("WeakAssHamstring", Configure);

        static void Configure(HexConfig c)
        {
            c.Literal("RoR2.Items.WeakAssHamstringBehaviour", "HandleJump", 25, "Jump Power Lost Per Jump (%)");
            c.Literal("RoR2.Items.WeakAssHamstringBehaviour", "GetTimeUntilJumpsAreRestored", 6, "Recovery Time Per Stack");
        }
    }

    internal static class HexOfLoss
    {
        static UncommonConfig c;
        const string LostItemToken = "MELREVEX_HEX_OF_LOSS_NOTIFICATION";
        /// <summary>
        /// Marks teleporters that have already removed items, so a teleporter processes removals at
        /// most once.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TeleporterInteraction, ProcessedTeleporter> processedTeleporters = new();
        sealed class ProcessedTeleporter { }

        internal static void Init()
        {
            c = HexMechanics.Create("Hex of Loss", "RoamingItemDisable");
            c.B("Rework", true, "Permanently remove items when a teleporter event begins instead of temporarily disabling items. False restores configurable vanilla behaviour.");
            c.N("Items Removed Per Stack", 1, "Permanent item copies removed per Hex stack when a teleporter event begins.", 0);
            c.B("Prioritise Scrap", true, "Remove eligible scrap before other items, starting with the lowest tier. At the same tier, ordinary scrap is used before Regenerating Scrap.");
            c.B("Can Remove Lunar Items", false, "Allow lunar items to be selected.");
            c.B("Can Remove Important Items", false, "Allow removable objective/world-unique items and Prison Matrix/Cerebellums. Hidden, non-removable, NoTier, Hex and Page items remain protected.");
            c.N("Vanilla Disable Interval", 30, "Vanilla: 30 seconds.", .1f);
            c.N("Vanilla Disabled Item Types Per Stack (%)", 10, "Vanilla: 10% of item types disabled per stack.", 0);
            c.Literal("RoR2.Items.RoamingItemDisableBehavior", "FixedUpdate", 30, () => c.F("Vanilla Disable Interval"));
            // The second timer literal follows the interval minus 3, clamped at 0. Example: a 30 s
            // interval gives the vanilla 27.
            c.Literal("RoR2.Items.RoamingItemDisableBehavior", "ResetRoamingDisableTimer", 27, () => Mathf.Max(0, c.F("Vanilla Disable Interval") - 3));
            c.Literal("RoR2.Items.RoamingItemDisableBehavior", "RoamItemDisable", 0.1f, () => c.F("Vanilla Disabled Item Types Per Stack (%)") / 100, null, 1);
            HexMechanics.Patch(typeof(RoR2.Items.RoamingItemDisableBehavior), "FixedUpdate", typeof(HexOfLoss), nameof(Native));
            R2API.LanguageAPI.Add(LostItemToken, "Permanently lost to Hex of Loss.");
            TeleporterInteraction.onTeleporterBeginChargingGlobal += OnTeleporterBeginCharging;
            HexMechanics.Text(c, () => c.B("Rework") ? "<style=cDeath>Lose " + c.F("Items Removed Per Stack").ToString("0.##")
                + " <style=cStack>(per stack)</style> permanent items</style> when the Teleporter begins charging."
                + (c.B("Prioritise Scrap") ? " Lower-tier scrap is consumed first." : "")
                : "Every " + c.V("Vanilla Disable Interval", "s") + ", <style=cDeath>disable</style> " + c.V("Vanilla Disabled Item Types Per Stack (%)", "%") + " <style=cStack>(per stack)</style> of your item types.",
                () => c.B("Rework") ? "Lose permanent items when the Teleporter begins charging." : "Periodically disables some of your items.");
        }

        /// <summary>
        /// While the rework is active, this prefix calls the private OnDisable whenever items are
        /// still disabled, which hands them back, and then skips the vanilla FixedUpdate.
        /// </summary>
        static bool Native(RoR2.Items.RoamingItemDisableBehavior __instance)
        {
            if (!c.Active || !c.B("Rework")) return true;
            System.Collections.Generic.HashSet<ItemIndex> disabled = (System.Collections.Generic.HashSet<ItemIndex>)AccessTools.Field(typeof(RoR2.Items.RoamingItemDisableBehavior), "_disabledItemIndices").GetValue(__instance);
            if (disabled.Count > 0) AccessTools.Method(typeof(RoR2.Items.RoamingItemDisableBehavior), "OnDisable").Invoke(__instance, null);
            return false;
        }

        /// <summary>
        /// Runs only on the server. The teleporter is marked before the loop, so a second charging
        /// start returns early. The controller list is copied first, and a failure for one player
        /// is logged without stopping removal for the others.
        /// </summary>
        static void OnTeleporterBeginCharging(TeleporterInteraction teleporter)
        {
            Run run = Run.instance;
            if (!NetworkServer.active || !run || !teleporter || !(c.Active && c.B("Rework"))
                || processedTeleporters.TryGetValue(teleporter, out _)) return;
            ItemDef hex = RoR2.DLC4Content.Items.RoamingItemDisable;
            if (!hex) return;
            processedTeleporters.Add(teleporter, new());
            foreach (PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances.ToArray())
            {
                CharacterMaster master = controller ? controller.master : null;
                if (!master || !master.inventory) continue;

                try
                {
                    RemoveItems(run, master, hex);
                }
                catch (Exception e)
                {
                    RaldaLio.Log.Warning("Hex of Loss could not finish removing items for a player: " + e);
                }
            }
        }

        /// <summary>
        /// The number to remove is floor(effective hex count × per-stack value); for example, 3
        /// stacks × 0.5 remove 1 item. Candidates are rebuilt before each pick because counts
        /// change after each removal, and the pick uses the run's treasure RNG. A removal that
        /// leaves the permanent count unchanged sends no notification but still uses up one of the
        /// removals.
        /// </summary>
        static void RemoveItems(Run run, CharacterMaster master, ItemDef hex)
        {
            Inventory inventory = master.inventory;
            int amount = Mathf.FloorToInt(inventory.GetItemCountEffective(hex) * c.F("Items Removed Per Stack"));
            bool prioritiseScrap = c.B("Prioritise Scrap");
            System.Collections.Generic.List<ItemIndex> candidates = new();
            for (int removed = 0; removed < amount; removed++)
            {
                FindCandidates(inventory, prioritiseScrap, candidates);
                if (candidates.Count == 0) return;

                ItemIndex itemIndex = candidates[run.treasureRng.RangeInt(0, candidates.Count)];
                int before = inventory.GetItemCountPermanent(itemIndex);
                inventory.RemoveItemPermanent(itemIndex, 1);
                if (inventory.GetItemCountPermanent(itemIndex) >= before) continue;
                CharacterMasterNotificationQueue.SendCustomNotification(master, itemIndex, new()
                {
                    titleText = ItemCatalog.GetItemDef(itemIndex).nameToken,
                    descriptionText = LostItemToken,
                    iconColor = UnityEngine.Color.gray,
                });
            }
        }

        /// <summary>
        /// Keeps only eligible items sharing the lowest priority seen so far. When scrap is not
        /// prioritised, every priority is int.MaxValue, so all eligible items stay. Example: white
        /// scrap (0), Regenerating Scrap (3) and a non-scrap item leave only the white scrap.
        /// </summary>
        static void FindCandidates(Inventory inventory, bool prioritiseScrap, System.Collections.Generic.List<ItemIndex> candidates)
        {
            candidates.Clear();
            int current = int.MaxValue;
            foreach (ItemIndex itemIndex in ItemCatalog.allItems)
            {
                if (inventory.GetItemCountPermanent(itemIndex) <= 0) continue;

                ItemDef item = ItemCatalog.GetItemDef(itemIndex);
                if (!item) continue;
                int scrapPriority = GetScrapPriority(item);
                if (!Eligible(item, scrapPriority < int.MaxValue)) continue;

                int priority = prioritiseScrap ? scrapPriority : int.MaxValue;
                if (priority > current) continue;
                if (priority < current)
                {
                    candidates.Clear();
                    current = priority;
                }
                candidates.Add(itemIndex);
            }
        }

        /// <summary>
        /// Ordinary scrap gets even ranks by tier. Regenerating Scrap gets 3, which places it after
        /// green scrap but before red. Other scrap-tagged items rank by tier, with unlisted tiers
        /// at 8. Non-scrap items get int.MaxValue.
        /// </summary>
        static int GetScrapPriority(ItemDef item)
        {
            if (item == RoR2Content.Items.ScrapWhite) return 0;
            if (item == RoR2Content.Items.ScrapGreen) return 2;
            if (item == RoR2Content.Items.ScrapRed) return 4;
            if (item == RoR2Content.Items.ScrapYellow) return 6;
            if (item == DLC1Content.Items.RegeneratingScrap) return 3;
            if (!item.ContainsTag(ItemTag.Scrap) && !item.ContainsTag(ItemTag.PriorityScrap)) return int.MaxValue;
            return item.tier switch { ItemTier.Tier1 or ItemTier.VoidTier1 => 0, ItemTier.Tier2 or ItemTier.VoidTier2 => 2,
                ItemTier.Tier3 or ItemTier.VoidTier3 => 4, ItemTier.Boss or ItemTier.VoidBoss => 6, _ => 8 };
        }
        /// <summary>
        /// The lunar check runs before the important-items switch, so enabling that switch does not
        /// unlock lunar items. Important items are recognised by tag, by the name PowerCube, or by
        /// "Cerebell" in the internal or localised name. Scrap bypasses the equipment-related and
        /// page tag exclusions.
        /// </summary>
        static bool Eligible(ItemDef item, bool isScrap)
        {
            if (item.hidden || !item.canRemove || item.tier is ItemTier.NoTier or (ItemTier)13
                || item.tier == (ItemTier)12) return false;
            if (item.tier == ItemTier.Lunar && !c.B("Can Remove Lunar Items")) return false;
            if (c.B("Can Remove Important Items")) return true;
            if (item.ContainsTag(ItemTag.ObjectiveRelated) || item.ContainsTag(ItemTag.WorldUnique) || item.name == "PowerCube"
                || item.name.IndexOf("Cerebell", StringComparison.OrdinalIgnoreCase) >= 0
                || Language.GetString(item.nameToken).IndexOf("Cerebell", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return isScrap || (!item.ContainsTag(ItemTag.EquipmentRelated) && !item.ContainsTag(ItemTag.Pages));
        }
    }

    internal static class HexOfMimicry
    {
        static UncommonConfig c;
        /// <summary>
        /// Holds the holder whose TrySpawnMimic call is in progress, so the MasterSummon.Perform
        /// postfix can tell which summons it caused. ThreadStatic keeps the value separate for each
        /// thread.
        /// </summary>
        [ThreadStatic] static CharacterMaster spawningOwner;
        static bool Restricted() => c.Active && c.B("Target Holder Only");
        internal static void Init()
        {
            c = HexMechanics.Create("Hex of Mimicry", "Mimicry");
            c.B("Target Holder Only", true, "Mimics spawned by this Hex only target, devour or damage its holder. False restores vanilla targeting.");
            c.N("Spawn Cooldown", 60, "Vanilla: 60 seconds.", .1f);
            c.N("Cooldown Reduction Per Stack (%)", 10, "Vanilla: 10, using vanilla hyperbolic cooldown reduction.");
            c.N("Spawn Distance", 40, "Vanilla: 40 metres behind the holder.");
            c.Field("RoR2.Items.MimicryBehaviour", "GetCooldownValue", "baseMimicCooldown", () => c.F("Spawn Cooldown"));
            c.Field("RoR2.Items.MimicryBehaviour", "GetCooldownValue", "cooldownReductionPerStack", () => c.F("Cooldown Reduction Per Stack (%)"));
            c.Field("RoR2.Items.MimicryBehaviour", "TrySpawnMimic", "distanceToSearch", () => c.F("Spawn Distance"));
            HexOwnerTargets.Ensure();
            HexMechanics.Patch(typeof(RoR2.Items.MimicryBehaviour), "TrySpawnMimic", typeof(HexOfMimicry), nameof(Begin), finalizer: nameof(End));
            HexMechanics.Patch(typeof(MasterSummon), nameof(MasterSummon.Perform), typeof(HexOfMimicry), postfix: nameof(Spawned));
            HexMechanics.Text(c, () => "Spawns a <style=cDeath>Mimic</style> every " + c.V("Spawn Cooldown", "s") + ". Mimics appear "
                + c.V("Cooldown Reduction Per Stack (%)", "%") + " <style=cStack>(per stack)</style> more frequently." + (Restricted() ? " Mimics only attack you." : ""),
                () => "Periodically spawns Mimics." + (Restricted() ? " They only attack you." : ""));
        }

        /// <summary>
        /// Saves the previous owner in __state. The finalizer restores it even if the spawn throws,
        /// so nested calls and failures do not leave an owner set.
        /// </summary>
        static void Begin(RoR2.Items.MimicryBehaviour __instance, out CharacterMaster __state)
        {
            __state = spawningOwner;
            spawningOwner = __instance.body ? __instance.body.master : null;
        }
        static void End(CharacterMaster __state) => spawningOwner = __state;
        /// <summary>
        /// Any summon performed while an owner is set is marked with that owner, and with
        /// Restricted as a delegate.
        /// </summary>
        static void Spawned(CharacterMaster __result) { if (spawningOwner) HexOwnerTargets.Mark(__result, spawningOwner, Restricted); }
    }
}
