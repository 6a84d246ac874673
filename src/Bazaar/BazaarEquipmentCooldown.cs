/*
 * Caps equipment recharge time in the Bazaar, its between-time scene and, when enabled,
 * Computational Exchange. Init binds three config entries and installs two IL patches: one on
 * Inventory.UpdateEquipment for ordinary recharges and one on the two-parameter
 * EquipmentSlot.OnEquipmentExecuted overload for cooldowns that come from an explicit override
 * value. Each patch inserts a call to LimitCooldown right after the game has its float cooldown on
 * the stack, so the game keeps using whatever value comes back. LimitCooldown reads the config and
 * the current scene on every call, so toggling options takes effect without reinstalling anything.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using OpCodes = Mono.Cecil.Cil.OpCodes;
using Object = UnityEngine.Object;
using RoR2;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using UnityEngine;

namespace Tweaks.Bazaar
{
    internal static class BazaarEquipmentCooldown
    {
        private const string Section = "Bazaar - Equipment Cooldown";
        /// <summary>
        /// enabled switches the whole cap on or off; computationalExchangeEnabled only widens the
        /// set of scenes where the cap applies.
        /// </summary>
        private static ConfigEntry<bool> enabled, computationalExchangeEnabled;
        private static ConfigEntry<float> cooldownSeconds;
        /// <summary>
        /// Null when the two-parameter overload was not found; otherwise holds the hook object
        /// after Init returns.
        /// </summary>
        private static ILHook overrideHook;
        internal static void Init()
        {
            enabled = Config.ConfigManager.BindBool(Section, "Enabled", true, "Limit equipment recharge time to the configured duration in the Bazaar Between Time.");
            cooldownSeconds = Config.ConfigManager.Bind(Section, "Equipment Cooldown (Seconds)", 1f,
                "Maximum equipment recharge duration while in the Bazaar. Only shortens cooldowns; existing reductions can make them faster.");
            computationalExchangeEnabled = Config.ConfigManager.BindBool(Section, "Enable in Computational Exchange", true,
                "Apply the same reduced equipment recharge time in Computational Exchange.");

            // The IL manipulator runs when UpdateEquipment is patched, not per frame; the
            // per-frame cost is only the inserted LimitCooldown call.
            IL.RoR2.Inventory.UpdateEquipment += PatchNormalRecharge;
            // The overload is chosen by name plus exactly two parameters because the name alone
            // could match more than one overload; FirstOrDefault yields null when none matches.
            MethodInfo explicitOverride = typeof(EquipmentSlot)
                .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == "OnEquipmentExecuted" && m.GetParameters().Length == 2);
            // A missing overload only logs a warning, and the normal recharge patch stays active.
            if (explicitOverride != null) overrideHook = new ILHook(explicitOverride, PatchExplicitCooldownOverride);
            else Debug.LogWarning("[sybeVia] Bazaar equipment: OnEquipmentExecuted overload not found.");
        }
        /// <summary>
        /// Prefers the catalog's base scene name and falls back to Unity's active scene name only
        /// when no SceneDef exists for the current scene; both paths compare case-insensitively and
        /// admit Computational Exchange only while its toggle is on.
        /// </summary>
        private static bool InApplicableScene()
        {
            SceneDef scene = SceneCatalog.GetSceneDefForCurrentScene();
            if (scene != null)
                return string.Equals(scene.baseSceneName, "bazaar", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(scene.baseSceneName, "bazaarbetween", StringComparison.OrdinalIgnoreCase)
                    || (Config.ConfigManager.Get(computationalExchangeEnabled)
                        && string.Equals(scene.baseSceneName, "computationalexchange", StringComparison.OrdinalIgnoreCase));
            string name = SceneManager.GetActiveScene().name;
            return string.Equals(name, "bazaar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "bazaarbetween", StringComparison.OrdinalIgnoreCase)
                || (Config.ConfigManager.Get(computationalExchangeEnabled)
                    && string.Equals(name, "computationalexchange", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Receives the cooldown the game computed and returns the smaller of it and the configured
        /// cap, so the cap can only shorten. With a cap of 1, 45 becomes 1 and 0.5 stays 0.5; a cap
        /// of 0 or below is raised to 0.01, so 45 becomes 0.01.
        /// </summary>
        private static float LimitCooldown(float original)
        {
            // The enabled check runs first, so the scene lookup is skipped entirely when the
            // feature is off.
            if (!Config.ConfigManager.Get(enabled) || !InApplicableScene()) return original;
            return Mathf.Min(original, Mathf.Max(0.01f, Config.ConfigManager.Get(cooldownSeconds)));
        }
        private static void PatchNormalRecharge(ILContext il)
        {
            var c = new ILCursor(il);
            // Matches the cooldown field load followed by multiplication with local 2;
            // MoveType.After leaves the cursor after the multiply, where the scaled cooldown is on
            // the stack. If the method's locals are laid out differently, nothing matches and the
            // method stays unpatched.
            if (c.TryGotoNext(MoveType.After,
                x => x.MatchLdfld<EquipmentDef>("cooldown"),
                x => x.MatchLdloc(2),
                x => x.MatchMul()))
            {
                // The delegate pops the float and pushes its clamped replacement, leaving the
                // stack shape unchanged for the following code.
                c.EmitDelegate<Func<float, float>>(LimitCooldown);
                Debug.Log("[sybeVia] Bazaar equipment: normal recharge hook installed.");
            }
            else
            {
                Debug.LogWarning("[sybeVia] Bazaar equipment: normal recharge pattern not found.");
            }
        }
        private static void PatchExplicitCooldownOverride(ILContext il)
        {
            var c = new ILCursor(il);
            // Looks for the first call to Nullable<float>.get_Value, meaning the point where an
            // explicit cooldown override is unwrapped; only that first match is patched.
            if (c.TryGotoNext(MoveType.After,
                x => x.OpCode == OpCodes.Call
                    && x.Operand is Mono.Cecil.MethodReference getter
                    && getter.Name == "get_Value"
                    && getter.DeclaringType is Mono.Cecil.GenericInstanceType generic
                    && generic.ElementType.FullName == "System.Nullable`1"
                    && generic.GenericArguments.Count == 1
                    && generic.GenericArguments[0].MetadataType == Mono.Cecil.MetadataType.Single))
            {
                c.EmitDelegate<Func<float, float>>(LimitCooldown);
                Debug.Log("[sybeVia] Bazaar equipment: override recharge hook installed.");
            }
            else
            {
                Debug.LogWarning("[sybeVia] Bazaar equipment: override recharge pattern not found.");
            }
        }
    }
}
