// Stand-in for Unity's UnityEngine.JsonUtility: JSON of the serialized fields (public or [SerializeField]).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Values other than numbers, strings and enums are written as {"ref": n} into this table, so they are copied by reference.
        private static readonly List<object> refs = new List<object>();

        /// <summary>
        /// Fields marked [NonSerialized] still count here, unlike Unity, which skips them. The walk
        /// up the base classes stops at the first UnityEngine type.
        /// </summary>
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t.Namespace != "UnityEngine"; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))) yield return f;
        }

        private static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);

        public static string ToJson(object obj)
        {
            JsonObject json = new JsonObject();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                object v = f.GetValue(obj);
                if (v == null) json[f.Name] = null;
                else if (Plain(f.FieldType)) json[f.Name] = JsonSerializer.SerializeToNode(v, f.FieldType);
                else lock (refs) { json[f.Name] = new JsonObject { ["ref"] = refs.Count }; refs.Add(v); }
            }
            return json.ToJsonString();
        }

        /// <summary>
        /// Object fields must hold a {"ref": n} made by this process's ToJson, unlike Unity's JSON,
        /// which spells nested values out.
        /// </summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonObject values = JsonNode.Parse(json).AsObject();
            foreach (FieldInfo f in Fields(objectToOverwrite.GetType()).Where(f => values.ContainsKey(f.Name)))
            {
                JsonNode v = values[f.Name];
                if (v == null) f.SetValue(objectToOverwrite, null);
                else if (Plain(f.FieldType)) f.SetValue(objectToOverwrite, v.Deserialize(f.FieldType));
                else lock (refs) f.SetValue(objectToOverwrite, refs[(int)v["ref"]]);
            }
        }
    }
}
