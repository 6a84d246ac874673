/*
 * Lets lunar items and equipment expose their vanilla numbers as config entries and pushes edited
 * values back into the game. Callers register one configure callback per catalog name. On RoR2
 * application load, Load builds a LunarConfig for each name, runs its callback and wires the
 * description text. LunarConfig turns numbers from static fields, prefab components, drop tables
 * and method literals into entries, and records each vanilla value in DisplayValues so Rewrite can
 * swap it in text. Field reads inside named methods are collected in LunarFieldOptions and patched
 * once at the end of Load, so every Add must happen before Install runs.
 */
using BepInEx.Configuration;
using Config;
using RaldaLio;
using HarmonyLib;
using R2API;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using Tweaks.Items.Common;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using ConfigManager = Config.ConfigManager;

namespace Tweaks.Items.Lunar
{
	internal static class LunarConfigSupport
	{
		/// <summary>
		/// Item callbacks keyed by item catalog name; Dictionary.Add throws if the same name is
		/// registered twice.
		/// </summary>
		private static readonly Dictionary<string, Action<LunarConfig>> registrations = new Dictionary<string, Action<LunarConfig>>();
		private static readonly Dictionary<string, Action<LunarConfig>> equipment = new Dictionary<string, Action<LunarConfig>>();
		/// <summary>
		/// Both Register methods call Subscribe, and this flag keeps Load from being attached to
		/// onLoad more than once.
		/// </summary>
		private static bool subscribed;

		internal static void RegisterEquipment(string id, Action<LunarConfig> configure)
		{
			equipment.Add(id, configure);
			Subscribe();
		}

		private static void Subscribe()
		{
			if (subscribed) return;
			subscribed = true;
			RoR2.RoR2Application.onLoad += Load;
		}

		internal static void Register(string id, Action<LunarConfig> configure)
		{
			registrations.Add(id, configure);
			Subscribe();
		}

		/// <summary>
		/// Maps a load-local instruction (or a store-local one when store is set) to its local
		/// slot. It handles the short forms 0-3 and the forms that carry an operand, and returns -1
		/// for any other opcode. The operand may be a LocalBuilder, a LocalVariableInfo or a plain
		/// number; an operand of 5 yields 5.
		/// </summary>
		internal static int LocalIndex(CodeInstruction i, bool store = false)
		{
			if (i.opcode == (store ? OpCodes.Stloc_0 : OpCodes.Ldloc_0)) return 0;
			if (i.opcode == (store ? OpCodes.Stloc_1 : OpCodes.Ldloc_1)) return 1;
			if (i.opcode == (store ? OpCodes.Stloc_2 : OpCodes.Ldloc_2)) return 2;
			if (i.opcode == (store ? OpCodes.Stloc_3 : OpCodes.Ldloc_3)) return 3;
			if (i.opcode != (store ? OpCodes.Stloc : OpCodes.Ldloc) &&
				i.opcode != (store ? OpCodes.Stloc_S : OpCodes.Ldloc_S)) return -1;
			LocalBuilder local = i.operand as LocalBuilder;
			if (local != null) return local.LocalIndex;
			LocalVariableInfo info = i.operand as LocalVariableInfo;
			if (info != null) return info.LocalIndex;
			return Convert.ToInt32(i.operand);
		}

		/// <summary>
		/// Finds the local that receives a value read from the named field. After a reference to
		/// the field, it scans at most the seven following instructions for a store and returns
		/// that slot. If none of them stores, it tries a later reference. Returns -1 when nothing
		/// matches.
		/// </summary>
		internal static int ItemLocal(List<CodeInstruction> code, string fieldName)
		{
			for (int i = 0; i < code.Count; i++)
			{
				FieldInfo field = code[i].operand as FieldInfo;
				if (field == null || field.Name != fieldName) continue;
				for (int j = i + 1; j < Math.Min(i + 8, code.Count); j++)
				{
					int value = LocalIndex(code[j], true);
					if (value >= 0) return value;
				}
			}
			return -1;
		}

		/// <summary>
		/// Registrations run in ordinal key order, so entries are created in the same order however
		/// the callers registered them.
		/// </summary>
		private static void Load()
		{
			UncommonItemSupport.Ensure();
			foreach (KeyValuePair<string, Action<LunarConfig>> registration in registrations.OrderBy(p => p.Key, StringComparer.Ordinal))
			{
				RoR2.ItemDef item = RoR2.ItemCatalog.GetItemDef(RoR2.ItemCatalog.FindItemIndex(registration.Key));
				// An unknown name gives no ItemDef, and hidden items are skipped, so the callbacks
				// for both never run.
				if (!item || item.hidden) continue;
				LunarConfig c = new LunarConfig(item);
				registration.Value(c);
				// PreserveText does nothing if the callback already called Describe or
				// ColouredText.
				c.PreserveText();
			}
			foreach (KeyValuePair<string, Action<LunarConfig>> registration in equipment.OrderBy(p => p.Key, StringComparer.Ordinal))
			{
				RoR2.EquipmentDef def = RoR2.EquipmentCatalog.GetEquipmentDef(RoR2.EquipmentCatalog.FindEquipmentIndex(registration.Key));
				if (!def) continue;
				// Equipment has no ItemDef, so the config is built from the equipment's display
				// name in its own section, with the registration key as Id.
				LunarConfig settings = new LunarConfig(new UncommonConfig(RoR2.Language.GetString(def.nameToken), "", false, "Lunar - Equipment"), registration.Key);
				// The catalog cooldown is captured before any change, so apply can restore it
				// whenever the settings are not active.
				float nativeCooldown = def.cooldown;
				settings.Number("Cooldown", nativeCooldown, "Base equipment cooldown in seconds.");
				Action apply = () => def.cooldown = settings.Values.Active ? settings.Values.F("Cooldown") : nativeCooldown;
				apply();
				// Running apply again on every settings change keeps def.cooldown in step with
				// edits.
				ConfigManager.EffectiveSettingsChanged += apply;
				registration.Value(settings);
				string descriptionToken = def.descriptionToken, pickupToken = def.pickupToken;
				string old = RoR2.Language.GetString(descriptionToken), oldPick = RoR2.Language.GetString(pickupToken);
				// Text overrides are installed only if the entry is enabled at load. The
				// description then uses EquipmentDescription when the callback set it, otherwise
				// Rewrite of the old text, and falls back to the old text when inactive. The
				// pickup line stays fixed at its load-time value.
				if (settings.Values.Enabled.Value)
				{
					CommonItemSupport.Text(descriptionToken, () => settings.Values.Active ? settings.EquipmentDescription != null ? settings.EquipmentDescription() : settings.Rewrite(old) : old);
					CommonItemSupport.Text(pickupToken, () => oldPick);
				}
			}
			// Patching comes after every callback has run, so all field rules from StaticField,
			// InstanceField and FieldValue are already registered.
			LunarFieldOptions.Install();
		}
	}

	/// <summary>
	/// Collects the numeric config entries for one item or equipment, plus the hooks that apply
	/// them; Load creates one instance per registration.
	/// </summary>
	internal sealed class LunarConfig
	{
		internal Func<string> EquipmentDescription;
		private static readonly BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		/// <summary>
		/// Holds the vanilla value, a getter for the current setting and the key for each entry;
		/// Rewrite matches numbers in text against the vanilla value.
		/// </summary>
		internal readonly List<Tuple<float, Func<float>, string>> DisplayValues = new List<Tuple<float, Func<float>, string>>();
		internal readonly UncommonConfig Values;
		internal readonly string Id;
		/// <summary>
		/// Prefabs and drop tables already bound, so nested references or repeated calls add no
		/// duplicate entries or handlers.
		/// </summary>
		private readonly HashSet<GameObject> scanned = new HashSet<GameObject>();
		private readonly HashSet<RoR2.PickupDropTable> tables = new HashSet<RoR2.PickupDropTable>();
		/// <summary>
		/// Set by Describe and ColouredText so that PreserveText leaves their text alone.
		/// </summary>
		private bool described;

		internal LunarConfig(RoR2.ItemDef item)
		{
			Id = item.name;
			Values = new UncommonConfig(RoR2.Language.GetString(item.nameToken), Id, false, "Lunar");
		}

		internal LunarConfig(UncommonConfig values, string id)
		{
			Values = values;
			Id = id;
		}

		/// <summary>
		/// Turns an identifier into spaced words. Leading underscores are dropped, a space goes
		/// before a capital that follows a lowercase letter or digit, and runs of underscores
		/// become spaces. For example "_baseDamage_Coefficient" becomes "base Damage Coefficient".
		/// </summary>
		internal static string Words(string text)
		{
			return Regex.Replace(Regex.Replace(text.TrimStart('_'), "([a-z0-9])([A-Z])", "$1 $2"), "_+", " ");
		}

		/// <summary>
		/// Creates an entry scaled by unit, bounded 0 to 100000, and appends the vanilla value to
		/// its description. An existing key is left unchanged and not added to DisplayValues again.
		/// With unit 100, a native 0.25 is stored and shown as 25.
		/// </summary>
		internal void Number(string key, float value, string description, float unit = 1f)
		{
			if (Values.Numbers.ContainsKey(key)) return;
			Values.N(key, value * unit, description + " Vanilla: " + (value * unit).ToString("0.####", CultureInfo.InvariantCulture) + ".", 0f, 100000f);
			DisplayValues.Add(Tuple.Create(value * unit, (Func<float>)(() => Values.F(key)), key));
		}

		/// <summary>
		/// Adds two display rows: one for the base value and one read under key plus " Per Stack".
		/// Unlike Number, it does not check for an existing key.
		/// </summary>
		internal void Pair(string key, float first, float extra, string description, float unit = 1f)
		{
			Values.Pair(key, first * unit, extra * unit, description + " Vanilla: " + (first * unit).ToString() + " +" + (extra * unit).ToString() + " per stack.", 0f);
			DisplayValues.Add(Tuple.Create(first * unit, (Func<float>)(() => Values.F(key)), key));
			DisplayValues.Add(Tuple.Create(extra * unit, (Func<float>)(() => Values.F(key + " Per Stack")), key + " Per Stack"));
		}

		/// <summary>
		/// The getter divides by unit so the patched literal gets the value in the code's own
		/// scale. With unit 100 and a setting of 30, the code receives 0.3.
		/// </summary>
		internal void Literal(string type, string method, float native, string key, float unit = 1f, int occurrence = 0, string anchor = null, int window = int.MaxValue)
		{
			Number(key, native, "Native balance value.", unit);
			Values.Literal(type, method, native, () => Values.F(key) / unit, anchor, occurrence, window);
		}

		/// <summary>
		/// Uses native as both the base and the per-stack vanilla value, then passes the count
		/// rewrite to Values.NativeCount.
		/// </summary>
		internal void Count(string type, string method, string field, float native, string key, float unit = 1f)
		{
			Pair(key, native, native, "Effect per item stack.", unit);
			Values.NativeCount(type, method, native, key, unit, field);
		}

		/// <summary>
		/// Makes an entry for a static numeric field of a type in the game's assembly, taking its
		/// current value as vanilla; non-finite or negative values are skipped. Each reader has the
		/// form "Type|Method", split at the last bar, and names a method whose reads of the field
		/// are redirected. Readers are added only if the entry is enabled at that moment.
		/// </summary>
		internal void StaticField(string declaring, string fieldName, string[] readers)
		{
			Type type = typeof(RoR2.CharacterBody).Assembly.GetType(declaring);
			FieldInfo field = type == null ? null : ReflectionTools.Field(type, fieldName);
			if (field == null) return;
			float native = Convert.ToSingle(field.GetValue(null), CultureInfo.InvariantCulture);
			if (float.IsNaN(native) || float.IsInfinity(native) || native < 0f) return;
			float unit = Unit(fieldName);
			// Percentage-scaled fields get a " (%)" suffix; "damageCoefficient" gives the key
			// "damage Coefficient (%)".
			string key = Words(fieldName) + (unit == 100f ? " (%)" : "");
			Number(key, native, "Native " + type.Name + "." + fieldName + ".", unit);
			if (!Values.Enabled.Value) return;
			foreach (string item in readers)
			{
				int split = item.LastIndexOf('|');
				string typeName = item.Substring(0, split), methodName = item.Substring(split + 1);
				LunarFieldOptions.Add(this, typeof(RoR2.CharacterBody).Assembly.GetType(typeName), methodName, field, key, unit);
			}
		}

		/// <summary>
		/// Same as StaticField, except the caller passes the vanilla value, because an instance
		/// field has no value without an object.
		/// </summary>
		internal void InstanceField(string declaring, string fieldName, float native, string[] readers)
		{
			Type type = typeof(RoR2.CharacterBody).Assembly.GetType(declaring);
			FieldInfo field = type == null ? null : ReflectionTools.Field(type, fieldName);
			if (field == null) return;
			float unit = Unit(fieldName);
			string key = Words(fieldName) + (unit == 100f ? " (%)" : "");
			Number(key, native, "Native " + type.Name + "." + fieldName + ".", unit);
			if (!Values.Enabled.Value) return;
			foreach (string item in readers)
			{
				int split = item.LastIndexOf('|');
				LunarFieldOptions.Add(this, typeof(RoR2.CharacterBody).Assembly.GetType(item.Substring(0, split)), item.Substring(split + 1), field, key, unit);
			}
		}

		/// <summary>
		/// Creates no entry of its own; it only routes reads of the field in each listed method to
		/// an existing key.
		/// </summary>
		internal void FieldValue(string type, string fieldName, string key, float unit, params string[] methods)
		{
			Type owner = typeof(RoR2.CharacterBody).Assembly.GetType(type);
			FieldInfo field = owner == null ? null : ReflectionTools.Field(owner, fieldName);
			if (field == null || !Values.Enabled.Value) return;
			foreach (string method in methods) LunarFieldOptions.Add(this, owner, method, field, key, unit);
		}

		/// <summary>
		/// Picks the display scale from the field name. Any name containing "proc" stays at 1.
		/// Otherwise, names containing Coefficient or Percentage, ending in Normalized or Fraction,
		/// or starting with regainPercent get 100. So "procCoefficient" gives 1 and "healFraction"
		/// gives 100.
		/// </summary>
		private static float Unit(string name)
		{
			return name.IndexOf("proc", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : name.IndexOf("Coefficient", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith("Normalized", StringComparison.OrdinalIgnoreCase) || name.IndexOf("Percentage", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith("Fraction", StringComparison.OrdinalIgnoreCase) || name.StartsWith("regainPercent", StringComparison.OrdinalIgnoreCase) ? 100 : 1;
		}

		/// <summary>
		/// Binds every GameObject held in a static field of each named type; type names that are
		/// not found are skipped.
		/// </summary>
		internal void Assets(params string[] types)
		{
			foreach (string name in types)
			{
				Type type = typeof(RoR2.CharacterBody).Assembly.GetType(name);
				if (type == null) continue;
				foreach (FieldInfo field in type.GetFields(Members).Where(f => f.IsStatic && typeof(GameObject).IsAssignableFrom(f.FieldType)))
				{
					GameObject prefab = field.GetValue(null) as GameObject;
					if (prefab) Prefab(prefab);
				}
			}
		}

		/// <summary>
		/// Binds one field with bounds set by the caller. apply converts back to the field's type,
		/// so on an int field with unit 1 a setting of 12.6 is stored as 13.
		/// </summary>
		internal void PrefabField(Component component, string fieldName, string key, float unit = 1f, float minimum = 0f, float maximum = 100000f)
		{
			if (!component) return;
			FieldInfo field = ReflectionTools.Field(component.GetType(), fieldName);
			if (field == null) return;
			float native = Convert.ToSingle(field.GetValue(component));
			Values.N(key, native * unit, "Vanilla: " + (native * unit).ToString("0.####", CultureInfo.InvariantCulture) + ".", minimum, maximum);
			DisplayValues.Add(Tuple.Create(native * unit, (Func<float>)(() => Values.F(key)), key));
			Action apply = () => field.SetValue(component, Convert.ChangeType(Values.Active ? Values.F(key) / unit : native, field.FieldType, CultureInfo.InvariantCulture));
			apply();
			ConfigManager.EffectiveSettingsChanged += apply;
		}

		/// <summary>
		/// Turns off saving during the scan so that many new entries lead to a single save at the
		/// end. The original flag is restored even if binding throws.
		/// </summary>
		internal void Prefab(GameObject prefab)
		{
			if (!prefab || scanned.Contains(prefab)) return;
			ConfigFile file = Values.Enabled.ConfigFile;
			bool save = file.SaveOnConfigSet;
			file.SaveOnConfigSet = false;
			try { BindPrefab(prefab); }
			finally { file.SaveOnConfigSet = save; if (save) file.Save(); }
		}

		private void BindPrefab(GameObject prefab)
		{
			// Adding to scanned first stops repeat scans and also ends cycles between prefabs that
			// reference each other.
			if (!prefab || !scanned.Add(prefab)) return;
			HashSet<string> keys = new HashSet<string>();
			foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
			{
				// Only components from the game's assembly are scanned. ProjectileDamage is
				// skipped, as is any type whose name suggests effects, visuals, sound, camera,
				// animation or audio.
				if (!component || component is ProjectileDamage || component.GetType().Assembly != typeof(RoR2.CharacterBody).Assembly || Regex.IsMatch(component.GetType().Name, "(?i)(effect|visual|vfx|sound|camera|animation|audio)")) continue;
				foreach (FieldInfo field in component.GetType().GetFields(Members))
				{
					// Only serialized instance fields are considered: public or marked
					// SerializeField, and not readonly, const or NonSerialized. Networked SyncVar
					// fields are skipped on the next line.
					if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))) continue;
					if (field.IsDefined(typeof(SyncVarAttribute), true)) continue;
					// Drop tables and nested projectile prefabs are bound into the same config; a
					// nested prefab goes through Prefab, which does nothing once it has been
					// scanned.
					if (typeof(RoR2.PickupDropTable).IsAssignableFrom(field.FieldType)) DropTable(field.GetValue(component) as RoR2.PickupDropTable);
					else if (field.FieldType == typeof(GameObject)) { GameObject nested = field.GetValue(component) as GameObject; if (nested && nested.GetComponent<RoR2.Projectile.ProjectileController>()) Prefab(nested); }
					else
					{
						if (field.FieldType != typeof(float) && field.FieldType != typeof(int) && field.FieldType != typeof(uint)) continue;
						string name = field.Name;
						// A numeric field's name must contain a gameplay word and must not match
						// the exclusion list of timers, ids, counters and similar.
						if (!Regex.IsMatch(name, "(?i)(damage|proc|duration|lifetime|radius|range|interval|frequency|heal|health|regen|barrier|shield|armor|armour|speed|force|chance|count|maximum|minimum|cooldown|recharge|targets|distance|cost|crit|stock|jump|acceleration)")) continue;
						if (Regex.IsMatch(name, "(?i)(stopwatch|stopWatch|timer$|netId|hash$|networkInterval|counter$|current|spawned|index$|seed|step|sound|rtpc|visual|effectScale|angleOffset)")) continue;
						float native = Convert.ToSingle(field.GetValue(component), CultureInfo.InvariantCulture);
						// Values outside Number's range of 0 to 100000, or non-finite ones, are
						// skipped.
						if (native < 0f || float.IsNaN(native) || float.IsInfinity(native) || native > 100000f) continue;
						float unit = Unit(name);
						// The key joins the prefab, component and field names and is passed
						// through CommonItemSupport.UniqueKey with this prefab's key set.
						string key = Words(prefab.name) + " - " + Words(component.GetType().Name) + " - " + Words(name) + (unit == 100f ? " (%)" : "");
						key = CommonItemSupport.UniqueKey(keys, key);
						Number(key, native, "Native " + prefab.name + "." + name + ".", unit);
						// The entry exists even when disabled, but the field is hooked only if the
						// config is enabled at load.
						if (!Values.Enabled.Value) continue;
						Action apply = () => field.SetValue(component, Convert.ChangeType(Values.Active ? Values.F(key) / unit : native, field.FieldType, CultureInfo.InvariantCulture));
						apply();
						ConfigManager.EffectiveSettingsChanged += apply;
					}
				}
			}
		}

		/// <summary>
		/// Each drop table is bound once. Its serialized float and int fields become entries keyed
		/// by table and field name, with no unit scaling; negative values are skipped.
		/// </summary>
		internal void DropTable(RoR2.PickupDropTable table)
		{
			if (!table || !tables.Add(table)) return;
			foreach (FieldInfo field in table.GetType().GetFields(Members))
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
				ConfigManager.EffectiveSettingsChanged += apply;
			}
		}

		/// <summary>
		/// Replaces both texts with getters that show the custom text only while active. The item's
		/// tokens are then repointed to two new tokens built from Id in upper case, which are
		/// registered with the same getters.
		/// </summary>
		internal void Describe(Func<string> description, Func<string> pickup = null)
		{
			if (!Values.Enabled.Value) return;
			RoR2.ItemDef item = Values.Item;
			if (!item) return;
			described = true;
			string descriptionToken = item.descriptionToken, pickupToken = item.pickupToken;
			string old = RoR2.Language.GetString(descriptionToken), oldPick = RoR2.Language.GetString(pickupToken);
			string legacy = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_DESC", legacyPickup = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_PICKUP";
			Func<string> text = () => Values.Active ? description() : old;
			Func<string> pickupText = () => Values.Active && pickup != null ? pickup() : oldPick;
			CommonItemSupport.Text(descriptionToken, text);
			CommonItemSupport.Text(pickupToken, pickupText);
			CommonItemSupport.Text(legacy, text);
			CommonItemSupport.Text(legacyPickup, pickupText);
			item.descriptionToken = legacy;
			item.pickupToken = legacyPickup;
		}

		/// <summary>
		/// Works like Describe, but first creates the Highlight Downside toggle, which applies even
		/// when balance changes are inactive: text matching pattern is coloured. showWhenDisabled
		/// keeps the custom description when settings are inactive. Pickup text is only recoloured,
		/// never replaced.
		/// </summary>
		internal void ColouredText(string pattern, Func<string> description, bool showWhenDisabled = false)
		{
			Values.B("Highlight Downside", true, "Use the lunar downside colour in the item's descriptions. Independent of balance changes.");
			RoR2.ItemDef item = Values.Item;
			if (!item) return;
			described = true;
			string descriptionToken = item.descriptionToken, pickupToken = item.pickupToken;
			string old = RoR2.Language.GetString(descriptionToken), oldPick = RoR2.Language.GetString(pickupToken);
			string legacy = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_DESC", legacyPickup = "MELREVEX_NATIVE_" + Id.ToUpperInvariant() + "_PICKUP";
			Func<string> text = () => { string value = Values.Active || showWhenDisabled ? description() : old; return Values.B("Highlight Downside") ? LunarDescriptionColours.Highlight(value, pattern) : value; };
			Func<string> pickupText = () => Values.B("Highlight Downside") ? LunarDescriptionColours.Highlight(oldPick, pattern) : oldPick;
			CommonItemSupport.Text(descriptionToken, text);
			CommonItemSupport.Text(pickupToken, pickupText);
			CommonItemSupport.Text(legacy, text);
			CommonItemSupport.Text(legacyPickup, pickupText);
			item.descriptionToken = legacy;
			item.pickupToken = legacyPickup;
		}

		internal void PreserveText()
		{
			if (described || !Values.Enabled.Value) return;
			RoR2.ItemDef item = Values.Item;
			if (!item) return;
			string old = RoR2.Language.GetString(item.descriptionToken);
			string pickup = RoR2.Language.GetString(item.pickupToken);
			string descriptionToken = item.descriptionToken, pickupToken = item.pickupToken;
			CommonItemSupport.Text(descriptionToken, () => Values.Active ? Rewrite(old) : old);
			CommonItemSupport.Text(pickupToken, () => pickup);
		}

		/// <summary>
		/// Replaces each standalone number with its current setting when every entry whose vanilla
		/// value equals it (within 0.00001) gives one and the same current value. Digits that
		/// follow a word character or # are left alone. With one entry of vanilla 15 set to 20,
		/// "15%" becomes "20%". If two entries both have vanilla 15 but are set to 20 and 25, 15
		/// stays.
		/// </summary>
		internal string Rewrite(string text)
		{
			return Regex.Replace(text, @"(?<![\w#])\d+(?:\.\d+)?", m =>
			{
				float native;
				if (!float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out native)) return m.Value;
				List<Tuple<float, Func<float>, string>> matches = DisplayValues.Where(v => Mathf.Abs(v.Item1 - native) < 0.00001f).ToList();
				if (matches.Count == 0) return m.Value;
				float[] values = matches.Select(v => v.Item2()).Distinct().ToArray();
				return values.Length == 1 ? values[0].ToString("0.####", CultureInfo.InvariantCulture) : m.Value;
			});
		}
	}

	/// <summary>
	/// Redirects reads of chosen fields, inside chosen methods, through the settings by means of a
	/// Harmony transpiler.
	/// </summary>
	internal static class LunarFieldOptions
	{
		private sealed class Rule
		{
			internal LunarConfig Config;
			internal FieldInfo Field;
			internal string Key;
			internal float Unit;
		}

		private static readonly List<Rule> rules = new List<Rule>();
		/// <summary>
		/// Rule ids per patched method; each id is an index into rules and is written into the IL
		/// as a constant.
		/// </summary>
		private static readonly Dictionary<MethodBase, List<int>> methods = new Dictionary<MethodBase, List<int>>();

		/// <summary>
		/// Registers the field for every declared method with this name on type, overloads
		/// included. A method that already has a rule for the same field keeps the first rule.
		/// </summary>
		internal static void Add(LunarConfig c, Type type, string name, FieldInfo field, string key, float unit)
		{
			if (type == null) return;
			foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == name))
			{
				List<int> ids;
				if (!methods.TryGetValue(method, out ids)) methods[method] = ids = new List<int>();
				if (ids.Any(i => rules[i].Field == field)) continue;
				ids.Add(rules.Count);
				rules.Add(new Rule { Config = c, Field = field, Key = key, Unit = unit });
			}
		}

		internal static void Install()
		{
			// Each method is patched once here with IL; rules added after this point are not
			// applied.
			foreach (MethodBase method in methods.Keys) UncommonItemSupport.Harmony.Patch(method, transpiler: new HarmonyMethod(typeof(LunarFieldOptions), "IL"));
		}

		private static float F(float native, int id) { Rule r = rules[id]; return r.Config.Values.Active ? r.Config.Values.F(r.Key) / r.Unit : native; }
		private static int I(int native, int id) { return Mathf.RoundToInt(F(native, id)); }
		private static uint W(uint native, int id) { return (uint)Mathf.Max(0, Mathf.RoundToInt(F(native, id))); }

		private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
		{
			foreach (CodeInstruction ins in input)
			{
				yield return ins;
				if (ins.opcode != OpCodes.Ldsfld && ins.opcode != OpCodes.Ldfld) continue;
				foreach (int id in methods[__originalMethod])
					if (object.Equals(ins.operand, rules[id].Field))
					{
						yield return new CodeInstruction(OpCodes.Ldc_I4, id);
						yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(LunarFieldOptions), rules[id].Field.FieldType == typeof(float) ? "F" : rules[id].Field.FieldType == typeof(uint) ? "W" : "I"));
						break;
					}
			}
		}
	}
}
