/*
 * Builds configuration for equipment. EquipmentNativeConfig scans game prefabs and drop tables for
 * serialized numeric fields, turns each into a config entry, and writes the configured value back
 * whenever settings change. BindPrefab filters components and fields by type and name, follows
 * projectile prefab references through Prefab, and registers each value via Number, which also
 * feeds DisplayValues. Rewrite then swaps vanilla numbers in text for the configured ones.
 * EquipmentConfig wraps an UncommonConfig per equipment, adds a cooldown entry, and replaces the
 * description and pickup tokens; both defer catalog work until game load through Defer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using Tweaks.Items.Common;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Equipment
{
    internal sealed class EquipmentNativeConfig
    {
        /// <summary>
        /// DeclaredOnly means fields inherited from base classes are not scanned.
        /// </summary>
        private static readonly BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal readonly UncommonConfig Values;
        internal readonly string Id;
        /// <summary>
        /// Each entry is (vanilla value already scaled by unit, getter for the current value, key);
        /// Rewrite matches on the first item.
        /// </summary>
        internal readonly List<Tuple<float, Func<float>, string>> DisplayValues = new List<Tuple<float, Func<float>, string>>();
        /// <summary>
        /// These sets stop a prefab or table from being bound twice, which would register duplicate
        /// setters.
        /// </summary>
        private readonly HashSet<GameObject> scanned = new HashSet<GameObject>();
        private readonly HashSet<PickupDropTable> tables = new HashSet<PickupDropTable>();

        internal EquipmentNativeConfig(UncommonConfig values, string id)
        {
            Values = values;
            Id = id;
        }

        /// <summary>
        /// E.g. "baseDamage_Coefficient": the case split gives "base Damage_Coefficient", then
        /// underscores become spaces, giving "base Damage Coefficient".
        /// </summary>
        internal static string Words(string text) => Regex.Replace(Regex.Replace(text.TrimStart('_'), "([a-z0-9])([A-Z])", "$1 $2"), "_+", " ");

        /// <summary>
        /// The first registration of a key wins; later calls add neither a second entry nor a
        /// second display value. E.g. 0.5 with unit 100 stores 50 and says "Vanilla: 50.".
        /// </summary>
        internal void Number(string key, float value, string description, float unit = 1f)
        {
            if (Values.Numbers.ContainsKey(key)) return;
            Values.N(key, value * unit, description + " Vanilla: " + (value * unit).ToString("0.####", CultureInfo.InvariantCulture) + ".");
            DisplayValues.Add(Tuple.Create(value * unit, new Func<float>(() => Values.F(key)), key));
        }

        /// <summary>
        /// "proc" is tested first, so "procCoefficient" stays at 1 while "damageCoefficient" or
        /// "healFraction" get 100.
        /// </summary>
        private static float Unit(string name) => name.IndexOf("proc", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 :
            name.IndexOf("Coefficient", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith("Normalized", StringComparison.OrdinalIgnoreCase) || name.IndexOf("Percentage", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.EndsWith("Fraction", StringComparison.OrdinalIgnoreCase) || name.StartsWith("regainPercent", StringComparison.OrdinalIgnoreCase) ? 100 : 1;

        /// <summary>
        /// Type names are resolved in the game assembly; unknown ones are skipped, and every static
        /// GameObject field that holds a prefab is bound.
        /// </summary>
        internal void Assets(params string[] types)
        {
            foreach (string type in types)
            {
                Type owner = typeof(CharacterBody).Assembly.GetType(type);
                if (owner == null) continue;
                foreach (FieldInfo field in owner.GetFields(Members).Where(f => f.IsStatic && typeof(GameObject).IsAssignableFrom(f.FieldType)))
                    if (field.GetValue(null) is GameObject prefab) Prefab(prefab);
            }
        }

        /// <summary>
        /// Autosave is switched off for the whole scan so many entries cost one write; finally
        /// restores it even if binding throws. Nested calls see autosave already off and so do not
        /// save; only the outermost call writes.
        /// </summary>
        internal void Prefab(GameObject prefab)
        {
            if (!prefab || scanned.Contains(prefab)) return;
            ConfigFile file = Values.Enabled.ConfigFile;
            bool autosave = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { BindPrefab(prefab); }
            finally
            {
                file.SaveOnConfigSet = autosave;
                if (autosave) file.Save();
            }
        }

        private void BindPrefab(GameObject prefab)
        {
            if (!prefab || !scanned.Add(prefab)) return;
            // Per-prefab key set lets UniqueKey separate fields whose names collide within one
            // prefab.
            HashSet<string> keys = new HashSet<string>();
            foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Only game-assembly components are scanned, skipping ProjectileDamage and names
                // that look like effect, sound or camera code.
                if (!component || component is RoR2.Projectile.ProjectileDamage || component.GetType().Assembly != typeof(CharacterBody).Assembly ||
                    Regex.IsMatch(component.GetType().Name, @"(?i)(effect|visual|vfx|sound|camera|animation|audio)")) continue;
                foreach (FieldInfo field in component.GetType().GetFields(Members))
                {
                    // Only Unity-serialized instance fields qualify: public or [SerializeField],
                    // not readonly, const or NonSerialized.
                    if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))) continue;
                    if (field.IsDefined(typeof(SyncVarAttribute), true)) continue;
                    if (typeof(PickupDropTable).IsAssignableFrom(field.FieldType)) { DropTable(field.GetValue(component) as PickupDropTable); continue; }
                    if (field.FieldType == typeof(GameObject))
                    {
                        GameObject child = field.GetValue(component) as GameObject;
                        // GameObject references are followed only into projectile prefabs, which
                        // are scanned through Prefab with their own autosave handling.
                        if (child && child.GetComponent<RoR2.Projectile.ProjectileController>()) Prefab(child);
                        continue;
                    }
                    if (field.FieldType != typeof(float) && field.FieldType != typeof(int) && field.FieldType != typeof(uint)) continue;
                    string name = field.Name;
                    // A field must match a gameplay word and not an excluded runtime word;
                    // "damageCoefficient" passes, while "currentDamage" is excluded by "current".
                    if (!Regex.IsMatch(name, @"(?i)(damage|proc|duration|lifetime|radius|range|interval|frequency|heal|health|regen|barrier|shield|armor|armour|speed|force|chance|count|maximum|minimum|cooldown|recharge|targets|distance|cost|crit|stock|jump|acceleration)")) continue;
                    if (Regex.IsMatch(name, @"(?i)(stopwatch|stopWatch|timer$|netId|hash$|networkInterval|counter$|current|spawned|index$|seed|step|sound|rtpc|visual|effectScale|angleOffset)")) continue;
                    float native = Convert.ToSingle(field.GetValue(component), CultureInfo.InvariantCulture);
                    // Negative, NaN, infinite or values above 100000 are left unconfigured.
                    if (native < 0 || float.IsNaN(native) || float.IsInfinity(native) || native > 100000) continue;
                    float unit = Unit(name);
                    // E.g. prefab "FooBar", component "ProjectileFoo", field "damageCoefficient"
                    // gives "Foo Bar - Projectile Foo - damage Coefficient (%)".
                    string key = Words(prefab.name) + " - " + Words(component.GetType().Name) + " - " + Words(name) + (unit == 100 ? " (%)" : "");
                    key = CommonItemSupport.UniqueKey(keys, key);
                    Number(key, native, "Native " + prefab.name + "." + name + ".", unit);
                    // Entries are created even when disabled, but the field is then never written.
                    if (!Values.Enabled.Value) continue;
                    // Divides by unit and converts back to the field type, e.g. 250 (%) writes
                    // 2.5; when inactive the vanilla value is restored. It runs now and on every
                    // EffectiveSettingsChanged.
                    Action set = new Action(() => field.SetValue(component, Convert.ChangeType(Values.Active ? Values.F(key) / unit : native, field.FieldType, CultureInfo.InvariantCulture)));
                    set(); Config.ConfigManager.EffectiveSettingsChanged += set;
                }
            }
        }

        /// <summary>
        /// Same binding as prefab fields but without name filters or unit scaling, covering float
        /// and int fields only.
        /// </summary>
        internal void DropTable(PickupDropTable table)
        {
            if (!table || !tables.Add(table)) return;
            foreach (FieldInfo field in table.GetType().GetFields(Members))
            {
                if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))) continue;
                if (field.FieldType != typeof(float) && field.FieldType != typeof(int)) continue;
                float native = Convert.ToSingle(field.GetValue(table)); if (native < 0) continue;
                string key = Words(table.name) + " - " + Words(field.Name); Number(key, native, "Native drop table value.");
                if (!Values.Enabled.Value) continue;
                Action set = new Action(() => field.SetValue(table, Convert.ChangeType(Values.Active ? Values.F(key) : native, field.FieldType))); set(); Config.ConfigManager.EffectiveSettingsChanged += set;
            }
        }

        internal string Rewrite(string text)
        {
            // Matches numbers not preceded by a word character or '#'; a number is replaced only
            // when all registered values with that vanilla number currently agree, e.g. "50%" with
            // native 50 configured to 75 becomes "75%".
            return Regex.Replace(text, @"(?<![\w#])\d+(?:\.\d+)?", m =>
            {
                if (!float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float native)) return m.Value;
                List<Tuple<float, Func<float>, string>> matches = DisplayValues.Where(v => Mathf.Abs(v.Item1 - native) < .00001f).ToList();
                if (matches.Count == 0) return m.Value;
                float[] values = matches.Select(v => v.Item2()).Distinct().ToArray();
                return values.Length == 1 ? values[0].ToString("0.####", CultureInfo.InvariantCulture) : m.Value;
            });
        }
    }

    internal sealed class EquipmentConfig
    {
        /// <summary>
        /// Set by the static constructor's onLoad handler or by MarkLoaded; before that, Defer
        /// queues actions on onLoad.
        /// </summary>
        private static bool loaded;
        internal readonly UncommonConfig Values;
        internal readonly string Id;

        static EquipmentConfig() { RoR2Application.onLoad += () => loaded = true; }
        internal static void MarkLoaded() { loaded = true; }
        internal static void Defer(Action action) { if (loaded) action(); else RoR2Application.onLoad += action; }
        internal bool Active { get { return Values.Active; } }
        /// <summary>
        /// Looked up by Id on each access and falsy when the catalog has no match, which the
        /// deferred actions check.
        /// </summary>
        internal EquipmentDef Def { get { return EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(Id)); } }
        internal EquipmentConfig(string name, string id, bool enabled = true, float? cooldown = null)
        {
            Id = id; Values = new UncommonConfig(name, "", enabled, "Equipment");
            // The cooldown entry waits for the catalog; its default is the given cooldown or the
            // vanilla one, and the setter restores vanilla when inactive.
            Defer(delegate
            {
                EquipmentDef def = Def; if (!def) return; float old = def.cooldown;
                N("Cooldown", cooldown ?? old, "Base cooldown in seconds. Vanilla: " + old.ToString("0.##", CultureInfo.InvariantCulture) + ".");
                Action set = delegate { def.cooldown = Active ? F("Cooldown") : old; }; set(); Config.ConfigManager.EffectiveSettingsChanged += set;
            });
        }
        internal float F(string k) { return Values.F(k); }
        internal bool B(string k) { return Values.B(k); }
        internal void N(string k, float v, string desc, float min = 0, float max = 100000) { Values.N(k, v, desc, min, max); }
        internal void Flag(string k, bool v, string desc) { Values.B(k, v, desc); }
        internal string V(string k, string unit = "", string style = "cIsDamage") { return Values.V(k, unit, style); }
        /// <summary>
        /// The getter divides by unit so a percent entry yields a fraction when it replaces the
        /// literal in the EquipmentSlot method.
        /// </summary>
        internal void Literal(string method, float native, string key, float unit = 1f, int occurrence = 0) { Values.Literal("RoR2.EquipmentSlot", method, native, () => F(key) / unit, null, occurrence); }
        /// <summary>
        /// Vanilla strings are captured at load; both the original and new tokens resolve to live
        /// text or the vanilla text when inactive, then the def is pointed at the new tokens.
        /// </summary>
        internal void Text(Func<string> description, Func<string> pickup)
        {
            if (!Values.Enabled.Value) return;
            Defer(delegate
            {
                EquipmentDef def = Def; if (!def) return; string descToken = def.descriptionToken, pickToken = def.pickupToken;
                string oldDesc = Language.GetString(descToken), oldPick = Language.GetString(pickToken);
                string upper = Id.ToUpperInvariant(), desc = "MELREVEX_EQUIPMENT_" + upper + "_DESC", pick = "MELREVEX_EQUIPMENT_" + upper + "_PICKUP";
                CommonItemSupport.Text(descToken, () => Active ? description() : oldDesc); CommonItemSupport.Text(pickToken, () => Active ? pickup() : oldPick);
                CommonItemSupport.Text(desc, () => Active ? description() : oldDesc); CommonItemSupport.Text(pick, () => Active ? pickup() : oldPick);
                def.descriptionToken = desc; def.pickupToken = pick;
            });
        }
        internal void Patch(Type type, string method, Type owner, string prefix = null, string postfix = null)
        {
            // Patches are skipped entirely when the equipment's Enabled entry is off.
            if (Values.Enabled.Value) UncommonItemSupport.Patch(type, method, owner, prefix, postfix);
        }
    }
}
