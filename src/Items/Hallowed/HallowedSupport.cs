/*
 * Sets up configurable values for a group of items. Each item module registers a callback by item
 * name. When the game loads, every visible registered item gets a HallowedConfig, its callback
 * runs, and then its text is kept or rewritten. HallowedConfig turns native numbers (IL literals,
 * stack counts, static and instance fields, serialized fields on prefab components and drop
 * tables) into config entries. Prefab and drop-table fields are written directly and written again
 * whenever settings change. Field reads inside game methods are collected by HallowedFieldOptions,
 * and all of them are transpiled once, after every callback has run. DisplayValues records each
 * native number beside a getter for its current value, so numbers in item descriptions can follow
 * the config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
using RaldaLio;
using Object = UnityEngine.Object;

namespace Tweaks.Items.Hallowed
{
    internal static class HallowedSupport
    {
        /// <summary>
        /// Keyed by item internal name. Dictionary.Add throws if the same id is registered twice.
        /// </summary>
        private static readonly Dictionary<string, Action<HallowedConfig>> registrations = new Dictionary<string, Action<HallowedConfig>>();
        /// <summary>
        /// Makes Load subscribe to RoR2Application.onLoad only once, however many items register.
        /// </summary>
        private static bool subscribed;

        internal static void Register(string id, Action<HallowedConfig> configure)
        {
            registrations.Add(id, configure);
            if (subscribed) return;
            subscribed = true;
            RoR2Application.onLoad += Load;
        }

        private static void Load()
        {
            UncommonItemSupport.Ensure();
            // Ordinal key order makes config creation order independent of registration order.
            foreach (var registration in registrations.OrderBy(p => p.Key, System.StringComparer.Ordinal))
            {
                var item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(registration.Key));
                // Unknown or hidden items are skipped, so their callbacks never run.
                if (!item || item.hidden) continue;
                var wrapper = new HallowedConfig(item);
                // The callback runs before PreserveText, so a Describe call inside it sets
                // `described` and stops PreserveText from replacing that text.
                registration.Value(wrapper);
                wrapper.PreserveText();
            }
            // Installed after every callback, so each collected method is transpiled once with the
            // rules of all items.
            HallowedFieldOptions.Install();
        }
    }

    internal sealed class HallowedConfig
    {
        internal readonly UncommonConfig Values;
        internal readonly string Id;
        /// <summary>
        /// Set by Describe, and tells PreserveText to leave the item's text alone.
        /// </summary>
        private bool described;
        /// <summary>
        /// Prefabs already bound, which stops repeat binding and endless recursion through
        /// projectile prefabs that refer to each other.
        /// </summary>
        private readonly HashSet<GameObject> scanned = new();
        private readonly HashSet<PickupDropTable> tables = new();
        /// <summary>
        /// Each entry is the native value in display units, a getter for the current configured
        /// value, and the key. Rewrite uses these to swap numbers in text.
        /// </summary>
        internal readonly List<Tuple<float, Func<float>, string>> DisplayValues = new();
        /// <summary>
        /// DeclaredOnly means fields inherited from base types are not scanned.
        /// </summary>
        private static readonly BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal HallowedConfig(ItemDef item)
        {
            Id = item.name;
            Values = new UncommonConfig(Language.GetString(item.nameToken), Id, false, "Hallowed");
        }

        internal HallowedConfig(UncommonConfig values, string id)
        {
            Values = values;
            Id = id;
        }

        /// <summary>
        /// Turns an identifier into spaced words. For example, "_baseDamageCoefficient" loses the
        /// leading underscore and becomes "base Damage Coefficient", and "MAX_STACK" becomes "MAX
        /// STACK".
        /// </summary>
        internal static string Words(string text) => Regex.Replace(Regex.Replace(text.TrimStart('_'), "([a-z0-9])([A-Z])", "$1 $2"), "_+", " ");

        /// <summary>
        /// The first registration of a key wins, and later calls with the same key do nothing. The
        /// value is stored scaled by unit, so 0.25 with unit 100 becomes 25, with "Vanilla: 25." in
        /// its description.
        /// </summary>
        internal void Number(string key, float value, string description, float unit = 1f)
        {
            if (Values.Numbers.ContainsKey(key)) return;
            Values.N(key, value * unit, description + " Vanilla: " + (value * unit).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ".");
            DisplayValues.Add(Tuple.Create(value * unit, (Func<float>)(() => Values.F(key)), key));
        }

        /// <summary>
        /// Adds two display entries, one for the base value and one for "&lt;key&gt; Per Stack".
        /// Unlike Number, it does not check for an existing key.
        /// </summary>
        internal void Pair(string key, float first, float extra, string description, float unit = 1f)
        {
            Values.Pair(key, first * unit, extra * unit, description + " Vanilla: " + (first * unit) + " +" + (extra * unit) + " per stack.");
            DisplayValues.Add(Tuple.Create(first * unit, (Func<float>)(() => Values.F(key)), key));
            DisplayValues.Add(Tuple.Create(extra * unit, (Func<float>)(() => Values.F(key + " Per Stack")), key + " Per Stack"));
        }

        /// <summary>
        /// The config holds the value in display units, so the getter divides by unit before
        /// passing it to Values.Literal.
        /// </summary>
        internal void Literal(string type, string method, float native, string key, float unit = 1f, int occurrence = 0,
                              string anchor = null, int window = int.MaxValue)
        {
            Number(key, native, "Native balance value.", unit);
            Values.Literal(type, method, native, () => Values.F(key) / unit, anchor, occurrence, window);
        }

        /// <summary>
        /// The base value and the per-stack value both default to the same native number.
        /// </summary>
        internal void Count(string type, string method, string field, float native, string key, float unit = 1f)
        {
            Pair(key, native, native, "Effect per item stack.", unit);
            Values.NativeCount(type, method, native, key, unit, field);
        }

        /// <summary>
        /// The native value is read from the static field itself, and negative, NaN or infinite
        /// values are skipped. Each reader has the form "Full.Type.Name|MethodName" and is split at
        /// the last '|'. The config entry is created even when disabled, but reader methods are
        /// registered only when enabled.
        /// </summary>
        internal void StaticField(string declaring, string fieldName, params string[] readers)
        {
            var owner = typeof(CharacterBody).Assembly.GetType(declaring);
            var field = owner == null ? null : ReflectionTools.Field(owner, fieldName);
            if (field == null) return;
            float native = Convert.ToSingle(field.GetValue(null), System.Globalization.CultureInfo.InvariantCulture);
            if (float.IsNaN(native) || float.IsInfinity(native) || native < 0f) return;
            float unit = Unit(fieldName);
            string key = Words(fieldName) + (unit == 100f ? " (%)" : "");
            Number(key, native, "Native " + owner.Name + "." + fieldName + ".", unit);
            if (!Values.Enabled.Value) return;
            foreach (string text in readers)
            {
                int split = text.LastIndexOf('|');
                HallowedFieldOptions.Add(this, typeof(CharacterBody).Assembly.GetType(text.Substring(0, split)),
                                         text.Substring(split + 1), field, key, unit);
            }
        }

        /// <summary>
        /// Takes the native value as an argument, since no instance is at hand, and does not
        /// range-check it.
        /// </summary>
        internal void InstanceField(string declaring, string fieldName, float native, string[] readers)
        {
            var owner = typeof(CharacterBody).Assembly.GetType(declaring);
            var field = owner == null ? null : ReflectionTools.Field(owner, fieldName);
            if (field == null) return;
            float unit = Unit(fieldName);
            string key = Words(fieldName) + (unit == 100f ? " (%)" : "");
            Number(key, native, "Native " + owner.Name + "." + fieldName + ".", unit);
            if (!Values.Enabled.Value) return;
            foreach (string text in readers)
            {
                int split = text.LastIndexOf('|');
                HallowedFieldOptions.Add(this, typeof(CharacterBody).Assembly.GetType(text.Substring(0, split)),
                                         text.Substring(split + 1), field, key, unit);
            }
        }

        /// <summary>
        /// Names containing "proc" always stay at 1, so "procCoefficient" is not scaled. Other
        /// names matching Coefficient, Normalized, Percentage, Fraction or regainPercent get 100,
        /// so a coefficient of 0.5 is shown as 50 with a " (%)" key.
        /// </summary>
        private static float Unit(string name) => name.IndexOf("proc", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 :
            name.IndexOf("Coefficient", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.EndsWith("Normalized", StringComparison.OrdinalIgnoreCase) ||
            name.IndexOf("Percentage", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.EndsWith("Fraction", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("regainPercent", StringComparison.OrdinalIgnoreCase) ? 100 : 1;

        /// <summary>
        /// Binds every non-null static GameObject field of each named type. Type names that are not
        /// found are skipped.
        /// </summary>
        internal void Assets(params string[] types)
        {
            foreach (string text in types)
            {
                var type = typeof(CharacterBody).Assembly.GetType(text);
                if (type == null) continue;
                foreach (var field in type.GetFields(Members).Where(f => f.IsStatic && typeof(GameObject).IsAssignableFrom(f.FieldType)))
                    if (field.GetValue(null) is GameObject prefab && prefab) Prefab(prefab);
            }
        }

        /// <summary>
        /// Config saving on every set is switched off while binding, so many new entries cause one
        /// file write. The finally block restores the flag and saves even if binding throws. A
        /// nested call from BindPrefab sees the flag already off and does not save, so only the
        /// outermost call writes the file.
        /// </summary>
        internal void Prefab(GameObject prefab)
        {
            if (!prefab || scanned.Contains(prefab)) return;
            var file = Values.Enabled.ConfigFile;
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { BindPrefab(prefab); }
            finally
            {
                file.SaveOnConfigSet = save;
                if (save) file.Save();
            }
        }

        private void BindPrefab(GameObject prefab)
        {
            // The prefab is marked as scanned before its children are visited, which ends
            // reference cycles.
            if (!prefab || !scanned.Add(prefab)) return;
            var keys = new HashSet<string>();
            // Includes inactive children. Components outside the game assembly, and
            // ProjectileDamage components, are ignored.
            foreach (var component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component || component is RoR2.Projectile.ProjectileDamage || component.GetType().Assembly != typeof(CharacterBody).Assembly) continue;
                // Skips presentation components by type name.
                if (Regex.IsMatch(component.GetType().Name, "(?i)(effect|visual|vfx|sound|camera|animation|audio)")) continue;
                foreach (var field in component.GetType().GetFields(Members))
                {
                    // Only instance fields that Unity serializes are considered: public or marked
                    // SerializeField, and not readonly, const or NonSerialized. Networked SyncVar
                    // fields are skipped next.
                    if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))) continue;
                    if (field.IsDefined(typeof(UnityEngine.Networking.SyncVarAttribute), true)) continue;
                    if (typeof(PickupDropTable).IsAssignableFrom(field.FieldType)) DropTable(field.GetValue(component) as PickupDropTable);
                    else if (field.FieldType == typeof(GameObject))
                    {
                        var child = field.GetValue(component) as GameObject;
                        // A GameObject field is followed only when it points to a projectile
                        // prefab.
                        if (child && child.GetComponent<RoR2.Projectile.ProjectileController>()) Prefab(child);
                    }
                    else if (field.FieldType == typeof(float) || field.FieldType == typeof(int) || field.FieldType == typeof(uint))
                    {
                        string name = field.Name;
                        // A field must have a gameplay word in its name and none of the
                        // runtime-state or presentation words.
                        if (!Regex.IsMatch(name, "(?i)(damage|proc|duration|lifetime|radius|range|interval|frequency|heal|health|regen|barrier|shield|armor|armour|speed|force|chance|count|maximum|minimum|cooldown|recharge|targets|distance|cost|crit|stock|jump|acceleration)") ||
                            Regex.IsMatch(name, "(?i)(stopwatch|stopWatch|timer$|netId|hash$|networkInterval|counter$|current|spawned|index$|seed|step|sound|rtpc|visual|effectScale|angleOffset)")) continue;
                        float native = Convert.ToSingle(field.GetValue(component), System.Globalization.CultureInfo.InvariantCulture);
                        // Negative, non-finite or very large values are skipped.
                        if (native < 0f || float.IsNaN(native) || float.IsInfinity(native) || native > 100000f) continue;
                        float unit = Unit(name);
                        // For example, prefab "Orb", component "OrbZone" and field "blastRadius"
                        // give "Orb - Orb Zone - blast Radius".
                        string key = Words(prefab.name) + " - " + Words(component.GetType().Name) + " - " + Words(name) + (unit == 100f ? " (%)" : "");
                        key = Common.CommonItemSupport.UniqueKey(keys, key);
                        Number(key, native, "Native " + prefab.name + "." + name + ".", unit);
                        if (!Values.Enabled.Value) continue;
                        // When Active, the config value divided by unit is written back. Otherwise
                        // the native value captured here is restored. Convert.ChangeType rounds to
                        // the nearest value for int and uint fields.
                        Action apply = () => field.SetValue(component, Convert.ChangeType(Values.Active ? Values.F(key) / unit : native, field.FieldType,
                                                                                          System.Globalization.CultureInfo.InvariantCulture));
                        apply();
                        // The same closure runs again whenever the effective settings change, so
                        // the field follows the config at runtime.
                        Config.ConfigManager.EffectiveSettingsChanged += apply;
                    }
                }
            }
        }

        /// <summary>
        /// Each table is handled once. Only float and int fields are used, with no unit scaling,
        /// and keys are built from the table and field names.
        /// </summary>
        internal void DropTable(PickupDropTable table)
        {
            if (!table || !tables.Add(table)) return;
            foreach (var field in table.GetType().GetFields(Members))
            {
                if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))) continue;
                if (field.FieldType != typeof(float) && field.FieldType != typeof(int)) continue;
                float native = Convert.ToSingle(field.GetValue(table));
                if (native < 0f) continue;
                string key = Words(table.name) + " - " + Words(field.Name);
                Number(key, native, "Native drop table value.");
                if (!Values.Enabled.Value) continue;
                Action apply = () => field.SetValue(table, Convert.ChangeType(Values.Active ? Values.F(key) : native, field.FieldType));
                apply();
                Config.ConfigManager.EffectiveSettingsChanged += apply;
            }
        }

        /// <summary>
        /// Applies only when the config is enabled and the item exists. The original strings are
        /// captured now, so an inactive config shows them again. Both the old tokens and the new
        /// per-item tokens are bound to the same text functions, and the item is switched to the
        /// new tokens. When pickup is null, the original pickup text is kept.
        /// </summary>
        internal void Describe(Func<string> description, Func<string> pickup = null)
        {
            if (!Values.Enabled.Value) return;
            var item = Values.Item;
            if (!item) return;
            described = true;
            string oldDescription = item.descriptionToken;
            string oldPickup = item.pickupToken;
            string old = Language.GetString(oldDescription);
            string oldPick = Language.GetString(oldPickup);
            string effectiveDescription = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_DESC";
            string effectivePickup = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_PICKUP";
            Func<string> descriptionText = () => Values.Active ? description() : old;
            Func<string> pickupText = () => Values.Active && pickup != null ? pickup() : oldPick;
            Common.CommonItemSupport.Text(oldDescription, descriptionText);
            Common.CommonItemSupport.Text(oldPickup, pickupText);
            Common.CommonItemSupport.Text(effectiveDescription, descriptionText);
            Common.CommonItemSupport.Text(effectivePickup, pickupText);
            item.descriptionToken = effectiveDescription;
            item.pickupToken = effectivePickup;
        }

        internal void PreserveText()
        {
            // Items that called Describe, or whose config is disabled, are left alone.
            if (described || !Values.Enabled.Value) return;
            var item = Values.Item;
            if (!item) return;
            string old = Language.GetString(item.descriptionToken);
            string pickup = Language.GetString(item.pickupToken);
            // The description is rewritten from the text captured here, while the pickup text
            // stays as it was.
            Common.CommonItemSupport.Text(item.descriptionToken, () => Values.Active ? Rewrite(old) : old);
            Common.CommonItemSupport.Text(item.pickupToken, () => pickup);
        }

        internal string Rewrite(string text)
        {
            // Matches numbers that do not follow a word character or '#'. Each match is replaced
            // with the current value when its native value is known and every matching entry now
            // agrees. For example, with an entry (5, getter giving 8), "5 seconds" becomes "8
            // seconds". If two entries share 5 but give 8 and 10, the text keeps 5.
            return Regex.Replace(text, @"(?<![\w#])\d+(?:\.\d+)?", match =>
            {
                if (!float.TryParse(match.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float native)) return match.Value;
                var matches = DisplayValues.Where(v => Mathf.Abs(v.Item1 - native) < .00001f).ToList();
                if (matches.Count == 0) return match.Value;
                var values = matches.Select(v => v.Item2()).Distinct().ToArray();
                return values.Length == 1 ? values[0].ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : match.Value;
            });
        }
    }

    internal static class HallowedFieldOptions
    {
        private sealed class Rule { internal HallowedConfig Config; internal System.Reflection.FieldInfo Field; internal string Key; internal float Unit; }
        private static readonly List<Rule> rules = new();
        /// <summary>
        /// Maps each method to be patched to the ids of the rules for the fields it reads.
        /// </summary>
        private static readonly Dictionary<System.Reflection.MethodBase, List<int>> methods = new();

        /// <summary>
        /// Registers every overload with the given name. A field gets at most one rule per method,
        /// and ids are list positions, so rules are only ever appended.
        /// </summary>
        internal static void Add(HallowedConfig c, Type type, string name, System.Reflection.FieldInfo field, string key, float unit)
        {
            if (type == null) return;
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == name))
            {
                if (!methods.TryGetValue(method, out var ids)) methods[method] = ids = new List<int>();
                if (ids.Any(i => rules[i].Field == field)) continue;
                ids.Add(rules.Count);
                rules.Add(new Rule { Config = c, Field = field, Key = key, Unit = unit });
            }
        }

        internal static void Install()
        {
            foreach (var method in methods.Keys) UncommonItemSupport.Harmony.Patch(method, transpiler: new HarmonyMethod(typeof(HallowedFieldOptions), "IL"));
        }

        /// <summary>
        /// When Active, returns the config value divided by unit; otherwise it returns the value
        /// the game just read. For example, 25 with unit 100 gives 0.25.
        /// </summary>
        private static float F(float native, int id)
        {
            var rule = rules[id];
            return rule.Config.Values.Active ? rule.Config.Values.F(rule.Key) / rule.Unit : native;
        }

        private static int I(int native, int id) => Mathf.RoundToInt(F(native, id));
        /// <summary>
        /// Clamped at zero before the cast, so a negative setting cannot wrap around.
        /// </summary>
        private static uint W(uint native, int id) => (uint)Mathf.Max(0, Mathf.RoundToInt(F(native, id)));

        private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input, System.Reflection.MethodBase __originalMethod)
        {
            foreach (var instruction in input)
            {
                yield return instruction;
                if (instruction.opcode != System.Reflection.Emit.OpCodes.Ldsfld && instruction.opcode != System.Reflection.Emit.OpCodes.Ldfld) continue;
                foreach (int id in methods[__originalMethod]) if (Equals(instruction.operand, rules[id].Field))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4, id);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, ReflectionTools.Method(typeof(HallowedFieldOptions), rules[id].Field.FieldType == typeof(float) ? "F" :
                        rules[id].Field.FieldType == typeof(uint) ? "W" : "I"));
                    break;
                }
            }
        }
    }
}
