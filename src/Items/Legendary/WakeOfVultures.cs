/*
 * Reworks Wake of Vultures (RoR2 HeadHunter) with configurable elite damage, kill-trigger chance
 * and power duration, and adds configurable crafting recipes that turn Wake plus one alternative
 * ingredient into an elite aspect. Init binds every config entry first. Only when the startup
 * toggle is on does it hook damage and patch localization, death handling, recipe filtering,
 * recipe validation and cooking through Harmony. Recipes are rebuilt into CraftableCatalog on
 * load, on settings changes and at each run start. Rebuild first removes every entry and asset it
 * made before, tracked in owned, recipeSettings and assets. Validation and cooking then use the
 * per-recipe settings to charge the extra configured copies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using SelriNia = global::RaldaLio;

namespace Tweaks.Items.Legendary;

internal static class WakeOfVultures
{
    /// <summary>
    /// MigrateConfigSection moves orphaned values from the "Items - Legendary - Wake of Vultures"
    /// section and its subsections under this name.
    /// </summary>
    private const string Section = "Items - 03 Legendary - Wake of Vultures";
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<bool> crafting;
    private static ConfigEntry<float> duration;
    private static ConfigEntry<float> durationStack;
    private static ConfigEntry<float> chance;
    private static ConfigEntry<float> chanceStack;
    private static ConfigEntry<float> eliteDamage;
    private static ConfigEntry<float> eliteDamageStack;
    /// <summary>
    /// Re-evaluated on every access: true when the chainloader lists a plugin under this GUID. It
    /// decides whether this class transpiles death handling itself or leaves duration to
    /// WakeZetCompatibility.
    /// </summary>
    private static bool Zet => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.TPDespair.ZetAspects");

    internal static void Init()
    {
        // Runs before any Bind so that orphaned values moved to the new section are found when
        // those entries are bound for the first time.
        MigrateConfigSection();
        enabled = Config.ConfigManager.BindStartupBool(Section, "Enabled", true, "Enable configurable Wake of Vultures and aspect recipes. Restart to apply.");
        crafting = Config.ConfigManager.BindBool(Section, "Aspect Crafting", true, "Add Wake of Vultures aspect recipes at the Wandering Chef. Requires the Chef's expansion. Recipe ingredients and quantities are configurable below.");
        duration = Number("Elite Power Duration", 10, "First-stack elite power duration in seconds. Vanilla: 8. Applies to ZetAspects Wake durations when its duration hook is available.");
        durationStack = Number("Elite Power Duration Per Additional Stack", 5, "Extra duration per additional Wake. Vanilla: 5. Also applies to compatible ZetAspects Wake duration hooks.");
        chance = Number("Elite Power Trigger Chance (%)", 100, "Chance to steal powers from a slain elite. Vanilla: 100%. Also applies to compatible ZetAspects Wake duration hooks.", 100f);
        chanceStack = Number("Elite Power Trigger Chance Per Additional Stack (%)", 0, "Additional percentage points per extra Wake. Total capped at 100%. Vanilla: 0.", 100f);
        eliteDamage = Number("Bonus Elite Damage (%)", 30, "Additional damage against elites. Vanilla: 0%.");
        eliteDamageStack = Number("Bonus Elite Damage Per Additional Stack (%)", 0, "Additional elite damage per extra Wake. Vanilla: 0%.");

        // enabled.Value is read once here to decide which hooks exist, while later runtime checks
        // go through Active.
        if (enabled.Value)
        {
            Items.Uncommon.UncommonItemSupport.Ensure();
            Items.Uncommon.UncommonItemSupport.BeforeDamage += EliteDamage;
            // Passes getters rather than current values, so the compatibility layer receives
            // delegates it can query for the current settings.
            WakeZetCompatibility.Install(() => Active, () => Config.ConfigManager.Get(duration), () => Config.ConfigManager.Get(durationStack));
        }

        // Recipe settings are bound whether or not the feature is enabled, so their config entries
        // exist either way. An empty ingredient list makes that recipe default to disabled, and
        // names starting with '@' are keys into Categories.
        Add("Aurelionite's Blessing", "EliteAurelioniteEquipment", "TitanGoldDuringTP,Pearl,ShinyPearl");
        Add("Her Biting Embrace", "EliteIceEquipment", "IceRing,Icicle");
        Add("His Reassurance", "EliteEarthEquipment", "IncreaseHealing,HealAndRevive,TPHealingNova");
        Add("His Spiteful Boon", "EliteBeadEquipment", "");
        Add("Ifrit's Distinction", "EliteFireEquipment", "FireRing,StrengthenBurn,Molotov");
        Add("N'kuhana's Rebirth", "EliteDeathEquipment", "@Hallowed");
        Add("N'kuhana's Retort", "ElitePoisonEquipment", "NovaOnHeal,@Hex");
        Add("Of One Mind", "EliteCollectiveEquipment", "DronesDropDynamite,PhysicsProjectile,RoboBallBuddy");
        Add("Shared Design", "EliteLunarEquipment", "@Lunar");
        Add("Silence Between Two Strikes", "EliteLightningEquipment", "Lightning,ShockNearby,ShockDamageAura");
        Add("Spectral Circlet", "EliteHauntedEquipment", "TeleportOnLowHealth,Phasing,PageTeamInvisibility");
        Add("Entropic Fracture", "EliteVoidEquipment", "@Void");
        // Everything below patches game code, so none of it is installed when the toggle is off.
        if (!enabled.Value) return;

        Harmony harmony = new("quameTia.sybeVia.WakeOfVultures");
        // Priority.Last makes this postfix run after other postfixes on the same method, so its
        // Wake text is the value left in __result.
        harmony.Patch(SelriNia.ReflectionTools.Method(typeof(Language), nameof(Language.GetLocalizedStringByToken), new[] { typeof(string) }), postfix: new HarmonyMethod(typeof(WakeOfVultures), nameof(WakeText)) { priority = Priority.Last });
        // Without the plugin Zet checks for, this class rolls the chance and sets the duration
        // inside OnCharacterDeath. With it, only the duration getters passed to
        // WakeZetCompatibility apply.
        if (!Zet)
        {
            harmony.Patch(SelriNia.ReflectionTools.Method(typeof(GlobalEventManager), "OnCharacterDeath"), transpiler: new HarmonyMethod(typeof(WakeOfVultures), nameof(WakeIL)));
            Survivors.SurvivorSettings.SetText("ITEM_HEADHUNTER_DESC", () => "Killing an elite has a <style=cIsUtility>" + Config.ConfigManager.Get(chance) + "%</style> <style=cStack>(+" + Config.ConfigManager.Get(chanceStack) + "% per stack)</style> chance to grant its powers for <style=cIsUtility>" + Config.ConfigManager.Get(duration) + "s</style> <style=cStack>(+" + Config.ConfigManager.Get(durationStack) + "s per stack)</style>.");
        }
        harmony.Patch(SelriNia.ReflectionTools.Method(typeof(CraftableCatalog), nameof(CraftableCatalog.FilterByEntitlement)), postfix: new HarmonyMethod(typeof(WakeOfVultures), nameof(FilterRecipes)));
        harmony.Patch(SelriNia.ReflectionTools.Method(typeof(CraftableCatalog.RecipeEntry), nameof(CraftableCatalog.RecipeEntry.ValidateSelection), new[] { typeof(Inventory) }), postfix: new HarmonyMethod(typeof(WakeOfVultures), nameof(CheckRecipeCost)));
        // The cooking controller is looked up by name in the game assembly and patched only if
        // present. Priority.First lets BeforeCooking swap in the expanded cost before other
        // prefixes see itemsToTake.
        System.Type meal = typeof(RoR2.Run).Assembly.GetType("RoR2.MealPrepController");
        if (meal != null) harmony.Patch(SelriNia.ReflectionTools.Method(meal, "BeginCookingServer"), prefix: new HarmonyMethod(typeof(WakeOfVultures), nameof(BeforeCooking)) { priority = Priority.First });

        // The vanilla strings are captured before the tokens are replaced and serve as the text
        // whenever Active is false. WakeText also matches the new tokens.
        RoR2Application.onLoad += () =>
        {
            ItemDef item = RoR2Content.Items.HeadHunter;
            string descriptionToken = item.descriptionToken, pickupToken = item.pickupToken, old = Language.GetString(descriptionToken), oldPickup = Language.GetString(pickupToken);
            Items.Common.CommonItemSupport.Text("MELREVEX_HEADHUNTER_DESC", () => Active ? Description() : old);
            Items.Common.CommonItemSupport.Text("MELREVEX_HEADHUNTER_PICKUP", () => Active ? PickupDescription() : oldPickup);
            item.descriptionToken = "MELREVEX_HEADHUNTER_DESC"; item.pickupToken = "MELREVEX_HEADHUNTER_PICKUP";
            // Stack example: eliteDamage 30, eliteDamageStack 10 and n = 3 give 30 + 2 * 10 = 50%.
            // duration 10 and durationStack 5 give 10 + 2 * 5 = 20s.
            ModCompatibility.LookingGlassStatRegistry.RegisterItem(() => item.itemIndex, (_, n, _) => "Bonus Elite Damage: <style=cIsDamage>" + (Config.ConfigManager.Get(eliteDamage) + (n - 1) * Config.ConfigManager.Get(eliteDamageStack)) + "%</style>\nElite Power Duration: <style=cIsUtility>" + (Config.ConfigManager.Get(duration) + (n - 1) * Config.ConfigManager.Get(durationStack)) + "s</style>", () => Active);
        };
        // Rebuild is attached to load, to effective settings changes and to every run start, and
        // is harmless to repeat because it first removes its earlier recipes.
        RoR2Application.onLoad += Rebuild;
        Config.ConfigManager.EffectiveSettingsChanged += Rebuild;
        Run.onRunStartGlobal += _ => Rebuild();
    }

    /// <summary>
    /// Up to two decimals with a '.' separator regardless of locale, for example 10 -&gt; "10",
    /// 12.5 -&gt; "12.5" and 0.333 -&gt; "0.33".
    /// </summary>
    private static string Value(float value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A zero per-stack amount yields an empty string, so no "(+0 per stack)" note appears.
    /// </summary>
    private static string StackText(float amount, string unit) => amount == 0 ? "" : " <style=cStack>(+" + Value(amount) + unit + " per stack)</style>";
    private static string Description()
    {
        // The damage sentence is dropped only when both the base and per-stack elite damage are
        // zero.
        string damage = Config.ConfigManager.Get(eliteDamage) != 0 || Config.ConfigManager.Get(eliteDamageStack) != 0 ? "Deal <style=cIsDamage>" + Value(Config.ConfigManager.Get(eliteDamage)) + "%</style>" + StackText(Config.ConfigManager.Get(eliteDamageStack), "%") + " more damage to <style=cIsDamage>elites</style>. " : "";
        // The chance wording appears only without the Zet plugin and when the base chance is below
        // 100. Otherwise the text states a guaranteed grant, and chanceStack alone does not bring
        // the chance wording back.
        string steal = !Zet && Config.ConfigManager.Get(chance) < 100 ? "Killing an elite has a <style=cIsUtility>" + Value(Config.ConfigManager.Get(chance)) + "%</style>" + StackText(Config.ConfigManager.Get(chanceStack), "%") + " chance to grant its powers for " : "Killing an elite grants its powers for ";
        return damage + steal + "<style=cIsUtility>" + Value(Config.ConfigManager.Get(duration)) + "s</style>" + StackText(Config.ConfigManager.Get(durationStack), "s") + ".";
    }
    private static string PickupDescription() => (Config.ConfigManager.Get(eliteDamage) != 0 || Config.ConfigManager.Get(eliteDamageStack) != 0 ? "Deal more damage to elites. " : "") + "Steal their powers on kill.";
    /// <summary>
    /// Harmony postfix on GetLocalizedStringByToken, where __0 is the requested token. It matches
    /// the item's current tokens as well as the vanilla and replacement token names. The result is
    /// left untouched when inactive or before the item def exists.
    /// </summary>
    private static void WakeText(string __0, ref string __result)
    {
        ItemDef item = RoR2Content.Items.HeadHunter;
        if (!Active || !item) return;
        if (__0 == item.descriptionToken || __0 == "ITEM_HEADHUNTER_DESC" || __0 == "MELREVEX_HEADHUNTER_DESC") __result = Description();
        else if (__0 == item.pickupToken || __0 == "ITEM_HEADHUNTER_PICKUP" || __0 == "MELREVEX_HEADHUNTER_PICKUP") __result = PickupDescription();
    }

    /// <summary>
    /// Reads the private moduleFiles map of ConfigManager and the non-public OrphanedEntries store
    /// of the "Items" file, which holds values read from disk with no bound entry yet. Example:
    /// "Items - Legendary - Wake of Vultures - Crafting - Shared Design" becomes "Items - 03
    /// Legendary - Wake of Vultures - Crafting - Shared Design". A value already present under the
    /// new name wins, and the old key is removed either way. ToArray snapshots the matches because
    /// the store is modified inside the loop.
    /// </summary>
    private static void MigrateConfigSection()
    {
        Dictionary<string, ConfigFile> files = SelriNia.ReflectionTools.Field(typeof(Config.ConfigManager), "moduleFiles")?.GetValue(null) as Dictionary<string, ConfigFile>;
        if (files == null || !files.TryGetValue("Items", out ConfigFile file)) return;
        PropertyInfo orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
        if (orphaned?.GetValue(file, null) is not Dictionary<ConfigDefinition, string> store) return;
        foreach (KeyValuePair<ConfigDefinition, string> pair in store.Where(p => p.Key.Section == "Items - Legendary - Wake of Vultures" || p.Key.Section.StartsWith("Items - Legendary - Wake of Vultures - ", System.StringComparison.Ordinal)).ToArray())
        {
            ConfigDefinition definition = new(Section + pair.Key.Section["Items - Legendary - Wake of Vultures".Length..], pair.Key.Key);
            if (!store.ContainsKey(definition) && !file.ContainsKey(definition)) store[definition] = pair.Value;
            store.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Handler for BeforeDamage that raises damage against elite victims using the attacker's
    /// effective Wake count. Example: 30% base, 10% per stack and 2 stacks multiply damage by 1 +
    /// 40 / 100 = 1.4. No attacker, a non-elite victim or zero stacks leave damage unchanged.
    /// </summary>
    private static void EliteDamage(HealthComponent victim, DamageInfo info)
    {
        if (!Active || !victim.body || !victim.body.isElite || !info.attacker) return;
        CharacterBody attacker = info.attacker.GetComponent<CharacterBody>();
        int count = attacker && attacker.inventory ? attacker.inventory.GetItemCountEffective(RoR2Content.Items.HeadHunter) : 0;
        if (count > 0) info.damage *= 1f + (Config.ConfigManager.Get(eliteDamage) + (count - 1) * Config.ConfigManager.Get(eliteDamageStack)) / 100f;
    }

    /// <summary>
    /// Binds a float entry limited to 0..max, where max defaults to 100000 and the two chance
    /// entries pass 100.
    /// </summary>
    private static ConfigEntry<float> Number(string key, float value, string desc, float max = 100000f) => Config.ConfigManager.Bind(Section, key, value, new ConfigDescription(desc, new AcceptableValueRange<float>(0, max)));
    /// <summary>
    /// Strips = newline tab backslash double-quote apostrophe and brackets, so "N'kuhana's Rebirth"
    /// becomes "Nkuhanas Rebirth" in its section name.
    /// </summary>
    internal static string SafeSectionName(string label)
    {
        return new string(label.Where(c => "=\n\t\\\"'[]".IndexOf(c) < 0).ToArray());
    }

    /// <summary>
    /// Config entries for one aspect recipe: its label, the result equipment name, its toggle, the
    /// alternative ingredient list and the three counts.
    /// </summary>
    private sealed class RecipeSettings { internal string Label, Equipment; internal ConfigEntry<bool> Enabled; internal ConfigEntry<string> Ingredients; internal ConfigEntry<int> WakeCount, OtherCount, Output; }
    /// <summary>
    /// settings keeps Add order. owned and recipeSettings track the catalog entries Rebuild
    /// inserted, and assets holds their CraftableDefs for destruction on the next rebuild.
    /// </summary>
    private static readonly List<RecipeSettings> settings = [];
    private static readonly List<CraftableCatalog.RecipeEntry> owned = [];
    private static readonly Dictionary<CraftableCatalog.RecipeEntry, RecipeSettings> recipeSettings = [];
    private static readonly List<Object> assets = [];
    /// <summary>
    /// Case-insensitive map from '@' names to ItemTier enum names, compared against
    /// item.tier.ToString() in Ingredients.
    /// </summary>
    private static readonly Dictionary<string, string[]> Categories = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "@Hallowed", new[] { "Cursed" } },
        { "@Hex", new[] { "Hex" } },
        { "@Lunar", new[] { "Lunar" } },
        { "@Void", new[] { "VoidTier1", "VoidTier2", "VoidTier3", "VoidBoss" } }
    };
    private static void Add(string label, string equipment, string ingredients)
    {
        // Each recipe gets its own subsection under the Wake section, keyed by the sanitized
        // label.
        string key = "Items - 03 Legendary - Wake of Vultures - Crafting - " + SafeSectionName(label);
        settings.Add(new RecipeSettings
        {
            Label = label, Equipment = equipment,
            Enabled = Config.ConfigManager.BindBool(key, "Enabled", ingredients.Length > 0, "Enable this recipe. His Spiteful Boon is unassigned until a second ingredient is configured; Entropic Fracture requires ZetAspects."),
            Ingredients = Config.ConfigManager.Bind(key, "Alternative Ingredients", ingredients, "Comma-separated internal ItemDef or EquipmentDef names. Any ONE alternative is accepted. Categories: @Hallowed (Cursed tier), @Hex, @Lunar, @Void. Empty disables this recipe."),
            WakeCount = Config.ConfigManager.Bind(key, "Wake of Vultures Required", 1, new ConfigDescription("Copies of Wake consumed per craft.", new AcceptableValueRange<int>(1, 10))),
            OtherCount = Config.ConfigManager.Bind(key, "Other Ingredient Required", 1, new ConfigDescription("Copies of ONE chosen alternative consumed per craft. Equipment alternatives require this to be 1.", new AcceptableValueRange<int>(1, 10))),
            Output = Config.ConfigManager.Bind(key, "Aspects Produced", 1, new ConfigDescription("Number of resulting aspects.", new AcceptableValueRange<int>(1, 100)))
        });
    }
    /// <summary>
    /// False until Init has bound enabled, which keeps early hooks from reading an unbound entry.
    /// </summary>
    private static bool Active => enabled != null && Config.ConfigManager.Get(enabled);
    /// <summary>
    /// Called from the transpiled death handler right after the Wake count is read, so the stored
    /// count becomes 0 when the roll fails and the power grant is skipped. Example: chance 50,
    /// chanceStack 20 and 3 stacks give min(100, 50 + 2 * 20) = 90%. A count of 0 or an inactive
    /// feature passes through unchanged.
    /// </summary>
    private static int CountForEffect(int count, DamageReport report)
    {
        if (!Active || count <= 0) return count;
        float probability = Mathf.Min(100f, Config.ConfigManager.Get(chance) + (count - 1) * Config.ConfigManager.Get(chanceStack));
        return Util.CheckRoll(probability, report.attackerMaster) ? count : 0;
    }
    /// <summary>
    /// Replaces the vanilla duration, ignoring original while active. Example: 10 + (3 - 1) * 5 =
    /// 20 seconds for 3 stacks.
    /// </summary>
    private static float Duration(float original, int count) => Active ? Config.ConfigManager.Get(duration) + (count - 1) * Config.ConfigManager.Get(durationStack) : original;
    /// <summary>
    /// Transpiler for GlobalEventManager.OnCharacterDeath that first finds the HeadHunter field
    /// load and then the following GetItemCountEffective call. The instruction after that call is
    /// taken as the local store, and a matching load is built for later.
    /// </summary>
    private static IEnumerable<CodeInstruction> WakeIL(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        int anchor = code.FindIndex(i => i.operand is FieldInfo f && f.Name == "HeadHunter");
        if (anchor < 0) throw new System.InvalidOperationException("Wake item anchor missing.");
        int count = anchor + 1;
        while (count < code.Count && !code[count].Calls(SelriNia.ReflectionTools.Method(typeof(Inventory), "GetItemCountEffective", new[] { typeof(ItemDef) }))) count++;
        if (count >= code.Count) throw new System.InvalidOperationException("Wake item count call missing.");
        CodeInstruction store = code[count + 1];
        CodeInstruction load = new(store.opcode == OpCodes.Stloc_0 ? OpCodes.Ldloc_0 : store.opcode == OpCodes.Stloc_1 ? OpCodes.Ldloc_1 : store.opcode == OpCodes.Stloc_2 ? OpCodes.Ldloc_2 : store.opcode == OpCodes.Stloc_3 ? OpCodes.Ldloc_3 : store.opcode == OpCodes.Stloc_S ? OpCodes.Ldloc_S : OpCodes.Ldloc, store.operand);
        // Inserts ldarg_1, the DamageReport argument of this instance method, and a call to
        // CountForEffect between the count call and its store, so the stored local already holds
        // the rolled count.
        code.InsertRange(count + 1, new[] { new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Call, SelriNia.ReflectionTools.Method(typeof(WakeOfVultures), "CountForEffect")) });

        // The search starts at count + 4 because the call, the two inserted instructions and the
        // store now sit at count..count+3. It matches the vanilla 3 + 5 * count expression by its
        // constants 3 and 5 with an Add five instructions after the 3.
        int durationBase = -1;
        for (int probe = count + 4; probe < System.Math.Min(count + 50, code.Count - 5); probe++)
        {
            if (code[probe].LoadsConstant(3d) && code[probe + 1].LoadsConstant(5d) && code[probe + 5].opcode == OpCodes.Add)
            {
                durationBase = probe + 5;
                break;
            }
        }
        // Throwing makes Harmony fail the whole patch instead of applying only the chance change.
        if (durationBase < 0) throw new System.InvalidOperationException("Wake duration expression missing; refusing a partial patch.");
        // Inserted after that Add, the load and call hand the vanilla duration and the rolled
        // count to Duration, whose return value takes the vanilla duration's place.
        code.InsertRange(durationBase + 1, new[] { load, new CodeInstruction(OpCodes.Call, SelriNia.ReflectionTools.Method(typeof(WakeOfVultures), "Duration")) });
        return code;
    }
    /// <summary>
    /// Parses the comma list into distinct pickups. Category names expand to every non-hidden item
    /// of the listed tiers, and any other name is tried as an item first and then as equipment.
    /// Unknown names are logged and skipped, and an empty or blank spec yields an empty list, so
    /// the recipe produces nothing.
    /// </summary>
    private static List<PickupIndex> Ingredients(string specification)
    {
        HashSet<PickupIndex> pickups = [];
        foreach (string raw in specification.Split(','))
        {
            string name = raw.Trim();
            if (name.Length == 0) continue;
            if (Categories.TryGetValue(name, out string[] requestedTiers))
            {
                foreach (ItemIndex index in ItemCatalog.allItems)
                {
                    ItemDef item = ItemCatalog.GetItemDef(index);
                    if (item && !item.hidden && requestedTiers.Contains(item.tier.ToString())) pickups.Add(PickupCatalog.FindPickupIndex(index));
                }
            }
            else
            {
                ItemIndex itemIndex = ItemCatalog.FindItemIndex(name);
                if (itemIndex != ItemIndex.None)
                {
                    pickups.Add(PickupCatalog.FindPickupIndex(itemIndex));
                }
                else
                {
                    EquipmentIndex equipmentIndex = EquipmentCatalog.FindEquipmentIndex(name);
                    if (equipmentIndex != EquipmentIndex.None) pickups.Add(PickupCatalog.FindPickupIndex(equipmentIndex)); else SelriNia.Log.Warning("Aspect crafting ingredient unavailable: " + name);
                }
            }
        }
        // PickupIndex.none is dropped in case a catalog lookup returned it, and sorting by value
        // keeps recipe order and names stable between rebuilds.
        pickups.Remove(PickupIndex.none);
        return pickups.OrderBy(x => x.value).ToList();
    }
    /// <summary>
    /// With the Zet plugin loaded, its DropHooks and Catalog types are queried by reflection. An
    /// obtainable equipment returns the equipment pickup. Otherwise an obtainable item returns the
    /// itemized aspect, but only if it exists and is not hidden. Every other case falls back to the
    /// equipment pickup.
    /// </summary>
    private static PickupIndex Result(EquipmentDef equipment)
    {
        if (Zet)
        {
            var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos["com.TPDespair.ZetAspects"].Instance;
            var assembly = plugin.GetType().Assembly;
            var hooks = assembly.GetType("TPDespair.ZetAspects.DropHooks");
            var canItem = hooks == null ? null : SelriNia.ReflectionTools.Method(hooks, "CanObtainItem");
            var canEquipment = hooks == null ? null : SelriNia.ReflectionTools.Method(hooks, "CanObtainEquipment");
            if (canEquipment != null && (bool)canEquipment.Invoke(null, null)) return PickupCatalog.FindPickupIndex(equipment.equipmentIndex);
            var catalog = assembly.GetType("TPDespair.ZetAspects.Catalog");
            var convert = catalog == null ? null : SelriNia.ReflectionTools.Method(catalog, "ItemizeEliteEquipment");
            if (canItem != null && convert != null && (bool)canItem.Invoke(null, null))
            {
                var item = (ItemIndex)convert.Invoke(null, new object[] { equipment.equipmentIndex });
                if (item != ItemIndex.None && ItemCatalog.GetItemDef(item) && !ItemCatalog.GetItemDef(item).hidden) return PickupCatalog.FindPickupIndex(item);
            }
        }
        return PickupCatalog.FindPickupIndex(equipment.equipmentIndex);
    }

    /// <summary>
    /// Returns early until CraftableCatalog is available. Old entries are removed before the Active
    /// and crafting checks so that switching either off leaves no recipes behind. The private
    /// allRecipes list is read by reflection.
    /// </summary>
    private static void Rebuild()
    {
        if (!CraftableCatalog.availability.available) return;
        RemoveOwned();
        if (!Active || !Config.ConfigManager.Get(crafting)) return;
        var entries = (List<CraftableCatalog.RecipeEntry>)SelriNia.ReflectionTools.Field(typeof(CraftableCatalog), "allRecipes").GetValue(null);
        ItemDef wake = RoR2Content.Items.HeadHunter;
        if (!wake) return;
        int registered = 0;
        foreach (RecipeSettings setting in settings)
        {
            if (!Config.ConfigManager.Get(setting.Enabled)) continue;
            // The void aspect recipe is only built when the Zet plugin is loaded.
            if (setting.Equipment == "EliteVoidEquipment" && !Zet) continue;
            EquipmentDef result = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(setting.Equipment));
            if (!result) { SelriNia.Log.Warning("Aspect crafting result unavailable: " + setting.Equipment); continue; }
            List<PickupIndex> ingredients = Ingredients(Config.ConfigManager.Get(setting.Ingredients));
            // One recipe is built per alternative, always as Wake plus that single pickup, and the
            // extra configured copies are charged later by CheckRecipeCost and BeforeCooking.
            foreach (PickupIndex other in ingredients)
            {
                // Equipment alternatives are skipped unless OtherCount is 1, since Affordable
                // accepts exactly one equipment copy.
                if (PickupCatalog.GetPickupDef(other).equipmentIndex != EquipmentIndex.None && Config.ConfigManager.Get(setting.OtherCount) != 1) continue;
                PickupIndex resultIndex = Result(result);
                PickupIndex[] inputs = [PickupCatalog.FindPickupIndex(wake.itemIndex), other];
                // Skips a recipe when the catalog already has one with the same result, output
                // count and the same two pickups in any order, for example an entry added
                // elsewhere.
                if (entries.Any(e => e.result == resultIndex && e.amountToDrop == Config.ConfigManager.Get(setting.Output) && e.possibleIngredients.Length == inputs.Length && e.possibleIngredients.SelectMany(x => x.pickups).OrderBy(x => x.value).SequenceEqual(inputs.OrderBy(x => x.value)))) continue;
                CraftableDef craftable = ScriptableObject.CreateInstance<CraftableDef>();
                // Appending the equipment name and the ingredient's pickup value makes each
                // CraftableDef name distinct within one rebuild.
                craftable.name = "melreVex_Aspect_" + setting.Equipment + "_" + other.value;
                craftable.pickup = PickupAsset(resultIndex);
                Recipe recipe = new()
                {
                    amountToDrop = Config.ConfigManager.Get(setting.Output), priority = 100, craftableDef = craftable, indexInCraftableDef = 0,
                    ingredients = inputs.Select(x => new RecipeIngredient { type = IngredientTypeIndex.Pickup, pickupIndex = x, pickup = PickupAsset(x), requiredTags = System.Array.Empty<ItemTag>(), forbiddenTags = System.Array.Empty<ItemTag>() }).ToArray()
                };
                craftable.recipes = [recipe];
                assets.Add(craftable);
                CraftableCatalog.RecipeEntry entry = new()
                {
                    recipe = recipe, result = resultIndex, amountToDrop = recipe.amountToDrop,
                    possibleIngredients = inputs.Select((x, i) => new CraftableCatalog.IngredientSlotEntry(i) { type = IngredientTypeIndex.Pickup, pickups = [x] }).ToArray()
                };
                // The entry goes into allRecipes, the owned lists and both search tables. All of
                // these must stay in step, because RemoveOwned and the patches find entries
                // through them.
                entries.Add(entry); owned.Add(entry); recipeSettings[entry] = setting;
                Index(CraftableCatalog.resultToRecipeSearchTable, resultIndex, entry);
                // Distinct avoids listing the entry twice under one key when Wake is also
                // configured as the other ingredient.
                foreach (PickupIndex ingredient in inputs.Distinct()) Index(CraftableCatalog.pickupToIngredientSearchTable, ingredient, entry);
                registered++;
            }
        }
        SelriNia.Log.Info("Wake of Vultures: registered " + registered + " aspect recipes" + (Zet ? " with ZetAspects output handling." : "."));
    }
    /// <summary>
    /// Appends entry under key, creating the list on first use.
    /// </summary>
    private static void Index(Dictionary<PickupIndex, List<CraftableCatalog.RecipeEntry>> table, PickupIndex key, CraftableCatalog.RecipeEntry entry)
    {
        if (!table.TryGetValue(key, out var list)) table[key] = list = [];
        list.Add(entry);
    }
    /// <summary>
    /// Removes every owned entry from allRecipes and scans all keys of both search tables, because
    /// an entry may sit under several ingredient keys. Keys whose list becomes empty are dropped,
    /// and the CraftableDefs made for these recipes are then destroyed.
    /// </summary>
    private static void RemoveOwned()
    {
        var entries = SelriNia.ReflectionTools.Field(typeof(CraftableCatalog), "allRecipes").GetValue(null) as List<CraftableCatalog.RecipeEntry>;
        foreach (CraftableCatalog.RecipeEntry entry in owned)
        {
            entries?.Remove(entry);
            foreach (Dictionary<PickupIndex, List<CraftableCatalog.RecipeEntry>> table in new[] { CraftableCatalog.resultToRecipeSearchTable, CraftableCatalog.pickupToIngredientSearchTable })
                foreach (PickupIndex key in table.Keys.ToArray()) { table[key].Remove(entry); if (table[key].Count == 0) table.Remove(key); }
        }
        owned.Clear(); recipeSettings.Clear();
        foreach (Object asset in assets) if (asset) Object.Destroy(asset);
        assets.Clear();
    }
    /// <summary>
    /// Slot 0 holds Wake and slot 1 the alternative, following the input order from Rebuild.
    /// Example: WakeCount 2 and OtherCount 3 give [Wake, Wake, X, X, X].
    /// </summary>
    private static PickupIndex[] ExpandedCost(CraftableCatalog.RecipeEntry entry, RecipeSettings setting)
    {
        return Enumerable.Repeat(entry.possibleIngredients[0].pickups[0], Config.ConfigManager.Get(setting.WakeCount))
            .Concat(Enumerable.Repeat(entry.possibleIngredients[1].pickups[0], Config.ConfigManager.Get(setting.OtherCount))).ToArray();
    }
    /// <summary>
    /// Each distinct pickup is checked once. Items need at least that many permanent copies, while
    /// equipment must appear exactly once and be held. A missing inventory is never affordable.
    /// </summary>
    private static bool Affordable(Inventory inventory, PickupIndex[] cost)
    {
        if (!inventory) return false;
        foreach (var group in cost.GroupBy(x => x))
        {
            PickupDef pickup = PickupCatalog.GetPickupDef(group.Key);
            if (pickup.itemIndex != ItemIndex.None)
            { if (inventory.GetItemCountPermanent(pickup.itemIndex) < group.Count()) return false; }
            else if (group.Count() != 1 || !inventory.HasEquipment(pickup.equipmentIndex)) return false;
        }
        return true;
    }
    /// <summary>
    /// Postfix on ValidateSelection that can only turn a passing validation into a failure, and
    /// only for entries this class owns, by requiring the full expanded cost.
    /// </summary>
    private static void CheckRecipeCost(CraftableCatalog.RecipeEntry __instance, Inventory inventory, ref bool __result)
    {
        if (__result && recipeSettings.TryGetValue(__instance, out var setting)) __result = Affordable(inventory, ExpandedCost(__instance, setting));
    }
    /// <summary>
    /// Prefix on BeginCookingServer, where returning false skips the original cooking. Two-pickup
    /// selections that match an owned recipe's result, output count and ingredients have
    /// itemsToTake replaced by the expanded cost so the extra copies are consumed. Cooking is
    /// blocked if there is no body, crafting or the feature is off, or the cost is not affordable.
    /// Anything else passes through unchanged.
    /// </summary>
    private static bool BeforeCooking(Interactor activator, ref PickupIndex[] itemsToTake, PickupIndex reward, int count)
    {
        if (itemsToTake == null || itemsToTake.Length != 2) return true;
        foreach (CraftableCatalog.RecipeEntry entry in owned)
        {
            if (entry.result != reward || entry.amountToDrop != count || !CraftableCatalog.ValidateRecipe(entry, itemsToTake)) continue;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            PickupIndex[] cost = ExpandedCost(entry, recipeSettings[entry]);
            if (!body || !Active || !Config.ConfigManager.Get(crafting) || !Affordable(body.inventory, cost)) return false;
            itemsToTake = cost; return true;
        }
        return true;
    }
    /// <summary>
    /// Returns the EquipmentDef or ItemDef behind a pickup as a Unity Object for the recipe asset
    /// fields, or null when the pickup has no def.
    /// </summary>
    private static Object PickupAsset(PickupIndex index)
    {
        PickupDef pickup = PickupCatalog.GetPickupDef(index);
        if (pickup == null) return null;
        return pickup.itemIndex == ItemIndex.None ? (Object)EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex) : ItemCatalog.GetItemDef(pickup.itemIndex);
    }
    /// <summary>
    /// Items defer to SpawnRequirements.ItemAllowed. Equipment needs a def and, if it names a
    /// required expansion, that expansion enabled in the current run, which is why this is only
    /// reached with Run.instance set.
    /// </summary>
    private static bool Allowed(PickupIndex index)
    {
        PickupDef pickup = PickupCatalog.GetPickupDef(index);
        if (pickup == null) return false;
        if (pickup.itemIndex != ItemIndex.None) return SpawnRequirements.ItemAllowed(ItemCatalog.GetItemDef(pickup.itemIndex));
        EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex);
        return equipment && (!equipment.requiredExpansion || Run.instance.IsExpansionEnabled(equipment.requiredExpansion));
    }
    /// <summary>
    /// Postfix on FilterByEntitlement that leaves the list untouched outside a run and never
    /// removes entries it does not own. Owned entries stay only while active with crafting on and
    /// DLC3 enabled, when their result is allowed and each ingredient slot has at least one allowed
    /// pickup.
    /// </summary>
    private static void FilterRecipes(ref CraftableCatalog.RecipeEntry[] source)
    {
        if (source == null || !Run.instance) return;
        source = source.Where(e => !owned.Contains(e) || (Active && Config.ConfigManager.Get(crafting) && SpawnRequirements.ExpansionEnabled("DLC3") && Allowed(e.result) && e.possibleIngredients.All(s => s.pickups.Any(Allowed)))).ToArray();
    }
}
