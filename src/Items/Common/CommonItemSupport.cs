/*
 * Shared support for the common-item tweaks: config-binding shortcuts, stack math, cached
 * reflective stat access, and Harmony patches that let item code hook stat recalculation, damage,
 * scrapping and buff tooltips. Item code fills the registries (Suppressed, ScrapAllowed,
 * ScrapTiers, BuffTexts) and subscribes to Stats, Hit and Capacity. The installed patches read
 * those registries on every call, so an entry added later still takes effect. Ensure installs the
 * main patches once, and EnsureCapacity separately installs the transpiler that raises Capacity
 * inside RecalculateStats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using RaldaLio;

namespace Tweaks.Items.Common {
internal static class CommonItemSupport {
    /// <summary>
    /// Guards Ensure so its patches and event subscriptions are installed once, however many items
    /// call it.
    /// </summary>
    private static bool ready;
    /// <summary>
    /// A buff tooltip override: Title is shown as is, and Text is called with the icon on every
    /// UpdateIcon, so the body can reflect the current stack or state.
    /// </summary>
    internal sealed class BuffText {
        internal string Title;
        internal Func<BuffIcon, string> Text;
    }
    /// <summary>
    /// Keyed by the names SuppressIL looks for ("FragileDamageBonus", "fragileDamageBonus",
    /// "healingPotion"). When the function returns true, Filter turns the patched count into 0.
    /// </summary>
    internal static readonly Dictionary<string, Func<bool>> Suppressed = new Dictionary<string, Func<bool>>();
    /// <summary>
    /// Keyed by ItemDef.name. A true result makes ScrapMenu offer the item at a scrapper and makes
    /// ScrapTier replace its tier while scrapping.
    /// </summary>
    internal static readonly Dictionary<string, Func<bool>> ScrapAllowed = new Dictionary<string, Func<bool>>();
    /// <summary>
    /// Tier used when scrapping an allowed item. Allowed items with no entry here scrap as Tier1.
    /// </summary>
    internal static readonly Dictionary<string, ItemTier> ScrapTiers = new Dictionary<string, ItemTier>();
    /// <summary>
    /// Tries the three names in order and keeps the first that takes an ItemIndex and returns int.
    /// If none fits, the field is null and RentalCount reports 0.
    /// </summary>
    private static readonly MethodInfo rentalCount =
        new[] { "GetItemCountRented", "GetItemCountRental", "GetItemCountRent" }
            .Select(name => ReflectionTools.Method(typeof(Inventory), name, new[] { typeof(ItemIndex) }))
            .FirstOrDefault(method => method != null && method.ReturnType == typeof(int));
    /// <summary>
    /// Its return type is checked in TotalHeld before the call result is cast.
    /// </summary>
    private static readonly MethodInfo totalCount =
        ReflectionTools.Method(typeof(Inventory), "GetItemCountTotal", new[] { typeof(ItemIndex) });
    private sealed class StatAccess {
        internal Func<CharacterBody, float> Get;
        internal Action<CharacterBody, float> Set;
    }
    /// <summary>
    /// One entry per property name, so lookup and delegate binding happen only on the first access.
    /// </summary>
    private static readonly Dictionary<string, StatAccess> statAccess = new Dictionary<string, StatAccess>();
    /// <summary>
    /// Matches a zero per-stack note with its leading whitespace, e.g. " &lt;style=cStack&gt;(+0%
    /// per stack)&lt;/style&gt;" or "(0,00s per stack)". "(+0.5% per stack)" is kept because any
    /// fraction must be all zeros.
    /// </summary>
    private static readonly Regex zeroStack = new Regex(@"\s*<style=cStack>\(\+?0(?:[.,]0+)?(?:%|m|s)? per stack\)</style>", RegexOptions.CultureInvariant);
    /// <summary>
    /// Saves a tooltip provider's values before UpdateIcon overrides them, so the icon can go back
    /// to its own tooltip when the buff changes or the icon is disabled.
    /// </summary>
    private sealed class TooltipState : MonoBehaviour {
        internal BuffDef Buff;
        internal TooltipProvider Provider;
        internal string TitleToken;
        internal string BodyToken;
        internal string Title;
        internal string Body;
        internal bool Applied;
        internal bool Created;
        internal bool Enabled;
        internal bool Raycast;
        internal Image Image;
        /// <summary>
        /// The provider is re-enabled only if it existed before the override (Created false) and
        /// was enabled then. A provider added by UpdateIcon is left disabled.
        /// </summary>
        internal void Restore() {
            if (!Applied) return;
            if (Provider) {
                Provider.titleToken = TitleToken;
                Provider.bodyToken = BodyToken;
                Provider.overrideTitleText = Title;
                Provider.overrideBodyText = Body;
                Provider.enabled = !Created && Enabled;
            }
            if (Image) Image.raycastTarget = Raycast;
            Applied = false;
        }
        /// <summary>
        /// Restoring on disable means a reused icon does not keep an override meant for an earlier
        /// buff.
        /// </summary>
        private void OnDisable() => Restore();
    }
    internal static readonly Dictionary<string, BuffText> BuffTexts = new Dictionary<string, BuffText>();
    /// <summary>
    /// Raised from the RecalculateStats postfix, after the game has computed every stat.
    /// </summary>
    internal static event Action<CharacterBody> Stats;
    /// <summary>
    /// Raised only for server damage reports with positive damage and an unrejected DamageInfo.
    /// </summary>
    internal static event Action<DamageReport> Hit;
    /// <summary>
    /// For example, Section("Foo") gives "Items - 01 Common - Foo".
    /// </summary>
    internal static string Section(string name) => "Items - 01 Common - " + name;
    internal static ConfigEntry<bool> Enable(string section) => ConfigManager.BindStartupBool(section, "Enabled", true, "Enable this item's configurable changes. Restart to apply.");
    internal static ConfigEntry<float> Num(string section, string key, float value, string description, float min = 0f, float max = 100000f) => ConfigManager.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    internal static ConfigEntry<int> Int(string section, string key, int value, string desc, int min = 0, int max = 10000) => ConfigManager.Bind(section, key, value, new ConfigDescription(desc, new AcceptableValueRange<int>(min, max)));
    /// <summary>
    /// A null entry counts as off.
    /// </summary>
    internal static bool Active(ConfigEntry<bool> e) => e != null && ConfigManager.Get(e);
    /// <summary>
    /// For example, n = 3, first = 10, extra = 5 gives 10 + 2·5 = 20. Zero or negative stacks give
    /// 0.
    /// </summary>
    internal static float Linear(int n, float first, float extra) => n > 0 ? first + (n - 1) * extra : 0;
    /// <summary>
    /// Gives a key already taken in this prefab scan a number: the second "Speed" becomes "Speed 2".
    /// </summary>
    internal static string UniqueKey(HashSet<string> keys, string key)
    {
        // HashSet.Add returns false while the name is taken, so the loop tries "key 2", "key 3"
        // and so on. The name returned is already in the set.
        string unique = key;
        for (int n = 2; !keys.Add(unique); n++) unique = key + " " + n;
        return unique;
    }
    /// <summary>
    /// Returns the effective count, and 0 when the body, its inventory or the item is missing.
    /// </summary>
    internal static int Count(CharacterBody body, ItemDef item) => body && body.inventory && item ? body.inventory.GetItemCountEffective(item) : 0;
    internal static int RentalCount(Inventory inventory, ItemIndex item) => inventory && rentalCount != null ? (int)rentalCount.Invoke(inventory, new object[] { item }) : 0;
    /// <summary>
    /// Uses GetItemCountTotal when it exists and returns int. Otherwise it adds the permanent,
    /// temporary and rental counts, where the rental part is 0 if no rental method was found.
    /// </summary>
    internal static int TotalHeld(Inventory inventory, ItemIndex item) {
        if (!inventory) return 0;
        if (totalCount != null && totalCount.ReturnType == typeof(int))
            return (int)totalCount.Invoke(inventory, new object[] { item });
        return inventory.GetItemCountPermanent(item) + inventory.GetItemCountTemp(item) + RentalCount(inventory, item);
    }
    internal static float Total(ConfigEntry<float> first, ConfigEntry<float> extra, int n) => Linear(n, ConfigManager.Get(first), ConfigManager.Get(extra));
    /// <summary>
    /// Throws MissingMemberException for an unknown property. The first result uses boxed
    /// reflection calls, and for float properties it is replaced by direct open-instance delegates
    /// where they can be bound.
    /// </summary>
    private static StatAccess Stat(string property) {
        if (!statAccess.TryGetValue(property, out var access)) {
            var info = ReflectionTools.Property(typeof(CharacterBody), property);
            if (info == null) throw new MissingMemberException(typeof(CharacterBody).FullName, property);
            access = new StatAccess { Get = b => (float)info.GetValue(b, null), Set = (b, value) => info.SetValue(b, value, null) };
            // Delegate.CreateDelegate throws ArgumentException when the accessor cannot bind to
            // that delegate shape. Catching it keeps the reflection fallback for that half.
            if (info.PropertyType == typeof(float)) {
                try {
                    var getter = info.GetGetMethod(true);
                    var setter = info.GetSetMethod(true);
                    if (getter != null && !getter.IsStatic) access.Get = (Func<CharacterBody, float>)Delegate.CreateDelegate(typeof(Func<CharacterBody, float>), getter);
                    if (setter != null && !setter.IsStatic) access.Set = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), setter);
                } catch (ArgumentException) { }
            }
            // The entry is cached whether it ended up with delegates or reflection.
            statAccess[property] = access;
        }
        return access;
    }
    internal static float GetStat(CharacterBody b, string property) => Stat(property).Get(b);
    internal static void Set(CharacterBody b, string property, float value) => Stat(property).Set(b, value);
    /// <summary>
    /// Null becomes an empty string, then zero per-stack notes are removed.
    /// </summary>
    internal static string CleanDescription(string text) => zeroStack.Replace(text ?? "", "");
    /// <summary>
    /// Passes a deferred text source, so the cleaning runs each time the text is produced.
    /// </summary>
    internal static void Text(string token, Func<string> text) => Survivors.SurvivorSettings.SetText(token, () => CleanDescription(text()));
    /// <summary>
    /// Each name gets its own Harmony id, so patch groups are kept apart.
    /// </summary>
    internal static Harmony Harmony(string name) => new Harmony("quameTia.sybeVia.Common." + name);
    /// <summary>
    /// Finds the target by name, and by parameter types when they are given. It throws when nothing
    /// is found, so a changed game method fails at install time. A null prefix, postfix or
    /// transpiler name skips that kind of patch.
    /// </summary>
    internal static void Patch(Harmony h, Type type, string name, Type owner, string prefix = null, string postfix = null, string transpiler = null, Type[] parameters = null) {
        var m = parameters == null ? ReflectionTools.Method(type, name) : ReflectionTools.Method(type, name, parameters);
        if (m == null) throw new MissingMethodException(type.FullName, name);
        h.Patch(m, prefix == null ? null : new HarmonyMethod(owner, prefix), postfix == null ? null : new HarmonyMethod(owner, postfix), transpiler == null ? null : new HarmonyMethod(owner, transpiler));
    }
    /// <summary>
    /// Raised inside RecalculateStats just before maxBarrier is derived from maxHealth + maxShield,
    /// so subscribers can still change health and shield before the barrier cap uses them.
    /// </summary>
    internal static event Action<CharacterBody> Capacity;
    private static bool capacityReady;
    internal static void EnsureCapacity() {
        if (capacityReady) return;
        capacityReady = true;
        Harmony("Capacity").Patch(ReflectionTools.Method(typeof(CharacterBody), "RecalculateStats"), transpiler: new HarmonyMethod(typeof(CommonItemSupport), "CapacityIL"));
    }
    private static void RaiseCapacity(CharacterBody body) => Capacity?.Invoke(body);
    /// <summary>
    /// Finds this.maxBarrier = this.maxHealth + this.maxShield as ldarg.0, ldarg.0, get_maxHealth,
    /// ldarg.0, get_maxShield, add, set_maxBarrier, and inserts ldarg.0 plus a call to
    /// RaiseCapacity in front of it.
    /// </summary>
    private static IEnumerable<CodeInstruction> CapacityIL(IEnumerable<CodeInstruction> input) {
        var code = input.ToList();
        int matches = 0;
        // Starting at 6 keeps every code[i - 6] look-back in range.
        for (int i = 6; i < code.Count; i++) {
            if (!(code[i].operand is MethodInfo set) || set.DeclaringType != typeof(CharacterBody) || set.Name != "set_maxBarrier") continue;
            bool target = code[i - 1].opcode == OpCodes.Add && !((code[i - 2].operand as MethodInfo) is null) && (code[i - 2].operand as MethodInfo).Name == "get_maxShield" && !((code[i - 4].operand as MethodInfo) is null) && (code[i - 4].operand as MethodInfo).Name == "get_maxHealth" && code[i - 3].opcode == OpCodes.Ldarg_0 && code[i - 5].opcode == OpCodes.Ldarg_0 && code[i - 6].opcode == OpCodes.Ldarg_0;
            if (!target) continue;
            int start = i - 6;
            var body = new CodeInstruction(OpCodes.Ldarg_0);
            // Moving the labels and exception blocks onto the inserted load makes jumps that
            // targeted the sequence run the hook as well.
            body.labels.AddRange(code[start].labels); code[start].labels.Clear();
            body.blocks.AddRange(code[start].blocks); code[start].blocks.Clear();
            code.InsertRange(start, new[] { body, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(CommonItemSupport), "RaiseCapacity")) });
            // Skips past the two inserted instructions so the same setter is not examined again.
            matches++; i += 2;
        }
        // Anything other than exactly one match aborts the patch, so the hook is never placed at a
        // guessed spot.
        if (matches != 1) throw new InvalidOperationException("Shared stat capacity anchor changed: " + matches);
        return code;
    }
    internal static void Ensure() {
        if (ready) return;
        ready = true;
        var h = Harmony("Support");
        Patch(h, typeof(CharacterBody), "RecalculateStats", typeof(CommonItemSupport), null, "AfterStats");
        Patch(h, typeof(HealthComponent), "TakeDamageProcess", typeof(CommonItemSupport), null, null, "SuppressIL");
        Patch(h, typeof(HealthComponent), "UpdateLastHitTime", typeof(CommonItemSupport), null, null, "SuppressIL");
        Patch(h, typeof(PickupPickerController), "GetGeneratedOptionsFromInteractor", typeof(CommonItemSupport), null, "ScrapMenu");
        Patch(h, typeof(ScrapperController), "BeginScrapping", typeof(CommonItemSupport), null, null, "ScrapIL", new[] { typeof(UniquePickup) });
        // The lambda is subscribed once, and it invokes whatever Hit subscribers exist at that
        // moment.
        GlobalEventManager.onServerDamageDealt += report => { if (report != null && report.damageDealt > 0 && !report.damageInfo.rejected) Hit?.Invoke(report); };
        // The BuffIcon hook is attached only after the game has loaded.
        RoR2Application.onLoad += () => On.RoR2.UI.BuffIcon.UpdateIcon += UpdateIcon;
        // Recomputes stats for every live body so Stats and Capacity subscribers apply changed
        // settings at once.
        ConfigManager.EffectiveSettingsChanged += () => { foreach (var c in CharacterBody.readOnlyInstancesList) if (c) c.RecalculateStats(); };
    }
    private static void AfterStats(CharacterBody __instance) => Stats?.Invoke(__instance);
    /// <summary>
    /// Used from patched IL: it takes the count already on the stack plus a key, and returns 0 when
    /// that key's suppressor says so.
    /// </summary>
    private static int Filter(int count, string name) => Suppressed.TryGetValue(name, out Func<bool> disable) && disable() ? 0 : count;
    /// <summary>
    /// For the "fragileDamageBonus" or "healingPotion" fields, the value the field instruction
    /// leaves is passed through Filter at once. For "FragileDamageBonus", the name is held until
    /// the next GetItemCountEffective call, and that call's result is filtered instead.
    /// </summary>
    private static IEnumerable<CodeInstruction> SuppressIL(IEnumerable<CodeInstruction> code) {
        var output = new List<CodeInstruction>();
        string pending = null;
        foreach (var i in code) {
            output.Add(i);
            if (i.operand is FieldInfo field) {
                if (field.Name == "FragileDamageBonus") pending = field.Name;
                else if (field.Name == "fragileDamageBonus" || field.Name == "healingPotion") {
                    output.Add(new CodeInstruction(OpCodes.Ldstr, field.Name));
                    output.Add(new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(CommonItemSupport), "Filter")));
                }
            }
            if (pending != null && i.operand is MethodInfo m && m.Name == "GetItemCountEffective") {
                output.Add(new CodeInstruction(OpCodes.Ldstr, pending));
                output.Add(new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(CommonItemSupport), "Filter")));
                pending = null;
            }
        }
        return output;
    }
    private static bool CanScrap(ItemDef item) => item && ScrapAllowed.TryGetValue(item.name, out Func<bool> allowed) && allowed();
    /// <summary>
    /// For example, an allowed item with no ScrapTiers entry scraps as Tier1, while a disallowed
    /// item keeps item.tier.
    /// </summary>
    private static ItemTier ScrapTier(ItemDef item) => CanScrap(item) ? ScrapTiers.TryGetValue(item.name, out ItemTier tier) ? tier : ItemTier.Tier1 : item.tier;
    /// <summary>
    /// Replaces each call to the ItemDef.tier getter in BeginScrapping with ScrapTier. Both take
    /// the ItemDef on the stack and return an ItemTier, so the stack stays balanced with a static
    /// call.
    /// </summary>
    private static IEnumerable<CodeInstruction> ScrapIL(IEnumerable<CodeInstruction> code) {
        var getter = ReflectionTools.Property(typeof(ItemDef), "tier").GetGetMethod();
        foreach (var i in code) {
            if (i.Calls(getter)) {
                i.opcode = OpCodes.Call;
                i.operand = ReflectionTools.Method(typeof(CommonItemSupport), "ScrapTier");
            }
            yield return i;
        }
    }
    /// <summary>
    /// Reads a bool field or a readable bool property. Any other member, including null, gives
    /// false.
    /// </summary>
    private static bool Flag(object instance, MemberInfo member) {
        if (member is FieldInfo field && field.FieldType == typeof(bool)) return (bool)field.GetValue(instance);
        if (member is PropertyInfo property && property.PropertyType == typeof(bool) && property.CanRead) return (bool)property.GetValue(instance, null);
        return false;
    }
    private static bool IsRental(UniquePickup pickup) => Flag(pickup, rentalFlag);
    /// <summary>
    /// True only when the rental flag can be written: a non-readonly bool field or a bool property
    /// with a setter.
    /// </summary>
    private static bool CanMarkRental => rentalFlag is FieldInfo f && f.FieldType == typeof(bool) && !f.IsInitOnly ||
        rentalFlag is PropertyInfo p && p.PropertyType == typeof(bool) && p.GetSetMethod(true) != null;
    /// <summary>
    /// The pickup is held as object, so the reflective write lands on the instance that is then
    /// returned.
    /// </summary>
    private static UniquePickup RentalPickup(PickupIndex index) {
        object value = new UniquePickup(index);
        if (rentalFlag is FieldInfo field) field.SetValue(value, true);
        else if (rentalFlag is PropertyInfo property) property.SetValue(value, true, null);
        return (UniquePickup)value;
    }
    private static readonly MethodInfo itemDisabled = ReflectionTools.Method(typeof(Inventory), "IsItemDisabled", new[] { typeof(ItemIndex) });
    /// <summary>
    /// Without an int-free IsItemDisabled check, an item counts as disabled when it is held but its
    /// effective count is 0.
    /// </summary>
    private static bool Disabled(Inventory inventory, ItemIndex item) => itemDisabled != null && itemDisabled.ReturnType == typeof(bool)
        ? (bool)itemDisabled.Invoke(inventory, new object[] { item })
        : TotalHeld(inventory, item) > 0 && inventory.GetItemCountEffective(item) <= 0;
    /// <summary>
    /// Field first, then property. If neither exists, IsRental is always false and rental options
    /// are never added.
    /// </summary>
    private static readonly MemberInfo rentalFlag = (MemberInfo)ReflectionTools.Field(typeof(UniquePickup), "isRental") ?? ReflectionTools.Property(typeof(UniquePickup), "isRental");
    private static readonly MemberInfo rentalPermission = (MemberInfo)ReflectionTools.Field(typeof(PickupPickerController), "canUseRentalItems") ?? ReflectionTools.Property(typeof(PickupPickerController), "canUseRentalItems");
    /// <summary>
    /// Postfix for scrappers only: for each allowed item the activator holds, it adds a permanent,
    /// temporary and rental option where the list has none of that kind yet. Items are looked up by
    /// ItemDef.name, and unknown or disabled items are skipped.
    /// </summary>
    private static void ScrapMenu(PickupPickerController __instance, Interactor activator, ref List<PickupPickerController.Option> __result) {
        if (__result == null || !__instance.GetComponent<ScrapperController>() || !activator) return;
        var body = activator.GetComponent<CharacterBody>();
        if (!body || !body.inventory || body.inventory.inventoryDisabled) return;
        foreach (var entry in ScrapAllowed) {
            if (!entry.Value()) continue;
            var item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(entry.Key));
            if (!item || Disabled(body.inventory, item.itemIndex)) continue;
            var index = PickupCatalog.FindPickupIndex(item.itemIndex);
            // An existing option counts as the permanent one only if it is neither temporary nor
            // rental.
            if (body.inventory.GetItemCountPermanent(item.itemIndex) > 0 && !__result.Any(o => o.pickup.pickupIndex == index && !o.pickup.isTempItem && !IsRental(o.pickup)))
                __result.Add(new PickupPickerController.Option { available = true, pickup = new UniquePickup(index) });
            // decayValue = 1 marks this option as the temporary variant, matched by isTempItem.
            if (__instance.canUseTemporaryItems && body.inventory.GetItemCountTemp(item.itemIndex) > 0 && !__result.Any(o => o.pickup.pickupIndex == index && o.pickup.isTempItem))
                __result.Add(new PickupPickerController.Option { available = true, pickup = new UniquePickup(index) { decayValue = 1 } });
            // Rental options need a writable rental flag, controller permission and a positive
            // rental count.
            if (CanMarkRental && Flag(__instance, rentalPermission) && RentalCount(body.inventory, item.itemIndex) > 0 && !__result.Any(o => o.pickup.pickupIndex == index && IsRental(o.pickup)))
                __result.Add(new PickupPickerController.Option { available = true, pickup = RentalPickup(index) });
        }
    }
    /// <summary>
    /// Restores any earlier override for a different buff, runs the game's update, then applies the
    /// registered text when the buff has one.
    /// </summary>
    private static void UpdateIcon(On.RoR2.UI.BuffIcon.orig_UpdateIcon orig, BuffIcon icon) {
        var state = icon.GetComponent<TooltipState>();
        if (state && state.Applied && state.Buff != icon.buffDef) state.Restore();
        orig(icon);
        if (!icon.buffDef || !BuffTexts.TryGetValue(icon.buffDef.name, out var buff)) return;
        if (!state) state = icon.gameObject.AddComponent<TooltipState>();
        var provider = icon.GetComponent<TooltipProvider>();
        // Marks the provider as added here, so Restore leaves it disabled.
        if (!provider) { provider = icon.gameObject.AddComponent<TooltipProvider>(); state.Created = true; }
        // The original values are saved only on the first apply, so repeated updates do not
        // overwrite them with the override.
        if (!state.Applied) {
            state.Buff = icon.buffDef;
            state.Provider = provider;
            state.TitleToken = provider.titleToken;
            state.BodyToken = provider.bodyToken;
            state.Title = provider.overrideTitleText;
            state.Body = provider.overrideBodyText;
            state.Enabled = provider.enabled;
            state.Image = icon.iconImage;
            state.Raycast = icon.iconImage && icon.iconImage.raycastTarget;
            state.Applied = true;
        }
        // Tokens are cleared so the override strings are the ones shown.
        provider.titleToken = "";
        provider.bodyToken = "";
        provider.overrideTitleText = buff.Title;
        provider.overrideBodyText = CleanDescription(buff.Text(icon));
        provider.enabled = true;
        // The image must accept raycasts for hovering to open the tooltip.
        if (icon.iconImage) icon.iconImage.raycastTarget = true;
    }
    /// <summary>
    /// Server only: for each master it turns every permanent consumed item into the usable item and
    /// sends a transform notification of the SaleStarRegen type.
    /// </summary>
    internal static void Regenerate(ItemDef consumed, ItemDef usable) {
        if (!NetworkServer.active || !consumed || !usable) return;
        foreach (var master in CharacterMaster.readOnlyInstancesList) {
            if (!master || !master.inventory) continue;
            int count = master.inventory.GetItemCountPermanent(consumed.itemIndex);
            if (count <= 0) continue;
            master.inventory.RemoveItemPermanent(consumed.itemIndex, count);
            master.inventory.GiveItemPermanent(usable.itemIndex, count);
            CharacterMasterNotificationQueue.SendTransformNotification(master, consumed.itemIndex, usable.itemIndex, CharacterMasterNotificationQueue.TransformationType.SaleStarRegen);
        }
    }
    /// <summary>
    /// Turns between 1 and max usable items into consumed ones through the game's transformation
    /// and ignores the result. The body and its inventory must be non-null.
    /// </summary>
    internal static void Consume(CharacterBody body, ItemDef usable, ItemDef consumed, int max) {
        var transformation = new Inventory.ItemTransformation {
            originalItemIndex = usable.itemIndex,
            newItemIndex = consumed.itemIndex,
            maxToTransform = max,
            minToTransform = 1,
            transformationType = ItemTransformationTypeIndex.TransformOnKill
        };
        transformation.TryTransform(body.inventory, out Inventory.ItemTransformation.TryTransformResult _);
    }
}
}
