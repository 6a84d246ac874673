// Stand-in for Unity's UnityEngine.GameObject: holds its Transform and the components added to it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> live = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        private bool active = true;

        public int layer { get; set; }
        public Scene scene { get; internal set; }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            Type transformType = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            Attach((Component)Activator.CreateInstance(transformType, true));
            lock (live) live.Add(this);
            foreach (Type type in components) if (type != transformType) AddComponent(type);
        }

        /// <summary>
        /// Every shape but Sphere gets a BoxCollider here, and no mesh is set. Unity sets the
        /// shape's mesh and gives capsules and cylinders a CapsuleCollider and planes and quads a
        /// MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), type == PrimitiveType.Sphere ? typeof(SphereCollider) : typeof(BoxCollider));

        internal static IEnumerable<Object> Live(bool includeInactive)
        {
            GameObject[] all;
            lock (live) all = live.ToArray();
            return all.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.Cast<Object>().Prepend(g));
        }

        private Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            Component c = Attach((Component)Activator.CreateInstance(componentType, true));
            // Only the first type of each RequireComponent is added here, whereas Unity adds every
            // type the attribute names.
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true)) if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            (c as MonoBehaviour)?.Refresh();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(components.OfType<T>()); }

        private IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return Enumerable.Empty<GameObject>();
            return transform.children.SelectMany(t => t.gameObject.Below(includeInactive)).Prepend(this);
        }

        private IEnumerable<GameObject> Above(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Below(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => Above(false).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        public void SetActive(bool value)
        {
            active = value;
            Refresh();
        }

        // Awake, OnEnable or OnDisable to the behaviours below whose state changed.
        internal void Refresh()
        {
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) b.Refresh();
        }

        internal GameObject CloneGameObject(Dictionary<Object, Object> map)
        {
            GameObject copy = (GameObject)Clone(name);
            map[this] = copy;
            copy.components = new List<Component>();
            foreach (Component c in components)
            {
                Component cc = (Component)c.Clone(null);
                map[c] = cc;
                copy.Attach(cc);
            }
            copy.transform.ResetHierarchy();
            foreach (Transform child in transform.children) ((GameObject)Copy(child.gameObject, map)).transform.SetParent(copy.transform, false);
            copy.scene = SceneManager.GetActiveScene();
            lock (live) live.Add(copy);
            return copy;
        }

        internal void OnDestroyed()
        {
            lock (live) live.Remove(this);
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToArray()) b.Destroying();
            foreach (Component c in components) c.destroyed = true;
            foreach (Transform child in transform.children.ToArray()) DestroyImmediate(child.gameObject);
            transform.SetParent(null, true);
        }
    }
}
