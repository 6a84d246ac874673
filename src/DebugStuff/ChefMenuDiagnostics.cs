/*
 * Logs Wandering Chef crafting-menu activity by attaching Harmony hooks to four CraftingController
 * methods. Init binds the toggle, resolves the nested RestrictedMenu type and the private
 * _possibleRecipes field through reflection, and then patches. Every hook first asks Label for a
 * prefix, and a null prefix means the hook does nothing. The hooks return void, so they only
 * observe and the patched methods keep their normal behaviour.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Tweaks.Bazaar;
using static Tweaks.Interactables.WanderingChef;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Tweaks.DebugStuff {
    internal static class ChefMenuDiagnostics {
        static BepInEx.Configuration.ConfigEntry<bool> enabled;
        static System.Type restrictedMenu;
        static FieldInfo possibleRecipes;

        internal static void Init() {
            enabled = Config.ConfigManager.BindBool("Debug - Wandering Chef", "Log Menu Selections", true,
                "Log ingredient selections, slot changes and recipe filtering for Wandering Chef menus.", false);
            // The lookup may return null, and Label then reports every menu as Normal.
            restrictedMenu = typeof(BazaarWanderingChef).GetNestedType("RestrictedMenu", BindingFlags.NonPublic);
            // A null field is handled in AfterRecipes, where the recipe count prints as "?".
            possibleRecipes = ReflectionTools.Field(typeof(CraftingController), "_possibleRecipes");

            var harmony = new Harmony("quameTia.sybeVia.Debug.ChefMenuDiagnostics");
            // The prefix and postfix strings must match the names of the static methods below,
            // because HarmonyMethod resolves them by name on this class.
            Patch(harmony, "HandlePickupSelected", prefix: "BeforeSelection");
            Patch(harmony, "UpdateSlot", postfix: "AfterSlot");
            Patch(harmony, "ClearSlot", prefix: "BeforeClear");
            Patch(harmony, "AttemptFindPossibleRecipes", postfix: "AfterRecipes");
        }

        /// <summary>
        /// A method that cannot be found is logged and skipped, so the other hooks still go in;
        /// only the hooks that are passed are attached.
        /// </summary>
        static void Patch(Harmony harmony, string method, string prefix = null, string postfix = null) {
            var target = ReflectionTools.Method(typeof(CraftingController), method);
            if (target == null) {
                Log.Warning($"Chef menu diagnostics: CraftingController.{method} not found.");
                return;
            }
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(ChefMenuDiagnostics), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(ChefMenuDiagnostics), postfix));
        }

        /// <summary>
        /// Returns a prefix such as "Chef menu [Bazaar #12345 server]: ". It returns null when the
        /// toggle is off, the controller is gone, or the controller has no MenuProxy above it, so
        /// other crafting controllers are never logged.
        /// </summary>
        static string Label(CraftingController crafter) {
            if (!Config.ConfigManager.Get<bool>(enabled) || !crafter || !crafter.GetComponentInParent<MenuProxy>())
                return null;
            var kind = restrictedMenu != null && crafter.GetComponentInParent(restrictedMenu) ? "Bazaar" : "Normal";
            return $"Chef menu [{kind} #{crafter.GetInstanceID()}{(NetworkServer.active ? " server" : " client")}]: ";
        }

        /// <summary>
        /// Falls back to the raw PickupIndex text when the catalog has no definition, because the
        /// type pattern fails on null.
        /// </summary>
        static string Name(PickupIndex pickup) => PickupCatalog.GetPickupDef(pickup) is PickupDef def ? def.internalName : pickup.ToString();

        /// <summary>
        /// Only persistent listeners are reported, the ones stored on the event, so listeners added
        /// at runtime are not counted. With two listeners the output reads "2 persistent (Foo
        /// #10.Bar, missing target.Baz)", and with none it reads "0 persistent" with no
        /// parentheses.
        /// </summary>
        static string Listeners(UnityEventBase unityEvent) {
            if (unityEvent == null) return "null";
            var text = new StringBuilder();
            int count = unityEvent.GetPersistentEventCount();
            text.Append(count).Append(" persistent");
            for (int i = 0; i < count; i++) {
                var target = unityEvent.GetPersistentTarget(i);
                text.Append(i == 0 ? " (" : ", ")
                    .Append(target ? $"{target.GetType().Name} #{target.GetInstanceID()}" : "missing target")
                    .Append('.').Append(unityEvent.GetPersistentMethodName(i));
            }
            if (count > 0) text.Append(')');
            return text.ToString();
        }

        static void BeforeSelection(CraftingController __instance, int choiceIndex) {
            string label = Label(__instance);
            if (label == null) return;
            var options = __instance.options;
            // The unsigned cast turns negative indices into huge values, so one comparison rejects
            // both ends; for example, -1 becomes 4294967295 and prints "out of range".
            string option = (uint)choiceIndex < options.Length
                ? $"{Name(options[choiceIndex].pickup.pickupIndex)}, available={options[choiceIndex].available}"
                : "out of range";
            Log.Info($"{label}selected choice {choiceIndex} of {options.Length} ({option}). " +
                     $"onPickupSelected: {Listeners(__instance.onPickupSelected)}; onUniquePickupSelected: {Listeners(__instance.onUniquePickupSelected)}.");
        }

        /// <summary>
        /// This runs as a postfix, so it logs the slot after UpdateSlot has filled it.
        /// </summary>
        static void AfterSlot(CraftingController __instance, PickupIndex pickupIndex, int slot) {
            string label = Label(__instance);
            if (label != null) Log.Info($"{label}slot {slot} = {Name(pickupIndex)}.");
        }

        static void BeforeClear(CraftingController __instance, int index) {
            string label = Label(__instance);
            if (label == null) return;
            var caller = new StringBuilder();
            // StackTrace(1) skips this hook's own frame. At most five frames are examined, and
            // frames with no method still count toward that limit.
            var frames = new StackTrace(1).GetFrames() ?? System.Array.Empty<StackFrame>();
            for (int i = 0; i < frames.Length && i < 5; i++) {
                var method = frames[i].GetMethod();
                if (method == null) continue;
                if (caller.Length > 0) caller.Append(" <- ");
                caller.Append(method.DeclaringType != null ? $"{method.DeclaringType.Name}." : "").Append(method.Name);
            }
            Log.Info(label + $"clearing slot {index} (called from {caller}).");
        }

        /// <summary>
        /// This runs as a postfix, so the private recipe list and bestFitRecipe already reflect the
        /// search that just finished.
        /// </summary>
        static void AfterRecipes(CraftingController __instance) {
            string label = Label(__instance);
            if (label == null) return;
            var recipes = possibleRecipes?.GetValue(__instance) as CraftableCatalog.RecipeEntry[];
            var ingredients = __instance.ingredients;
            var filled = new StringBuilder();
            // Unfilled slots print as "empty", and a null ingredients array leaves the brackets
            // empty.
            for (int i = 0; ingredients != null && i < ingredients.Length; i++)
                filled.Append(i == 0 ? "" : ", ").Append(ingredients[i] == PickupIndex.none ? "empty" : Name(ingredients[i]));
            Log.Info($"{label}{(recipes?.Length.ToString() ?? "?")} possible recipe(s) for ingredients [{filled}]; best fit {(__instance.bestFitRecipe != null ? Name(__instance.bestFitRecipe.result) : "none")}.");
        }
    }
}
