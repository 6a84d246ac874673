/*
 * Lets Regenerating Scrap pay for printers of the tiers enabled in config, and keeps its item text
 * in step with those settings. Init binds the options, writes the text, rewrites it whenever
 * effective settings change, and defers Install to game load. Install IL-patches the method behind
 * the green cost type's payCost so the tier test at payment goes through IsEligibleForPrinter. It
 * then wraps isAffordable for the white, green, red and boss cost types so the purchase check
 * follows the same options. Checking and paying both read the config through Allows.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace Tweaks.Items.Uncommon
{
    internal static class RegeneratingScrap
    {
        private const string Section = "Items - 02 Uncommon - Regenerating Scrap";
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> common;
        private static ConfigEntry<bool> uncommon;
        private static ConfigEntry<bool> legendary;
        private static ConfigEntry<bool> boss;
        /// <summary>
        /// Guards Install against a second onLoad call; it is set before any step that can fail, so
        /// a failed hook is not retried.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Keeps the ILHook referenced for the rest of the process; nothing here disposes it.
        /// </summary>
        private static ILHook paymentHook;
        /// <summary>
        /// Found by reflection with public and non-public binding and may be null, in which case
        /// IsDisabled treats the item as disabled.
        /// </summary>
        private static readonly MethodInfo IsItemDisabledMethod = typeof(Inventory).GetMethod(
            "IsItemDisabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
            new[] { typeof(ItemIndex) }, null);

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(Section, "Enabled", true, "Enable changes to Regenerating Scrap.", false);
            common = ConfigManager.BindBool(
                Section,
                "Common Printers",
                true,
                "Allow Regenerating Scrap in white printers.",
                false);
            uncommon = ConfigManager.BindBool(
                Section,
                "Uncommon Printers",
                true,
                "Allow Regenerating Scrap in green printers.",
                false);
            legendary = ConfigManager.BindBool(
                Section,
                "Legendary Printers",
                false,
                "Allow Regenerating Scrap in red printers.",
                false);
            boss = ConfigManager.BindBool(Section, "Boss Printers", false, "Allow Regenerating Scrap in yellow printers.", false);
            UpdateDescription("ITEM_REGENERATINGSCRAP_DESC");
            UpdatePickupDescription();
            // Reruns both text updates on every effective-settings change, so the item text
            // follows config edits made after startup.
            ConfigManager.EffectiveSettingsChanged += () =>
            {
                UpdateDescription("ITEM_REGENERATINGSCRAP_DESC");
                UpdatePickupDescription();
            };
            // Install runs on onLoad, after Init, and reads CostTypeCatalog and DLC1Content at
            // that point.
            RoR2Application.onLoad += Install;
        }

        /// <summary>
        /// Decides whether a printer of the given tier may take Regenerating Scrap. With the tweak
        /// disabled only Tier2 passes, whatever the per-tier options say. Otherwise each of the
        /// four printer tiers maps to its own option and every other tier returns false.
        /// </summary>
        private static bool Allows(ItemTier tier)
        {
            if (!ConfigManager.Get(enabled)) return tier == ItemTier.Tier2;
            switch (tier)
            {
                case ItemTier.Tier1: return ConfigManager.Get(common);
                case ItemTier.Tier2: return ConfigManager.Get(uncommon);
                case ItemTier.Tier3: return ConfigManager.Get(legendary);
                case ItemTier.Boss: return ConfigManager.Get(boss);
                default: return false;
            }
        }

        private static void Install()
        {
            if (installed) return;
            installed = true;
            CostTypeDef dollar = CostTypeCatalog.GetCostTypeDef(CostTypeIndex.GreenItem);
            // A missing cost type or delegate returns before anything is patched, including the
            // affordability wrappers below.
            if (dollar == null || dollar.payCost == null)
            {
                RaldaLio.Log.Warning(
                    "Regenerating Scrap: could not locate the vanilla printer payment method.");
                return;
            }

            try
            {
                // Constructing the ILHook applies PatchPayment at once; PatchPayment throws when
                // the IL doesn't match, which lands in the catch below.
                paymentHook = new ILHook(dollar.payCost.Method, PatchPayment);
            }
            catch (System.Exception error)
            {
                RaldaLio.Log.Warning("Regenerating Scrap: payment IL hook failed: " + error);
                // Returning here also skips the affordability wrappers, so a printer never reports
                // the scrap as affordable while payment still uses the unpatched tier test.
                return;
            }

            // Wrapping all four item cost types lets the affordability check honour the per-tier
            // option for each printer colour.
            InstallAffordability(CostTypeIndex.WhiteItem);
            InstallAffordability(CostTypeIndex.GreenItem);
            InstallAffordability(CostTypeIndex.RedItem);
            InstallAffordability(CostTypeIndex.BossItem);
            // If the item def is null, UpdateDescription returns before the null token is used.
            UpdateDescription(DLC1Content.Items.RegeneratingScrap != null ? DLC1Content.Items.RegeneratingScrap.descriptionToken : null);
            RaldaLio.Log.Info("Regenerating Scrap tweak installed.");
        }

        /// <summary>
        /// Rewrites the payment method's tier comparison in place. The six-instruction pattern
        /// anchors on get_tier, then the loads that reach the printer's itemTier, then an unequal
        /// branch. Any mismatch throws, so Install logs it and stops.
        /// </summary>
        private static void PatchPayment(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            if (!c.TryGotoNext(MoveType.Before,
                i => i.MatchCallvirt<ItemDef>("get_tier"),
                i => i.MatchLdloc(0),
                i => i.OpCode == OpCodes.Ldfld,
                i => i.MatchLdfld<CostTypeDef.PayCostContext>("costTypeDef"),
                i => i.MatchLdfld<CostTypeDef>("itemTier"),
                i => i.OpCode == OpCodes.Bne_Un_S || i.OpCode == OpCodes.Bne_Un))
            {
                throw new System.InvalidOperationException(
                    "Regenerating Scrap: vanilla printer tier comparison not found.");
            }

            // Vanilla pushed get_tier, the printer's tier, then emitted Bne_Un_S to its skip label.
            // Replace both pushed values with a delegate result and keep the original skip.
            c.Index += 5;
            // After skipping five instructions the cursor sits on the branch itself, whose operand
            // is the label taken when tiers differ.
            Instruction branch = c.Next;
            ILLabel skip = branch.Operand as ILLabel;
            // Local 11 must be typed ItemDef because it becomes the delegate's third argument; the
            // layout check throws rather than load the wrong local.
            if (!(skip != null && il.Body.Variables.Count > 11 &&
                  il.Body.Variables[11].VariableType.FullName == typeof(ItemDef).FullName))
            {
                throw new System.InvalidOperationException(
                    "Regenerating Scrap: unexpected printer payment IL layout.");
            }
            // With the branch removed, the item tier and printer tier are still on the stack.
            // Pushing the ItemDef after them matches the delegate's parameter order, and Brfalse
            // takes the old skip label whenever the delegate says the item doesn't fit.
            c.Remove();
            c.Emit(OpCodes.Ldloc, il.Body.Variables[11]);
            c.EmitDelegate<System.Func<ItemTier, ItemTier, ItemDef, bool>>(IsEligibleForPrinter);
            c.Emit(OpCodes.Brfalse, skip);
            RaldaLio.Log.Info("Regenerating Scrap: printer payment IL comparison patched.");
        }

        /// <summary>
        /// Keeps strict tier equality for every item except Regenerating Scrap, which any printer
        /// whose tier Allows permits may take, even when its own tier differs. Example: scrap in a
        /// Tier1 printer with the common option on returns true. With the tweak disabled it returns
        /// true only for a Tier2 printer.
        /// </summary>
        private static bool IsEligibleForPrinter(
            ItemTier itemTier,
            ItemTier printerTier,
            ItemDef item)
        {
            if (item == DLC1Content.Items.RegeneratingScrap) return Allows(printerTier);
            return itemTier == printerTier;
        }

        /// <summary>
        /// Chains a new isAffordable delegate onto the existing one for a cost type. The original
        /// is captured and always called first, and its result is the fallback for every case this
        /// tweak doesn't handle.
        /// </summary>
        private static void InstallAffordability(CostTypeIndex index)
        {
            CostTypeDef cost = CostTypeCatalog.GetCostTypeDef(index);
            if (cost == null)
            {
                RaldaLio.Log.Warning("Regenerating Scrap: missing cost type " + index);
                return;
            }
            CostTypeDef.IsAffordableDelegate original = cost.isAffordable;
            cost.isAffordable = (costDef, context) =>
            {
                bool base_result = original(costDef, context);
                ItemTier tier = costDef.itemTier;
                // Only two cases get past these checks: a green printer when scrap is barred from
                // green printers, or another tier that Allows permits.
                if (!ConfigManager.Get(enabled)) return base_result;
                if (tier == ItemTier.Tier2 && ConfigManager.Get(uncommon)) return base_result;
                if (tier != ItemTier.Tier2 && !Allows(tier)) return base_result;
                CharacterBody body = context.activator ? context.activator.GetComponent<CharacterBody>() : null;
                Inventory inventory = body ? body.inventory : null;
                // A missing or disabled inventory makes the purchase unaffordable outright instead
                // of falling back.
                if (!inventory || inventory.inventoryDisabled) return false;
                ItemDef item = DLC1Content.Items.RegeneratingScrap;
                // Falls back when the item def is missing, can't be removed, or carries the tag
                // tested here.
                if (item == null || !item.canRemove || item.ContainsTag((ItemTag)32))
                {
                    return base_result;
                }
                // locked is the permanent scrap count. With none, or with the item disabled for
                // this inventory, scrap can't change the answer.
                int locked = inventory.GetItemCountPermanent(item.itemIndex);
                if (locked <= 0 || IsDisabled(inventory, item.itemIndex)) return base_result;
                int removable = 0;
                // Counts removable items of the tier, stopping at the cost plus the permanent scrap.
                // For example, a cost of 3 with 2 removable items gives 2.
                for (int stack = 1; stack <= context.cost + locked; stack++)
                {
                    if (!inventory.HasAtLeastXTotalRemovablePermanentItemsOfTier(tier, stack)) break;
                    removable = stack;
                }
                // For the green tier, subtracting locked stops scrap stacks from paying when green
                // printers are barred. Example: cost 1, removable 1, locked 1 gives 0 >= 1, so
                // false.
                if (tier == ItemTier.Tier2)
                {
                    return removable - locked >= context.cost;
                }
                // For other tiers each scrap stack counts as one item of payment. Example: a white
                // printer costing 1 with no removable whites and one scrap gives 0 + 1 >= 1, so
                // true.
                return removable + locked >= context.cost;
            };
        }

        /// <summary>
        /// Calls Inventory.IsItemDisabled through reflection. A missing method or a thrown
        /// exception answers true, which makes the affordability wrapper fall back to the original
        /// result.
        /// </summary>
        private static bool IsDisabled(Inventory inventory, ItemIndex index)
        {
            if (IsItemDisabledMethod == null) return true;
            try { return (bool)IsItemDisabledMethod.Invoke(inventory, new object[] { index }); }
            catch (System.Exception error)
            {
                RaldaLio.Log.Warning("Regenerating Scrap: disabled-item check failed: " + error);
                return true;
            }
        }

        /// <summary>
        /// Writes the long description under the given token, listing the enabled printer tiers in
        /// white, green, red, boss order. It returns early with the tweak disabled or before the
        /// item def exists. With no tiers enabled, the text says the item can't be used in
        /// printers.
        /// </summary>
        private static void UpdateDescription(string token)
        {
            if (!ConfigManager.Get(enabled)) return;
            ItemDef item = DLC1Content.Items.RegeneratingScrap;
            if (item == null) return;
            List<string> colors = new List<string>();
            if (ConfigManager.Get(common)) colors.Add("<color=#FFFFFF>Common</color>");
            if (ConfigManager.Get(uncommon)) colors.Add("<color=#77FF66>Uncommon</color>");
            if (ConfigManager.Get(legendary)) colors.Add("<color=#FF5555>Legendary</color>");
            if (ConfigManager.Get(boss)) colors.Add("<color=#FFFF00>Boss</color>");
            // Example: common and uncommon on gives "Prioritized when used with Common and
            // Uncommon 3D Printers." with each name in its colour tag.
            string printers = colors.Count == 0 ? "Cannot be used in 3D Printers. Regenerates at the start of each stage." : "Prioritized when used with " + FormatList(colors) + " 3D Printers. Can be used once per stage.";
            LanguageAPI.Add(token, printers);
        }

        /// <summary>
        /// Builds the same tier list as UpdateDescription but for the fixed pickup token. It
        /// doesn't wait for the item def, so it takes effect from Init.
        /// </summary>
        private static void UpdatePickupDescription()
        {
            if (!ConfigManager.Get(enabled)) return;
            List<string> colors = new List<string>();
            if (ConfigManager.Get(common)) colors.Add("<color=#FFFFFF>Common</color>");
            if (ConfigManager.Get(uncommon)) colors.Add("<color=#77FF66>Uncommon</color>");
            if (ConfigManager.Get(legendary)) colors.Add("<color=#FF5555>Legendary</color>");
            if (ConfigManager.Get(boss)) colors.Add("<color=#FFFF00>Boss</color>");
            string printers = colors.Count == 0 ? "Cannot be used in 3D Printers. <style=cIsUtility>Regenerates each stage.</style>" : "Prioritized in " + FormatList(colors) + " 3D Printers. <style=cIsUtility>Regenerates each stage.</style>";
            LanguageAPI.Add("ITEM_REGENERATINGSCRAP_PICKUP", printers);
        }

        /// <summary>
        /// Joins tier names in English list form; callers only pass a non-empty list. With three or
        /// more entries it removes the last entry from the list passed in. Example: Common,
        /// Uncommon, Boss gives "Common, Uncommon, and Boss".
        /// </summary>
        private static string FormatList(List<string> values)
        {
            if (values.Count == 1) return values[0];
            if (values.Count == 2) return values[0] + " and " + values[1];
            string last = values[values.Count - 1];
            values.RemoveAt(values.Count - 1);
            return string.Join(", ", values) + ", and " + last;
        }
    }
}
