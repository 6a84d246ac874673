/*
 * Holds the helpers that modded-stage files call from Init to attach a Newt Altar guarantee or a
 * Scrapper to a named scene through StageFeatureSpawnHelper. RegisterNewt binds a toggle and
 * registers a scene callback that starts a coroutine on the Run. The coroutine waits, inspects the
 * shop portal statues in that scene, and spawns the altar through SpawnInScene when
 * NewtAltar.ShouldEnsureModdedAltar allows it. HasAddressableSpawner resolves a component type by
 * name once and reports whether any child carries a given address.
 */
using System;
using System.Collections;
using System.Reflection;
using RoR2;
using Tweaks.Stages;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using RaldaLio;
using Config;
using StageFeatureSpawnHelper = Tweaks.Stages.StageFeatureSpawnHelper;

namespace Tweaks.ModCompatibility.Stages;

// Shared helpers for Newt Altars and Scrappers on stages added by other mods.
internal static class ModdedStageFeatures
{
    private const string NewtAddress = "RoR2/Base/NewtStatue/NewtStatue.prefab";

    private static Type addressableSpawnerType;
    private static FieldInfo addressField;
    /// <summary>
    /// Set before the lookup and never reset, so a type that isn't found is not searched for again.
    /// </summary>
    private static bool lookedUpSpawner;

    // Places a Newt Altar at the mapped point when none stands there and the Newt Altar Spawn Mode calls
    // for a guarantee. Checked after a short delay so the stage's own altar has been spawned.
    internal static void RegisterNewt(string section, string sceneName, string marker, Vector3 position,
        Vector3 rotation)
    {
        var enabled = ConfigManager.BindBool(section, "Guarantee Newt Altar", true,
            "Use the mapped " + marker + " location when the Newt Altar Spawn Mode calls for a guarantee.");
        StageFeatureSpawnHelper.RegisterScene(sceneName, marker + " Newt Altar", _ =>
        {
            if (!ConfigManager.Get(enabled)) return;
            var scene = SceneManager.GetSceneByName(sceneName);
            // The coroutine is hosted on Run.instance, so it ends with that object.
            Run.instance.StartCoroutine(EnsureNewt(scene, marker, position, Quaternion.Euler(rotation)));
        });
    }

    private static IEnumerator EnsureNewt(Scene scene, string marker, Vector3 position, Quaternion rotation)
    {
        // A realtime wait is unaffected by the game's time scale.
        yield return new WaitForSecondsRealtime(0.5f);
        // Only the server spawns; this also stops if the run ended or the scene unloaded during
        // the wait.
        if (!NetworkServer.active || !Run.instance || !scene.IsValid() || !scene.isLoaded) yield break;
        bool anyAltarPresent = false;
        foreach (var altar in UnityEngine.Object.FindObjectsOfType<PortalStatueBehavior>())
        {
            if (!altar || altar.gameObject.scene != scene ||
                altar.portalType != PortalStatueBehavior.PortalType.Shop) continue;
            // If the altar or any of its parents sits within 1 m of the mapped point (squared
            // distance under 1), that point is already taken and nothing spawns.
            for (var current = altar.transform; current; current = current.parent)
                if ((current.position - position).sqrMagnitude < 1f) yield break;
            // Any other shop altar in the scene is reported to ShouldEnsureModdedAltar, which
            // makes the final decision.
            anyAltarPresent = true;
        }
        if (!NewtAltar.ShouldEnsureModdedAltar(anyAltarPresent)) yield break;
        try
        {
            SpawnInScene(scene, StageFeatureSpawnHelper.LoadPrefab(NewtAddress), position, rotation, null);
            Log.Info("Modded Newt Altar: guaranteed " + marker + " on " + scene.name + " at " + position + ".");
        }
        catch (Exception error)
        { Log.Warning("Modded Newt Altar failed on " + scene.name + ": " + error); }
    }


    internal static GameObject SpawnInScene(Scene scene, GameObject prefab, Vector3 position,
        Quaternion rotation, Action<GameObject> configure = null)
    {
        var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
        try
        {
            // The object is moved into the target scene and configured before NetworkServer.Spawn,
            // so it is in its final state when spawned on the network.
            SceneManager.MoveGameObjectToScene(instance, scene);
            configure?.Invoke(instance);
            NetworkServer.Spawn(instance);
            return instance;
        }
        catch { UnityEngine.Object.Destroy(instance); throw; }
    }

    internal static bool HasAddressableSpawner(GameObject obj, string address)
    {
        if (!lookedUpSpawner)
        {
            lookedUpSpawner = true;
            addressableSpawnerType = ReflectionTools.TypeByName("LOP.InstantiateAddressablePrefab");
            addressField = ReflectionTools.Field(addressableSpawnerType, "address");
        }
        if (addressField == null) return false;
        // Inactive children are included, and addresses are compared ignoring case.
        foreach (var spawner in obj.GetComponentsInChildren(addressableSpawnerType, true))
            if (spawner && string.Equals(addressField.GetValue(spawner) as string, address,
                StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    internal static void RegisterScrapper(string section, string scene, string title, Vector3 position)
    {
        // The mapped point is bound facing world forward and always spawns.
        var placement = StageFeatureSpawnHelper.Bind(section, scene, title,
            position.x, position.y, position.z);
        // The spawn callback ignores its second argument and always uses the Scrapper prefab.
        StageFeatureSpawnHelper.Register(placement, (settings, _) => StageFeatureSpawnHelper.Spawn(
            settings, StageInteractableAssets.Prefab("Scrapper")));
    }

}
