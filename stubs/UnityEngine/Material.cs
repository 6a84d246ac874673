// Stand-in for Unity's UnityEngine.Material: a plain property table (a property exists once it has a value).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Material source)
        {
            name = source?.name ?? "";
            shader = source?.shader;
            if (source != null) foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
        }

        internal override void OnCloned() => properties = new Dictionary<string, object>(properties);

        public Shader shader { get; set; }
        public Texture mainTexture { get => properties.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => properties["_MainTex"] = value; }

        /// <summary>
        /// Unity asks the shader instead, so there a declared property exists before any value is
        /// set.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object c) ? (Color)c : default;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
    }
}
