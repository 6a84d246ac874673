// Stand-in for BepInEx 5's BepInEx.Configuration.TomlTypeConverter: the text form of setting values.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private static readonly Type[] SupportedTypes =
        {
            typeof(string), typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        /// <summary>
        /// Only these types, enums and KeyboardShortcut convert in this stub; BepInEx also converts
        /// Unity's Color, Vector2, Vector3, Vector4 and Quaternion and accepts custom converters
        /// through AddConverter.
        /// </summary>
        public static bool CanConvert(Type type) => type.IsEnum || type == typeof(KeyboardShortcut) || SupportedTypes.Contains(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException($"Cannot convert from type {valueType}");
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException($"Cannot convert to type {valueType.Name}");
            // Windows paths written with single backslashes are taken as they are, as BepInEx does.
            if (valueType == typeof(string)) return Regex.IsMatch(value, @"^""?\w:\\(?!\\)(?!.+\\\\)") ? value : Unescape(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private const string Plain = "\0\a\b\t\n\v\f\r'\"\\";
        private const string Escaped = "0abtnvfr'\"\\";

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length + 2);
            foreach (var c in text)
            {
                var index = Plain.IndexOf(c);
                if (index < 0) builder.Append(c);
                else builder.Append('\\').Append(Escaped[index]);
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var builder = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    builder.Append(text[i]);
                    continue;
                }
                var next = text[++i];
                var index = Escaped.IndexOf(next);
                if (index >= 0) builder.Append(Plain[index]);
                else builder.Append('\\').Append(next);
            }
            return builder.ToString();
        }
    }
}
