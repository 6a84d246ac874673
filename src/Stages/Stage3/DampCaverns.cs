/*
 * Turns a spawned backpack interactable on the stage keyed "fungal" into a source of many items,
 * dropped in a timed burst instead of its normal drop. Each spawned instance is recorded in
 * Backpacks, and a Harmony prefix on ItemDrop (on ChestBehavior, and on ScavBackpackBehavior when
 * that type exists) suppresses the normal drop for recorded objects and starts the DropItems
 * coroutine once. Each item is rolled by Choose from the configured replacement chances, falling
 * back to the plain item. Entries are purged when a run ends or their scene unloads.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Config;
using Tweaks.DebugStuff;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using RaldaLio;

namespace Tweaks.Stages.Stage3
{
	internal static class DampCaverns
	{
		/// <summary>
		/// Value false means spawned but not yet opened, and true means its drop coroutine has
		/// started.
		/// </summary>
		private static readonly Dictionary<GameObject, bool> Backpacks = new Dictionary<GameObject, bool>();
		private static ConfigEntry<int> count;
		private static ConfigEntry<float> capChance, wungusChance, fixChance;

		internal static void Init()
		{
			var spawn = StageFeatureSpawnHelper.Bind("Stages - Stage 3 - Damp Caverns - Fungus Backpack", "fungal", "Fungus Backpack",
				-41.87f, 224.81f, -48.78f, 0f, 1f, 0f);
			count = ConfigManager.Bind("Stages - Stage 3 - Damp Caverns - Fungus Backpack", "Item Count", 10,
				new ConfigDescription("Number of items in the backpack.", new AcceptableValueRange<int>(0, 1000)));
			// The default of 100/30 is about 3.33% per item.
			capChance = StageFeatureSpawnHelper.Percent("Stages - Stage 3 - Damp Caverns - Fungus Backpack",
				"Mycelium Cap Chance (%)", 100f / 30f, "Chance per item to replace Bustling Fungus with Mycelium Cap.");
			wungusChance = StageFeatureSpawnHelper.Percent("Stages - Stage 3 - Damp Caverns - Fungus Backpack",
				"Weeping Fungus Chance (%)", 5f,
				"Chance per item to replace Bustling Fungus with Weeping Fungus.");
			fixChance = StageFeatureSpawnHelper.Percent("Stages - Stage 3 - Damp Caverns - Fungus Backpack",
				"Quick Fix Chance (%)", 2f,
				"Chance per item to replace Bustling Fungus with Quick Fix. Replacement chances above 100% combined are scaled down together.");
			// Every spawned instance is added with false so BeforeDrop recognises it as a
			// backpack.
			StageFeatureSpawnHelper.Register(spawn, (settings, rng) => StageFeatureSpawnHelper.Spawn(
				settings, StageInteractableAssets.Prefab("ScavBackpack"), instance => Backpacks[instance] = false));

			var harmony = new Harmony("quameTia.sybeVia.Stages.DampCaverns");
			harmony.Patch(original: ReflectionTools.Method(typeof(ChestBehavior), "ItemDrop"),
				prefix: new HarmonyMethod(typeof(DampCaverns), nameof(BeforeDrop)));
			// The type is looked up by name, and if it is absent only ChestBehavior.ItemDrop is
			// patched.
			var packType = typeof(Run).Assembly.GetType("RoR2.ScavBackpackBehavior");
			var packDrop = packType == null ? null : ReflectionTools.Method(packType, "ItemDrop");
			if (packDrop != null) harmony.Patch(original: packDrop, prefix: new HarmonyMethod(typeof(DampCaverns), nameof(BeforeDrop)));
			Run.onRunDestroyGlobal += run => Backpacks.Clear();
			SceneManager.sceneUnloaded += scene =>
			{
				var stale = new List<GameObject>();
				foreach (var backpack in Backpacks)
					if (!backpack.Key || backpack.Key.scene == scene) stale.Add(backpack.Key);
				// Removal happens after the loop because changing a Dictionary while enumerating
				// it throws.
				foreach (var backpack in stale) Backpacks.Remove(backpack);
			};
		}

		/// <summary>
		/// Returns null when the item is not found or SpawnRequirements disallows it, and Choose
		/// then gives it zero weight.
		/// </summary>
		private static ItemDef Replacement(string itemName)
		{
			var item = Stage3SpawnHelper.Item(itemName);
			return item && SpawnRequirements.ItemAllowed(item) ? item : null;
		}

		private static ItemDef Choose(float roll)
		{
			var cap = Replacement("MushShot");
			var wungus = Replacement("MushroomVoid");
			var quickFix = Replacement("BonusHealthBoost");
			float capWeight = cap ? ConfigManager.Get(capChance) : 0f;
			float wungusWeight = wungus ? ConfigManager.Get(wungusChance) : 0f;
			float quickFixWeight = quickFix ? ConfigManager.Get(fixChance) : 0f;
			// The weights are percentages, so the normalized roll is scaled to at least 100, or to
			// their sum when that exceeds 100, which scales them down together. With the defaults
			// (3.33 + 5 + 2), a roll of 0.05 becomes 5, which misses the first item and lands on
			// the second. With a sum of 150, the same roll becomes 7.5.
			roll *= Mathf.Max(100f, capWeight + wungusWeight + quickFixWeight);
			if (roll < capWeight) return cap;
			if (roll < capWeight + wungusWeight) return wungus;
			if (roll < capWeight + wungusWeight + quickFixWeight) return quickFix;
			// The fallback can also be null when disallowed, and DropItems then skips that slot.
			return Replacement("Mushroom");
		}

		private static bool BeforeDrop(Component __instance)
		{
			// Clients, runs without a Run instance and untracked objects fall through to the
			// original ItemDrop.
			if (!NetworkServer.active || !Run.instance || !Backpacks.TryGetValue(__instance.gameObject, out bool opening)) return true;
			// Later ItemDrop calls during or after opening are swallowed, so each backpack drops
			// only once.
			if (opening) return false;
			Backpacks[__instance.gameObject] = true;
			((MonoBehaviour)__instance).StartCoroutine(DropItems(__instance));
			return false;
		}

		private static IEnumerator DropItems(Component source)
		{
			var run = Run.instance;
			// Each opening draws one value from the run's treasure RNG to seed its own generator.
			var rng = new Xoroshiro128Plus(run.treasureRng.nextUlong);
			int amount = ConfigManager.Get(count);
			var openingType = typeof(Run).Assembly.GetType("EntityStates.ScavBackpack.Opening");
			object openingDuration = openingType == null ? null : ReflectionTools.Field(openingType, "duration")?.GetValue(null);
			float duration = openingDuration is float serializedDuration ? serializedDuration : 1f;
			// Drops are spread over the opening animation's duration, e.g. 1 s over 10 items is
			// 0.1 s each, never below 0.01 s; zero items divides by 1 and the loop does not run.
			float delay = Mathf.Max(.01f, duration / Mathf.Max(1, amount));
			var wait = new WaitForSeconds(delay);
			var chest = source as ChestBehavior;
			var transform = chest && chest.dropTransform ? chest.dropTransform : source.transform;
			var forward = transform.forward;
			// These fallbacks apply when the source is not a ChestBehavior.
			float upVelocity = chest ? chest.dropUpVelocityStrength : 20f;
			float forwardVelocity = chest ? chest.dropForwardVelocityStrength : 2f;
			if (chest) chest.NetworkisChestOpened = true;
			for (int i = 0; i < amount; i++)
			{
				// Stops early if the backpack is destroyed, the server stops, or a new run begins.
				if (!source || !NetworkServer.active || Run.instance != run) yield break;
				var item = Choose(rng.nextNormalizedFloat);
				if (item)
				{
					// Fans drops evenly around the vertical axis, e.g. 4 items leave at 0, 90, 180
					// and 270 degrees from forward.
					var direction = Quaternion.AngleAxis(360f * i / amount, Vector3.up) * forward;
					var position = transform.position + Vector3.up * 1.5f;
					var created = new GenericPickupController.CreatePickupInfo
					{
						pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item.itemIndex)),
						position = position,
						chest = chest
					};
					PickupDropletController.CreatePickupDroplet(created, position, Vector3.up * upVelocity + direction * forwardVelocity);
				}
				// There is no wait after the last item.
				if (i + 1 < amount) yield return wait;
			}
		}
	}
}
