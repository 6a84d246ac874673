// Stand-in for BepInEx 5's BepInEx.Configuration.KeyboardShortcut: a main key plus modifiers, read through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(new[] { mainKey }.Concat(modifiers).ToArray())
        {
            if (mainKey == KeyCode.None && modifiers.Any())
                throw new ArgumentException($"Can't set {nameof(mainKey)} to KeyCode.None if there are any {nameof(modifiers)}");
        }

        private KeyboardShortcut(KeyCode[] keys)
        {
            allKeys = keys.Length == 0 || keys[0] == KeyCode.None
                ? new[] { KeyCode.None }
                : new[] { keys[0] }.Concat(keys.Skip(1).Distinct().Where(x => x != keys[0]).OrderBy(x => (int)x)).ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                return new KeyboardShortcut(str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray());
            }
            catch (SystemException ex)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + ex.Message);
                return Empty;
            }
        }

        public string Serialize() => allKeys == null ? string.Empty : string.Join(" + ", allKeys.Select(x => x.ToString()));

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifierKeyTest();

        // As in BepInEx, every modifier must be held and no other key may be.
        private bool ModifierKeyTest()
        {
            var keys = allKeys;
            var main = MainKey;
            return Enum.GetValues<KeyCode>().All(c => c == main || keys.Contains(c) == Input.GetKey(c));
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : allKeys.Aggregate(allKeys.Length, (hash, key) => unchecked(hash * 31 + (int)key));
    }
}
