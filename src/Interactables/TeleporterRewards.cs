/*
 * Replaces teleporter boss reward drops with one choice pickup per counted player, and can turn
 * Horde of Many item rewards into batches of common items. A prefix on BossGroup.DropRewards
 * builds a Capture and publishes it in the thread-static active field. While it is published, the
 * CreatePickupDroplet prefix swallows every droplet into that capture instead of spawning it. The
 * postfix restores the group's settings, expands horde drops, then spawns them loose or launches
 * option pickups whose arrays wait in pendingBundles until SetOptionsServer attaches a
 * RewardBundle naming the owner. Boss members are recorded per BossGroup beforehand to decide
 * whether the fight was a horde.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using Config;
using Tweaks.Stages;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using Tweaks.DebugStuff;

namespace Tweaks.Interactables
{
internal static class TeleporterRewards
{
	/// <summary>
	/// IsRewardDisplay compares the display pickup's decayValue with this marker, so a pickup
	/// carrying it counts as a reward pickup even where no RewardBundle component exists.
	/// </summary>
	private const float RewardDisplayMarker = -137.314f;

	/// <summary>
	/// Same role for upgradeValue; either marker alone is enough for IsRewardDisplay.
	/// </summary>
	private const int RewardUpgradeMarker = -137314;

	private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> bossChance;
    private static ConfigEntry<float> hordeReplacementChance;
    private static ConfigEntry<int> hordeCommonCount;
	private static ConfigEntry<bool> tinkerReroll;

	/// <summary>
	/// A group counts as a horde only when at least one non-champion member joined and no champion
	/// or unresolvable member did.
	/// </summary>
	private sealed class BossEncounter
	{
		internal bool SawNonChampion;
		internal bool SawChampionOrUnknown;
	}

	/// <summary>
	/// Entries are tied to the BossGroup's lifetime, so they need no explicit removal.
	/// </summary>
	private static readonly ConditionalWeakTable<BossGroup, BossEncounter> encounters = new();
	/// <summary>
	/// Reads the group's private reward RNG so horde commons come from the same stream;
	/// ExpandHordeDrops falls back to Run.instance.bossRewardRng when this is null or unset.
	/// </summary>
	private static readonly FieldInfo bossRewardRng = AccessTools.Field(typeof(BossGroup), "rng");
	/// <summary>
	/// Resolved by name; when the type is absent this stays null and IsOverchargeBoss always
	/// returns false.
	/// </summary>
	private static readonly Type overchargeStateType = typeof(TeleporterInteraction).Assembly.GetType("EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState");
	private static readonly FieldInfo overchargeBossGroup = overchargeStateType == null ? null : AccessTools.Field(overchargeStateType, "extraBossGroupServer");

	/// <summary>
	/// Droplets are captured only on the thread that runs DropRewards; Capture.Previous lets a
	/// nested DropRewards call restore the outer capture afterwards.
	/// </summary>
	[ThreadStatic]
	private static Capture active;

	/// <summary>
	/// Scaled and BossChance hold the group's original values so After and Finish can put them
	/// back.
	/// </summary>
	private sealed class Capture
	{
		internal Capture Previous;
		internal BossGroup Group;
		internal bool Scaled;
		internal float BossChance;
		internal bool UsePicker;
		internal float HordeChance;
		internal readonly List<(UniquePickup UniquePickup, Vector3 Position, Vector3 Velocity)> Drops = new();
	}

	/// <summary>
	/// Carries the owner from LaunchBundle until AttachRewardBundle moves it onto the spawned
	/// picker.
	/// </summary>
	private sealed class PendingBundle
	{
		internal CharacterMaster Owner;
	}

	/// <summary>
	/// Added on the server only, so clients identify reward pickers through the display markers
	/// instead.
	/// </summary>
	internal sealed class RewardBundle : MonoBehaviour
	{
		internal CharacterMaster Owner;
	}

	/// <summary>
	/// Keys are array references, so a lookup succeeds only when SetOptionsServer receives the
	/// exact array that LaunchBundle built.
	/// </summary>
	private static readonly Dictionary<PickupPickerController.Option[], PendingBundle> pendingBundles = new();

	/// <summary>
	/// Config entries must be bound before any patched method runs, because the patches read them
	/// through ConfigManager.Get.
	/// </summary>
	internal static void Init()
	{
		enabled = ConfigManager.BindBool("Interactables - Teleporter Rewards", "Per Player Reward Choices", true, "Each player receives a choice pickup containing the same teleporter rewards. Claim every reward from your pickup. Vanilla: loose items shared by all players.", false);
		bossChance = ConfigManager.Bind<float>("Interactables - Teleporter Rewards", "Boss Item Replacement Chance (%)", 15f, new ConfigDescription("Chance for each teleporter reward to become the defeated boss's item. Vanilla: 15%.", new AcceptableValueRange<float>(0f, 100f)), false);
        hordeReplacementChance = ConfigManager.Bind<float>("Interactables - Teleporter Rewards", "Horde Of Many Common Replacement Chance (%)", 25f, new ConfigDescription("Chance for each item reward from a Horde of Many teleporter boss to become a bundle of random common items. Vanilla: 0%.", new AcceptableValueRange<float>(0f, 100f)), false);
        hordeCommonCount = ConfigManager.Bind<int>("Interactables - Teleporter Rewards", "Horde Of Many Commons Per Replacement", 3, new ConfigDescription("Number of common items per successful Horde of Many replacement.", new AcceptableValueRange<int>(1, int.MaxValue)), false);
		tinkerReroll = ConfigManager.BindBool("Interactables - Teleporter Rewards", "Drifter Tinker Can Reroll Reward Pickup", false, "Allow Drifter's Tinker to reroll the contents of a teleporter reward pickup.", false);

		Harmony harmony = new Harmony("quameTia.sybeVia.TeleporterRewards");
		harmony.Patch(AccessTools.Method(typeof(BossGroup), "OnMemberAddedServer"),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(TrackBossMember)));
		// A Harmony postfix is skipped when the original throws, but the finalizer always runs, so
		// the group's settings and active are restored either way; on success both After and
		// Finish restore the same values.
		harmony.Patch(AccessTools.Method(typeof(BossGroup), "DropRewards"),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(Before)),
			postfix: new HarmonyMethod(typeof(TeleporterRewards), nameof(After)),
			finalizer: new HarmonyMethod(typeof(TeleporterRewards), nameof(Finish)));
		// Only this three-argument overload is intercepted; LaunchBundle and DropSelectedReward
		// use the CreatePickupInfo overload.
		harmony.Patch(AccessTools.Method(typeof(PickupDropletController), nameof(PickupDropletController.CreatePickupDroplet), new[] { typeof(UniquePickup), typeof(Vector3), typeof(Vector3) }),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(CaptureDrop)));

		harmony.Patch(AccessTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.GetInteractability)),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(CheckOwner)));
		harmony.Patch(AccessTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.OnInteractionBegin)),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(AllowOwner)));
		harmony.Patch(AccessTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.SetOptionsServer)),
			postfix: new HarmonyMethod(typeof(TeleporterRewards), nameof(AttachRewardBundle)));
		harmony.Patch(AccessTools.Method(typeof(PickupPickerController), "HandlePickupSelected"),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(HandleRewardChoice)));
		harmony.Patch(AccessTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.OnDisplayBegin)),
			postfix: new HarmonyMethod(typeof(TeleporterRewards), nameof(EnableClientMultiPick)));
		// KillPanel shares the same prefix so that neither selection nor panel teardown closes a
		// reward picker.
		harmony.Patch(AccessTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.AddPickupSelected)),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(KeepRewardPanelOpen)));
		harmony.Patch(AccessTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.KillPanel)),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(KeepRewardPanelOpen)));
		harmony.Patch(AccessTools.PropertyGetter(typeof(TinkerableObjectAttributes), nameof(TinkerableObjectAttributes.IsTinkerable)),
			postfix: new HarmonyMethod(typeof(TeleporterRewards), nameof(CheckTinkerable)));
		harmony.Patch(AccessTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.RerollCurrentOptions)),
			prefix: new HarmonyMethod(typeof(TeleporterRewards), nameof(AllowReroll)));
	}

    /// <summary>
    /// Example: 2 connected players plus 2 simulated ones with ExtraPlayers active gives 4, which
    /// is how many pickups After launches.
    /// </summary>
    private static int RewardPlayerCount => PlayerCharacterMasterController.instances.Count + (ExtraPlayers.Active ? ExtraPlayers.Count : 0);

    private static bool IsTeleporter(BossGroup group) => TeleporterInteraction.instance && TeleporterInteraction.instance.bossGroup == group;
    /// <summary>
    /// True only when the teleporter's main state is the overcharge state and that state's extra
    /// boss group field holds this exact group.
    /// </summary>
    private static bool IsOverchargeBoss(BossGroup group)
    {
        TeleporterInteraction teleporter = TeleporterInteraction.instance;
        EntityStates.EntityState state = teleporter && teleporter.mainStateMachine ? teleporter.mainStateMachine.state : null;
        return state != null
            && overchargeStateType != null
            && overchargeStateType.IsInstanceOfType(state)
            && overchargeBossGroup?.GetValue(state) == group;
    }

    /// <summary>
    /// Runs server-side for teleporter and overcharge groups only. A master with no live body falls
    /// back to its prefab's CharacterBody, and a member with no body at all is counted as a
    /// champion, which rules out a horde.
    /// </summary>
    private static void TrackBossMember(BossGroup __instance, CharacterMaster memberMaster)
    {
        if (!NetworkServer.active || (!IsTeleporter(__instance) && !IsOverchargeBoss(__instance))) return;
        BossEncounter encounter = encounters.GetOrCreateValue(__instance);
        CharacterBody body = memberMaster ? memberMaster.GetBody() : null;
        if (!body && memberMaster && memberMaster.bodyPrefab) body = memberMaster.bodyPrefab.GetComponent<CharacterBody>();
        if (body && !body.isChampion) encounter.SawNonChampion = true;
        else encounter.SawChampionOrUnknown = true;
    }

	/// <summary>
	/// __state is always created, even on clients, so After and Finish can restore; active is
	/// cleared so an outer capture does not swallow this group's drops.
	/// </summary>
	private static void Before(BossGroup __instance, out Capture __state)
	{
        __state = new Capture
        {
            Previous = active,
            Group = __instance,
            Scaled = __instance.scaleRewardsByPlayerCount,
            BossChance = __instance.bossDropChance
        };
        active = null;
        if (!NetworkServer.active || !Run.instance) return;

        bool isTeleporter = IsTeleporter(__instance);
        // Example: three non-champion members give SawNonChampion only, so wasHorde is true;
        // adding one champion makes it false.
        bool wasHorde = encounters.TryGetValue(__instance, out BossEncounter encounter)
            && encounter.SawNonChampion
            && !encounter.SawChampionOrUnknown;
        // The horde chance stays zero when there are no tier-1 items to pick from, e.g. 25 becomes
        // 0.25 only when the pool is non-empty.
        if (wasHorde && (isTeleporter || IsOverchargeBoss(__instance)) && Run.instance.availableTier1DropList.Count > 0)
            __state.HordeChance = ConfigManager.Get<float>(hordeReplacementChance) / 100f;
        // Non-teleporter groups without a horde chance leave active null and drop their rewards
        // unchanged.
        if (!isTeleporter && __state.HordeChance <= 0f) return;

        if (ExtraPlayers.Active)
            RaldaLio.Log.Info($"Teleporter rewards: {RewardPlayerCount} counted players ({PlayerCharacterMasterController.instances.Count} connected, {ExtraPlayers.Count} simulated); choices {ConfigManager.Get<bool>(enabled)}.");

        // Only the main teleporter group gets the configured boss chance, converted from percent,
        // e.g. 15 becomes 0.15.
        if (isTeleporter) __instance.bossDropChance = ConfigManager.Get<float>(bossChance) / 100f;

		// With one counted player, or the option off, rewards stay loose, though horde expansion
		// can still apply.
		__state.UsePicker = ConfigManager.Get<bool>(enabled) && RewardPlayerCount > 1;
		if (__state.UsePicker)
		{
			// Every pickup receives the whole unscaled set, so per-player scaling would multiply
			// the rewards; with 3 players the vanilla count is dropped once and copied into 3
			// pickups.
			__instance.scaleRewardsByPlayerCount = false;
		}

        if (__state.UsePicker || __state.HordeChance > 0f) active = __state;
	}

    /// <summary>
    /// Returning false skips the original, so the droplet never spawns; its position and velocity
    /// are kept for the loose fallback.
    /// </summary>
    private static bool CaptureDrop(UniquePickup pickup, Vector3 position, Vector3 velocity)
    {
        if (active == null) return true;
        active.Drops.Add((pickup, position, velocity));
        return false;
    }

    /// <summary>
    /// Returns capture.Drops itself when nothing is expanded. Each pickup with an item index is
    /// replaced, with probability HordeChance, by hordeCommonCount random tier-1 items; a chance of
    /// 1 or more replaces every one without drawing from the RNG.
    /// </summary>
    private static List<(UniquePickup UniquePickup, Vector3 Position, Vector3 Velocity)> ExpandHordeDrops(Capture capture)
    {
        if (capture.HordeChance <= 0f || !Run.instance) return capture.Drops;
        List<PickupIndex> commonPool = Run.instance.availableTier1DropList;
        Xoroshiro128Plus random = bossRewardRng?.GetValue(capture.Group) as Xoroshiro128Plus ?? Run.instance.bossRewardRng;
        if (commonPool.Count == 0 || random == null) return capture.Drops;

        int commonCount = ConfigManager.Get<int>(hordeCommonCount);
        List<(UniquePickup UniquePickup, Vector3 Position, Vector3 Velocity)> expanded = new(capture.Drops.Count);
        foreach ((UniquePickup UniquePickup, Vector3 Position, Vector3 Velocity) drop in capture.Drops)
        {
            PickupDef pickupDef = PickupCatalog.GetPickupDef(drop.UniquePickup.pickupIndex);
            if (pickupDef == null || pickupDef.itemIndex == ItemIndex.None || (capture.HordeChance < 1f && random.nextNormalizedFloat >= capture.HordeChance))
            {
                expanded.Add(drop);
                continue;
            }
            for (int index = 0; index < commonCount; index++)
            {
                UniquePickup common = new(commonPool[random.RangeInt(0, commonPool.Count)]);
                // Commons fan out across 40 degrees around the original direction; with 3 commons
                // the offsets are -20, 0 and 20 degrees, and a single common keeps the original
                // velocity.
                float offset = commonCount == 1 ? 0f : Mathf.Lerp(-20f, 20f, index / (commonCount - 1f));
                Vector3 velocity = Quaternion.AngleAxis(offset, Vector3.up) * drop.Velocity;
                expanded.Add((common, drop.Position, velocity));
            }
        }
        return expanded;
    }

    private static void SpawnLooseDrops(List<(UniquePickup UniquePickup, Vector3 Position, Vector3 Velocity)> drops)
    {
        foreach ((UniquePickup pickup, Vector3 position, Vector3 velocity) in drops)
            PickupDropletController.CreatePickupDroplet(pickup, position, velocity, false);
    }

	/// <summary>
	/// Settings and active are restored before any droplet is spawned here, so this capture no
	/// longer swallows them.
	/// </summary>
	private static void After(BossGroup __instance, Capture __state)
	{
        if (__state == null) return;
		__instance.scaleRewardsByPlayerCount = __state.Scaled;
		__instance.bossDropChance = __state.BossChance;
		active = __state.Previous;
        List<(UniquePickup UniquePickup, Vector3 Position, Vector3 Velocity)> rewards = ExpandHordeDrops(__state);
        if (ExtraPlayers.Active && IsTeleporter(__instance))
            RaldaLio.Log.Info($"Teleporter rewards: captured {__state.Drops.Count} reward(s), yielding {rewards.Count} items{(__state.UsePicker && rewards.Count > 0 ? " per player pickup." : ".")}");
        // On clients, or for groups Before left alone, no capture was active, so Drops is empty
        // and nothing further happens.
        if (rewards.Count == 0) return;

        if (!__state.UsePicker)
        {
            SpawnLooseDrops(rewards);
            return;
        }

        // A missing prefab, or a failed load that is logged by the catch, falls back to loose
        // drops.
        GameObject pickupPrefab = null;
        try { pickupPrefab = StageInteractableAssets.Prefab("OptionPickup"); }
        catch (Exception error) { RaldaLio.Log.Warning($"Teleporter reward pickup unavailable: {error.Message}"); }
        if (!pickupPrefab) { SpawnLooseDrops(rewards); return; }

        List<CharacterMaster> owners = new();
        foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            if (player && player.master) owners.Add(player.master);
        if (owners.Count == 0) { SpawnLooseDrops(rewards); return; }

        List<UniquePickup> rewardPickups = new(rewards.Count);
        foreach ((UniquePickup UniquePickup, Vector3 Position, Vector3 Velocity) reward in rewards) rewardPickups.Add(reward.UniquePickup);
        // Simulated players have no master, so surplus pickups go to the last listed owner; with 2
        // masters and a count of 4 the owners are indices 0, 1, 1, 1.
        int count = RewardPlayerCount;
        Vector3 origin = __instance.dropPosition.position;
        PlayRewardEffect(origin, __instance.gameObject);
        float yaw = UnityEngine.Random.Range(0f, 360f);
        for (int index = 0; index < count; index++)
        {
            // Pickups are spaced evenly around a random starting yaw; with a count of 4 they are
            // 90 degrees apart, each launched 40 up and 5 outward.
            Quaternion rotation = Quaternion.AngleAxis(yaw + 360f * index / count, Vector3.up);
            Vector3 velocity = rotation * new Vector3(0f, 40f, 5f);
            CharacterMaster owner = owners[Math.Min(index, owners.Count - 1)];
            LaunchBundle(pickupPrefab, origin, velocity, owner, rewardPickups);
        }
	}

    /// <summary>
    /// Returning __exception unchanged lets any exception from DropRewards propagate after the
    /// restore.
    /// </summary>
    private static Exception Finish(Exception __exception, BossGroup __instance, Capture __state)
    {
        if (__state != null)
        {
            __instance.scaleRewardsByPlayerCount = __state.Scaled;
            __instance.bossDropChance = __state.BossChance;
            active = __state.Previous;
        }
        return __exception;
    }

	private static PickupPickerController.Option[] Options(List<UniquePickup> rewards)
	{
		PickupPickerController.Option[] options = new PickupPickerController.Option[rewards.Count];
		for (int index = 0; index < rewards.Count; index++)
			options[index] = new() { available = true, pickup = rewards[index] };
		return options;
	}

	/// <summary>
	/// The visible pickup is a generic one of the first reward's tier, falling back to Tier2 when
	/// that reward has no item definition, and it carries both reward markers.
	/// </summary>
	private static UniquePickup DisplayPickup(List<UniquePickup> rewards)
	{
		PickupDef pickupDef = PickupCatalog.GetPickupDef(rewards[0].pickupIndex);
		ItemDef itemDef = pickupDef == null ? null : ItemCatalog.GetItemDef(pickupDef.itemIndex);
		return new UniquePickup(PickupCatalog.FindPickupIndex(itemDef ? itemDef.tier : ItemTier.Tier2))
		{
			ignoreArtifactBasedPickupReplacements = true,
			decayValue = RewardDisplayMarker,
			upgradeValue = RewardUpgradeMarker
		};
	}

	/// <summary>
	/// Each bundle gets its own options array, so claiming an option in one player's pickup leaves
	/// the others untouched. The array is registered before the droplet is created and unregistered
	/// if creation throws, with the exception rethrown.
	/// </summary>
	private static void LaunchBundle(GameObject prefab, Vector3 origin, Vector3 velocity, CharacterMaster owner, List<UniquePickup> rewards)
    {
        if (rewards.Count == 0 || !owner) return;
        PickupPickerController.Option[] options = Options(rewards);
        pendingBundles.Add(options, new PendingBundle { Owner = owner });
        try
        {
            GenericPickupController.CreatePickupInfo pickup = new()
            {
                pickup = DisplayPickup(rewards),
                pickerOptions = options,
                maxOptionCount = options.Length,
                prefabOverride = prefab,
                position = origin,
                rotation = Quaternion.identity
            };
            PickupDropletController.CreatePickupDroplet(pickup, origin, velocity);
        }
        catch { pendingBundles.Remove(options); throw; }
    }

	/// <summary>
	/// A picker that already has a bundle is left as it is.
	/// </summary>
	private static void AttachRewardBundle(PickupPickerController __instance, PickupPickerController.Option[] newOptions)
    {
        if (!NetworkServer.active || !__instance || newOptions == null || !pendingBundles.TryGetValue(newOptions, out PendingBundle pending)) return;
        if (__instance.GetComponent<RewardBundle>()) return;
        pendingBundles.Remove(newOptions);
        RewardBundle bundle = __instance.gameObject.AddComponent<RewardBundle>();
        bundle.Owner = pending.Owner;
        RaldaLio.Log.Info($"Teleporter rewards: attached {newOptions.Length} rewards to a player pickup.");
    }

	/// <summary>
	/// Returning false replaces vanilla selection for bundled pickups, and selections from anyone
	/// but the owner are ignored.
	/// </summary>
	private static bool HandleRewardChoice(PickupPickerController __instance, int choiceIndex)
	{
		RewardBundle bundle = __instance.GetComponent<RewardBundle>();
        if (!NetworkServer.active) return true;
		if (!bundle)
        {
            if (IsRewardPicker(__instance)) RaldaLio.Log.Warning("Teleporter rewards: selection reached a pickup without its reward bundle.");
            return true;
        }
        NetworkUIPromptController prompt = __instance.GetComponent<NetworkUIPromptController>();
        if (!prompt || prompt.currentParticipantMaster != bundle.Owner) return false;

        PickupPickerController.Option[] options = __instance.options;
        // The unsigned cast also rejects negative indices, e.g. -1 becomes a huge value that is
        // not below Length.
        if ((uint)choiceIndex >= options.Length || !options[choiceIndex].available) return false;
        UniquePickup reward = options[choiceIndex].pickup;
        DropSelectedReward(__instance, reward);
        // Marked unavailable after the drop is spawned, so the same option cannot be claimed
        // twice.
        options[choiceIndex].available = false;

        bool anyAvailable = false;
        for (int option = 0; option < options.Length; option++)
            if (options[option].available) { anyAvailable = true; break; }
        // Remaining options are resent so the claimed one shows as taken; once none remain, the
        // participant is cleared and the pickup destroyed.
        if (anyAvailable)
        {
            __instance.SetOptionsServer(options);
        }
        else
        {
            prompt.SetParticipantMaster(null);
            NetworkServer.Destroy(__instance.gameObject);
        }

        RaldaLio.Log.Info($"Teleporter rewards: choice {choiceIndex} processed; more rewards={anyAvailable}.");
		return false;
	}

	private static void DropSelectedReward(PickupPickerController picker, UniquePickup reward)
	{
		// The claimed item pops up above the picker with a random horizontal drift of up to 3 on
		// each axis.
		Vector3 position = picker.transform.position + Vector3.up * 0.8f;
		Vector3 velocity = Vector3.up * 12f + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
        GenericPickupController.CreatePickupInfo drop = new() { pickup = reward, position = position, rotation = Quaternion.identity };
        PickupDropletController.CreatePickupDroplet(drop, position, velocity);
	}

	/// <summary>
	/// Runs on every machine that displays the picker, setting the max option count to the full
	/// option list so multiple choices are accepted.
	/// </summary>
	private static void EnableClientMultiPick(PickupPickerController __instance)
	{
		if (!IsRewardPicker(__instance)) return;
		__instance.SetMaxOptionCount(__instance.options.Length);
	}

	/// <summary>
	/// Returning false skips AddPickupSelected and KillPanel for reward pickers, so the panel stays
	/// open between choices.
	/// </summary>
	private static bool KeepRewardPanelOpen(PickupPickerController __instance) => !IsRewardPicker(__instance);

	/// <summary>
	/// Reports the pickup as not tinkerable unless the reroll setting allows it.
	/// </summary>
	private static void CheckTinkerable(TinkerableObjectAttributes __instance, ref bool __result)
	{
		if (!ConfigManager.Get<bool>(tinkerReroll) && IsRewardPicker(__instance.GetComponent<PickupPickerController>()))
			__result = false;
	}

	private static bool AllowReroll(PickupPickerController __instance) => ConfigManager.Get<bool>(tinkerReroll) || !IsRewardPicker(__instance);

    /// <summary>
    /// The component check works on the server; the two marker checks also match on clients, where
    /// no RewardBundle is ever added.
    /// </summary>
    private static bool IsRewardPicker(PickupPickerController picker)
    {
        if (!picker) return false;
        return picker.GetComponent<RewardBundle>() ||
               (picker.TryGetComponent(out PickupIndexNetworker display) && IsRewardDisplay(display.pickupState)) ||
               (picker.TryGetComponent(out GenericPickupController generic) && IsRewardDisplay(generic.pickup));
    }

    private static bool IsRewardDisplay(UniquePickup pickup) =>
        pickup.decayValue == RewardDisplayMarker || pickup.upgradeValue == RewardUpgradeMarker;

    private static GameObject rewardEffect;
    /// <summary>
    /// Set before the lookup, so a failed lookup is never retried and later calls go straight to
    /// the sound fallback.
    /// </summary>
    private static bool lookedForRewardEffect;

    private static void PlayRewardEffect(Vector3 position, GameObject teleporter)
    {
        if (!lookedForRewardEffect)
        {
            lookedForRewardEffect = true;
            try
            {
                GameObject shrine = StageInteractableAssets.Interactable("ShrineChance", "RoR2.ShrineChanceBehavior");
                ShrineChanceBehavior behavior = shrine ? shrine.GetComponentInChildren<ShrineChanceBehavior>(true) : null;
                rewardEffect = behavior ? behavior.effectPrefabShrineRewardNormal : null;
            }
            catch (Exception error) { RaldaLio.Log.Warning($"Teleporter reward sound effect unavailable: {error.Message}"); }
        }
        if (rewardEffect)
            EffectManager.SpawnEffect(rewardEffect, new EffectData { origin = position, rotation = Quaternion.identity, scale = 1f, color = Color.white }, true);
        else
            Util.PlaySound("Play_UI_item_pickup", teleporter);
    }

    /// <summary>
    /// Non-owners see the picker as ConditionsNotMet and the original is skipped; clients and
    /// non-bundle pickers run the vanilla check.
    /// </summary>
    private static bool CheckOwner(PickupPickerController __instance, Interactor activator, ref Interactability __result)
    {
        RewardBundle bundle = __instance.GetComponent<RewardBundle>();
        if (!NetworkServer.active || !bundle) return true;
        if (OwnerMatches(bundle, activator)) return true;
        __result = Interactability.ConditionsNotMet;
        return false;
    }

    /// <summary>
    /// Returning false skips the original OnInteractionBegin for anyone but the owner.
    /// </summary>
    private static bool AllowOwner(PickupPickerController __instance, Interactor activator)
    {
        RewardBundle bundle = __instance.GetComponent<RewardBundle>();
        return !NetworkServer.active || !bundle || OwnerMatches(bundle, activator);
    }

    /// <summary>
    /// An activator with no CharacterBody never matches.
    /// </summary>
    private static bool OwnerMatches(RewardBundle bundle, Interactor activator)
    {
        CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
        return body && body.master == bundle.Owner;
    }
}
}
