/*
 * Reworks Egocentrism (LunarSunBehavior) from configuration: how often it converts items, which
 * held items it may convert and in what order, and the orb spawn time and damage. Init binds the
 * settings and installs two IL hooks. PatchTimer redirects the conversion interval, the timer's
 * delta time and the orb spawn and damage constants through GetInterval, ConsumptionDeltaTime,
 * GetOrbIntervalNumerator and GetOrbDamageCoefficient. PatchSelection swaps the conversion filter
 * for one built by BuildFilter, which ranks held items through Category, IsAllowed and Rank
 * against the parsed priority order. Every replacement returns the game's own value whenever the
 * Enabled setting is off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using static RoR2.Inventory;
using RoR2.Items;
using Object = UnityEngine.Object;

namespace Tweaks.Items.Lunar
{
    /// <summary>
    /// Holds all state in static fields, so Init must run once before any hooked method executes.
    /// </summary>
    internal static class Egocentrism
    {
        private const string Section = "Items - 05 Lunar - Egocentrism";
        /// <summary>
        /// Every name here must also appear in ValidEntries, because RefreshOrder falls back to
        /// this list when the configured one fails validation.
        /// </summary>
        private const string DefaultOrder = "White Scrap, Green Scrap, Yellow Scrap, Red Scrap, Lunar Items, Other Items";
        /// <summary>
        /// Split on commas into the case-insensitive Valid set, which RefreshOrder checks each
        /// configured priority entry against.
        /// </summary>
        private const string ValidEntries = "Scrap, White Scrap, Green Scrap, Yellow Scrap, Red Scrap, Normal Items, Common Items, Uncommon Items, Legendary Items, Boss Items, Void Items, Void Common Items, Void Uncommon Items, Void Legendary Items, Void Boss Items, Lunar Items, Other Items";

        private static BepInEx.Configuration.ConfigEntry<bool> enabled;
        private static BepInEx.Configuration.ConfigEntry<float> interval;
        private static BepInEx.Configuration.ConfigEntry<float> perStack;
        private static BepInEx.Configuration.ConfigEntry<float> minimum;
        private static BepInEx.Configuration.ConfigEntry<string> priority;
        private static BepInEx.Configuration.ConfigEntry<float> orbBaseDamage;
        private static BepInEx.Configuration.ConfigEntry<float> orbDamagePerStack;
        private static BepInEx.Configuration.ConfigEntry<float> orbSpawnTime;
        private static BepInEx.Configuration.ConfigEntry<float> orbSpawnRatePerStack;
        private static BepInEx.Configuration.ConfigEntry<bool> pauseConsumption;
        /// <summary>
        /// Always replaced with a new array and never changed in place, so a filter that captured
        /// the old array keeps ranking consistently.
        /// </summary>
        private static string[] order;
        private static ILHook timerHook;
        private static ILHook selectionHook;
        private const string PickupToken = "ITEM_LUNARSUN_PICKUP";
        private const string DescriptionToken = "ITEM_LUNARSUN_DESC";

        internal static void Init()
        {
            enabled = Config.ConfigManager.Bind(Section, "Enabled", true, "Enable custom Egocentrism consumption priority, permissions, and timing.");
            interval = Config.ConfigManager.Bind(Section, "Consumption Interval", 120f, new BepInEx.Configuration.ConfigDescription("Seconds between consumptions for one Egocentrism.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 100000f)));
            perStack = Config.ConfigManager.Bind(Section, "Interval Change Per Stack", -2f, "Seconds added for each additional Egocentrism. Negative is faster.");
            minimum = Config.ConfigManager.Bind(Section, "Minimum Consumption Interval", 10f, new BepInEx.Configuration.ConfigDescription("Minimum seconds between consumptions, regardless of stacks.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 100000f)));
            orbBaseDamage = Config.ConfigManager.Bind(Section, "Orb Base Damage (%)", 360f, "Orb damage as a percentage of character damage, with one Egocentrism. Vanilla: 360.");
            orbDamagePerStack = Config.ConfigManager.Bind(Section, "Orb Damage Per Stack (%)", 0f, "Additional percentage points of orb damage per Egocentrism after the first. Vanilla: 0.");
            orbSpawnTime = Config.ConfigManager.Bind(Section, "Orb Spawn Time", 3f, new BepInEx.Configuration.ConfigDescription("Seconds between spawning orbiting bombs at one stack. Vanilla: 3.", new BepInEx.Configuration.AcceptableValueRange<float>(.01f, 100000f)));
            orbSpawnRatePerStack = Config.ConfigManager.Bind(Section, "Orb Spawn Time Scaling Per Stack (%)", 100f, new BepInEx.Configuration.ConfigDescription("Percent increase in orb spawn Rate per extra stack. 100% gives vanilla 3 / stack count; 0% keeps a fixed interval. Formula: spawn time / (1 + extra stacks * percent / 100).", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100000f)));
            pauseConsumption = Config.ConfigManager.Bind(Section, "Pause Consumption When Run Timer Paused", true, "Stop advancing the item-consumption timer when the run stopwatch is paused (such as in the Bazaar).");
            priority = Config.ConfigManager.Bind(Section, "Consumption Priority", DefaultOrder, $"Comma-separated categories, highest priority first. Valid entries (case-insensitive): {ValidEntries}. Unlisted categories are considered only by Other Items. Invalid or duplicate entry reverts the list to default.");

            // Only these thirteen categories get an "Allow" entry; an item whose category has no
            // entry, or has none at all, is never consumed.
            AddPermission("White Scrap", true);
            AddPermission("Green Scrap", true);
            AddPermission("Yellow Scrap", true);
            AddPermission("Red Scrap", true);
            AddPermission("Common Items", true);
            AddPermission("Uncommon Items", true);
            AddPermission("Legendary Items", true);
            AddPermission("Boss Items", true);
            AddPermission("Lunar Items", true);
            // Void tiers start disallowed, so by default they are skipped even when they outrank
            // other categories in the priority list.
            AddPermission("Void Common Items", false);
            AddPermission("Void Uncommon Items", false);
            AddPermission("Void Legendary Items", false);
            AddPermission("Void Boss Items", false);

            // Parses the order before the description and hooks run, so BuildFilter never sees a
            // null order.
            RefreshOrder();
            priority.SettingChanged += (_, _) => { RefreshOrder(); UpdateDescription(); };
            enabled.SettingChanged += (_, _) => UpdateDescription();
            interval.SettingChanged += (_, _) => UpdateDescription();
            perStack.SettingChanged += (_, _) => UpdateDescription();
            minimum.SettingChanged += (_, _) => UpdateDescription();
            orbBaseDamage.SettingChanged += (_, _) => UpdateDescription();
            orbDamagePerStack.SettingChanged += (_, _) => UpdateDescription();
            orbSpawnTime.SettingChanged += (_, _) => UpdateDescription();
            orbSpawnRatePerStack.SettingChanged += (_, _) => UpdateDescription();
            UpdateDescription();
            // Reparses the order and rebuilds the text when the effective settings change as a
            // whole, not only when a single entry fires SettingChanged.
            Config.ConfigManager.EffectiveSettingsChanged += () => { RefreshOrder(); UpdateDescription(); };
            MethodInfo timer = typeof(LunarSunBehavior).GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo gather = typeof(LunarSunBehavior).GetMethod("TransformItem", BindingFlags.Instance | BindingFlags.NonPublic);
            // Fails before any hook is created, so a missing target never leaves half the patches
            // in place.
            if (timer == null || gather == null) throw new MissingMethodException("LunarSunBehavior.FixedUpdate or TransformItem not found.");
            try
            {
                // If the second hook throws, the catch disposes whichever hook already exists and
                // rethrows, so neither patch stays active on its own.
                selectionHook = new ILHook(gather, PatchSelection);
                timerHook = new ILHook(timer, PatchTimer);
            }
            catch
            {
                timerHook?.Dispose();
                timerHook = null;
                selectionHook?.Dispose();
                selectionHook = null;
                throw;
            }
            // The item index is read lazily through a lambda and yields ItemIndex.None while the
            // Egocentrism item def is not loaded yet.
            ModCompatibility.LookingGlassStatRegistry.Register(() => DLC1Content.Items.LunarSun != null ? DLC1Content.Items.LunarSun.itemIndex : RoR2.ItemIndex.None, "Orb Cooldown:", FormatLookingGlass);
            UnityEngine.Debug.Log("[sybeVia] Egocentrism: selection and timer hooks installed.");
        }

        /// <summary>
        /// Mirrors the formulas used by the hooks for the stats overlay. Example with 2 stacks and
        /// the defaults: the interval is max(10, 120 - 2) = 118, the rate multiplier is 1 + 1 ×
        /// 100/100 = 2, the cooldown is 3 / 2 = 1.5, and the damage is 360%.
        /// </summary>
        private static string FormatLookingGlass(int stacks, string text)
        {
            if (!Config.ConfigManager.Get(enabled)) return text;
            float effectiveInterval = UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Max(Config.ConfigManager.Get(minimum), Config.ConfigManager.Get(interval) + (stacks - 1) * Config.ConfigManager.Get(perStack)));
            // Clamped to 0.0001 so a rate multiplier of zero or below can never cause a division
            // by zero or a negative cooldown.
            float rateMultiplier = UnityEngine.Mathf.Max(1E-4f, 1f + (stacks - 1) * Config.ConfigManager.Get(orbSpawnRatePerStack) / 100f);
            float cooldown = Config.ConfigManager.Get(orbSpawnTime) / rateMultiplier;
            float damagePercent = Config.ConfigManager.Get(orbBaseDamage) + (stacks - 1) * Config.ConfigManager.Get(orbDamagePerStack);
            text = ModCompatibility.LookingGlassStatRegistry.ReplaceValue(text, "Orb Cooldown:", cooldown, "#80D8FF");
            text = ModCompatibility.LookingGlassStatRegistry.AddValue(text, "Orb Damage", damagePercent, "%", "#E5C962");
            return ModCompatibility.LookingGlassStatRegistry.AddValue(text, "Item Conversion", effectiveInterval, " seconds", "#80D8FF");
        }

        /// <summary>
        /// Prints at most two decimals with a dot separator in every locale, so 2.5 becomes "2.5"
        /// and 3 becomes "3".
        /// </summary>
        private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// The three-part format adds a plus sign to positive values and prints zero without a
        /// sign, so -2 gives "-2", 1.5 gives "+1.5" and 0 gives "0".
        /// </summary>
        private static string Signed(float value) => value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Rewrites the pickup and description tokens through LanguageAPI every time a relevant
        /// setting changes, so the text follows the live configuration.
        /// </summary>
        private static void UpdateDescription()
        {
            const string vanilla = "Every <style=cIsUtility>3</style> <style=cStack>(-50% per stack)</style> seconds, gain an <style=cIsDamage>orbiting bomb</style> that detonates on impact for <style=cIsDamage>360%</style> damage, up to a maximum of <style=cIsUtility>3 bombs</style> <style=cStack>(+1 per stack)</style>. ";
            // When disabled, the fixed game values (3 seconds, 360%, 60 seconds) are written back,
            // because earlier calls may have replaced the tokens.
            if (!Config.ConfigManager.Get(enabled))
            {
                LanguageAPI.Add(PickupToken, "Gain multiple orbiting bombs. <style=cIsUtility>Every minute, assimilate another item into Egocentrism.</style>");
                LanguageAPI.Add(DescriptionToken, vanilla + "Every <style=cIsUtility>60</style> seconds, a random item is <style=cIsUtility>converted</style> into this item.");
            }
            else
            {
                // The exact default of 100% keeps a fixed phrase; any other rate is formatted into
                // the text.
                string spawnRateDescription = UnityEngine.Mathf.Approximately(Config.ConfigManager.Get(orbSpawnRatePerStack), 100f)
                    ? "(+100% spawn rate per stack)"
                    : $"(+{Format(Config.ConfigManager.Get(orbSpawnRatePerStack))}% spawn rate per stack)";
                string damageDescription = UnityEngine.Mathf.Approximately(Config.ConfigManager.Get(orbDamagePerStack), 0f)
                    ? ""
                    : $" <style=cStack>({Signed(Config.ConfigManager.Get(orbDamagePerStack))}% per stack)</style>";
                string orbDescription = $"Every <style=cIsUtility>{Format(Config.ConfigManager.Get(orbSpawnTime))}</style>  seconds <style=cStack>{spawnRateDescription}</style>, gain an <style=cIsDamage>orbiting bomb</style> that detonates on impact for <style=cIsDamage>{Format(Config.ConfigManager.Get(orbBaseDamage))}%</style> damage{damageDescription}, up to a maximum of <style=cIsUtility>3 bombs</style> <style=cStack>(+1 per stack)</style>. ";
                LanguageAPI.Add(PickupToken, "Gain multiple orbiting bombs. <style=cIsUtility>Periodically assimilate another item into Egocentrism.</style>");
                // The minimum is shown clamped to 1, as GetInterval clamps it, and "second" is
                // singular only when the per-stack change is ±1.
                LanguageAPI.Add(DescriptionToken, orbDescription + $"Every <style=cIsUtility>{Format(Config.ConfigManager.Get(interval))}</style> seconds <style=cStack>({Signed(Config.ConfigManager.Get(perStack))} {(UnityEngine.Mathf.Approximately(UnityEngine.Mathf.Abs(Config.ConfigManager.Get(perStack)), 1f) ? "second" : "seconds")} per stack, minimum {Format(UnityEngine.Mathf.Max(1f, Config.ConfigManager.Get(minimum)))})</style>, <style=cIsUtility>A random eligible item is converted into this item.</style>");
            }
        }

        /// <summary>
        /// Stores the entry under its category name, which Category must return exactly for
        /// IsAllowed to find it (the lookup itself ignores case).
        /// </summary>
        private static void AddPermission(string name, bool defaultValue)
        {
            BepInEx.Configuration.ConfigEntry<bool> entry = Config.ConfigManager.Bind(Section, $"Allow {name}", defaultValue, $"Allow Egocentrism to consume {name.ToLowerInvariant()}.");
            permissions[name] = entry;
            entry.SettingChanged += (_, _) => UpdateDescription();
        }

        /// <summary>
        /// An empty setting splits into one empty entry, which fails the Valid check and so selects
        /// the default order.
        /// </summary>
        private static void RefreshOrder()
        {
            string[] next = Config.ConfigManager.Get(priority).Split(',').Select(s => s.Trim()).ToArray();
            // Duplicates are detected case-insensitively, so "scrap, Scrap" counts as a duplicate
            // and also reverts the list to the default.
            if (next.Length == 0 || next.Any(s => !Valid.Contains(s)) || next.Distinct(StringComparer.OrdinalIgnoreCase).Count() != next.Length)
            {
                order = DefaultOrder.Split(',').Select(s => s.Trim()).ToArray();
                UnityEngine.Debug.LogWarning("[sybeVia] Invalid or duplicate Egocentrism Consumption Priority; using default order: " + DefaultOrder);
            }
            else
            {
                order = next;
            }
        }

        /// <summary>
        /// Each step finds a load in the hooked method and leaves a delegate that takes the loaded
        /// value and returns a replacement, so the rest of the IL runs unchanged.
        /// </summary>
        private static void PatchTimer(ILContext il)
        {
            ILCursor cursor = new(il);
            if (!cursor.TryGotoNext(x => x.MatchLdsfld<LunarSunBehavior>("secondsPerTransform")))
                throw new InvalidOperationException("Could not locate Egocentrism consumption timer constant.");
            // Steps past the constant load so the constant sits on the stack; Ldarg_0 then pushes
            // the behavior instance, and GetInterval takes both.
            cursor.Index++;
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, LunarSunBehavior, float>>(GetInterval);

            // Each search restarts from the top, so the patches don't depend on the order in which
            // their targets appear.
            cursor.Index = 0;
            if (!cursor.TryGotoNext(MoveType.After, x => x.MatchLdfld<LunarSunBehavior>("transformTimer"), x => x.MatchCall(typeof(UnityEngine.Time), "get_fixedDeltaTime")))
                throw new InvalidOperationException("Could not locate consumption timer deltaTime.");
            // Placed right after Time.fixedDeltaTime that follows the transformTimer load, so only
            // the conversion timer's delta changes and other uses of fixedDeltaTime stay
            // untouched.
            cursor.EmitDelegate<Func<float, float>>(ConsumptionDeltaTime);

            cursor.Index = 0;
            if (!cursor.TryGotoNext(MoveType.After, x => x.MatchLdsfld<LunarSunBehavior>("secondsPerProjectile")))
                throw new InvalidOperationException("Could not locate orb spawn interval.");
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, LunarSunBehavior, float>>(GetOrbIntervalNumerator);

            cursor.Index = 0;
            if (!cursor.TryGotoNext(MoveType.After, x => x.MatchLdsfld<LunarSunBehavior>("baseDamageCoefficient")))
                throw new InvalidOperationException("Could not locate orb damage coefficient.");
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, LunarSunBehavior, float>>(GetOrbDamageCoefficient);
        }

        /// <summary>
        /// Three reflection lookups cover a pause flag exposed as a property, a field or a method;
        /// ConsumptionDeltaTime tries them in that order.
        /// </summary>
        private static readonly PropertyInfo stopwatchPausedProperty = typeof(Run).GetProperty("isRunStopwatchPaused", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo stopwatchPausedField = typeof(Run).GetField("isRunStopwatchPaused", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly MethodInfo stopwatchPausedMethod = typeof(Run).GetMethod("IsRunStopwatchPaused", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);

        /// <summary>
        /// Returns zero while the run stopwatch is paused, which freezes the conversion timer
        /// without touching the orb timers.
        /// </summary>
        private static float ConsumptionDeltaTime(float originalDelta)
        {
            if (!Config.ConfigManager.Get(enabled) || !Config.ConfigManager.Get(pauseConsumption) || !Run.instance) return originalDelta;
            try
            {
                object target = Run.instance;
                // If none of the three members exists, the run counts as not paused and time
                // passes normally.
                bool paused = stopwatchPausedProperty != null ? (bool)stopwatchPausedProperty.GetValue(target, null)
                    : stopwatchPausedField != null ? (bool)stopwatchPausedField.GetValue(target)
                    : stopwatchPausedMethod != null ? (bool)stopwatchPausedMethod.Invoke(target, null)
                    : false;
                return paused ? 0f : originalDelta;
            }
            catch (Exception e)
            {
                // A failed read or cast is logged and the normal delta is used, so the timer keeps
                // advancing instead of breaking the fixed update.
                UnityEngine.Debug.LogWarning("[sybeVia] Could not read run stopwatch pause state: " + e.Message);
                return originalDelta;
            }
        }

        /// <summary>
        /// Returns spawn time × stacks / rate multiplier. Example with 3 stacks, a 3-second spawn
        /// time and 100%: the multiplier is 3 and the result is 3 × 3 / 3 = 3. At 0% the multiplier
        /// stays 1 and the result is 9.
        /// </summary>
        private static float GetOrbIntervalNumerator(float vanillaSeconds, LunarSunBehavior behavior)
        {
            if (!Config.ConfigManager.Get(enabled)) return vanillaSeconds;
            // A stack count of zero is treated as one, so the extra-stack terms never go negative.
            int stacks = Math.Max(1, behavior.stack);
            float rateMultiplier = 1f + (stacks - 1) * Config.ConfigManager.Get(orbSpawnRatePerStack) / 100f;
            return Config.ConfigManager.Get(orbSpawnTime) * stacks / UnityEngine.Mathf.Max(1E-4f, rateMultiplier);
        }

        /// <summary>
        /// Converts the configured percentage to a coefficient. Example with 360% base, +20% per
        /// stack and 3 stacks: (360 + 40) / 100 = 4.
        /// </summary>
        private static float GetOrbDamageCoefficient(float vanillaCoefficient, LunarSunBehavior behavior)
        {
            if (!Config.ConfigManager.Get(enabled)) return vanillaCoefficient;
            int stacks = Math.Max(1, behavior.stack);
            return (Config.ConfigManager.Get(orbBaseDamage) + (stacks - 1) * Config.ConfigManager.Get(orbDamagePerStack)) / 100f;
        }

        /// <summary>
        /// Example with the defaults (120, -2, minimum 10): 3 stacks give 116 seconds, and 60
        /// stacks give 120 - 118 = 2, which is raised to the minimum of 10.
        /// </summary>
        private static float GetInterval(float vanillaInterval, LunarSunBehavior behavior)
        {
            if (!Config.ConfigManager.Get(enabled)) return vanillaInterval;
            int stacks = Math.Max(1, behavior.stack);
            float computed = Config.ConfigManager.Get(interval) + (stacks - 1) * Config.ConfigManager.Get(perStack);
            // One stack with an infinite per-stack value gives 0 × infinity = NaN, so the base
            // interval is used instead.
            if (float.IsNaN(computed)) computed = Config.ConfigManager.Get(interval);
            // The floor of 1 second applies even when the configured minimum is lower.
            return UnityEngine.Mathf.Max(1f, Config.ConfigManager.Get(minimum), computed);
        }

        /// <summary>
        /// TransformItem runs this filter each time, so the ranking reflects the inventory at the
        /// moment of conversion.
        /// </summary>
        private static void PatchSelection(ILContext il)
        {
            ILCursor cursor = new(il);
            if (!cursor.TryGotoNext(x => x.MatchLdsfld<LunarSunBehavior>("transformationFilter")))
                throw new InvalidOperationException("Could not locate Egocentrism item selection filter.");
            // Like the timer patch, this consumes the loaded game filter and the behavior instance
            // and leaves the replacement filter on the stack.
            cursor.Index++;
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<TryTransformRandomItemArgs.FilterDelegate, LunarSunBehavior, TryTransformRandomItemArgs.FilterDelegate>>(BuildFilter);
        }

        /// <summary>
        /// Finds the best, meaning lowest, rank among all allowed items held permanently, then
        /// returns a filter that accepts only items of that rank. Example with the default order
        /// and a Green Scrap plus an uncommon item: the ranks are 1 and 5, so only green scrap can
        /// be converted.
        /// </summary>
        private static TryTransformRandomItemArgs.FilterDelegate BuildFilter(TryTransformRandomItemArgs.FilterDelegate vanillaFilter, LunarSunBehavior behavior)
        {
            if (!Config.ConfigManager.Get(enabled)) return vanillaFilter;
            CharacterBody body = behavior.GetComponent<CharacterBody>();
            // Falls back to the parent object's body when the behavior's own object has none.
            if (!body) body = behavior.GetComponentInParent<CharacterBody>();
            Inventory inventory = body ? body.inventory : null;
            if (inventory == null) return vanillaFilter;

            // Captured locally so a concurrent RefreshOrder can't make the scan and the filter use
            // different orders.
            string[] activeOrder = order;
            int selectedRank = int.MaxValue;
            for (ItemIndex itemIndex = (ItemIndex)0; (int)itemIndex < ItemCatalog.itemCount; itemIndex++)
            {
                if (inventory.GetItemCountPermanent(itemIndex) <= 0) continue;
                ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
                if (!IsAllowed(itemDef)) continue;
                int rank = Rank(itemDef, activeOrder);
                if (rank < selectedRank) selectedRank = rank;
            }

            // With no allowed item held, selectedRank stays int.MaxValue and the filter rejects
            // every item. Accepted items map to Egocentrism's index and rejected ones map to
            // ItemIndex.None.
            return args =>
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(args.itemIndex);
                return selectedRank != int.MaxValue && IsAllowed(itemDef) && Rank(itemDef, activeOrder) == selectedRank
                    ? DLC1Content.Items.LunarSun.itemIndex
                    : ItemIndex.None;
            };
        }

        /// <summary>
        /// Excludes null or non-removable defs and Egocentrism itself, which prevents it from
        /// consuming its own stacks.
        /// </summary>
        private static bool IsAllowed(ItemDef def)
        {
            if (def == null || !def.canRemove || def.itemIndex == DLC1Content.Items.LunarSun.itemIndex) return false;
            string category = Category(def);
            return category != null && permissions.TryGetValue(category, out BepInEx.Configuration.ConfigEntry<bool> entry)
                && Config.ConfigManager.Get(entry);
        }

        /// <summary>
        /// Returns the index of the first order entry that matches the category. "Other Items"
        /// matches everything, so categories listed after it are never reached, and an item without
        /// a category ranks int.MaxValue.
        /// </summary>
        private static int Rank(ItemDef def, string[] activeOrder)
        {
            string category = Category(def);
            if (category == null) return int.MaxValue;
            for (int i = 0; i < activeOrder.Length; i++)
            {
                string entry = activeOrder[i];
                // Group entries expand here: "Scrap" matches any category ending in " Scrap",
                // "Normal Items" the four normal tiers, and "Void Items" any category starting
                // with "Void ".
                if (entry.Equals("Other Items", StringComparison.OrdinalIgnoreCase) || entry.Equals(category, StringComparison.OrdinalIgnoreCase)
                    || (entry.Equals("Scrap", StringComparison.OrdinalIgnoreCase) && category.EndsWith(" Scrap", StringComparison.OrdinalIgnoreCase))
                    || (entry.Equals("Normal Items", StringComparison.OrdinalIgnoreCase) && IsNormal(category))
                    || (entry.Equals("Void Items", StringComparison.OrdinalIgnoreCase) && category.StartsWith("Void ", StringComparison.OrdinalIgnoreCase)))
                    return i;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Compared case-sensitively, which works because Category returns exactly these strings.
        /// </summary>
        private static bool IsNormal(string category)
        {
            return category == "Common Items" || category == "Uncommon Items" || category == "Legendary Items" || category == "Boss Items";
        }

        /// <summary>
        /// Item names are checked before the tier, so scrap, which also carries a tier, is grouped
        /// as scrap rather than under its tier.
        /// </summary>
        private static string Category(ItemDef def)
        {
            string name = def.name ?? "";
            if (name == "ScrapWhite") return "White Scrap";
            // RegeneratingScrap is grouped with green scrap, so the Green Scrap permission and
            // priority govern it as well.
            if (name == "ScrapGreen" || name == "RegeneratingScrap") return "Green Scrap";
            if (name == "ScrapYellow") return "Yellow Scrap";
            if (name == "ScrapRed") return "Red Scrap";
            // Any tier not listed, such as untiered items, yields null, which makes the item both
            // disallowed and unranked.
            switch (def.tier)
            {
                case ItemTier.Tier1: return "Common Items";
                case ItemTier.Tier2: return "Uncommon Items";
                case ItemTier.Tier3: return "Legendary Items";
                case ItemTier.Boss: return "Boss Items";
                case ItemTier.Lunar: return "Lunar Items";
                case ItemTier.VoidTier1: return "Void Common Items";
                case ItemTier.VoidTier2: return "Void Uncommon Items";
                case ItemTier.VoidTier3: return "Void Legendary Items";
                case ItemTier.VoidBoss: return "Void Boss Items";
                default: return null;
            }
        }

        /// <summary>
        /// Matches case-insensitively, so "white scrap" in the configuration is accepted as a valid
        /// entry.
        /// </summary>
        private static readonly HashSet<string> Valid = new HashSet<string>(ValidEntries.Split(',').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys ignore case, matching the comparer used by the Valid set; AddPermission fills it
        /// during Init.
        /// </summary>
        private static readonly Dictionary<string, BepInEx.Configuration.ConfigEntry<bool>> permissions = new Dictionary<string, BepInEx.Configuration.ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);
    }
}
