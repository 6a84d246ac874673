/*
 * Debug tool for a single-player host run that lets the player pick a remote-operation drone from
 * the game's own picker, opened with a configured shortcut, and swaps the player's body for it.
 * While the picker is open or a drone is in use, the run is put under game-over protection, and a
 * Harmony prefix on BeginGameOver blocks every non-win ending for that run. Pickers created here
 * carry a DebugPicker marker so the button postfixes rewire and unlock only those instances. All
 * state sits in static fields shared by the patches, SelectDrone and the ShortcutListener, whose
 * Update and ConfirmSpawn coroutine release the run once the player is back in a normal body.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Tweaks.DebugStuff
{
    internal static class RemoteOperationDrone
    {
        /// <summary>
        /// Read by reflection in AfterCreateButton to map a button index to a DroneIndex; if the
        /// field is not found, the lookup gives null and the buttons keep the panel's own handlers.
        /// </summary>
        private static readonly FieldInfo dronePool = AccessTools.Field(typeof(RemoteOperationDronePickerPanel), "dronePool");
        /// <summary>
        /// Backing field of the auto-property Run.preventGameOver, written through reflection;
        /// every read or write of it first checks that it was found.
        /// </summary>
        private static readonly FieldInfo preventGameOver = AccessTools.Field(typeof(Run), "<preventGameOver>k__BackingField");

        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<KeyboardShortcut> shortcut;
        /// <summary>
        /// Run currently under protection, or null; cleared when that run is destroyed or released.
        /// </summary>
        private static Run debugRun;
        private static bool loggedPrevention;
        /// <summary>
        /// True only when ProtectRun itself switched preventGameOver on, so ReleaseRun never clears
        /// protection that was already set by other code.
        /// </summary>
        private static bool ownsGameOverProtection;
        /// <summary>
        /// True from the spawn call until ConfirmSpawn decides; while set, Update does not release
        /// the run even though the old survivor body is still in place.
        /// </summary>
        private static bool awaitingConfirmation;
        /// <summary>
        /// Set once ConfirmSpawn sees the drone body; from then on, going back to a normal body
        /// releases the run even if a picker is open.
        /// </summary>
        private static bool droneSpawned;
        private static GameObject activePicker;
        private static ShortcutListener listener;
        /// <summary>
        /// True only while SelectDrone is inside the spawn call, so BeforeBodyConfig changes only
        /// configs pushed during that call.
        /// </summary>
        internal static bool DebugSpawnInProgress { get; private set; }

        internal static void Init()
        {
            enabled = Config.ConfigManager.BindBool("Debug - Remote Operation Drone", "Spawn Drone On Shortcut", true,
                "Open the remote-operation drone selection menu in a single-player run when the shortcut is pressed.", true);
            shortcut = Config.ConfigManager.Bind("Debug - Remote Operation Drone", "Spawn Drone Shortcut",
                new KeyboardShortcut(KeyCode.F7),
                "Shortcut used to choose a remote-operation drone for testing.", true);
            var harmony = new Harmony("quameTia.sybeVia.Debug.RemoteOperationDrone");
            // A prefix that returns false makes Harmony skip BeginGameOver entirely.
            harmony.Patch(AccessTools.Method(typeof(Run), "BeginGameOver"),
                prefix: new HarmonyMethod(typeof(RemoteOperationDrone), nameof(BeforeGameOver)));
            harmony.Patch(AccessTools.Method(typeof(CharacterMaster), "PushBodyHandlingConfig"),
                prefix: new HarmonyMethod(typeof(RemoteOperationDrone), nameof(BeforeBodyConfig)));
            harmony.Patch(AccessTools.Method(typeof(RemoteOperationDronePickerPanel), "OnCreateButton"),
                postfix: new HarmonyMethod(typeof(RemoteOperationDrone), nameof(AfterCreateButton)));
            harmony.Patch(AccessTools.Method(typeof(RemoteOperationDronePickerPanel), "SetUser"),
                postfix: new HarmonyMethod(typeof(RemoteOperationDrone), nameof(AfterSetUser)));
            // Releasing on destroy keeps the flags and run reference from carrying into the next
            // run.
            Run.onRunDestroyGlobal += run => { if (debugRun == run) ReleaseRun(); };
            var host = new GameObject("melreVex Remote Operation Drone Shortcut");
            // The host object survives scene loads, so the listener keeps polling across stages.
            UnityEngine.Object.DontDestroyOnLoad(host);
            listener = host.AddComponent<ShortcutListener>();
        }

        private static void ProtectRun(Run run)
        {
            if (!run) return;
            // Moving to another run first restores the old run's flag and clears all flags.
            if (debugRun && debugRun != run) ReleaseRun();
            debugRun = run;
            // When the run was already protected it is tracked but not owned, so a later release
            // leaves its flag as it was.
            if (!run.preventGameOver && preventGameOver != null)
            {
                preventGameOver.SetValue(run, true);
                ownsGameOverProtection = true;
            }
        }

        private static void ReleaseRun()
        {
            if (ownsGameOverProtection && debugRun && preventGameOver != null)
                preventGameOver.SetValue(debugRun, false);
            debugRun = null;
            ownsGameOverProtection = false;
            awaitingConfirmation = false;
            droneSpawned = false;
            loggedPrevention = false;
        }

        private static bool BeforeGameOver(Run __instance, GameEndingDef gameEndingDef)
        {
            // Acts only on the server and only for the protected run; a null ending is passed
            // through.
            if (!NetworkServer.active || __instance != debugRun || gameEndingDef == null) return true;
            // A win ends protection and lets the run finish normally.
            if (gameEndingDef.isWin) { ReleaseRun(); return true; }
            // Logs once per protection period; the flag is reset by ReleaseRun and by each
            // SelectDrone.
            if (!loggedPrevention)
            {
                loggedPrevention = true;
                RaldaLio.Log.Info("Debug: suppressing game over during remote-operation drone testing.");
            }
            return false;
        }

        /// <summary>
        /// Last priority places this prefix after higher-priority prefixes, so the exemption is set
        /// on top of their changes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void BeforeBodyConfig(CharacterMaster __instance, BodyHandlingConfig handlingConfig)
        {
            // Only player-controlled masters are changed.
            if (!DebugSpawnInProgress || !__instance || !__instance.playerCharacterMasterController || handlingConfig == null) return;
            handlingConfig[BodyHandlingOption.LineOfSightExemptFromScaling] = true;
        }

        private static void AfterCreateButton(RemoteOperationDronePickerPanel __instance, int index, MPButton button)
        {
            if (!__instance.GetComponent<DebugPicker>() || !button) return;
            DroneIndex[] pool = dronePool?.GetValue(__instance) as DroneIndex[];
            if (pool == null || index < 0 || index >= pool.Length) return;
            DroneDef drone = DroneCatalog.GetDroneDef(pool[index]);
            // Every debug button with a valid index loses the panel's handler; only drones with a
            // remoteOpBody get SelectDrone, so others become dead buttons.
            button.onClick.RemoveAllListeners();
            if (drone && drone.remoteOpBody) button.onClick.AddListener(() => SelectDrone(__instance, drone));
        }

        /// <summary>
        /// After SetUser, every button, including inactive ones, is made clickable, tinted white
        /// and labelled "Free", overriding whatever state SetUser left.
        /// </summary>
        private static void AfterSetUser(RemoteOperationDronePickerPanel __instance)
        {
            if (!__instance.GetComponent<DebugPicker>() || !__instance.buttonContainer) return;
            foreach (var button in __instance.buttonContainer.GetComponentsInChildren<MPButton>(true))
            {
                button.interactable = true;
                button.disableGamepadClick = false;
                if (button.image) button.image.color = Color.white;
                var locator = button.GetComponent<ChildLocator>();
                Transform icon = locator ? locator.FindChild("Icon") : null;
                Transform text = locator ? locator.FindChild("Text") : null;
                if (icon && icon.TryGetComponent(out RawImage image)) image.color = Color.white;
                if (text && text.TryGetComponent(out TMPro.TMP_Text label)) label.text = "Free";
            }
        }

        private static void SelectDrone(RemoteOperationDronePickerPanel panel, DroneDef drone)
        {
            // Needs the server and the listener, which hosts the confirmation coroutine.
            if (!panel || !drone || !drone.remoteOpBody || !Run.instance || !NetworkServer.active || !listener) return;
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            CharacterBody oldBody = user?.cachedBody;
            CharacterMaster master = oldBody ? oldBody.master : null;
            if (!master) return;
            // Captured before the swap so the catch block can respawn the original survivor by
            // name.
            string originalBodyName = BodyCatalog.GetBodyName(oldBody.bodyIndex);
            DebugSpawnInProgress = true;
            // Protection is set before the spawn so the body swap cannot end the run, and
            // awaitingConfirmation stops Update from releasing it meanwhile.
            ProtectRun(Run.instance);
            awaitingConfirmation = true;
            loggedPrevention = false;
            try
            {
                master.SpawnRemoteOperationDrone(drone.remoteOpBody.name, 0u);
                // The coroutine is bound to this run and stops if the protected run changes.
                listener.StartCoroutine(listener.ConfirmSpawn(master, oldBody, drone.remoteOpBody.name, debugRun));
                // The picker is closed only when the spawn call returned without throwing; on
                // failure it stays open.
                UnityEngine.Object.Destroy(panel.gameObject);
                activePicker = null;
            }
            catch (Exception exception)
            {
                RaldaLio.Log.Warning("Debug: remote-operation drone selection failed: " + exception);
                awaitingConfirmation = false;
                if (master && !string.IsNullOrEmpty(originalBodyName))
                {
                    try
                    {
                        master.Respawn(originalBodyName);
                        CharacterBody restored = master.GetBody();
                        // Protection is dropped only if the respawned body is a normal survivor;
                        // otherwise the run stays protected.
                        if (restored && !restored.isRemoteOp) ReleaseRun();
                    }
                    catch (Exception restoreException)
                    {
                        RaldaLio.Log.Warning("Debug: could not restore the survivor after failed drone spawn: " + restoreException);
                    }
                }
            }
            finally
            {
                // Cleared on success and failure alike, so later body configs are not exempted.
                DebugSpawnInProgress = false;
            }
        }

        /// <summary>
        /// Marker that tells the picker postfixes which panels were opened by this tool.
        /// </summary>
        private sealed class DebugPicker : MonoBehaviour { }

        private sealed class ShortcutListener : MonoBehaviour
        {
            private void Update()
            {
                // This release check runs every frame, even with debug options off: a normal body
                // releases the run once a drone was confirmed or when no picker is open, so
                // protection holds while the player is still choosing.
                if (debugRun && !awaitingConfirmation)
                {
                    CharacterBody controlled = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                    if (controlled && !controlled.isRemoteOp && (droneSpawned || !activePicker)) ReleaseRun();
                }
                if (!Config.ConfigManager.DebugOptionsEnabled)
                    return;
                if (!Config.ConfigManager.Get(RemoteOperationDrone.enabled) || !Config.ConfigManager.Get(shortcut).IsDown() ||
                    !NetworkServer.active || Run.instance == null || NetworkUser.readOnlyInstancesList.Count != 1) return;
                LocalUser user = LocalUserManager.GetFirstLocalUser();
                CharacterBody body = user?.cachedBody;
                CharacterMaster master = body ? body.master : null;
                if (!master || !master.playerCharacterMasterController) return;
                // A second press closes the open picker, and releases the run if no drone was
                // spawned from it.
                if (activePicker)
                {
                    UnityEngine.Object.Destroy(activePicker);
                    activePicker = null;
                    if (!droneSpawned) ReleaseRun();
                    return;
                }
                if (Run.instance.availableRemoteOpDroneList.Count == 0)
                {
                    RaldaLio.Log.Warning("Debug: no remote-operation drone is available in this run.");
                    return;
                }
                HUD playerHud = null;
                foreach (HUD hud in HUD.readOnlyInstanceList)
                    if (hud && hud.localUserViewer == user) { playerHud = hud; break; }
                if (!playerHud) return;
                GameObject prefab = Addressables.LoadAssetAsync<GameObject>(
                    "RoR2/DLC3/UI/RemoteOperationDroneSelection.prefab").WaitForCompletion();
                if (!prefab) return;
                // Protection starts as the menu opens, so game over cannot occur while choosing.
                ProtectRun(Run.instance);
                GameObject picker = UnityEngine.Object.Instantiate(prefab, playerHud.transform);
                // The marker is added before SetUser so the AfterSetUser postfix recognises this
                // panel.
                picker.AddComponent<DebugPicker>();
                picker.GetComponent<MPEventSystemProvider>().eventSystem = user.eventSystem;
                picker.GetComponent<RemoteOperationDronePickerPanel>().SetUser(user);
                activePicker = picker;
            }

            internal IEnumerator ConfirmSpawn(CharacterMaster master, CharacterBody oldBody, string droneName, Run requestedRun)
            {
                // Up to 100 checks 0.1 s apart, about 10 seconds in all.
                for (int i = 0; i < 100; i++)
                {
                    // Stops as soon as the run is released, replaced or destroyed.
                    if (debugRun != requestedRun || !requestedRun) yield break;
                    CharacterBody body = master ? master.GetBody() : null;
                    // Success needs a body that differs from the old one and is a remote-op body.
                    if (body && body != oldBody && body.isRemoteOp)
                    {
                        awaitingConfirmation = false;
                        droneSpawned = true;
                        RaldaLio.Log.Info("Debug: spawned remote-operation drone " + droneName + ".");
                        yield break;
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                awaitingConfirmation = false;
                CharacterBody current = master ? master.GetBody() : null;
                RaldaLio.Log.Warning("Debug: remote-operation drone did not replace the current body within 10 seconds.");
                // After the timeout, the run is released only for a living normal body; a dead or
                // drone body keeps protection.
                if (current && current.healthComponent && current.healthComponent.alive && !current.isRemoteOp)
                    ReleaseRun();
            }
        }
    }
}
