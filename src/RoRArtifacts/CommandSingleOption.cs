/*
 * Replaces the Command cube with a normal pickup when the droplet's selection offers exactly one
 * available option. Init binds the toggle, resolves a private field and two private methods by
 * reflection, and patches only if all three are found; otherwise it logs an error and leaves the
 * game unchanged. The prefix acts only on the server with the toggle on. It reads the droplet's
 * pickup info, asks the picker for that selection's options, counts the available ones, and
 * returns true to keep vanilla behaviour whenever the count is not one. Any exception also falls
 * back to the vanilla cube.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Reflection;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.RoRArtifacts
{
    internal static class CommandSingleOption
    {
        private const string Section = "Artifacts - Command";
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Both are looked up once when the type loads; Init declines to patch if either is null.
        /// </summary>
        private static readonly FieldInfo PickupInfoField = ReflectionTools.Field(typeof(PickupDropletController), "createPickupInfo");
        private static readonly MethodInfo GetOptions = ReflectionTools.Method(typeof(PickupPickerController), "GetOptionsFromPickupState", new[] { typeof(UniquePickup) });

        internal static void Init()
        {
            enabled = Config.ConfigManager.BindBool(Section, "Directly Drop Single-Option Pickups", true,
                "Skip the Command cube when its selection contains exactly one available pickup.");
            var method = ReflectionTools.Method(typeof(PickupDropletController), "CreateCommandCube");
            if (method == null || PickupInfoField == null || GetOptions == null)
            {
                UnityEngine.Debug.LogError("[sybeVia] Command single-option: expected private members not found.");
                return;
            }
            var harmony = new Harmony("quameTia.sybeVia.CommandSingleOption");
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(CommandSingleOption), nameof(BeforeCreateCommandCube)));
        }

        private static bool BeforeCreateCommandCube(PickupDropletController __instance)
        {
            if (!Config.ConfigManager.Get(enabled) || !NetworkServer.active || !__instance) return true;
            try
            {
                var info = (GenericPickupController.CreatePickupInfo)PickupInfoField.GetValue(__instance);
                var selection = info.pickup;
                // Invoked with a null target as a static call; it returns the choices the cube
                // would have offered for this selection.
                var options = (PickupPickerController.Option[])GetOptions.Invoke(null, new object[] { selection });
                if (options == null) return true;
                int availableCount = 0;
                var pickup = PickupIndex.none;
                foreach (var option in options)
                {
                    if (!option.available) continue;
                    availableCount++;
                    // Stops as soon as a second available option appears, so the ordinary cube is
                    // created.
                    if (availableCount > 1) return true;
                    pickup = option.pickup.pickupIndex;
                }
                if (availableCount != 1 || pickup == PickupIndex.none) return true;
                // Puts the single option's index into the selection and stores it back in info
                // before creating the pickup directly.
                selection.pickupIndex = pickup;
                info.pickup = selection;
                GenericPickupController.CreatePickup(ref info);
                // Returning false skips the original CreateCommandCube, because the pickup has
                // already been spawned here.
                return false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[sybeVia] Command single-option fallback to vanilla cube: {ex}");
                return true;
            }
        }
    }
}
