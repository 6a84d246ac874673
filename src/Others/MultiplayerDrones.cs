/*
 * Limits and tunes player-controlled remote-operation drones through Harmony patches that Init
 * installs only when Enabled is on at startup. Two weak tables keyed by CharacterMaster hold
 * per-player state. One is a spawn counter that resets on each new stage. The other is a
 * disconnect state with a cooldown end time and two flags that decide whether a new drone may
 * spawn during that cooldown. The spawn prefix and postfix and the death postfix run on the server
 * and write the game's private respawn-blocking field, while the picker patch locks drone choice
 * buttons during cooldown. The pickup and interaction prefixes, plus a Settings component added to
 * each drone body when it starts, apply the remaining options live.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using System;
using System.Reflection;
using Tweaks.DebugStuff;
using Tweaks.Others.RemoteOperation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using static Config.ConfigManager;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Others
{
    internal static class MultiplayerDrones
    {
        /// <summary>
        /// Weak keys let entries disappear with their masters, so neither table needs manual
        /// cleanup.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CharacterMaster, Count> counts = new();
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CharacterMaster, DisconnectState> disconnectStates = new();
        /// <summary>
        /// Every write through this field uses ?., so a null FieldInfo just skips blocking
        /// respawns.
        /// </summary>
        static readonly FieldInfo preventRespawn = Field(typeof(CharacterMaster), "preventRespawnUntilNextStageServer");
        /// <summary>
        /// Stage records which stage Used belongs to; Counter zeroes Used when the current stage
        /// differs.
        /// </summary>
        private sealed class Count { internal Stage Stage; internal int Used; }
        /// <summary>
        /// Finish is when the shared cooldown ends. AllowNextSpawn lets one spawn through during
        /// that cooldown. WaitingAfterDeath marks a player whose drone died while the cooldown was
        /// running.
        /// </summary>
        private sealed class DisconnectState
        {
            internal Run.FixedTimeStamp Finish;
            internal bool AllowNextSpawn;
            internal bool WaitingAfterDeath;
        }
        /// <summary>
        /// Marker only; a picker panel carrying it is skipped by AfterPickerSetUser, so its buttons
        /// are not locked.
        /// </summary>
        private sealed class ManualDisconnectPicker : MonoBehaviour { }
        /// <summary>
        /// Snapshots each button's interactable state, disables the buttons, and in Update restores
        /// the snapshot and removes itself once the equipment cooldown is over.
        /// </summary>
        private sealed class CooldownPicker : MonoBehaviour
        {
            private CharacterMaster master;
            private MPButton[] buttons;
            private bool[] interactable;
            internal void Initialize(CharacterMaster value, RectTransform buttonContainer)
            {
                master = value;
                // With no container the array is empty, so Update has nothing to restore and
                // simply destroys the component.
                buttons = buttonContainer ? buttonContainer.GetComponentsInChildren<MPButton>(true) : Array.Empty<MPButton>();
                interactable = new bool[buttons.Length];
                for (int i = 0; i < buttons.Length; i++)
                {
                    // Destroyed entries are stored as false and are skipped on restore.
                    interactable[i] = buttons[i] && buttons[i].interactable;
                    if (buttons[i]) buttons[i].interactable = false;
                }
            }
            private void Update()
            {
                // Keeps the buttons locked on every frame while the cooldown runs; a destroyed
                // master falls through and unlocks them.
                if (master && RemoteDroneDisconnect.EquipmentCooldownActive(master)) return;
                if (buttons != null)
                    for (int i = 0; i < buttons.Length; i++) if (buttons[i]) buttons[i].interactable = interactable[i];
                Destroy(this);
            }
        }
        /// <summary>
        /// Attached to each player drone body. On every physics tick it applies the interaction,
        /// item-update and item-benefit options, and OnDestroy undoes the flag and inventory
        /// changes it made.
        /// </summary>
        private sealed class Settings : MonoBehaviour
        {
            CharacterBody body; Inventory inventory; bool disabledByUs, hadIgnoreItems, applied;
            /// <summary>
            /// hadIgnoreItems keeps the body's original flag so OnDestroy and the inactive case can
            /// put it back.
            /// </summary>
            void Awake() { body = GetComponent<CharacterBody>(); hadIgnoreItems = (body.bodyFlags & CharacterBody.BodyFlags.IgnoreItemUpdates) != 0; }
            void FixedUpdate()
            {
                if (!body || !Drone(body)) return;
                bool active = Active;
                // While the feature is active, isRemoteOp is true only when interaction is
                // disallowed; otherwise it mirrors the body's own value.
                if (body.TryGetComponent<Interactor>(out Interactor interactor)) interactor.isRemoteOp = active ? !Get(interact) : body.isRemoteOp;
                bool wantsBenefits = !active || Get(benefits);
                // While active, the flag is always cleared so items keep updating. For example,
                // with hadIgnoreItems true and the feature active, currentlyIgnored is false and
                // the flag is removed; when the feature is off, the original value returns.
                bool currentlyIgnored = !active && hadIgnoreItems;
                // Flags are changed only when they differ, so MarkAllStatsDirty does not run on
                // every tick.
                if ((((body.bodyFlags & CharacterBody.BodyFlags.IgnoreItemUpdates) != 0) != currentlyIgnored))
                {
                    if (currentlyIgnored) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreItemUpdates; else body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreItemUpdates;
                    body.MarkAllStatsDirty();
                }
                // Disablers are only touched on the server, and disabledByUs pairs each add with
                // exactly one remove. A swapped inventory releases the old one first.
                if (NetworkServer.active && body.inventory)
                {
                    if (inventory && inventory != body.inventory) RestoreInventory();
                    inventory = body.inventory;
                    if (!wantsBenefits && !disabledByUs) { inventory.AddInventoryDisabler(); disabledByUs = true; }
                    else if (wantsBenefits && disabledByUs) RestoreInventory();
                }
                // OnDestroy restores the flags only after at least one tick has applied them.
                applied = true;
            }
            void RestoreInventory()
            {
                if (disabledByUs && inventory && NetworkServer.active) inventory.RemoveInventoryDisabler();
                disabledByUs = false;
            }
            void OnDestroy()
            {
                RestoreInventory();
                if (applied && body)
                {
                    if (hadIgnoreItems) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreItemUpdates; else body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreItemUpdates;
                }
            }
        }
        static ConfigEntry<bool> enabled, interact, pickup, ownDronePickups, benefits, deathUsesDisconnectCooldown;
        static ConfigEntry<int> respawns;
        static ConfigEntry<float> disconnectCooldown;
        internal static void Init()
        {
            // Bound as a startup setting; if it is false here, Init returns before any patch is
            // installed.
            enabled = Config.ConfigManager.BindStartupBool("Remote Operation - General", "Enabled", true, "Enable multiplayer remote-operation drone settings. Restart to apply.");
            interact = BindBool("Remote Operation - General", "Can Interact With Interactables", true, "Allow player-controlled remote-operation drones to use interactables. Does not affect ordinary AI drones.");
            pickup = BindBool("Remote Operation - General", "Can Pick Up Items", true, "Allow remote-operation drones to collect items. Equipment restrictions remain native.");
            ownDronePickups = BindBool("Remote Operation - General", "Can Collect Own Drone Pickups", true, "Allow player-controlled remote-operation drones to collect the gold and healing pickups created by their own drone abilities. Does not affect AI drones.");
            benefits = BindBool("Remote Operation - General", "Gain Benefits Of Items", true, "Apply held item effects while in remote-operation drone form. Disabling this suppresses item benefits without removing items.");
            // -1 means unlimited and 0 means no drone spawns, as HasSpawns evaluates them.
            respawns = Config.ConfigManager.Bind("Remote Operation - General", "Number Of Respawns", -1,
                new ConfigDescription("Remote-operation drone spawns allowed per player per stage. -1 allows unlimited; 0 disables drone respawns.",
                    new AcceptableValueRange<int>(-1, 1000000)));
            disconnectCooldown = Config.ConfigManager.Bind("Remote Operation - General", "Disconnect Cooldown (s)", 180f,
                new ConfigDescription("Shared cooldown for Disconnect across every player-controlled drone.",
                    new AcceptableValueRange<float>(0f, 1000000f)));
            deathUsesDisconnectCooldown = Config.ConfigManager.BindBool("Remote Operation - General", "Drone Death Respects Disconnect Cooldown", true, "Prevent a player from controlling another drone after their drone dies until the shared Disconnect cooldown finishes.");
            if (!enabled.Value) return;
            Harmony harmony = new("quameTia.sybeVia.MultiplayerDrones");
            harmony.Patch(Method(typeof(CharacterMaster), nameof(CharacterMaster.SpawnRemoteOperationDrone)), new HarmonyMethod(typeof(MultiplayerDrones), nameof(BeforeSpawn)), new HarmonyMethod(typeof(MultiplayerDrones), nameof(AfterSpawn)));
            harmony.Patch(Method(typeof(GenericPickupController), nameof(GenericPickupController.BodyHasPickupPermission)), new HarmonyMethod(typeof(MultiplayerDrones), nameof(BeforePickup)));
            // AttemptInteraction and PerformInteraction share one prefix, so both paths obey the
            // same option.
            harmony.Patch(Method(typeof(Interactor), nameof(Interactor.AttemptInteraction), new[] { typeof(GameObject) }), new HarmonyMethod(typeof(MultiplayerDrones), nameof(BeforeInteraction)));
            harmony.Patch(Method(typeof(Interactor), nameof(Interactor.PerformInteraction), new[] { typeof(GameObject) }), new HarmonyMethod(typeof(MultiplayerDrones), nameof(BeforeInteraction)));
            harmony.Patch(Method(typeof(PurchaseInteraction), nameof(PurchaseInteraction.GetInteractability), new[] { typeof(Interactor) }), new HarmonyMethod(typeof(MultiplayerDrones), nameof(BeforePurchaseCheck)));
            // OnBodyDeath and SetUser get postfixes only, so they run after the original logic.
            harmony.Patch(Method(typeof(CharacterMaster), "OnBodyDeath", new[] { typeof(CharacterBody) }), null, new HarmonyMethod(typeof(MultiplayerDrones), nameof(AfterBodyDeath)));
            harmony.Patch(Method(typeof(RemoteOperationDronePickerPanel), nameof(RemoteOperationDronePickerPanel.SetUser)), null, new HarmonyMethod(typeof(MultiplayerDrones), nameof(AfterPickerSetUser)));
            // Every body start is routed to BodyStarted, which filters for player drones.
            CharacterBody.onBodyStartGlobal += BodyStarted;
        }
        /// <summary>
        /// Before Init binds the entry, this reports true.
        /// </summary>
        internal static bool CanCollectOwnDronePickups => ownDronePickups == null || Get(ownDronePickups);
        static bool Active => enabled != null && Get(enabled);
        static bool Drone(CharacterBody body) =>
            body && body.isRemoteOp && body.master && body.master.playerCharacterMasterController;
        /// <summary>
        /// With maximum 2, used 1 gives true and used 2 gives false. Any negative maximum always
        /// allows, and 0 never does.
        /// </summary>
        internal static bool HasSpawns(int used, int maximum) => maximum < 0 || used < maximum;
        static Count Counter(CharacterMaster master)
        {
            Count count = counts.GetOrCreateValue(master);
            // The count resets whenever Stage.instance differs from the stored stage, giving each
            // player a fresh budget per stage.
            if (count.Stage != Stage.instance) { count.Stage = Stage.instance; count.Used = 0; }
            return count;
        }
        /// <summary>
        /// Falls back to 300 seconds before Init has bound the entry; negative values are clamped
        /// to zero.
        /// </summary>
        internal static float DisconnectCooldownSeconds => disconnectCooldown == null ? 300f : Mathf.Max(0f, Get(disconnectCooldown));
        /// <summary>
        /// Sets AllowNextSpawn, unlike the spawn variant below, so the player's next spawn passes
        /// BeforeSpawn's cooldown gate.
        /// </summary>
        internal static void BeginDisconnectCooldown(CharacterMaster master)
        {
            if (!master || !Run.instance) return;
            DisconnectState state = disconnectStates.GetOrCreateValue(master);
            state.Finish = Run.FixedTimeStamp.now + DisconnectCooldownSeconds;
            state.AllowNextSpawn = true;
            state.WaitingAfterDeath = false;
        }
        internal static void BeginSpawnDisconnectCooldown(CharacterMaster master)
        {
            if (!master || !Run.instance) return;
            DisconnectState state = disconnectStates.GetOrCreateValue(master);
            state.Finish = Run.FixedTimeStamp.now + DisconnectCooldownSeconds;
            state.AllowNextSpawn = false;
            state.WaitingAfterDeath = false;
        }
        /// <summary>
        /// Clears both flags but keeps Finish, so the cooldown still runs; it just no longer grants
        /// a free spawn.
        /// </summary>
        internal static void CancelDisconnectSelection(CharacterMaster master)
        {
            if (!master) return;
            DisconnectState state = disconnectStates.GetOrCreateValue(master);
            state.AllowNextSpawn = false;
            state.WaitingAfterDeath = false;
        }
        /// <summary>
        /// TryGetValue is used so that a query never creates a state entry.
        /// </summary>
        internal static bool DisconnectCooldownActive(CharacterMaster master) =>
            master && Run.instance && disconnectStates.TryGetValue(master, out DisconnectState state) && state.Finish > Run.FixedTimeStamp.now;
        /// <summary>
        /// Writes an equipment state whose charge finish time equals Finish, with zero charges, so
        /// the equipment cooldown matches the disconnect cooldown.
        /// </summary>
        internal static void ApplyDisconnectCooldown(CharacterMaster master, Inventory inventory, EquipmentLocation location, EquipmentIndex equipment)
        {
            if (!master || !inventory || !DisconnectCooldownActive(master) ||
                !disconnectStates.TryGetValue(master, out DisconnectState state)) return;
            EquipmentState cooldown = new(equipment, state.Finish, 0, false);
            inventory.SetEquipment(ref cooldown, ref location);
        }
        /// <summary>
        /// Returns true when no death wait is pending or once it clears, and false while the
        /// cooldown still runs. On clearing, the server lifts the respawn block if the player has
        /// spawns left this stage.
        /// </summary>
        internal static bool ReleaseDisconnectDeathWait(CharacterMaster master)
        {
            if (!master || !disconnectStates.TryGetValue(master, out DisconnectState state) || !state.WaitingAfterDeath) return true;
            if (DisconnectCooldownActive(master)) return false;
            state.WaitingAfterDeath = false;
            if (NetworkServer.active && HasSpawns(Counter(master).Used, Get(respawns))) preventRespawn?.SetValue(master, false);
            return true;
        }
        /// <summary>
        /// __state captures the body from before the spawn so AfterSpawn can tell whether a new
        /// body appeared. Returning false skips the original spawn.
        /// </summary>
        static bool BeforeSpawn(CharacterMaster __instance, string droneBodyToSpawn, out CharacterBody __state)
        {
            __state = __instance.GetBody();
            if (!Active || !NetworkServer.active || !__instance.playerCharacterMasterController) return true;
            if (!Run.instance || !HasSpawns(Counter(__instance).Used, Get(respawns))) return false;
            // A living current body blocks the spawn unless a debug spawn is in progress.
            if (__state && __state.healthComponent && __state.healthComponent.alive && !RemoteOperationDrone.DebugSpawnInProgress) return false;
            BodyIndex body = BodyCatalog.FindBodyIndex(droneBodyToSpawn);
            DroneIndex drone = DroneCatalog.GetDroneIndexFromBodyIndex(body);
            // The body name must map to a drone whose remote-operation body is that same body,
            // which rejects ordinary drone or unknown bodies.
            if (drone == DroneIndex.None || DroneCatalog.GetRemoteOpBodyIndexFromDroneIndex(drone) != body) return false;
            // During cooldown with the death option on, only a spawn flagged by
            // BeginDisconnectCooldown goes through.
            if (!RemoteOperationDrone.DebugSpawnInProgress && deathUsesDisconnectCooldown != null && Get(deathUsesDisconnectCooldown) &&
                DisconnectCooldownActive(__instance))
            {
                DisconnectState state = disconnectStates.GetOrCreateValue(__instance);
                if (!state.AllowNextSpawn) return false;
            }
            // Its result is ignored here; it clears a stale death wait after the cooldown has
            // passed.
            ReleaseDisconnectDeathWait(__instance);
            return true;
        }
        static void AfterSpawn(CharacterMaster __instance, CharacterBody __state)
        {
            if (!Active || !NetworkServer.active || !__instance.playerCharacterMasterController) return;
            CharacterBody body = __instance.GetBody();
            // An unchanged or non-drone body means no spawn happened, so nothing is counted.
            if (!body || body == __state || !Drone(body)) return;
            Count count = Counter(__instance);
            count.Used++;
            DisconnectState disconnect = disconnectStates.GetOrCreateValue(__instance);
            disconnect.AllowNextSpawn = false;
            disconnect.WaitingAfterDeath = false;
            BeginSpawnDisconnectCooldown(__instance);
            // Example: with Number Of Respawns set to 1, the first spawn makes Used 1, HasSpawns
            // returns false, and respawn is blocked for the rest of the stage.
            preventRespawn?.SetValue(__instance, !HasSpawns(count.Used, Get(respawns)));
        }
        static void AfterBodyDeath(CharacterMaster __instance, CharacterBody body)
        {
            if (!Active || !NetworkServer.active || !__instance.playerCharacterMasterController ||
                body == null || !body.isRemoteOp || !Run.instance) return;
            DisconnectState disconnect = disconnectStates.GetOrCreateValue(__instance);
            // Only a death during a cooldown that grants no free spawn, such as one started by a
            // spawn, puts the player into the death wait.
            if (deathUsesDisconnectCooldown != null && Get(deathUsesDisconnectCooldown) &&
                DisconnectCooldownActive(__instance) && !disconnect.AllowNextSpawn)
            {
                disconnect.WaitingAfterDeath = true;
            }
            // Reapplies the respawn block from the spawn count alone.
            preventRespawn?.SetValue(__instance, !HasSpawns(Counter(__instance).Used, Get(respawns)));
        }

        internal static void MarkManualDisconnectPicker(GameObject picker)
        {
            if (picker && !picker.GetComponent<ManualDisconnectPicker>()) picker.AddComponent<ManualDisconnectPicker>();
        }
        /// <summary>
        /// __0 is the patched method's first argument. Pickers marked for manual Disconnect are
        /// left unlocked.
        /// </summary>
        static void AfterPickerSetUser(RemoteOperationDronePickerPanel __instance, LocalUser __0)
        {
            if (!Active || !__instance || __instance.GetComponent<ManualDisconnectPicker>() || __0 == null || !__0.cachedMaster ||
                deathUsesDisconnectCooldown == null || !Get(deathUsesDisconnectCooldown) ||
                !RemoteDroneDisconnect.EquipmentCooldownActive(__0.cachedMaster)) return;
            CooldownPicker cooldown = __instance.GetComponent<CooldownPicker>();
            if (!cooldown) cooldown = __instance.gameObject.AddComponent<CooldownPicker>();
            cooldown.Initialize(__0.cachedMaster, __instance.buttonContainer);
        }

        static bool BeforePickup(CharacterBody body, UniquePickup pickupState, ref bool __result)
        {
            if (!Active || !Drone(body)) return true;
            PickupDef definition = PickupCatalog.GetPickupDef(pickupState.pickupIndex);
            // Only item pickups are decided here; anything without an item index falls through to
            // the original check.
            if (definition == null || definition.itemIndex == ItemIndex.None) return true;
            // Pickup is allowed only when the option is on and the drone has an inventory and a
            // player-owned master.
            __result = Get(pickup) && body.inventory && body.master && body.master.playerCharacterMasterController;
            return false;
        }
        static bool BeforeInteraction(Interactor __instance)
        {
            CharacterBody body = __instance.GetComponent<CharacterBody>();
            // Setting isRemoteOp before the original runs makes the game treat the drone as a
            // normal interactor when interaction is allowed.
            if (Active && Drone(body)) __instance.isRemoteOp = !Get(interact);
            // Returning false skips the original interaction for player drones when the option is
            // off.
            return !Active || !Drone(body) || Get(interact);
        }
        static void BeforePurchaseCheck(PurchaseInteraction __instance, Interactor activator)
        {
            // Only adjusts the flag so the original interactability check sees the configured
            // value; the original always runs.
            if (Active && activator && Drone(activator.GetComponent<CharacterBody>()))
                activator.isRemoteOp = !Get(interact);
        }
        static void BodyStarted(CharacterBody body)
        {
            if (!Active || !Drone(body)) return;
            if (!body.GetComponent<Settings>())
            {
                // Setting the flag right away covers interactions that happen before Settings'
                // first FixedUpdate.
                if (body.TryGetComponent<Interactor>(out Interactor interactor)) interactor.isRemoteOp = !Get(interact);
                body.gameObject.AddComponent<Settings>();
            }
        }
    }
}
