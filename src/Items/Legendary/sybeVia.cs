/*
 * Retunes item behaviour at runtime through Harmony patches and reflection over the game assembly.
 * WakeZetCompatibility finds an assembly loaded alongside the game and rewrites the IL of its hook
 * methods, so two head-hunter duration reads pass through delegates supplied at install time.
 * WarBonds registers its settings with LegendaryConfigSupport and postfixes the barrage
 * behaviour's missile cap and damage. HexConfigSupport holds per-item configure callbacks and runs
 * them once the game has loaded, each with a new HexConfig. HexConfig binds config numbers for
 * named fields, prefab components and drop tables, writes the effective values back into live
 * objects whenever settings change, and redirects or rewrites item text so its numbers follow the
 * config.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.ResourceLocations;

[assembly: AssemblyVersion("1.0.0.0")]

namespace Tweaks.Items.Legendary
{
    /// <summary>
    /// Holds the three delegates captured by Install; Base and Stack call them without null checks,
    /// so all three must be non-null before any patched method runs.
    /// </summary>
    internal static class WakeZetCompatibility
    {
        static Func<bool> active;
        static Func<float> first, extra;

        /// <summary>
        /// Stores the delegates and defers patching to onLoad, when the target assembly is expected
        /// to be loaded already.
        /// </summary>
        internal static void Install(Func<bool> enabled, Func<float> baseDuration, Func<float> stackDuration)
        {
            active = enabled;
            first = baseDuration;
            extra = stackDuration;
            RoR2Application.onLoad += Apply;
        }

        static void Apply()
        {
            // Matches the assembly by simple name, ignoring case; with no match, nothing is
            // patched and nothing is logged.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name.Equals("ZetAspects", StringComparison.OrdinalIgnoreCase));
            if (assembly == null) return;

            Type[] types;
            // If some types fail to load, the loadable ones are still searched instead of the
            // whole scan being abandoned.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(type => type != null).ToArray(); }
            int patched = 0;
            var harmony = new Harmony("quameTia.sybeVia.WakeZetDuration");

            // Only types whose full name contains "Hook" are searched, which limits how many
            // method bodies are read.
            foreach (Type type in types.Where(t => t.FullName.IndexOf("Hook", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                {
                    // Methods without an IL body cannot be transpiled, so they are skipped before
                    // their instructions are read.
                    if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null) continue;
                    try
                    {
                        List<CodeInstruction> original = PatchProcessor.GetOriginalInstructions(method);
                        // A method is patched only if its IL calls one of the two duration
                        // getters; other methods are left untouched.
                        if (!original.Any(i => i.operand is MethodInfo getter && (getter.Name == "get_HeadHunterBaseDuration" || getter.Name == "get_HeadHunterStackDuration"))) continue;
                        harmony.Patch(method, transpiler: new HarmonyMethod(typeof(WakeZetCompatibility), nameof(DurationIL)));
                        patched++;
                    }
                    catch (Exception exception)
                    {
                        // A failure affects only this method; the loop goes on and the final count
                        // covers only successful patches.
                        RaldaLio.Log.Warning($"Wake of Vultures: ZetAspects duration hook unavailable for {method.Name}: {exception.Message}");
                    }
                }
            }
            RaldaLio.Log.Info($"Wake of Vultures: adapted {patched} ZetAspects duration methods; aspect effects and recipes remain managed by ZetAspects.");
        }



        /// <summary>
        /// Passes each instruction through unchanged and inserts one call right after a float
        /// get_Value that follows a duration getter. For example, "call get_HeadHunterBaseDuration;
        /// callvirt get_Value" becomes "...; callvirt get_Value; call Base". Base takes the float
        /// on the stack and returns a float, so the stack stays balanced. Calls to other methods
        /// between the two do not clear the pending name. A get_Value that returns something other
        /// than float is ignored.
        /// </summary>
        static IEnumerable<CodeInstruction> DurationIL(IEnumerable<CodeInstruction> input)
        {
            string pending = null;
            foreach (CodeInstruction instruction in input)
            {
                yield return instruction;
                if (!(instruction.operand is MethodInfo getter)) continue;
                if (getter.Name == "get_HeadHunterBaseDuration" || getter.Name == "get_HeadHunterStackDuration") pending = getter.Name;
                else if (pending != null && getter.Name == "get_Value" && getter.ReturnType == typeof(float))
                {
                    yield return new CodeInstruction(OpCodes.Call, RaldaLio.ReflectionTools.Method(typeof(WakeZetCompatibility), pending == "get_HeadHunterBaseDuration" ? "Base" : "Stack"));
                    pending = null;
                }
            }
        }
        /// <summary>
        /// When the enabled delegate returns false, the value read from the other assembly passes
        /// through unchanged.
        /// </summary>
        static float Base(float original) => active() ? first() : original;
        static float Stack(float original) => active() ? extra() : original;
    }

    /// <summary>
    /// Each key defined in Configure is read back by name in Describe, FieldValue and the
    /// postfixes, so a renamed key must be changed in every place.
    /// </summary>
    internal static class WarBonds
    {
        static LegendaryConfig config;
        const string TypeName = "RoR2.BarrageOnBossBehaviour";
        internal static void Init() => LegendaryConfigSupport.Register("BarrageOnBoss", Configure);
        static void Configure(LegendaryConfig c)
        {
            // Stored first, because the postfixes read this static and do nothing useful without
            // it.
            config = c;
            c.Number("Starting Missiles", 5, "Missiles supplied at the start of the stage.");
            c.Pair("Maximum Missiles", 20, 5, "Maximum stored missiles.");
            c.Pair("Boss Maximum Health Damage (%)", 2.5f, 2.5f, "Damage per missile against bosses.");
            c.Pair("Other Enemy Damage (%)", 3200, 0, "Damage per missile against other enemies.");
            c.Number("Gold Per Missile", 50, "Gold needed for another missile, before difficulty scaling.");
            c.Number("Initial Missile Delay", 5, "Delay before the bombardment begins.");
            c.Number("Missile Interval", .3f, "Time between missiles.");
            c.Number("Barrage Radius", 2.5f, "Spread of missiles around a boss.");
            c.Number("Target Search Range", 50, "Range for finding targets after the boss dies.");
            c.Describe(() => $"During boss events, <style=cIsUtility>{c.Values.F("Starting Missiles"):0} missiles</style> bombard the area, dealing {c.Values.V("Boss Maximum Health Damage (%)", "%", "cIsDamage")} of bosses' <style=cIsDamage>maximum health</style> in damage. Collect <style=cIsUtility>${c.Values.F("Gold Per Missile"):0}</style> <style=cStack>(scales over time)</style> to add a missile, up to {c.Values.V("Maximum Missiles", "", "cIsUtility")}.");
            c.FieldValue(TypeName, "missileBarrageCount", "Starting Missiles", 1, "Start");
            c.FieldValue(TypeName, "initialMissileDelay", "Initial Missile Delay", 1, "StartWarBondOnBossGroup", "StartMissileCountdown");
            c.FieldValue(TypeName, "fireDelay", "Missile Interval", 1, "StartMissileBarrage", "UpdateBarrage");
            c.FieldValue(TypeName, "BarrageRadius", "Barrage Radius", 1, "CalculateHitPosition");
            c.FieldValue(TypeName, "searchRange", "Target Search Range", 1, "OnEnable");
            // Replaces the literal 50 in that method with the configured gold amount, never below
            // 1.
            c.Values.Literal(TypeName, "UpdateExtraMissileMoneyCount", 50, () => Mathf.Max(1, c.Values.F("Gold Per Missile")));
            c.Assets(TypeName);
            // Both postfixes are installed only if the item was enabled at load; after that,
            // Active decides at call time whether they change anything.
            if (!c.Values.Enabled.Value) return;
            Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(AccessTools.PropertyGetter(typeof(BarrageOnBossBehaviour), "maxBuffCount"), postfix: new HarmonyMethod(typeof(WarBonds), nameof(Maximum)));
            Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(BarrageOnBossBehaviour), "CalculateMissileDamage"), postfix: new HarmonyMethod(typeof(WarBonds), nameof(Damage)));
        }
        /// <summary>
        /// Rounds the stack-scaled total and clamps it at zero; for example, a total of 24.6
        /// becomes a cap of 25.
        /// </summary>
        static void Maximum(BarrageOnBossBehaviour __instance, ref int __result)
        {
            if (config.Values.Active) __result = Mathf.Max(0, Mathf.RoundToInt(config.Values.Total("Maximum Missiles", __instance.stack)));
        }
        /// <summary>
        /// Runs only with a live target and owner body. Bosses take a percentage of maximum health
        /// plus shield: 2000 health and 400 shield at 2.5 gives 2400 × 2.5 / 100 = 60. Other
        /// enemies take a percentage of the owner's damage: 12 damage at 3200 gives 384.
        /// </summary>
        static void Damage(BarrageOnBossBehaviour __instance, CharacterBody targetBody, ref float __result)
        {
            if (!(config.Values.Active && targetBody && __instance.body)) return;
            // The private isTargetBoss getter is looked up and invoked by reflection on every
            // call.
            bool boss = (bool)AccessTools.PropertyGetter(typeof(BarrageOnBossBehaviour), "isTargetBoss").Invoke(__instance, null);
            __result = boss
                ? (targetBody.maxHealth + targetBody.maxShield) * config.Values.Total("Boss Maximum Health Damage (%)", __instance.stack) / 100f
                : __instance.body.damage * config.Values.Total("Other Enemy Damage (%)", __instance.stack) / 100f;
        }
    }
}

namespace Tweaks.Items.Hex
{
    internal static class HexConfigSupport
    {
        /// <summary>
        /// Keyed by item name; registering the same id twice throws from Dictionary.Add.
        /// </summary>
        static readonly Dictionary<string, Action<HexConfig>> registrations = new Dictionary<string, Action<HexConfig>>();
        static bool subscribed;
        /// <summary>
        /// The onLoad subscription is added only on the first registration, so Load runs once for
        /// all items.
        /// </summary>
        internal static void Register(string id, Action<HexConfig> configure)
        {
            registrations.Add(id, configure);
            if (subscribed) return;
            subscribed = true;
            RoR2Application.onLoad += Load;
        }
        /// <summary>
        /// Runs after every registration is in. Items are visited in ordinal key order so config
        /// entries bind in a stable order. Missing or hidden items are skipped. PreserveText runs
        /// after each callback, so an item that called Describe keeps that text.
        /// </summary>
        static void Load()
        {
            Tweaks.Items.Uncommon.UncommonItemSupport.Ensure();
            foreach (var pair in registrations.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(pair.Key));
                if (!item || item.hidden) continue;
                var values = new HexConfig(item);
                pair.Value(values);
                values.PreserveText();
            }
            // Installed once, after every item has queued its field options.
            HexFieldOptions.Install();
        }
    }

    /// <summary>
    /// Wraps one item's UncommonConfig. The bind helpers record native values in DisplayValues,
    /// which Rewrite later uses to map numbers in the text to their current values.
    /// </summary>
    internal sealed class HexConfig
    {
        internal readonly Tweaks.Items.Uncommon.UncommonConfig Values;
        internal readonly string Id;
        /// <summary>
        /// Set by Describe, so PreserveText does not replace text that Describe already took over.
        /// </summary>
        bool described;
        internal readonly List<Tuple<float, Func<float>, string>> DisplayValues = new List<Tuple<float, Func<float>, string>>();
        static readonly BindingFlags Members = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Both sets stop prefabs and drop tables from being processed twice, including through
        /// cycles of projectile references.
        /// </summary>
        readonly HashSet<GameObject> scanned = new HashSet<GameObject>();
        readonly HashSet<PickupDropTable> tables = new HashSet<PickupDropTable>();
        internal HexConfig(ItemDef item)
        {
            Id = item.name;
            Values = new Tweaks.Items.Uncommon.UncommonConfig(Language.GetString(item.nameToken), Id, false, "Hex");
        }
        internal HexConfig(Tweaks.Items.Uncommon.UncommonConfig values, string id)
        { Values = values; Id = id; }
        /// <summary>
        /// Drops leading underscores, splits lower-to-upper case changes, and turns runs of
        /// underscores into spaces: "_damageCoefficient" becomes "damage Coefficient", "MAX_HP"
        /// becomes "MAX HP".
        /// </summary>
        internal static string Words(string text)
            => Regex.Replace(Regex.Replace(text.TrimStart('_'), "([a-z0-9])([A-Z])", "$1 $2"), "_+", " ");
        /// <summary>
        /// The first binding of a key wins, and later calls with the same key are ignored. Values
        /// are stored already scaled and limited to 0–100000: a native 0.5 with unit 100 is stored
        /// as 50 and described as "Vanilla: 50."
        /// </summary>
        internal void Number(string key, float value, string description, float unit = 1)
        {
            if (Values.Numbers.ContainsKey(key)) return;
            Values.N(key, value * unit, description + " Vanilla: " + (value * unit).ToString("0.####", CultureInfo.InvariantCulture) + ".", 0, 100000);
            DisplayValues.Add(Tuple.Create<float, Func<float>, string>(value * unit, () => Values.F(key), key));
        }
        /// <summary>
        /// Unlike Number, this has no duplicate check. It adds two display entries, the second
        /// under the key with " Per Stack" appended.
        /// </summary>
        internal void Pair(string key, float first, float extra, string description, float unit = 1)
        {
            Values.Pair(key, first * unit, extra * unit, description + " Vanilla: " + (first * unit) + (" +" + (extra * unit) + " per stack."), 0);
            DisplayValues.Add(Tuple.Create<float, Func<float>, string>(first * unit, () => Values.F(key), key));
            DisplayValues.Add(Tuple.Create<float, Func<float>, string>(extra * unit, () => Values.F(key + " Per Stack"), key + " Per Stack"));
        }
        /// <summary>
        /// The config holds the scaled value, and the literal patch receives it divided back by the
        /// unit: native 0.25 with unit 100 is shown as 25 and patched in as 0.25.
        /// </summary>
        internal void Literal(string type, string method, float native, string key, float unit = 1, int occurrence = 0, string anchor = null, int window = int.MaxValue)
        { Number(key, native, "Native balance value.", unit); Values.Literal(type, method, native, () => Values.F(key) / unit, anchor, occurrence, window); }
        /// <summary>
        /// Both the base and per-stack defaults start at the native value.
        /// </summary>
        internal void Count(string type, string method, string field, float native, string key, float unit = 1)
        {
            Pair(key, native, native, "Effect per item stack.", unit);
            Values.NativeCount(type, method, native, key, unit, field);
        }
        /// <summary>
        /// The native value is read from the static field as it is now, and negative or non-finite
        /// values are skipped. Each reader is "TypeName|Method", split at the last '|'. Field
        /// options are queued only if the item was enabled at load.
        /// </summary>
        internal void StaticField(string declaring, string fieldName, string[] readers)
        {
            Type type = typeof(CharacterBody).Assembly.GetType(declaring);
            FieldInfo field = type == null ? null : RaldaLio.ReflectionTools.Field(type, fieldName);
            if (field == null) return;
            float native = Convert.ToSingle(field.GetValue(null), CultureInfo.InvariantCulture);
            if (float.IsNaN(native) || float.IsInfinity(native) || native < 0) return;
            float unit = Unit(fieldName);
            string key = Words(fieldName) + (unit == 100 ? " (%)" : "");
            Number(key, native, "Native " + type.Name + "." + fieldName + ".", unit);
            if (!Values.Enabled.Value) return;
            foreach (string reader in readers)
            {
                int split = reader.LastIndexOf('|');
                string methodType = reader.Substring(0, split);
                string method = reader.Substring(split + 1);
                HexFieldOptions.Add(this, typeof(CharacterBody).Assembly.GetType(methodType), method, field, key, unit);
            }
        }
        /// <summary>
        /// Without an instance to read from, the native value is supplied by the caller; otherwise
        /// this matches StaticField.
        /// </summary>
        internal void InstanceField(string declaring, string fieldName, float native, string[] readers)
        {
            Type type = typeof(CharacterBody).Assembly.GetType(declaring);
            FieldInfo field = type == null ? null : RaldaLio.ReflectionTools.Field(type, fieldName);
            if (field == null) return;
            float unit = Unit(fieldName);
            string key = Words(fieldName) + (unit == 100 ? " (%)" : "");
            Number(key, native, "Native " + type.Name + "." + fieldName + ".", unit);
            if (!Values.Enabled.Value) return;
            foreach (string reader in readers)
            {
                int split = reader.LastIndexOf('|');
                HexFieldOptions.Add(this, typeof(CharacterBody).Assembly.GetType(reader.Substring(0, split)), reader.Substring(split + 1), field, key, unit);
            }
        }
        /// <summary>
        /// Binds no config entry itself, so the key must already be bound.
        /// </summary>
        internal void FieldValue(string type, string fieldName, string key, float unit, params string[] methods)
        {
            Type declaring = typeof(CharacterBody).Assembly.GetType(type);
            FieldInfo field = declaring == null ? null : RaldaLio.ReflectionTools.Field(declaring, fieldName);
            if (field == null || !Values.Enabled.Value) return;
            foreach (string method in methods) HexFieldOptions.Add(this, declaring, method, field, key, unit);
        }
        // Determines which native tuning members are shown as a percentage.
        static float Unit(string name) => name.IndexOf("proc", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : name.IndexOf("Coefficient", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith("Normalized", StringComparison.OrdinalIgnoreCase) || name.IndexOf("Percentage", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith("Fraction", StringComparison.OrdinalIgnoreCase) || name.StartsWith("regainPercent", StringComparison.OrdinalIgnoreCase) ? 100 : 1;
        /// <summary>
        /// Feeds each non-null static GameObject field of the named game types to Prefab.
        /// </summary>
        internal void Assets(params string[] types)
        {
            foreach (string name in types)
            {
                Type type = typeof(CharacterBody).Assembly.GetType(name);
                if (type == null) continue;
                foreach (FieldInfo field in type.GetFields(Members).Where(f => f.IsStatic && typeof(GameObject).IsAssignableFrom(f.FieldType)))
                {
                    if (field.GetValue(null) is GameObject prefab && prefab) Prefab(prefab);
                }
            }
        }
        /// <summary>
        /// Turns off save-on-set while binding so the many new entries are written once. A nested
        /// call from BindPrefab sees the flag already off and does not save; the outer call
        /// restores the flag and saves.
        /// </summary>
        internal void Prefab(GameObject prefab)
        {
            if (!prefab || scanned.Contains(prefab)) return;
            ConfigFile file = Values.Enabled.ConfigFile; bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false; try { BindPrefab(prefab); } finally { file.SaveOnConfigSet = save; if (save) file.Save(); }
        }
        void BindPrefab(GameObject prefab)
        {
            // Add both checks for and marks the prefab, which ends recursion through projectile
            // references.
            if (!prefab || !scanned.Add(prefab)) return;
            // Keeps generated keys unique within one prefab when several fields would produce the
            // same name.
            HashSet<string> keys = new HashSet<string>();
            foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Only game-assembly components are scanned, and ProjectileDamage and types with
                // cosmetic-sounding names are skipped.
                if (!component || component is RoR2.Projectile.ProjectileDamage || component.GetType().Assembly != typeof(CharacterBody).Assembly || Regex.IsMatch(component.GetType().Name, "(?i)(effect|visual|vfx|sound|camera|animation|audio)")) continue;
                foreach (FieldInfo field in component.GetType().GetFields(Members))
                {
                    // Only writable serialized instance fields are considered, either public or
                    // marked SerializeField, and never network SyncVars.
                    if ((field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)) || field.IsDefined(typeof(UnityEngine.Networking.SyncVarAttribute), true)) continue;
                    // Drop tables and projectile prefabs referenced by a field are followed and
                    // bound in turn.
                    if (typeof(PickupDropTable).IsAssignableFrom(field.FieldType)) DropTable(field.GetValue(component) as PickupDropTable);
                    else if (field.FieldType == typeof(GameObject))
                    { if (field.GetValue(component) is GameObject child && child && child.GetComponent<RoR2.Projectile.ProjectileController>()) Prefab(child); }
                    else if (field.FieldType == typeof(float) || field.FieldType == typeof(int) || field.FieldType == typeof(uint))
                    {
                        string name = field.Name;
                        // A field is kept only if its name contains a tuning word and none of the
                        // runtime-state words.
                        if (!Regex.IsMatch(name, "(?i)(damage|proc|duration|lifetime|radius|range|interval|frequency|heal|health|regen|barrier|shield|armor|armour|speed|force|chance|count|maximum|minimum|cooldown|recharge|targets|distance|cost|crit|stock|jump|acceleration)") || Regex.IsMatch(name, "(?i)(stopwatch|stopWatch|timer$|netId|hash$|networkInterval|counter$|current|spawned|index$|seed|step|sound|rtpc|visual|effectScale|angleOffset)")) continue;
                        float native = Convert.ToSingle(field.GetValue(component), CultureInfo.InvariantCulture);
                        // The upper limit matches the 100000 maximum that Number gives the entry.
                        if (native < 0 || float.IsNaN(native) || float.IsInfinity(native) || native > 100000) continue;
                        float unit = Unit(name);
                        // For example, prefab "BombProjectile", component
                        // "ProjectileImpactExplosion" and field "blastRadius" give "Bomb
                        // Projectile - Projectile Impact Explosion - blast Radius".
                        string key = Words(prefab.name) + " - " + Words(component.GetType().Name) + " - " + Words(name) + (unit == 100 ? " (%)" : "");
                        key = Common.CommonItemSupport.UniqueKey(keys, key);
                        Number(key, native, "Native " + prefab.name + "." + name + ".", unit);
                        if (!Values.Enabled.Value) continue;
                        // Writes the configured value divided by the unit, or restores the native
                        // value when inactive. Convert.ChangeType rounds for int fields.
                        Action apply = delegate { field.SetValue(component, Convert.ChangeType(Values.Active ? Values.F(key) / unit : native, field.FieldType, CultureInfo.InvariantCulture)); };
                        // Applied once now and again on every settings change; the handler is
                        // never unsubscribed.
                        apply.Invoke(); Config.ConfigManager.EffectiveSettingsChanged += apply;
                    }
                }
            }
        }
        /// <summary>
        /// Same binding as prefab fields, but without unit scaling, without name filters, and for
        /// float and int fields only.
        /// </summary>
        internal void DropTable(PickupDropTable table)
        {
            if (!table || !tables.Add(table)) return;
            foreach (FieldInfo field in table.GetType().GetFields(Members))
            {
                if ((field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)) || (field.FieldType != typeof(float) && field.FieldType != typeof(int))) continue;
                float native = Convert.ToSingle(field.GetValue(table)); if (native < 0) continue;
                string key = Words(table.name) + " - " + Words(field.Name);
                Number(key, native, "Native drop table value.", 1);
                if (!Values.Enabled.Value) continue;
                Action apply = delegate { field.SetValue(table, Convert.ChangeType(Values.Active ? Values.F(key) : native, field.FieldType)); };
                apply.Invoke(); Config.ConfigManager.EffectiveSettingsChanged += apply;
            }
        }
        /// <summary>
        /// Captures the current strings, then gives both the old tokens and new per-Id tokens live
        /// text, so anything still using the old tokens also changes. When inactive, the captured
        /// text is shown, and with no pickup delegate the old pickup text is always used.
        /// </summary>
        internal void Describe(Func<string> description, Func<string> pickup = null)
        {
            if (!Values.Enabled.Value) return;
            ItemDef item = Values.Item;
            if (!item) return;
            described = true;
            string oldDescription = item.descriptionToken, oldPickup = item.pickupToken;
            string old = Language.GetString(oldDescription), oldPick = Language.GetString(oldPickup);
            string desc = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_DESC";
            string pick = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_PICKUP";
            Func<string> body = () => Values.Active ? description() : old;
            Func<string> tile = () => Values.Active && pickup != null ? pickup() : oldPick;
            Tweaks.Items.Common.CommonItemSupport.Text(oldDescription, body);
            Tweaks.Items.Common.CommonItemSupport.Text(oldPickup, tile);
            Tweaks.Items.Common.CommonItemSupport.Text(desc, body);
            Tweaks.Items.Common.CommonItemSupport.Text(pick, tile);
            item.descriptionToken = desc;
            item.pickupToken = pick;
        }
        /// <summary>
        /// For items that never called Describe, numbers in the original description are rewritten
        /// while active, and the pickup text stays fixed.
        /// </summary>
        internal void PreserveText()
        {
            if (described || !Values.Enabled.Value) return;
            ItemDef item = Values.Item; if (!item) return;
            string old = Language.GetString(item.descriptionToken), pickup = Language.GetString(item.pickupToken);
            string descriptionToken = item.descriptionToken, pickupToken = item.pickupToken;
            Tweaks.Items.Common.CommonItemSupport.Text(descriptionToken, () => Values.Active ? Rewrite(old) : old);
            Tweaks.Items.Common.CommonItemSupport.Text(pickupToken, () => pickup);
        }
        /// <summary>
        /// Numbers preceded by a word character or '#' are left alone. A number is replaced only
        /// when the display entries whose native value equals it all give one current value. With
        /// (250, →300) alone, "250% damage" becomes "300% damage". If the current values are 300
        /// and 400, it stays 250.
        /// </summary>
        internal string Rewrite(string text)
        {
            return Regex.Replace(text, @"(?<![\w#])\d+(?:\.\d+)?", m =>
            {
                float native;
                if (!float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out native)) return m.Value;
                var current = DisplayValues.Where(v => Mathf.Abs(v.Item1 - native) < .00001f).ToList();
                if (current.Count == 0) return m.Value;
                var values = current.Select(v => v.Item2()).Distinct().ToArray();
                return values.Length == 1 ? values[0].ToString("0.####", CultureInfo.InvariantCulture) : m.Value;
            });
        }
    }
}
