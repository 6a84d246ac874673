/*
 * Binds config entries for each extra Bazaar interactable and spawns those interactables on the
 * server. Bind builds a Settings bundle of live config entries (enable flag, chance, position,
 * facing, optional exact pose, ground options, unlock slot and use cost). Register patches a
 * module method in as a Stage.Start postfix, and SpawnNextFrame lets such a method wait one frame
 * and run only on the server while still in the Bazaar. Roll decides whether to spawn, and the
 * path overload of Spawn loads and caches the prefab before the prefab overload places,
 * configures, network-spawns and locks it. Failures are logged as warnings and return null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RaldaLio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Config;
using Tweaks.DebugStuff;
using Tweaks.Stages;

namespace Tweaks.Bazaar
{
	internal static class BazaarSpawnHelper
	{
		/// <summary>
		/// Values are read through ConfigManager.Get on every access, so config edits take effect
		/// on the next spawn; ExactPose stays null when Bind gets no exactPose default.
		/// </summary>
		internal sealed class Settings
		{
			internal string Name, Path, EditorSlot;
			internal BazaarAlternateMode.Slot Unlock;
			internal ConfigEntry<string> ExactPose;
			internal ConfigEntry<bool> Enabled;
			internal ConfigEntry<int> UseCost;
			internal GroundSettings Ground;
			internal ConfigEntry<float> Chance, X, Y, Z, FX, FY, FZ;
			/// <summary>
			/// Null means normal Bazaar rules, and both Roll and Spawn branch on it.
			/// </summary>
			internal BazaarAlternateMode.Slot ActiveUnlock { get => BazaarAlternateMode.Active ? Unlock : null; }
			internal bool TryGetPose(out Pose pose) => TryParsePose(ConfigManager.Get(ExactPose), out pose);
			internal Vector3 Position { get => new Vector3(ConfigManager.Get(X), ConfigManager.Get(Y), ConfigManager.Get(Z)); }
			internal Vector3 Forward { get => new Vector3(ConfigManager.Get(FX), ConfigManager.Get(FY), ConfigManager.Get(FZ)); }
		}

		internal sealed class GroundSettings
		{
			internal ConfigEntry<bool> SnapToGround, AlignToGround;
			internal ConfigEntry<float> HeightOffset, SearchDistance;

			internal void GetPlacement(string name, Vector3 configuredPosition, Vector3 facing, out Vector3 position, out Quaternion rotation)
			{
				StageFeatureSpawnHelper.GetPlacement(name, configuredPosition, facing, ConfigManager.Get(SnapToGround), ConfigManager.Get(AlignToGround), ConfigManager.Get(HeightOffset), ConfigManager.Get(SearchDistance), out position, out rotation);
			}
		}

		internal const string ExtraSection = "Bazaar - 05 Extra Interactables - ";
		internal const string PoseDescription = "World position X, Y, Z followed by rotation X, Y, Z in degrees.";
		/// <summary>
		/// Loaded prefabs keyed by Addressables path, shared by every Settings; this code only adds
		/// entries.
		/// </summary>
		static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
		/// <summary>
		/// Search distance defaults to 12 and is limited to 0.1–100.
		/// </summary>
		internal static GroundSettings BindGround(string section, bool snapToGround = true, bool alignToGround = true,
			float heightOffset = 0f)
		{
			return new GroundSettings {
				SnapToGround = ConfigManager.BindBool(section, "Snap To Ground", snapToGround,
					"Move the interactable to the ground nearest Position Y."),
				AlignToGround = ConfigManager.BindBool(section, "Align To Ground", alignToGround,
					"Tilt the interactable to match the ground. Disable to keep it upright."),
				HeightOffset = ConfigManager.Bind(section, "Height Offset", heightOffset,
					"World-space vertical offset added after snapping, or to Position Y if snapping is disabled."),
				SearchDistance = ConfigManager.Bind(section, "Ground Search Distance", 12f,
					new ConfigDescription("Search this far above and below Position Y; use the nearest walkable surface.",
						new AcceptableValueRange<float>(0.1f, 100f)))
			};
		}
		internal static Settings Bind(
			string section, string name, string path, float chance,
			float x, float y, float z, float fx, float fy, float fz,
			bool snapToGround = true, bool alignToGround = true, float heightOffset = 0f,
			string exactPose = null, string unlockSection = null, string editorSlot = null,
			string enabledKey = "Enabled", string enabledDescription = null)
		{
			var settings = new Settings {
				Name = name,
				Path = path,
				EditorSlot = editorSlot ?? section,
				Enabled = ConfigManager.BindBool(section, enabledKey, true,
					enabledDescription ?? "Enable this extra interactable in the normal Bazaar."),
				Chance = ConfigManager.Bind(section, "Spawn Chance (%)", chance,
					new ConfigDescription("Spawn probability per normal Bazaar visit.", new AcceptableValueRange<float>(0f, 100f))),
				X = ConfigManager.Bind(section, "Position X", x, "Absolute world-space X. Used when Spawn Pose is blank."),
				Y = ConfigManager.Bind(section, "Position Y", y, "Absolute world-space Y. Used when Spawn Pose is blank."),
				Z = ConfigManager.Bind(section, "Position Z", z, "Absolute world-space Z. Used when Spawn Pose is blank."),
				FX = ConfigManager.Bind(section, "Forward X", fx, "World-space facing vector X. Used when Spawn Pose is blank."),
				FY = ConfigManager.Bind(section, "Forward Y", fy, "World-space facing vector Y. Used when Spawn Pose is blank."),
				FZ = ConfigManager.Bind(section, "Forward Z", fz, "World-space facing vector Z. Used when Spawn Pose is blank."),
				Ground = BindGround(section, snapToGround, alignToGround, heightOffset)
			};
			// A blank string default still binds the entry; only null skips it.
			if (exactPose != null)
			{
				settings.ExactPose = ConfigManager.Bind(section, "Spawn Pose", exactPose,
					"World position X, Y, Z followed by rotation X, Y, Z in degrees. Blank uses Position, Forward and ground settings.");
			}
			// By default the unlock key is the section minus its "Bazaar - " prefix, e.g. "Bazaar
			// - 05 Extra Interactables - Foo" gives "05 Extra Interactables - Foo"; a section
			// shorter than that prefix throws.
			string unlock = unlockSection ?? section["Bazaar - ".Length..];
			string normal = NormalName(name);
			settings.Unlock = BazaarAlternateMode.BindSlot(unlock, normal);
			settings.UseCost = BazaarUseCosts.BindSpawn(section, normal);
			return settings;
		}
		/// <summary>
		/// Binds under ExtraSection plus the name with snapping and tilting off, keys the unlock
		/// slot by the bare name, and defaults chance to 0, so Roll spawns it in normal mode only
		/// if the chance is raised.
		/// </summary>
		internal static Settings BindFormerUnlockOnly(string name, string path, float x, float y, float z, float fx, float fy, float fz,
			string exactPose = null, float chance = 0f)
		{
			return Bind(ExtraSection + name, name, path, chance, x, y, z, fx, fy, fz,
				snapToGround: false, alignToGround: false, exactPose: exactPose,
				unlockSection: name, editorSlot: null, enabledKey: "Enabled");
		}
		/// <summary>
		/// Strips a two-digit, space-separated prefix: "03 Shrine" gives "Shrine", while "03 "
		/// (length 3) and "3 Shrine" are returned unchanged.
		/// </summary>
		static string NormalName(string name) => name.Length > 3 && char.IsDigit(name[0]) && char.IsDigit(name[1]) && name[2] == ' ' ? name[3..] : name;
		/// <summary>
		/// Needs exactly six comma-separated invariant-culture floats; "10, 2.5, -4, 0, 90, 0"
		/// gives position (10, 2.5, -4) with a 90-degree Euler Y rotation. Any blank, missing,
		/// extra, NaN or infinite part returns false with a default pose.
		/// </summary>
		static bool TryParsePose(string value, out Pose pose)
		{
			pose = default;
			if (string.IsNullOrWhiteSpace(value)) return false;
			var parts = value.Split(',');
			if (parts.Length != 6) return false;
			var values = new float[6];
			for (int i = 0; i < parts.Length; i++)
			{
				if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
					|| float.IsNaN(values[i]) || float.IsInfinity(values[i])) return false;
			}
			pose = new Pose(new Vector3(values[0], values[1], values[2]), Quaternion.Euler(values[3], values[4], values[5]));
			return true;
		}

		internal static bool InBazaar()
		{
			var def = SceneCatalog.mostRecentSceneDef;
			// Compares the base scene name case-insensitively and is false before any scene def is
			// known.
			return def != null && string.Equals(def.baseSceneName, "bazaar", StringComparison.OrdinalIgnoreCase);
		}
		internal static bool Roll(Settings settings)
		{
			var unlock = settings.ActiveUnlock;
			// In alternate mode the slot's own Spawns entry decides, ignoring Enabled and Chance.
			if (unlock != null) return ConfigManager.Get(unlock.Spawns);
			if (!ConfigManager.Get(settings.Enabled)) return false;
			float chance = ConfigManager.Get(settings.Chance);
			// Random.value can reach 1, so 100 is short-circuited to spawn every time; with 25, a
			// roll of 0.2 gives 20 < 25 and spawns, 0.3 does not.
			return chance >= 100f || (chance > 0f && UnityEngine.Random.value * 100f < chance);
		}
		internal static void Register(Type moduleType, string moduleName, string methodName)
		{
			// Each module gets its own Harmony ID, and the named method must fit as a Stage.Start
			// postfix.
			new Harmony("quameTia.sybeVia.Bazaar." + moduleName).Patch(
				ReflectionTools.Method(typeof(Stage), "Start"), postfix: new HarmonyMethod(
					ReflectionTools.Method(moduleType, methodName)));
		}
		internal static IEnumerator SpawnNextFrame(Stage stage, Action action)
		{
			yield return null;
			// Rechecks after the wait because the stage may have been destroyed, the server
			// stopped or the scene changed.
			if (stage != null && NetworkServer.active && InBazaar()) action();
		}

		internal static GameObject Spawn(Settings settings, string path, string name,
			Vector3 position, Vector3 facing, Action<GameObject> configure = null)
		{
			// Clients and disallowed addresses return null before any asset load.
			if (!NetworkServer.active || !SpawnRequirements.AddressAllowed(path)) return null;
			try
			{
				if (!Prefabs.TryGetValue(path, out var prefab))
				{
					// Blocks until the load finishes; a null result is thrown, so it is logged and
					// not cached.
					prefab = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
					if (prefab == null) throw new InvalidOperationException("Prefab not found: " + path);
					Prefabs[path] = prefab;
				}
				return Spawn(settings, prefab, name, position, facing, configure);
			}
			catch (Exception e)
			{
				Log.Warning("Bazaar failed to spawn " + name + ": " + e);
				return null;
			}
		}
		internal static GameObject Spawn(Settings settings, GameObject prefab, string name,
			Vector3 position, Vector3 facing, Action<GameObject> configure = null)
		{
			if (!StageFeatureSpawnHelper.PrefabAllowed(prefab)) return null;
			GameObject spawned = null;
			try
			{
				var unlock = settings.ActiveUnlock;
				Quaternion rotation;
				// A valid Spawn Pose overrides the passed position, facing and all ground
				// settings.
				if (settings.TryGetPose(out Pose pose))
				{
					position = pose.position;
					rotation = pose.rotation;
				}
				else
				{
					settings.Ground.GetPlacement(name, position, facing, out position, out rotation);
				}
				spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
				spawned.name = "melreVex_Bazaar_" + name;
				// Runs before activation and the network spawn, so its changes are in place when
				// the object is spawned.
				configure?.Invoke(spawned);
				PurchaseInteraction interaction = null;
				if (settings.UseCost != null)
				{
					spawned.AddComponent<BazaarUseCosts.SpawnedSlot>();
					// Searches inactive children too, since the instance is activated only
					// afterwards.
					interaction = spawned.GetComponentInChildren<PurchaseInteraction>(true);
					BazaarUseCosts.Apply(interaction, settings.UseCost);
				}
				spawned.SetActive(true);
				InteractablePlacementEditor.Register(spawned, name, settings.EditorSlot);
				// Registration with the placement editor and activation happen before the object
				// is spawned to clients.
				NetworkServer.Spawn(spawned);
				// Runs after NetworkServer.Spawn; interaction stays null when the settings have no
				// use cost.
				BazaarUseCosts.SendFee(interaction);
				BazaarAlternateMode.LockSpawn(spawned, unlock);
				Log.Info("Bazaar spawned " + name + " at " + position);
				return spawned;
			}
			catch (Exception e)
			{
				// Removes a partly set-up instance so a failed spawn leaves nothing in the scene.
				if (spawned) UnityEngine.Object.Destroy(spawned);
				Log.Warning("Bazaar failed to spawn " + name + ": " + e);
				return null;
			}
		}
	}
}
