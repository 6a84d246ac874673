/*
 * Adds a custom Disconnect equipment that player-controlled Remote Operation drones carry in place
 * of their own equipment; using it kills the drone so the player can choose another. Init binds
 * the config and registers a content pack that creates the EquipmentDef. After the game loads,
 * Install sets its cooldown and icon, applies four Harmony patches and creates a persistent
 * Watcher object. On the server, BodyStarted swaps a player's equipment for Disconnect when a
 * remote-op body starts and restores it when a non-drone body starts, keeping the saved state per
 * master. Using Disconnect marks the master pending, which holds back a losing game over, and
 * kills the drone a frame later; the Watcher then waits for a possible revival before opening the
 * drone selection menu on the local HUD.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteDroneDisconnect
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> revivalWait;
        /// <summary>
        /// Created by DisconnectContent during content loading and stays null if that never ran,
        /// which is why Install, ApplyCooldown, AfterSpawn and the Watcher check it before use.
        /// </summary>
        private static EquipmentDef disconnect;
        /// <summary>
        /// Saved original equipment per master. The weak table drops an entry once its master is
        /// collected, so nothing has to remove entries by hand.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterMaster, EquipmentBackup> backups =
            new ConditionalWeakTable<CharacterMaster, EquipmentBackup>();
        /// <summary>
        /// Masters whose drone was disconnected and who have no new body yet. While it holds a live
        /// player master, BeforeGameOver cancels losing endings. BodyStarted and AfterSpawn remove
        /// entries, and a destroyed run clears it.
        /// </summary>
        private static readonly HashSet<CharacterMaster> pending = new HashSet<CharacterMaster>();
        /// <summary>
        /// Holds references to the generated icon texture and sprite.
        /// </summary>
        private static readonly List<Object> iconAssets = new List<Object>();
        /// <summary>
        /// Host object for the Watcher. Watcher.Update drives the client-side menu flow, and the
        /// Watcher also runs the KillNextFrame coroutines.
        /// </summary>
        private static GameObject runnerObject;
        private static Watcher watcher;

        internal static void Init()
        {
            // Read once at startup. When it is false, Init returns before registering content or
            // Install, so none of the other code runs.
            enabled = ConfigManager.BindStartupBool(
                "Remote Operation - Disconnect",
                "Changes Enabled",
                true,
                "Give player-controlled drones a Disconnect equipment action. Restart to apply. Vanilla: False.");
            if (!enabled.Value)
                return;

            revivalWait = ConfigManager.Bind(
                "Remote Operation - Disconnect",
                "Revival Wait (s)", 3f,
                "Wait for a revival item to return you to your survivor before opening the drone selection menu.");
            // The def is supplied through a content pack provider so that it gets an equipment
            // index. Install runs after load, when that index exists.
            ContentManager.collectContentPackProviders += add => add(new DisconnectContent());
            RoR2Application.onLoad += Install;
        }

        private static void Install()
        {
            if (!disconnect)
                return;

            // Cooldown comes from MultiplayerDrones. It is re-read each time the effective
            // settings change.
            disconnect.cooldown = MultiplayerDrones.DisconnectCooldownSeconds;
            ConfigManager.EffectiveSettingsChanged += ApplyCooldown;
            // Starts from the ToolbotBody Special skill icon and recolours it. If that icon can't
            // be found, the default icon is kept.
            Sprite source = RemoteDroneSkills.VanillaIcon("ToolbotBody", "Special");
            if (source)
                ApplyDisconnectIcon(source);

            // Prefixes on PerformEquipmentAction, PushBodyHandlingConfig and BeginGameOver, plus a
            // postfix on SpawnRemoteOperationDrone, tie the equipment into the game's flow.
            var harmony = new Harmony("quameTia.sybeVia.RemoteDroneDisconnect");
            harmony.Patch(
                AccessTools.Method(typeof(EquipmentSlot), "PerformEquipmentAction"),
                prefix: new HarmonyMethod(typeof(RemoteDroneDisconnect), nameof(BeforeEquipment)));
            harmony.Patch(
                AccessTools.Method(typeof(CharacterMaster), nameof(CharacterMaster.PushBodyHandlingConfig)),
                prefix: new HarmonyMethod(typeof(RemoteDroneDisconnect), nameof(BeforeBodyConfig)));
            harmony.Patch(
                AccessTools.Method(typeof(Run), "BeginGameOver"),
                prefix: new HarmonyMethod(typeof(RemoteDroneDisconnect), nameof(BeforeGameOver)));
            harmony.Patch(
                AccessTools.Method(typeof(CharacterMaster), nameof(CharacterMaster.SpawnRemoteOperationDrone)),
                postfix: new HarmonyMethod(typeof(RemoteDroneDisconnect), nameof(AfterSpawn)));
            CharacterBody.onBodyStartGlobal += BodyStarted;
            // Stops masters from a finished run from blocking game over in the next run.
            Run.onRunDestroyGlobal += _ => pending.Clear();

            runnerObject = new GameObject("melreVex Remote Drone Disconnect");
            // Keeps the Watcher alive across scene loads for the whole session.
            Object.DontDestroyOnLoad(runnerObject);
            watcher = runnerObject.AddComponent<Watcher>();
        }

        private static void ApplyCooldown()
        {
            if (disconnect)
                disconnect.cooldown = MultiplayerDrones.DisconnectCooldownSeconds;
        }

        /// <summary>
        /// Copies the sprite's region out of its texture through a temporary RenderTexture,
        /// recolours the pixels and builds a new sprite. It then writes the texture and sprite into
        /// the equipment def and its pickup def by reflection.
        /// </summary>
        private static void ApplyDisconnectIcon(Sprite source)
        {
            // The previously active RenderTexture is restored in finally, so rendering that
            // follows is not left reading from the staging texture.
            var saved = RenderTexture.active;
            RenderTexture staging = null;
            try
            {
                // The sprite may cover only part of its texture. The whole texture is blitted,
                // then only textureRect is read back into a texture the size of the rect.
                Rect rect = source.textureRect;
                staging = RenderTexture.GetTemporary(source.texture.width, source.texture.height,
                    0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(source.texture, staging);
                RenderTexture.active = staging;
                var icon = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
                icon.ReadPixels(rect, 0, 0);
                Color[] pixels = icon.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    Color.RGBToHSV(pixel, out float h, out float s, out float v);
                    // Transparent pixels and near-grey pixels (saturation ≤ 0.12) are left as they
                    // are. Every other pixel gets hue 0.52, keeps its value and has its saturation
                    // raised to at least 0.45. For example, s 0.30, v 0.80 becomes h 0.52, s 0.45,
                    // v 0.80, while s 0.60 keeps 0.60.
                    if (pixel.a > 0f && s > 0.12f)
                    {
                        var retooled = Color.HSVToRGB(0.52f, Mathf.Max(0.45f, s), v);
                        // HSVToRGB returns an opaque colour, so the original alpha is copied back
                        // to keep soft edges.
                        retooled.a = pixel.a;
                        pixels[i] = retooled;
                    }
                }

                icon.SetPixels(pixels);
                // Uploads the edited pixels so the sprite shows the new colours.
                icon.Apply();
                icon.name = "MELREVEXDisconnectRetoolIcon";
                var sprite = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height),
                    new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                sprite.name = icon.name;
                iconAssets.Add(icon);
                iconAssets.Add(sprite);

                // Fields are set by name through reflection. If a field is not found, that step is
                // skipped and the rest continue.
                var spriteField = AccessTools.Field(typeof(EquipmentDef), "pickupIconSprite");
                spriteField?.SetValue(disconnect, sprite);
                var referenceField = AccessTools.Field(typeof(EquipmentDef), "pickupIconSpriteReference");
                if (referenceField != null)
                    referenceField.SetValue(disconnect, System.Activator.CreateInstance(referenceField.FieldType, ""));
                // The pickup def holds its own icon texture and sprite. These are replaced too
                // when a pickup def exists for the equipment.
                PickupDef pickupDef = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(disconnect.equipmentIndex));
                if (pickupDef != null)
                {
                    AccessTools.Field(typeof(PickupDef), "iconTexture")?.SetValue(pickupDef, icon);
                    AccessTools.Field(typeof(PickupDef), "iconSprite")?.SetValue(pickupDef, sprite);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure only logs a warning, and the equipment keeps its default icon.
                RaldaLio.Log.Warning("Disconnect icon could not be recoloured: " + ex.Message);
            }
            finally
            {
                RenderTexture.active = saved;
                if (staging)
                    RenderTexture.ReleaseTemporary(staging);
            }
        }

        /// <summary>
        /// Server-side swap for player masters that have an inventory. A drone body gets Disconnect
        /// in the active slot; a later non-drone body gets the saved equipment back. The Saved flag
        /// ensures that going from one drone to another never overwrites the survivor's equipment
        /// with Disconnect.
        /// </summary>
        private static void BodyStarted(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !body.master || !body.master.playerCharacterMasterController ||
                !body.inventory)
                return;

            EquipmentBackup backup = backups.GetOrCreateValue(body.master);
            if (body.isRemoteOp)
            {
                pending.Remove(body.master);
                // Ensures the drone's equipment slot is enabled, so Disconnect can be used.
                body.inventory.SetEquipmentDisabled(false);
                if (!backup.Saved)
                {
                    // The slot chosen here is reused for Disconnect and for the later restore, so
                    // both touch the same location.
                    backup.Location = body.inventory.activeEquipmentLocation;
                    backup.State = body.inventory.GetEquipment(in backup.Location);
                    backup.Saved = true;
                }
                body.inventory.SetEquipmentIndex(disconnect.equipmentIndex, in backup.Location);
                MultiplayerDrones.ApplyDisconnectCooldown(body.master, body.inventory, backup.Location, disconnect.equipmentIndex);
            }
            else if (backup.Saved)
            {
                body.inventory.SetEquipment(in backup.State, in backup.Location);
                backup.Saved = false;
                pending.Remove(body.master);
            }
        }

        /// <summary>
        /// For player masters, sets the Affordances option to false when the config uses the
        /// RemoteOpDrone preset or its body index is the remote-op body of its own drone.
        /// </summary>
        private static void BeforeBodyConfig(CharacterMaster __instance, BodyHandlingConfig handlingConfig)
        {
            if (__instance && __instance.playerCharacterMasterController && handlingConfig != null &&
                (handlingConfig.currentPreset == BodyHandlingPresetIndex.RemoteOpDrone ||
                 (handlingConfig.bodyIndex != BodyIndex.None &&
                  DroneCatalog.GetRemoteOpBodyIndexFromDroneIndex(
                      DroneCatalog.GetDroneIndexFromBodyIndex(handlingConfig.bodyIndex)) == handlingConfig.bodyIndex)))
                handlingConfig[BodyHandlingOption.Affordances] = false;
        }

        /// <summary>
        /// Returning false skips the original PerformEquipmentAction, and __result is what the
        /// caller receives. Other equipment passes through unchanged. Disconnect fails on clients,
        /// on non-drone bodies and during cooldown. Otherwise it starts the cooldown, marks the
        /// master pending, arms the Watcher and schedules the kill, then reports success.
        /// </summary>
        private static bool BeforeEquipment(EquipmentSlot __instance, EquipmentDef equipmentDef, ref bool __result)
        {
            if (equipmentDef != disconnect)
                return true;
            var body = __instance.characterBody;
            if (!NetworkServer.active || !body || !body.isRemoteOp || !body.master)
            {
                __result = false;
                return false;
            }

            if (MultiplayerDrones.DisconnectCooldownActive(body.master))
            {
                __result = false;
                return false;
            }

            MultiplayerDrones.BeginDisconnectCooldown(body.master);
            pending.Add(body.master);
            watcher.Begin(body);
            watcher.StartCoroutine(KillNextFrame(body));
            __result = true;
            return false;
        }

        /// <summary>
        /// The kill runs one frame after the equipment action returns. It first checks that the
        /// body still exists and is alive, since it may have died or been removed during that
        /// frame.
        /// </summary>
        private static IEnumerator KillNextFrame(CharacterBody body)
        {
            yield return null;
            if (body && body.healthComponent && body.healthComponent.alive)
                body.healthComponent.Suicide();
        }

        /// <summary>
        /// Winning endings always proceed. A losing ending for the current run is cancelled while
        /// any pending master still has a player controller, since that player is between drones
        /// rather than dead.
        /// </summary>
        private static bool BeforeGameOver(Run __instance, GameEndingDef gameEndingDef)
        {
            if (!NetworkServer.active || !gameEndingDef || gameEndingDef.isWin || pending.Count == 0)
                return true;
            foreach (var master in pending)
                if (master && master.playerCharacterMasterController && __instance == Run.instance)
                    return false;
            return true;
        }

        private static void AfterSpawn(CharacterMaster __instance)
        {
            if (!NetworkServer.active || !__instance)
                return;
            // A new drone means the player has left the pending state.
            pending.Remove(__instance);
            CharacterBody body = __instance.GetBody();
            if (!body || !body.isRemoteOp || !body.inventory || !disconnect)
                return;
            // Reapplies the Disconnect cooldown to the new drone when this master's original
            // equipment is still saved.
            var backup = backups.GetOrCreateValue(__instance);
            if (backup.Saved)
                MultiplayerDrones.ApplyDisconnectCooldown(__instance, body.inventory,
                    backup.Location, disconnect.equipmentIndex);
        }

        /// <summary>
        /// Scans every slot and set for Disconnect with zero charges and a recharge time still in
        /// the future. With 1 slot and 2 sets, it checks two locations and returns true on the
        /// first match.
        /// </summary>
        internal static bool EquipmentCooldownActive(CharacterMaster master)
        {
            if (!disconnect || !master || !master.inventory)
                return false;
            var inventory = master.inventory;
            for (uint slot = 0; slot < inventory.equipmentSlotCount; slot++)
                for (uint set = 0; set < inventory.equipmentSetCount; set++)
                {
                    var location = new EquipmentLocation { slot = slot, set = set };
                    var state = inventory.GetEquipment(in location);
                    if (state.equipmentIndex == disconnect.equipmentIndex &&
                        state.charges == 0 && state.chargeFinishTime > Run.FixedTimeStamp.now)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Per-master record of the equipment and location replaced by Disconnect. Saved tells
        /// whether State and Location currently hold a value to restore.
        /// </summary>
        private sealed class EquipmentBackup
        {
            internal bool Saved;
            internal EquipmentState State;
            internal EquipmentLocation Location;
        }

        /// <summary>
        /// Builds the Disconnect def during static loading and registers its name, pickup and
        /// description text. It cannot be dropped, triggered at random or used with Enigma.
        /// GenerateContentPackAsync then copies that content into the game's output pack.
        /// </summary>
        private sealed class DisconnectContent : IContentPackProvider
        {
            private readonly ContentPack content = new ContentPack();
            public string identifier => "quameTia.sybeVia.RemoteDroneDisconnect";

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                disconnect = ScriptableObject.CreateInstance<EquipmentDef>();
                disconnect.name = "MELREVEXRemoteDroneDisconnect";
                disconnect.nameToken = "MELREVEX_REMOTE_DRONE_DISCONNECT_NAME";
                disconnect.pickupToken = "MELREVEX_REMOTE_DRONE_DISCONNECT_PICKUP";
                disconnect.descriptionToken = "MELREVEX_REMOTE_DRONE_DISCONNECT_DESCRIPTION";
                disconnect.cooldown = MultiplayerDrones.DisconnectCooldownSeconds;
                disconnect.canDrop = false;
                disconnect.canBeRandomlyTriggered = false;
                disconnect.enigmaCompatible = false;
                LanguageAPI.Add(disconnect.nameToken, "Disconnect");
                LanguageAPI.Add(disconnect.pickupToken, "Leave this drone and select another.");
                LanguageAPI.Add(disconnect.descriptionToken,
                    "Leave remote operation and choose another drone. Revival items can return you to your survivor instead.");
                content.equipmentDefs.Add(new[] { disconnect });
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(content, args.output);
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }
        }

        /// <summary>
        /// Client-side flow for the first local user: after Disconnect, waits for a revival or the
        /// drone's death, then opens the vanilla drone picker on that user's HUD.
        /// </summary>
        private sealed class Watcher : MonoBehaviour
        {
            private LocalUser waitingUser;
            private CharacterMaster waitingMaster;
            private CharacterBody oldBody;
            private float pressedTime;
            private bool opened;
            private bool mayRevive;
            private GameObject activePicker;

            /// <summary>
            /// Only arms when the first local user controls this body's master. It records the
            /// press time and whether a revive item or equipment could bring the survivor back.
            /// </summary>
            internal void Begin(CharacterBody body)
            {
                LocalUser user = LocalUserManager.GetFirstLocalUser();
                if (!body || user == null || user.cachedMaster != body.master)
                    return;
                waitingUser = user;
                waitingMaster = body.master;
                oldBody = body;
                pressedTime = Time.unscaledTime;
                opened = false;
                mayRevive = body.inventory && Util.HasReviveItemOrEquipment(body.inventory);
            }

            /// <summary>
            /// Resets when there is no run or no Disconnect def. It also detects the equipment
            /// press locally, so the flow starts even where the server-side prefix did not call
            /// Begin.
            /// </summary>
            private void Update()
            {
                if (!disconnect || !Run.instance)
                {
                    if (waitingMaster)
                        MultiplayerDrones.CancelDisconnectSelection(waitingMaster);
                    waitingUser = null;
                    waitingMaster = null;
                    opened = false;
                    return;
                }

                LocalUser user = LocalUserManager.GetFirstLocalUser();
                CharacterBody current = user?.cachedBody;
                if (current && current.isRemoteOp && current.inventory &&
                    current.inventory.currentEquipmentIndex == disconnect.equipmentIndex && current.inputBank &&
                    current.inputBank.activateEquipment.justPressed &&
                    !MultiplayerDrones.DisconnectCooldownActive(current.master))
                {
                    if (waitingUser == null)
                        Begin(current);

                    // On a host, BeforeEquipment may already have added the master. In that case
                    // pending.Add returns false, so the cooldown and kill are not done twice.
                    if (NetworkServer.active && pending.Add(current.master))
                    {
                        MultiplayerDrones.BeginDisconnectCooldown(current.master);
                        StartCoroutine(KillNextFrame(current));
                    }
                }

                if (waitingUser == null)
                    return;

                CharacterBody revived = waitingUser.cachedBody;
                // The player is back in a non-drone body, for example through a revive, so the
                // pending selection is cancelled.
                if (revived && revived != oldBody && !revived.isRemoteOp)
                {
                    MultiplayerDrones.CancelDisconnectSelection(waitingMaster);
                    waitingUser = null;
                    waitingMaster = null;
                    return;
                }

                // The player already controls a different drone, so the watch ends without
                // cancelling.
                if (revived && revived != oldBody && revived.isRemoteOp)
                {
                    waitingUser = null;
                    waitingMaster = null;
                    return;
                }

                // Defer before opening this vanilla one-slot selection menu so an
                // owned revive item has time to put the player back into the survivor.
                float wait = mayRevive ? Mathf.Max(0.5f, ConfigManager.Get<float>(revivalWait)) : 0.5f;
                // Examples: Revival Wait 3 with a revive item gives 3 s, 0.2 gives 0.5 s, and no
                // revive item gives 0.5 s. The picker also waits until the old drone is dead, and
                // opens only once.
                if (Time.unscaledTime - pressedTime < wait || opened ||
                    (oldBody && oldBody.healthComponent && oldBody.healthComponent.alive))
                    return;
                // With no drones left to choose, the selection is cancelled instead of opening an
                // empty menu.
                if (Run.instance.availableRemoteOpDroneList.Count == 0)
                {
                    MultiplayerDrones.CancelDisconnectSelection(waitingMaster);
                    waitingUser = null;
                    waitingMaster = null;
                    return;
                }

                HUD hud = null;
                // Finds the HUD owned by the waiting user. If none exists yet, it tries again next
                // frame.
                foreach (HUD candidate in HUD.readOnlyInstanceList)
                    if (candidate && candidate.localUserViewer == waitingUser)
                    {
                        hud = candidate;
                        break;
                    }
                if (!hud)
                    return;

                // A picker that is already on this HUD counts as opened, so a second one is not
                // created.
                RemoteOperationDronePickerPanel existing = hud.GetComponentInChildren<RemoteOperationDronePickerPanel>();
                if (existing)
                {
                    opened = true;
                    return;
                }

                // Loads the selection prefab synchronously, which blocks this frame until the load
                // completes.
                GameObject prefab = Addressables.LoadAssetAsync<GameObject>(
                    "RoR2/DLC3/UI/RemoteOperationDroneSelection.prefab").WaitForCompletion();
                if (!prefab)
                    return;
                activePicker = Object.Instantiate(prefab, hud.transform);
                MultiplayerDrones.MarkManualDisconnectPicker(activePicker);
                // Hooks the picker to the user's event system and user, so that user's input
                // drives the menu.
                activePicker.GetComponent<MPEventSystemProvider>().eventSystem = waitingUser.eventSystem;
                activePicker.GetComponent<RemoteOperationDronePickerPanel>().SetUser(waitingUser);
                opened = true;
            }
        }
    }
}
