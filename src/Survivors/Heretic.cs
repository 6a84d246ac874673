/*
 * Reworks the Heretic survivor once the game has loaded. It rebinds her body stats to config
 * values and stops regeneration multipliers from scaling her negative regeneration. Under the
 * Nevermore passive, it also keeps the four Heresy items from being removed from her and strips
 * their extra-stack cooldown penalty. Init binds the startup switches and schedules Load on
 * RoR2Application.onLoad; Load finds the body prefab, binds the remaining settings, installs
 * Harmony patches and IL hooks, then runs Apply and subscribes it to settings changes.
 * Prefix/finalizer pairs carry a scope object through Harmony's __state, so temporary edits to a
 * body or to a static item array are undone even when the original method throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Config;
using EntityStates;
using HarmonyLib;
using R2API;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using Tweaks.Items.Lunar;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Tweaks.ModCompatibility;
using Object = UnityEngine.Object;

namespace Tweaks.Survivors
{
    internal static class Heretic
    {
        const string Root = "Survivors - 21 Heretic";
        const string StatsRoot = "Survivor-Stats - 21 Heretic";
        const string PassiveRoot = "Survivors - 21 Heretic - Nevermore";
        const string CompatRoot = "Mod Compatibility - Characters - Heretic";
        static ConfigEntry<bool> enabled, statsEnabled, passiveEnabled, fixRegen, protectItems, removePenalties, compatibilityEnabled;
        static ConfigEntry<float> compatibilityHealth, compatibilityDamage, compatibilityRegen;
        /// <summary>
        /// Maps a CharacterBody field to its config entry. ApplyStats writes every entry onto a
        /// body, so each key must be a float or int field.
        /// </summary>
        static readonly Dictionary<FieldInfo, ConfigEntry<float>> stats = new();
        /// <summary>
        /// Token to text factory. The delegate runs on every lookup, so the returned text follows
        /// the current config. The ordinal comparer means tokens must match case exactly.
        /// </summary>
        static readonly Dictionary<string, Func<string>> compatibilityDescriptions = new(StringComparer.Ordinal);
        /// <summary>
        /// Keeps the ILHook objects referenced; nothing in this class disposes them, so their IL
        /// edits stay in place.
        /// </summary>
        static readonly List<ILHook> hooks = new();
        /// <summary>
        /// Keyed by the state instance, so per-cast cancel data goes away with the state object and
        /// needs no cleanup.
        /// </summary>
        static readonly ConditionalWeakTable<GhostUtilitySkillState, CancelData> cancelStates = new();
        static bool moffeinInstalled;
        static string originalMoffeinPassive;
        static FieldInfo lunarCostItems;
        static CharacterBody prefab;
        static Harmony harmony;
        static BuffDef disableRegenBuff;

        /// <summary>
        /// All three must hold: the external Heretic plugin is present, the compatibility entry was
        /// bound (which happens only when the LookingGlass module is enabled), and that entry is
        /// on.
        /// </summary>
        static bool CompatibilityActive => moffeinInstalled && compatibilityEnabled != null && ConfigManager.Get(compatibilityEnabled);

        internal static void Init()
        {
            SurvivorSettings.BindGeneral();
            moffeinInstalled = Chainloader.PluginInfos.ContainsKey("com.Moffein.Heretic");
            if (ConfigManager.ModuleEnabled(typeof(LookingGlass)))
            {
                // When this block is skipped, compatibilityEnabled stays null and
                // CompatibilityActive is false for the whole session.
                compatibilityEnabled = ConfigManager.Bind(CompatRoot, "Enabled", true, "Integrate with Moffein's Heretic when installed. Base stat overrides take priority over Survivor-Stats; all other settings remain in their normal sections.", false);
                compatibilityHealth = ConfigManager.Bind(CompatRoot, "HP", 110f, "Base maximum health with Moffein's Heretic installed.", false);
                compatibilityDamage = ConfigManager.Bind(CompatRoot, "Damage", 12f, "Base damage with Moffein's Heretic installed.", false);
                compatibilityRegen = ConfigManager.Bind(CompatRoot, "HP Regen", 1f, "Base health regeneration with Moffein's Heretic installed.", false);
            }
            // The three switches are startup settings read once; with the first one off, Load is
            // never scheduled and nothing else is hooked.
            enabled = ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable Heretic changes. Restart to apply. Vanilla: False.");
            statsEnabled = ConfigManager.BindStartupBool(StatsRoot, "Changes Enabled", true, "Enable Heretic stat changes. Restart to apply. Vanilla: False.");
            passiveEnabled = ConfigManager.BindStartupBool(PassiveRoot, "Changes Enabled", true, "Enable Nevermore passive changes. Restart to apply. Vanilla: False.");
            if (enabled.Value) RoR2Application.onLoad += Load;
        }

        static void Load()
        {
            try
            {
                // Checked again here because plugins that finished loading after Init may only now
                // appear in PluginInfos.
                moffeinInstalled = Chainloader.PluginInfos.ContainsKey("com.Moffein.Heretic");
                var bodyObject = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Heretic/HereticBody.prefab").WaitForCompletion();
                prefab = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
                // Throwing here lands in the catch below, which logs a warning and leaves every
                // later patch uninstalled.
                if (!prefab) throw new InvalidOperationException("Heretic body prefab was not found.");
                // Looked up by reflection; if the content type or field is absent the buff stays
                // null, and AfterStats just skips that check.
                disableRegenBuff = typeof(CharacterBody).Assembly.GetType("RoR2.DLC4Content+Buffs")
                    ?.GetField("DisableRegen", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as BuffDef;
                harmony = new Harmony("quameTia.sybeVia.Survivors.Heretic");
                fixRegen = ConfigManager.Bind("Survivors - 21 Heretic - General", "Fix Regeneration Multipliers", true,
                    "Regeneration multipliers do not affect Heretic's negative base health regeneration. Vanilla: False.", false);
                // Read before AddPassive overrides this token, so PassiveDescription can still
                // prepend the plugin's own passive text.
                if (moffeinInstalled) originalMoffeinPassive = RoR2.Language.GetString("MOFFEINHERETIC_PASSIVE_DESCRIPTION");
                if (statsEnabled.Value) BindStats();
                // Installed even when stat changes are off, because BeforeStats also drives the
                // regeneration fix and the compatibility stats; with an empty stats dictionary,
                // ApplyStats only applies the latter.
                Patch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats), nameof(BeforeStats), nameof(AfterStats), nameof(RestoreRegen));
                if (passiveEnabled.Value)
                {
                    protectItems = ConfigManager.Bind(PassiveRoot, "Heresy Items Cannot Be Removed", true,
                        "Heresy items cannot be removed from Heretic, including by cleansing pools, Egocentrism and Shrines of Order. Vanilla: False.", false);
                    removePenalties = ConfigManager.Bind(PassiveRoot, "Remove Negative Stacking Effects", true,
                        "Extra Heresy items do not increase skill cooldowns on Heretic. Shadowfade can be cancelled early. Vanilla: False.", false);
                    InstallProtection();
                    Patch(typeof(LunarPrimaryReplacementSkill), "GetRechargeInterval", null, nameof(PrimaryRecharge));
                    Patch(typeof(LunarSecondaryReplacementSkill), "GetRechargeInterval", null, nameof(SecondaryRecharge));
                    Patch(typeof(LunarDetonatorSkill), "GetRechargeInterval", null, nameof(SpecialRecharge));
                    Patch(typeof(GhostUtilitySkillState), nameof(GhostUtilitySkillState.OnEnter), null, nameof(StartShadowfade));
                    Patch(typeof(GhostUtilitySkillState), nameof(GhostUtilitySkillState.FixedUpdate), null, nameof(UpdateShadowfade));
                    AddPassive();
                }
                if (moffeinInstalled)
                {
                    FixMoffeinRuinDescription();
                    On.RoR2.Language.GetLocalizedStringByToken += CompatibilityLanguage;
                }
                AddOverview();
                // Apply runs once now and again on each effective settings change.
                ConfigManager.EffectiveSettingsChanged += Apply;
                Apply();
            }
            catch (Exception error) { RaldaLio.Log.Warning("Heretic changes could not be loaded: " + error); }
        }

        /// <summary>
        /// Handler names must match static methods on this class, and Harmony binds __instance,
        /// __state, __result and __exception by parameter name. The optional argument types pick
        /// one overload. An unresolved target throws, which aborts Load.
        /// </summary>
        static void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, Type[] arguments = null)
        {
            var original = AccessTools.Method(type, method, arguments) ?? throw new MissingMethodException(type.FullName, method);
            harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(Heretic), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Heretic), postfix),
                null,
                finalizer == null ? null : new HarmonyMethod(typeof(Heretic), finalizer));
        }

        /// <summary>
        /// Matching by bodyIndex covers every spawned instance of the prefab; it is false until
        /// Load has set the prefab.
        /// </summary>
        static bool IsHeretic(CharacterBody body) => body && prefab && body.bodyIndex == prefab.bodyIndex;
        /// <summary>
        /// An inventory may sit on a body or on a master. This checks the body first, then the
        /// master's live body, then the master's bodyPrefab, so a master with no spawned body still
        /// counts as Heretic.
        /// </summary>
        static bool IsHeretic(Inventory inventory)
        {
            if (!inventory) return false;
            var body = inventory.GetComponent<CharacterBody>();
            if (body) return IsHeretic(body);
            var master = inventory.GetComponent<CharacterMaster>();
            if (!master) return false;
            body = master.GetBody();
            if (body) return IsHeretic(body);
            return master.bodyPrefab && IsHeretic(master.bodyPrefab.GetComponent<CharacterBody>());
        }
        /// <summary>
        /// None is rejected first, so an empty slot never matches an item def whose index is unset.
        /// </summary>
        static bool IsHeresy(ItemIndex item) => item != ItemIndex.None &&
            (item == RoR2Content.Items.LunarPrimaryReplacement.itemIndex || item == RoR2Content.Items.LunarSecondaryReplacement.itemIndex ||
             item == RoR2Content.Items.LunarUtilityReplacement.itemIndex || item == RoR2Content.Items.LunarSpecialReplacement.itemIndex);
        /// <summary>
        /// False whenever the protection setting was never bound (passive changes off), so every
        /// protection patch then lets the original run.
        /// </summary>
        static bool Protected(Inventory inventory, ItemIndex item) => protectItems != null && ConfigManager.Get(protectItems) && IsHeresy(item) && IsHeretic(inventory);
        internal static bool IgnoreHeresyStackPenalties(CharacterBody body) => NoPenalties(body);
        static bool NoPenalties(CharacterBody body) => removePenalties != null && ConfigManager.Get(removePenalties) && IsHeretic(body);

        static void BindStats()
        {
            // Each row pairs a display label with a field suffix. The loop below adds "base" or
            // "level", so "Health Regen" becomes "Health Regen" on baseRegen and "Health Regen Per
            // Level" on levelRegen.
            var settings = new[,] { { "Health", "MaxHealth" }, { "Shield", "MaxShield" },
                { "Health Regen", "Regen" }, { "Damage", "Damage" }, { "Armour", "Armor" },
                { "Move Speed", "MoveSpeed" }, { "Attack Speed", "AttackSpeed" }, { "Critical Chance", "Crit" },
                { "Jump Power", "JumpPower" }, { "Acceleration", "Acceleration" }, { "Sprint Speed Multiplier", "SprintingSpeedMultiplier" } };
            foreach (var prefix in new[] { "base", "level" })
            {
                for (var i = 0; i < settings.GetLength(0); i++)
                {
                    var field = AccessTools.Field(typeof(CharacterBody), prefix + settings[i, 1]);
                    if (field == null) continue;
                    // The default and vanilla values are read from the prefab before anything
                    // writes to it. Armor and Regen pass -10000 as the final argument where the
                    // others pass 0.
                    var vanilla = (float)field.GetValue(prefab);
                    stats[field] = SurvivorSettings.Float(StatsRoot, settings[i, 0] + (prefix == "base" ? "" : " Per Level"), vanilla, vanilla,
                        prefix == "base" ? $"Base {settings[i,0].ToLowerInvariant()}." : $"{settings[i,0]} gained per level.",
                        settings[i, 1] == "Armor" || settings[i, 1] == "Regen" ? -10000 : 0);
                }
            }
           // baseJumpCount is an int field; ApplyStats casts the configured float back, so 2.7
           // becomes 2.
           stats[AccessTools.Field(typeof(CharacterBody), nameof(CharacterBody.baseJumpCount))] = SurvivorSettings.Float(StatsRoot, "Jump Count", prefab.baseJumpCount, prefab.baseJumpCount, "Number of jumps before landing.", 0);
        }

        static void ApplyStats(CharacterBody body)
        {
            foreach (var setting in stats)
            {
                var value = ConfigManager.Get(setting.Value);
                setting.Key.SetValue(body, setting.Key.FieldType == typeof(int) ? (object)(int)value : value);
            }
            // Runs after the per-field values, so compatibility health, damage and regen override
            // the Survivor-Stats settings.
            ApplyCompatibilityStats(body);
        }

        static void ApplyCompatibilityStats(CharacterBody body)
        {
            if (!CompatibilityActive) return;
            // Health is floored at 1 and damage at 0; regeneration is left unclamped so it can
            // stay negative.
            body.baseMaxHealth = Mathf.Max(1, ConfigManager.Get(compatibilityHealth));
            body.baseDamage = Mathf.Max(0, ConfigManager.Get(compatibilityDamage));
            body.baseRegen = ConfigManager.Get(compatibilityRegen);
        }

        /// <summary>
        /// The prefab is updated so later spawns pick up the values. Live Heretics are updated and
        /// marked dirty so they recompute on their next stat pass.
        /// </summary>
        static void Apply()
        {
            if (!prefab) return;
            ApplyStats(prefab);
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (IsHeretic(body)) { ApplyStats(body); body.MarkAllStatsDirty(); }
        }

        /// <summary>
        /// Holds the body's original base and per-level regen plus the combined negative part,
        /// which is added back after the recalculation.
        /// </summary>
        sealed class RegenScope { internal float Base, PerLevel, Negative; }
        /// <summary>
        /// Runs before RecalculateStats, so the config always wins over edits made elsewhere. For
        /// baseRegen -1, levelRegen -0.2 at level 5: Negative = -1 + -0.2 × 4 = -1.8. Both fields
        /// are zeroed for the pass, so multipliers scale nothing negative. A positive field gives a
        /// negative part of 0 and is left alone.
        /// </summary>
        static void BeforeStats(CharacterBody __instance, out RegenScope __state)
        {
            __state = null;
            if (!IsHeretic(__instance)) return;
            ApplyStats(__instance);
            if (!ConfigManager.Get(fixRegen)) return;
            var baseNegative = Mathf.Min(0, __instance.baseRegen);
            var levelNegative = Mathf.Min(0, __instance.levelRegen);
            // With nothing negative, __state stays null and both AfterStats and RestoreRegen do
            // nothing.
            if (baseNegative == 0 && levelNegative == 0) return;
            __state = new RegenScope { Base = __instance.baseRegen, PerLevel = __instance.levelRegen,
                Negative = baseNegative + levelNegative * (__instance.level - 1) };
            __instance.baseRegen -= baseNegative;
            __instance.levelRegen -= levelNegative;
        }

        static void AfterStats(CharacterBody __instance, RegenScope __state)
        {
            // When DisableRegen, the lunar affix buff or a ShieldOnly item is present, the
            // negative part is not added back, and regen stays as the game computed it from the
            // zeroed fields.
            if (__state == null || (disableRegenBuff && __instance.HasBuff(disableRegenBuff)) || __instance.HasBuff(RoR2Content.Buffs.AffixLunar)
                || (__instance.inventory && __instance.inventory.GetItemCountEffective(RoR2Content.Items.ShieldOnly) > 0)) return;
            // The regen setter is reached through reflection. In the example above, -1.8 is added
            // unscaled to whatever the game computed from the positive parts.
            AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.regen)).Invoke(__instance, new object[] { __instance.regen + __state.Negative });
        }

        /// <summary>
        /// As a finalizer it runs even if RecalculateStats throws, so the zeroed fields never
        /// persist. Returning __exception unchanged lets Harmony rethrow it.
        /// </summary>
        static Exception RestoreRegen(CharacterBody __instance, RegenScope __state, Exception __exception)
        {
            if (__state != null) { __instance.baseRegen = __state.Base; __instance.levelRegen = __state.PerLevel; }
            return __exception;
        }

        static void InstallProtection()
        {
            // The helper is a private nested type, so it is found by name; if it is missing, the
            // throw aborts the rest of Load.
            var helper = typeof(CostTypeCatalog).GetNestedType("LunarItemOrEquipmentCostTypeHelper", BindingFlags.NonPublic)
                ?? throw new MissingMemberException("Lunar cleansing pool cost helper was not found.");
            lunarCostItems = AccessTools.Field(helper, "lunarItemIndices") ?? throw new MissingFieldException(helper.FullName, "lunarItemIndices");
            // IsAffordable and PayCost share one finalizer that puts back the array swapped out by
            // their prefixes.
            Patch(helper, "IsAffordable", "BeforeAffordable", null, "EndPoolSelection");
            Patch(helper, "PayCost", "BeforePay", null, "EndPoolSelection");
            // The Egocentrism module is found by type name; if it or BuildFilter is absent, that
            // hook is simply not installed.
            var egoType = typeof(Heretic).Assembly.GetType("Tweaks.Items.Lunar.Egocentrism");
            var buildFilter = egoType == null ? null : AccessTools.Method(egoType, "BuildFilter");
            if (buildFilter != null) hooks.Add(new ILHook(buildFilter, EgoSelectionIL));
            Patch(typeof(Inventory), nameof(Inventory.TryTransformRandomItem), "BeforeRandomTransform", null, null);
            // The argument types select the CanTake overload that takes the result by reference.
            Patch(typeof(Inventory.ItemTransformation), nameof(Inventory.ItemTransformation.CanTake), "BeforeTake", null, null,
                new[] { typeof(Inventory), typeof(Inventory.ItemTransformation.CanTakeResult).MakeByRefType() });
            Patch(typeof(Inventory), nameof(Inventory.GiveItemPermanent), "BeforeGive", null, null, new[] { typeof(ItemIndex), typeof(int) });
            Patch(typeof(Inventory), nameof(Inventory.ResetItemPermanent), "BeforeReset", null, null, new[] { typeof(ItemIndex) });
            // Throws out of Load if RestackIL finds no item eligibility check to extend.
            hooks.Add(new ILHook(AccessTools.Method(typeof(Inventory), "ShrineRestackInventory"), RestackIL));
        }

        sealed class PoolScope { internal ItemIndex[] Previous; }
        /// <summary>
        /// Swaps the static lunar item array for a copy without Heresy items, for the length of one
        /// pool call. The swap is process-wide, so anything reading the array during that call sees
        /// the filtered copy. Returns null when nothing was swapped, so the finalizer restores
        /// nothing.
        /// </summary>
        static PoolScope FilterPoolItems(Inventory inventory)
        {
            if (protectItems == null || !ConfigManager.Get(protectItems) || !IsHeretic(inventory) || lunarCostItems.GetValue(null) is not ItemIndex[] original) return null;
            lunarCostItems.SetValue(null, original.Where(item => !IsHeresy(item)).ToArray());
            return new PoolScope { Previous = original };
        }
        static void BeforeAffordable(CostTypeDef.IsAffordableContext context, out PoolScope __state)
        {
            // The body is taken from the activator's own object; a missing activator or body
            // yields a null inventory, and FilterPoolItems then does nothing.
            var body = context.activator ? context.activator.GetComponent<CharacterBody>() : null;
            __state = FilterPoolItems(body ? body.inventory : null);
        }
        static void BeforePay(CostTypeDef.PayCostContext context, out PoolScope __state) => __state = FilterPoolItems(context.activatorBody ? context.activatorBody.inventory : null);
        static Exception EndPoolSelection(PoolScope __state, Exception __exception) { if (__state != null) lunarCostItems.SetValue(null, __state.Previous); return __exception; }

        /// <summary>
        /// Reports 0 for a protected Heresy item, so the patched selection code treats it as having
        /// none to consume; every other item keeps its permanent count.
        /// </summary>
        static int ConsumableCount(Inventory inventory, ItemIndex item) => Protected(inventory, item) ? 0 : inventory.GetItemCountPermanent(item);
        static void EgoSelectionIL(ILContext il)
        {
            var c = new ILCursor(il);
            var local = 0;
            // Each GetItemCountPermanent(ItemIndex) call already has the inventory and the item on
            // the stack, so a delegate with the same shape can consume them in its place. Other
            // overloads are stepped over. Finding none throws, which surfaces in Load's catch.
            while (c.TryGotoNext(MoveType.Before, i => i.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountPermanent))))
            {
                if (c.Next.Operand is not MethodReference r || r.Parameters.Count != 1 || r.Parameters[0].ParameterType.FullName != typeof(ItemIndex).FullName)
                {
                    c.Index++;
                    continue;
                }
                c.Remove();
                c.EmitDelegate<Func<Inventory, ItemIndex, int>>(ConsumableCount);
                local++;
            }
            if (local == 0) throw new InvalidOperationException("Could not locate Egocentrism's consumption priority count.");
        }

        /// <summary>
        /// __0 is the args struct passed by reference. Its filter is wrapped so Heresy items map to
        /// ItemIndex.None; a null filter is left unwrapped.
        /// </summary>
        static void BeforeRandomTransform(Inventory __instance, ref Inventory.TryTransformRandomItemArgs __0)
        {
            if (protectItems == null || !ConfigManager.Get(protectItems) || !IsHeretic(__instance)) return;
            var original = __0.filter;
            if (original != null) __0.filter = args => IsHeresy(args.itemIndex) ? ItemIndex.None : original(args);
        }

        /// <summary>
        /// For a protected item the original is skipped, result is cleared and the transformation
        /// reports that it cannot take the item.
        /// </summary>
        static bool BeforeTake(Inventory.ItemTransformation __instance, Inventory inventory, ref Inventory.ItemTransformation.CanTakeResult result, ref bool __result)
        {
            if (!Protected(inventory, __instance.originalItemIndex)) return true;
            result = default;
            __result = false;
            return false;
        }
        /// <summary>
        /// Positive or zero counts always go through. A negative count on a protected item (for
        /// example -1 of the Heresy primary on Heretic) returns false and skips the original.
        /// </summary>
        static bool BeforeGive(Inventory __instance, ItemIndex __0, int __1) => __1 >= 0 || !Protected(__instance, __0);
        static bool BeforeReset(Inventory __instance, ItemIndex __0) => !Protected(__instance, __0);
        /// <summary>
        /// ANDs with the original eligibility, so this only ever removes items from restacking; a
        /// null def is never treated as protected.
        /// </summary>
        static bool CanRestack(bool original, Inventory inventory, ItemDef item) => original && (!item || !Protected(inventory, item.itemIndex));
        /// <summary>
        /// Matches "load the item def local, push a tag constant, call DoesNotContainTag". After
        /// the call the bool sits on the stack; the emitted code pushes the Inventory (argument 0)
        /// and the same local, and CanRestack replaces the bool. MatchLdloc records which local
        /// holds the def.
        /// </summary>
        static void RestackIL(ILContext il)
        {
            var c = new ILCursor(il); int local = -1, filters = 0;
            while (c.TryGotoNext(MoveType.After,
                i => i.MatchLdloc(out local),
                i => i.OpCode == OpCodes.Ldc_I4 || i.OpCode == OpCodes.Ldc_I4_S,
                i => i.MatchCallOrCallvirt<ItemDef>(nameof(ItemDef.DoesNotContainTag))))
            {
                c.Emit(OpCodes.Ldarg_0);
                c.Emit(OpCodes.Ldloc, il.Body.Variables[local]);
                c.EmitDelegate<Func<bool, Inventory, ItemDef, bool>>(CanRestack);
                filters++;
            }
            if (filters == 0) throw new InvalidOperationException("Could not locate Shrine of Order item eligibility checks.");
        }

        /// <summary>
        /// Divides the returned interval by the Heresy item's effective stack count: 12 with 3
        /// items becomes 4. Max(1, …) keeps a zero count from dividing by zero.
        /// </summary>
        static void RemoveStackCooldown(GenericSkill slot, ItemIndex item, ref float interval)
        {
            // Maps the primary item to slot 0 and the secondary to 1; anything else maps to 3.
            // When HeresyItems.OwnsSkill returns true for that slot, the interval is left
            // unchanged.
            if (HeresyItems.OwnsSkill(item == RoR2Content.Items.LunarPrimaryReplacement.itemIndex ? 0 : item == RoR2Content.Items.LunarSecondaryReplacement.itemIndex ? 1 : 3)) return;
            if (slot && NoPenalties(slot.characterBody) && slot.characterBody.inventory) interval /= Mathf.Max(1, slot.characterBody.inventory.GetItemCountEffective(item));
        }
        static void PrimaryRecharge(GenericSkill skillSlot, ref float __result) => RemoveStackCooldown(skillSlot, RoR2Content.Items.LunarPrimaryReplacement.itemIndex, ref __result);
        static void SecondaryRecharge(GenericSkill skillSlot, ref float __result) => RemoveStackCooldown(skillSlot, RoR2Content.Items.LunarSecondaryReplacement.itemIndex, ref __result);
        static void SpecialRecharge(GenericSkill skillSlot, ref float __result) => RemoveStackCooldown(skillSlot, RoR2Content.Items.LunarSpecialReplacement.itemIndex, ref __result);
        /// <summary>
        /// Set once the utility key has been released after the cast began.
        /// </summary>
        sealed class CancelData { internal bool Released; }
        /// <summary>
        /// Reset on every entry, so each cast must see its own release before it can be cancelled.
        /// </summary>
        static void StartShadowfade(GhostUtilitySkillState __instance)
        {
            if (__instance.outer && NoPenalties(__instance.outer.GetComponent<CharacterBody>())) cancelStates.GetOrCreateValue(__instance).Released = false;
        }
        static void UpdateShadowfade(GhostUtilitySkillState __instance)
        {
            // Only the authority reads input and changes state; other clients follow the resulting
            // state change.
            if (!__instance.outer || !__instance.isAuthority || !NoPenalties(__instance.outer.GetComponent<CharacterBody>())) return;
            var input = __instance.outer.GetComponent<InputBankTest>();
            if (!input) return;
            var data = cancelStates.GetOrCreateValue(__instance);
            // The key that started Shadowfade is still held on its first frames. Requiring a
            // release followed by a fresh press keeps that same press from cancelling the cast at
            // once.
            if (!input.skill3.down) data.Released = true;
            else if (data.Released && input.skill3.justPressed) __instance.outer.SetNextStateToMain();
        }

        static void AddPassive()
        {
            // Changes the prefab's own passive slot, so every body spawned from it shows the
            // Nevermore passive.
            var locator = prefab.GetComponent<SkillLocator>();
            if (!locator) return;
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "MELREVEX_HERETIC_PASSIVE_NAME";
            locator.passiveSkill.skillDescriptionToken = "MELREVEX_HERETIC_PASSIVE_DESCRIPTION";
            // The icon falls back to the Heresy primary item's icon. If only an addressable
            // reference exists, it is loaded asynchronously, and the handle is released when the
            // result goes unused.
            if (!locator.passiveSkill.icon)
            {
                var primary = RoR2Content.Items.LunarPrimaryReplacement;
                locator.passiveSkill.icon = primary.GetIcon();
                var iconReference = primary.GetIconReference();
                if (!locator.passiveSkill.icon && iconReference != null && iconReference.RuntimeKeyIsValid())
                {
                    Addressables.LoadAssetAsync<Sprite>(iconReference.RuntimeKey).Completed += operation =>
                    {
                        if (locator && !locator.passiveSkill.icon && operation.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                            locator.passiveSkill.icon = operation.Result;
                        else Addressables.Release(operation);
                    };
                }
            }
            // Passed as delegates, so the passive text is rebuilt from the current settings each
            // time it is looked up.
            SurvivorSettings.SetText(locator.passiveSkill.skillNameToken, () => "Nevermore");
            SurvivorSettings.SetText(locator.passiveSkill.skillDescriptionToken, PassiveDescription);
            if (moffeinInstalled)
            {
                SurvivorSettings.SetText("HERETIC_DEFAULT_SKILL_NAME", () => "Nevermore");
                // Both passive tokens are also registered for the language hook, so the plugin's
                // token and this class's token resolve to the same text.
                compatibilityDescriptions["MOFFEINHERETIC_PASSIVE_DESCRIPTION"] = PassiveDescription;
                compatibilityDescriptions["MELREVEX_HERETIC_PASSIVE_DESCRIPTION"] = PassiveDescription;
                SurvivorSettings.SetText("MOFFEINHERETIC_PASSIVE_DESCRIPTION", PassiveDescription);
            }
        }

        static string CompatibilityLanguage(On.RoR2.Language.orig_GetLocalizedStringByToken orig, RoR2.Language self, string token)
        {
            // Tokens registered in compatibilityDescriptions are answered from their factory;
            // every other token, including null, goes to the original lookup.
            return token != null && compatibilityDescriptions.TryGetValue(token, out var localized) ? localized() : orig(self, token);
        }

        static void FixMoffeinRuinDescription()
        {
            // Skipped when HeresyItems.OwnsSkill returns true for slot 3.
            if (HeresyItems.OwnsSkill(3)) return;
            var skill = Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/LunarSkillReplacements/LunarDetonatorSpecialReplacement.asset")
                .WaitForCompletion();
            if (!skill) throw new InvalidOperationException("Ruin skill definition was not found.");
            var original = skill.skillDescriptionToken;
            // Language lookups return the token itself when no text exists, which is why each
            // result is compared against its own token before use.
            var text = RoR2.Language.GetString(original);
            if (string.IsNullOrEmpty(text) || text == original) text = RoR2.Language.GetString("MOFFEINHERETIC_SKILL_LUNAR_SPECIAL_REPLACEMENT_DESCRIPTION");
            if (string.IsNullOrEmpty(text) || text == "MOFFEINHERETIC_SKILL_LUNAR_SPECIAL_REPLACEMENT_DESCRIPTION") return;
            var corrected = ColourRuinDescription(text);
            // The corrected text is registered under the skill's old token, the plugin's token and
            // a private token, both for the language hook and through SetText.
            foreach (var token in new[] { original, "MOFFEINHERETIC_SKILL_LUNAR_SPECIAL_REPLACEMENT_DESCRIPTION", "MELREVEX_MOFFEIN_RUIN_DESCRIPTION" })
            {
                if (string.IsNullOrEmpty(token)) continue;
                compatibilityDescriptions[token] = () => corrected;
                SurvivorSettings.SetText(token, () => corrected);
            }
            // Pointing the skill at the private token makes the corrected text show through that
            // token.
            skill.skillDescriptionToken = "MELREVEX_MOFFEIN_RUIN_DESCRIPTION";
        }

        /// <summary>
        /// First turns cIsDamage style spans into a fixed colour tag. If any colour tag is present
        /// afterwards, it stops there. Otherwise it colours Ruin keywords and percentages directly,
        /// so "deals 300% damage" gets "300% damage" wrapped.
        /// </summary>
        static string ColourRuinDescription(string text)
        {
            text = Regex.Replace(text, @"<style=cIsDamage>(.*?)</style>", match =>
                "<color=#E5C962>" + match.Groups[1].Value + "</color>", RegexOptions.Singleline);
            if (text.IndexOf("<color=", StringComparison.Ordinal) >= 0) return text;
            return Regex.Replace(text, @"detonates all Ruin stacks|Ruin|[0-9]+(?:[.,][0-9]+)?% damage", match =>
                "<color=#E5C962>" + match.Value + "</color>");
        }

        static void AddOverview()
        {
            var survivor = Addressables.LoadAssetAsync<SurvivorDef>("RoR2/Base/Heretic/Heretic.asset").WaitForCompletion();
            // A null survivor asset only skips the description override; it does not abort Load.
            if (survivor) SurvivorSettings.SetText(survivor.descriptionToken, Overview);
        }

        /// <summary>
        /// The conditional tips read the prefab when the text is built, and Apply writes the
        /// configured stats to the prefab, so they follow the current jump count and regeneration.
        /// </summary>
        static string Overview()
        {
            var text = "The Heretic is a mobile survivor who combines ranged attacks, crowd control, and devastating bursts of damage.";
            text += "\n\n<style=cSub>";
            text += "< ! > Use Hungering Gaze to pressure enemies from a distance, then detonate accumulated Ruin for a powerful finish.";
            text += "\n\n< ! > Slicing Maelstrom can hold groups in place, making them easier to strike with your other skills.";
            text += "\n\n< ! > Shadowfade lets you recover health and reposition safely. Save it for moments when you need breathing room.";
            if (prefab && prefab.baseJumpCount > 1) text += "\n\n< ! > Your extra jumps help you reach high ground and stay clear of danger.";
            if (prefab && prefab.baseRegen < 0) text += "\n\n< ! > Your health drains over time. Keep moving and use Shadowfade to sustain yourself.";
            return text + "</style>";
        }

        static string PassiveDescription()
        {
            var effects = PassiveEffects();
            if (!CompatibilityActive) return effects;
            var moffein = originalMoffeinPassive;
            // Falls back to a fixed sentence when the captured plugin text was empty or came back
            // as the bare token.
            if (string.IsNullOrEmpty(moffein) || moffein == "MOFFEINHERETIC_PASSIVE_DESCRIPTION")
                moffein = "The Heretic <style=cIsUtility>moves faster</style> and can <style=cIsUtility>flap her wings twice</style> for extra height while airborne.";
            return moffein + " " + effects;
        }

        static string PassiveEffects()
        {
            var effects = new System.Collections.Generic.List<string>();
            if (ConfigManager.Get(protectItems)) effects.Add("<style=cIsUtility>Heresy items</style> cannot be removed.");
            if (ConfigManager.Get(removePenalties)) effects.Add("Extra <style=cIsUtility>Heresy items</style> do not increase skill cooldowns. <style=cIsUtility>Shadowfade</style> can be cancelled by reactivating it.");
            // Lists only the effects whose settings are on; with both off, it returns a single
            // neutral sentence.
            return effects.Count == 0 ? "Wield the <style=cIsUtility>Heresy items</style>." : string.Join(" ", effects);
        }
    }
}
