/*
 * Exposes a legendary item's balance numbers as config entries and feeds the configured values
 * back into the game. Number and Pair create each entry and record its native value with a live
 * getter in DisplayValues, which Rewrite later uses to swap native numbers in item text for
 * configured ones. Values reach the game by three routes: literal replacement through
 * Values.Literal, direct writes to fields of scanned prefabs and drop tables that re-run on
 * EffectiveSettingsChanged, and field-read rules queued in LegendaryFieldOptions. Those rules only
 * act on methods already recorded when LegendaryFieldOptions.Install runs, so every Add call has
 * to come before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RaldaLio;
using Tweaks.Items.Common;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Legendary
{
    /// <summary>
    /// Wraps one item's UncommonConfig; the two sets keep each prefab and drop table from being
    /// bound more than once.
    /// </summary>
    internal sealed class LegendaryConfig
    {
        internal readonly UncommonConfig Values;
        internal readonly string Id;
        /// <summary>
        /// Each row holds the value as it appears in text (native times unit), a getter for the
        /// current configured value, and the key; Rewrite matches text numbers against the first
        /// item.
        /// </summary>
        internal readonly List<Tuple<float, Func<float>, string>> DisplayValues =
            new List<Tuple<float, Func<float>, string>>();
        /// <summary>
        /// Set by Describe so that a later PreserveText call leaves the item's text alone.
        /// </summary>
        private bool described;
        /// <summary>
        /// Stops BindPrefab from looping when projectile prefabs reference each other.
        /// </summary>
        private readonly HashSet<GameObject> scanned =
            new HashSet<GameObject>();
        private readonly HashSet<PickupDropTable> tables =
            new HashSet<PickupDropTable>();

        /// <summary>
        /// The id comes from the item's internal name and the displayed name from its localized
        /// nameToken.
        /// </summary>
        internal LegendaryConfig(ItemDef item)
        {
            Id = item.name;
            Values = new UncommonConfig(Language.GetString(item.nameToken),
                Id, false, "03 Legendary");
        }

        internal LegendaryConfig(UncommonConfig values, string id)
        {
            Values = values;
            Id = id;
        }

        /// <summary>
        /// Strips leading underscores, splits camelCase and turns underscore runs into spaces, e.g.
        /// "_damageSentToPool" becomes "damage Sent To Pool".
        /// </summary>
        internal static string Words(string text)
        {
            return Regex.Replace(Regex.Replace(
                    text.TrimStart('_'), "([a-z0-9])([A-Z])", "$1 $2"),
                "_+", " ");
        }

        /// <summary>
        /// A key that already exists returns early, so repeated registration adds neither a second
        /// entry nor a second display row. Default and "Vanilla" text use native times unit, e.g.
        /// 0.45 with unit 100 gives 45, and 0 and 100000 are passed to Values.N as limits.
        /// </summary>
        internal void Number(
            string key, float value, string description, float unit = 1)
        {
            if (Values.Numbers.ContainsKey(key)) return;
            Values.N(
                key, value * unit,
                description + " Vanilla: " + (value * unit)
                    .ToString("0.####", CultureInfo.InvariantCulture) + ".",
                0, 100000);
            // The getter reads the config at call time, so Rewrite sees edits made after
            // registration.
            DisplayValues.Add(Tuple.Create(value * unit,
                new Func<float>(() => Values.F(key)), key));
        }

        /// <summary>
        /// Registers a first-stack value plus a per-stack increment; the second display row reads
        /// key + " Per Stack", the name under which the increment is looked up.
        /// </summary>
        internal void Pair(string key, float first, float extra,
            string description, float unit = 1)
        {
            Values.Pair(key, first * unit, extra * unit,
                description + " Vanilla: " + (first * unit) + " +" +
                (extra * unit) + " per stack.", 0);
            DisplayValues.Add(Tuple.Create(first * unit,
                new Func<float>(() => Values.F(key)), key));
            DisplayValues.Add(Tuple.Create(extra * unit,
                new Func<float>(() => Values.F(key + " Per Stack")),
                key + " Per Stack"));
        }

        /// <summary>
        /// The config holds native times unit while the patched literal receives the configured
        /// value divided by unit, so the game gets back the original scale; anchor, occurrence and
        /// window are passed to Values.Literal to choose which copy of the constant is replaced.
        /// </summary>
        internal void Literal(string type, string method, float native,
            string key, float unit = 1, int occurrence = 0,
            string anchor = null, int window = int.MaxValue)
        {
            Number(key, native, "Native balance value.", unit);
            Values.Literal(type, method, native,
                () => (Values.F(key) / unit), anchor, occurrence, window);
        }

        /// <summary>
        /// Uses the native value for both the first stack and each extra stack, e.g. 2.5 with unit
        /// 100 yields 250 and +250 per stack.
        /// </summary>
        internal void Count(string type, string method, string field,
            float native, string key, float unit = 1)
        {
            Pair(key, native, native, "Effect per item stack.", unit);
            Values.NativeCount(type, method, native, key, unit, field);
        }

        /// <summary>
        /// Each reader is "TypeName|MethodName", split at the last '|'. An unknown type or field
        /// registers nothing.
        /// </summary>
        internal void StaticField(string declaring, string fieldName,
            params string[] readers)
        {
            Type type = typeof(CharacterBody).Assembly.GetType(declaring);
            FieldInfo field = type == null ? null :
                ReflectionTools.Field(type, fieldName);
            if (field == null) return;
            float native = Convert.ToSingle(field.GetValue(null),
                CultureInfo.InvariantCulture);
            // NaN, infinite and negative values are rejected before any entry is created.
            if (float.IsNaN(native) || float.IsInfinity(native) || native < 0) return;
            float unit = Unit(fieldName);
            // Percent-scaled names get a " (%)" suffix, e.g. "damageCoefficient" becomes "damage
            // Coefficient (%)".
            string name = Words(fieldName) + (unit == 100 ? " (%)" : "");
            Number(name, native, "Native " + type.Name + "." + fieldName + ".", unit);
            // The entry exists even when the item is disabled; only the IL read rules are skipped.
            if (!Values.Enabled.Value) return;
            foreach (string reader in readers)
            {
                int split = reader.LastIndexOf('|');
                string methodType = reader.Substring(0, split);
                string methodName = reader.Substring(split + 1);
                LegendaryFieldOptions.Add(this,
                    typeof(CharacterBody).Assembly.GetType(methodType),
                    methodName, field, name, unit);
            }
        }

        /// <summary>
        /// Same flow as StaticField, but the caller supplies the native value because an instance
        /// field has no value without an object.
        /// </summary>
        internal void InstanceField(string declaring, string fieldName,
            float native, params string[] readers)
        {
            Type type = typeof(CharacterBody).Assembly.GetType(declaring);
            FieldInfo field = type == null ? null :
                ReflectionTools.Field(type, fieldName);
            if (field == null) return;
            float unit = Unit(fieldName);
            string name = Words(fieldName) + (unit == 100 ? " (%)" : "");
            Number(name, native, "Native " + type.Name + "." + fieldName + ".", unit);
            if (!Values.Enabled.Value) return;
            foreach (string reader in readers)
            {
                int split = reader.LastIndexOf('|');
                LegendaryFieldOptions.Add(this,
                    typeof(CharacterBody).Assembly.GetType(reader.Substring(0, split)),
                    reader.Substring(split + 1), field, name, unit);
            }
        }

        /// <summary>
        /// Adds read rules for a key registered elsewhere without creating an entry. unit must
        /// match how the key is stored: NetworkedSuffering keeps "Shared Damage (%)" as 45 and
        /// passes 100 here, so the game reads 0.45.
        /// </summary>
        internal void FieldValue(string type, string fieldName, string key,
            float unit, params string[] methods)
        {
            Type value = typeof(CharacterBody).Assembly.GetType(type);
            FieldInfo field = value == null ? null :
                ReflectionTools.Field(value, fieldName);
            if (field == null || !Values.Enabled.Value) return;
            foreach (string method in methods)
                LegendaryFieldOptions.Add(this, value, method, field, key, unit);
        }

        /// <summary>
        /// Anything containing "proc" is checked first and stays 1, so "procCoefficient" is not
        /// scaled even though it contains "Coefficient"; other fraction-like names get 100 so they
        /// display as percentages.
        /// </summary>
        private static float Unit(string name)
        {
            return name.IndexOf("proc", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 :
                name.IndexOf("Coefficient", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.EndsWith("Normalized", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("Percentage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.EndsWith("Fraction", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("regainPercent", StringComparison.OrdinalIgnoreCase) ? 100 : 1;
        }

        /// <summary>
        /// Reads every static GameObject field declared directly on each named type and binds the
        /// prefab it holds; unknown type names and empty fields are skipped.
        /// </summary>
        internal void Assets(params string[] types)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Static | BindingFlags.DeclaredOnly;
            foreach (string name in types)
            {
                Type owner = typeof(CharacterBody).Assembly.GetType(name);
                if (owner == null) continue;
                foreach (FieldInfo field in owner.GetFields(flags))
                {
                    if (!field.IsStatic || !typeof(GameObject)
                        .IsAssignableFrom(field.FieldType)) continue;
                    GameObject prefab = field.GetValue(null) as GameObject;
                    if (prefab) Prefab(prefab);
                }
            }
        }

        /// <summary>
        /// Saving is switched off while a prefab tree binds so the many new entries cause one save
        /// at most, and the previous setting is restored even if binding throws. A nested call made
        /// from BindPrefab captures false and so does not save on its own.
        /// </summary>
        internal void Prefab(GameObject prefab)
        {
            if (!prefab || scanned.Contains(prefab)) return;
            ConfigFile file = Values.Enabled.ConfigFile;
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                BindPrefab(prefab);
            }
            finally
            {
                file.SaveOnConfigSet = save;
                if (save) file.Save();
            }
        }

        /// <summary>
        /// Walks every MonoBehaviour in the prefab and its children, inactive ones included,
        /// skipping ProjectileDamage, components outside the game assembly and types whose names
        /// look cosmetic.
        /// </summary>
        private void BindPrefab(GameObject prefab)
        {
            if (!prefab || !scanned.Add(prefab)) return;
            // Shared across all components of this prefab so UniqueKey sees every key already
            // built for it.
            HashSet<string> names = new HashSet<string>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (MonoBehaviour component in prefab
                .GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component || component is RoR2.Projectile.ProjectileDamage ||
                    component.GetType().Assembly != typeof(CharacterBody).Assembly ||
                    Regex.IsMatch(component.GetType().Name,
                        "(?i)(effect|visual|vfx|sound|camera|animation|audio)"))
                {
                    continue;
                }
                foreach (FieldInfo field in component.GetType().GetFields(flags))
                {
                    // Keeps only fields Unity serializes: public or marked SerializeField, and not
                    // static, readonly, const or NonSerialized.
                    if (field.IsStatic || field.IsInitOnly || field.IsLiteral ||
                        field.IsNotSerialized ||
                        (!field.IsPublic && !field.IsDefined(
                            typeof(SerializeField), true))) continue;
                    if (field.IsDefined(typeof(SyncVarAttribute), true)) continue;
                    // Drop tables and projectile prefabs found on the component are followed
                    // rather than exposed as numbers.
                    if (typeof(PickupDropTable).IsAssignableFrom(field.FieldType))
                    {
                        DropTable(field.GetValue(component) as PickupDropTable);
                        continue;
                    }
                    if (field.FieldType == typeof(GameObject))
                    {
                        GameObject nested = field.GetValue(component) as GameObject;
                        // Only GameObjects carrying a ProjectileController are scanned further;
                        // other referenced objects are ignored.
                        if (nested &&
                            nested.GetComponent<RoR2.Projectile.ProjectileController>())
                            Prefab(nested);
                        continue;
                    }
                    if (field.FieldType != typeof(float) &&
                        field.FieldType != typeof(int) && field.FieldType != typeof(uint)) continue;
                    string key = field.Name;
                    // A field must match one balance word and none of the runtime-state words,
                    // e.g. "damageCoefficient" passes while "damageTimer" is dropped by "timer$".
                    if (!Regex.IsMatch(key,
                            "(?i)(damage|proc|duration|lifetime|radius|range|interval|" +
                            "frequency|heal|health|regen|barrier|shield|armor|armour|" +
                            "speed|force|chance|count|maximum|minimum|cooldown|recharge|" +
                            "targets|distance|cost|crit|stock|jump|acceleration)") ||
                        Regex.IsMatch(key, "(?i)(stopwatch|stopWatch|timer$|netId|hash$|" +
                            "networkInterval|counter$|current|spawned|index$|seed|step|" +
                            "sound|rtpc|visual|effectScale|angleOffset)")) continue;
                    float native = Convert.ToSingle(field.GetValue(component),
                        CultureInfo.InvariantCulture);
                    // Values above 100000 are skipped, matching the upper limit Number passes for
                    // the entry.
                    if (native < 0 || float.IsNaN(native) ||
                        float.IsInfinity(native) || native > 100000) continue;
                    float unit = Unit(key);
                    // Keys read "prefab - component - field", e.g. field "blastRadius" on
                    // "ImpactBlast" in "FireballProjectile" gives "Fireball Projectile - Impact
                    // Blast - blast Radius".
                    string name = Words(prefab.name) + " - " + Words(
                        component.GetType().Name) + " - " + Words(key) +
                        (unit == 100 ? " (%)" : "");
                    name = CommonItemSupport.UniqueKey(names, name);
                    Number(name, native, "Native " + prefab.name + "." + key + ".", unit);
                    if (!Values.Enabled.Value) continue;
                    // While active, writes the configured value divided by unit, otherwise the
                    // native value captured here, so deactivating the item restores the prefab;
                    // Convert.ChangeType rounds to the nearest whole number for int and uint
                    // fields.
                    Action apply = () => field.SetValue(component, Convert.ChangeType(
                        Values.Active ? Values.F(name) / unit : native,
                        field.FieldType, CultureInfo.InvariantCulture));
                    apply();
                    // Re-applied on every later settings change, one subscription per field.
                    Config.ConfigManager.EffectiveSettingsChanged += apply;
                }
            }
        }

        /// <summary>
        /// Exposes each non-negative serialized float or int field of a drop table, keyed "table -
        /// field", with no name filter or unit scaling; each table is handled once.
        /// </summary>
        internal void DropTable(PickupDropTable table)
        {
            if (!table || !tables.Add(table)) return;
            const BindingFlags flags =
                BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (FieldInfo field in table.GetType().GetFields(flags))
            {
                if (field.IsStatic || field.IsInitOnly || field.IsLiteral ||
                    field.IsNotSerialized ||
                    (!field.IsPublic && !field.IsDefined(
                        typeof(SerializeField), true))) continue;
                if (field.FieldType != typeof(float) &&
                    field.FieldType != typeof(int)) continue;
                float native = Convert.ToSingle(field.GetValue(table));
                if (native < 0) continue;
                string name = Words(table.name) + " - " + Words(field.Name);
                Number(name, native, "Native drop table value.");
                if (!Values.Enabled.Value) continue;
                Action apply = () => field.SetValue(table, Convert.ChangeType(
                    Values.Active ? Values.F(name) : native, field.FieldType));
                apply();
                Config.ConfigManager.EffectiveSettingsChanged += apply;
            }
        }

        /// <summary>
        /// Points the item at new tokens and registers the same live text under both old and new
        /// tokens, so code still holding the old token shows identical text. When inactive, the
        /// text falls back to the strings read during this call, and the pickup text also falls
        /// back when no pickup function is given.
        /// </summary>
        internal void Describe(Func<string> description, Func<string> pickup = null)
        {
            if (!Values.Enabled.Value) return;
            ItemDef item = Values.Item;
            if (!item) return;
            // Makes a later PreserveText call do nothing for this item.
            described = true;
            string descriptionOld = item.descriptionToken;
            string pickupOld = item.pickupToken;
            string old = Language.GetString(descriptionOld);
            string oldPick = Language.GetString(pickupOld);
            string newDescription = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_DESC";
            string newPickup = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_PICKUP";
            // Evaluated on each lookup, so config edits appear without registering again.
            Func<string> text = () => Values.Active ? description() : old;
            Func<string> pickText = () => Values.Active && pickup != null ?
                pickup() : oldPick;
            CommonItemSupport.Text(descriptionOld, text);
            CommonItemSupport.Text(pickupOld, pickText);
            CommonItemSupport.Text(newDescription, text);
            CommonItemSupport.Text(newPickup, pickText);
            item.descriptionToken = newDescription;
            item.pickupToken = newPickup;
        }

        /// <summary>
        /// For items without a custom description, keeps the original description but passes it
        /// through Rewrite while active; the pickup text stays the string captured here. It only
        /// skips work if Describe ran before it.
        /// </summary>
        internal void PreserveText()
        {
            if (described || !Values.Enabled.Value) return;
            ItemDef item = Values.Item;
            if (!item) return;
            string old = Language.GetString(item.descriptionToken);
            string pickup = Language.GetString(item.pickupToken);
            string descriptionOld = item.descriptionToken;
            string pickupOld = item.pickupToken;
            CommonItemSupport.Text(descriptionOld, () => Values.Active ?
                Rewrite(old) : old);
            CommonItemSupport.Text(pickupOld, () => pickup);
        }

        // Replaces each number in the text that matches a native value with its
        // configured value. A number that maps to two different configured values
        // is left unchanged.
        internal string Rewrite(string text)
        {
            // The lookbehind ignores digits preceded by a letter, digit, underscore or '#', so
            // numbers inside identifiers or colour tags are untouched. For example, with a row of
            // native 250 whose entry is set to 300, "250%" becomes "300%".
            return Regex.Replace(text, @"(?<![\w#])\d+(?:\.\d+)?",
                match =>
                {
                    float native;
                    if (!float.TryParse(match.Value, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out native))
                        return match.Value;
                    List<Tuple<float, Func<float>, string>> candidates =
                        DisplayValues.Where(v =>
                            Mathf.Abs(v.Item1 - native) < .00001f).ToList();
                    if (candidates.Count == 0) return match.Value;
                    float[] unique = candidates.Select(v => v.Item2())
                        .Distinct().ToArray();
                    return unique.Length == 1 ?
                        unique[0].ToString("0.####",
                            CultureInfo.InvariantCulture) : match.Value;
                });
        }
    }

    /// <summary>
    /// Redirects field reads in chosen methods to configured values. Add records one rule per
    /// method and field, Install transpiles each recorded method, and IL follows each matching
    /// field load with the rule index and a call that takes the loaded value and returns the
    /// replacement.
    /// </summary>
    internal static class LegendaryFieldOptions
    {
        private const BindingFlags Members = BindingFlags.Instance |
            BindingFlags.Static | BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private sealed class Rule
        {
            internal LegendaryConfig Config;
            internal FieldInfo Field;
            internal string Key;
            internal float Unit;
        }

        /// <summary>
        /// Rule indices are baked into patched IL as constants, so rules are only appended and
        /// never reordered.
        /// </summary>
        private static readonly List<Rule> rules = new List<Rule>();
        /// <summary>
        /// Rule indices that apply inside each patched method.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<int>> methods =
            new Dictionary<MethodBase, List<int>>();

        /// <summary>
        /// Every overload named name gets the rule; a field that already has a rule in a method is
        /// skipped, so the first config to claim it keeps it. A null type adds nothing.
        /// </summary>
        internal static void Add(LegendaryConfig c, Type type, string name,
            FieldInfo field, string key, float unit)
        {
            if (type == null) return;
            foreach (MethodInfo method in type.GetMethods(Members)
                .Where(m => m.Name == name))
            {
                List<int> ids;
                if (!methods.TryGetValue(method, out ids))
                    methods[method] = ids = new List<int>();
                if (ids.Any(i => rules[i].Field == field)) continue;
                ids.Add(rules.Count);
                rules.Add(new Rule
                {
                    Config = c,
                    Field = field,
                    Key = key,
                    Unit = unit
                });
            }
        }

        /// <summary>
        /// Each recorded method is patched once here; methods added afterwards are not patched.
        /// </summary>
        internal static void Install()
        {
            foreach (MethodBase method in methods.Keys)
                UncommonItemSupport.Harmony.Patch(method,
                    transpiler: new HarmonyLib.HarmonyMethod(typeof(LegendaryFieldOptions),
                        nameof(IL)));
        }

        /// <summary>
        /// Called from patched IL with the original value on the stack and the rule index after it;
        /// an inactive config passes the native value through. A configured 45 with Unit 100
        /// returns 0.45.
        /// </summary>
        private static float F(float native, int id)
        {
            Rule rule = rules[id];
            return rule.Config.Values.Active ?
                rule.Config.Values.F(rule.Key) / rule.Unit : native;
        }

        /// <summary>
        /// Rounds the float result for int fields.
        /// </summary>
        private static int I(int native, int id)
        {
            return Mathf.RoundToInt(F(native, id));
        }

        /// <summary>
        /// Rounds and clamps at zero so a negative configured value cannot wrap around as a uint.
        /// </summary>
        private static uint W(uint native, int id)
        {
            return (uint)Mathf.Max(0, Mathf.RoundToInt(F(native, id)));
        }

        private static IEnumerable<HarmonyLib.CodeInstruction> IL(
            IEnumerable<HarmonyLib.CodeInstruction> input,
            MethodBase __originalMethod)
        {
            foreach (HarmonyLib.CodeInstruction ins in input)
            {
                yield return ins;
                if (ins.opcode != System.Reflection.Emit.OpCodes.Ldsfld &&
                    ins.opcode != System.Reflection.Emit.OpCodes.Ldfld) continue;
                foreach (int id in methods[__originalMethod])
                    if (Equals(ins.operand, rules[id].Field))
                    {
                        yield return new HarmonyLib.CodeInstruction(
                            System.Reflection.Emit.OpCodes.Ldc_I4, id);
                        yield return new HarmonyLib.CodeInstruction(
                            System.Reflection.Emit.OpCodes.Call,
                            ReflectionTools.Method(typeof(LegendaryFieldOptions),
                                rules[id].Field.FieldType == typeof(float) ? nameof(F) :
                                rules[id].Field.FieldType == typeof(uint) ? nameof(W) : nameof(I)));
                        // Stops a second rule from wrapping the same load.
                        break;
                    }
            }
        }
    }
}
