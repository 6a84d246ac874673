// Stand-in for Unity's UnityEngine.Object: names, instance ids, copies and destroy with Unity's "fake null".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        private static int nextId, pruneAt = 256;
        private int id = Interlocked.Increment(ref nextId);
        internal bool destroyed;

        public Object() => Register();

        private void Register()
        {
            if (this is GameObject || this is Component) return;
            lock (assets)
            {
                if (assets.Count >= pruneAt)
                {
                    assets.RemoveAll(w => !w.TryGetTarget(out _));
                    pruneAt = Math.Max(256, assets.Count * 2);
                }
                assets.Add(new WeakReference<Object>(this));
            }
        }

        internal static IEnumerable<Object> Assets()
        {
            lock (assets) return assets.Select(w => w.TryGetTarget(out Object o) ? o : null).Where(Alive).ToArray();
        }

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => (object)a == null ? !Alive(b) : (object)b == null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => Awaken((T)Copy(original, null));
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = (T)Copy(original, null);
            Transform from = TransformOf(original), t = TransformOf(copy);
            if (t == null) return copy;
            t.SetParent(parent, worldPositionStays);
            if (!worldPositionStays) t.SetLocalPositionAndRotation(from.localPosition, from.localRotation);
            return Awaken(copy);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Copy(original, null);
            Transform t = TransformOf(copy);
            if (t != null)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(position, rotation);
            }
            return Awaken(copy);
        }

        private static Transform TransformOf(Object o) => (o as GameObject)?.transform ?? (o as Component)?.transform;

        // The copy's behaviours get Awake and OnEnable once it is in place.
        private static T Awaken<T>(T copy) where T : Object
        {
            TransformOf(copy)?.gameObject.Refresh();
            return copy;
        }

        internal static Object Copy(Object original, Dictionary<Object, Object> map)
        {
            if (original is Component c && c.gameObject != null) return Copy(c.gameObject, null) is GameObject g ? g.components[c.gameObject.components.IndexOf(c)] : null;
            if (!(original is GameObject go)) return original.Clone(original.name + "(Clone)");
            bool top = map == null;
            map ??= new Dictionary<Object, Object>();
            GameObject copy = go.CloneGameObject(map);
            if (top)
            {
                foreach (Component added in map.Values.OfType<Component>().Where(x => !(x is Transform)))
                    for (Type t = added.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(added) is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(added, mapped);
                copy.name = go.name + "(Clone)";
                copy.transform.SetPositionAndRotation(go.transform.position, go.transform.rotation);
            }
            return copy;
        }

        internal Object Clone(string newName)
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = Interlocked.Increment(ref nextId);
            copy.destroyed = false;
            if (newName != null) copy.name = newName;
            copy.Register();
            copy.OnCloned();
            return copy;
        }

        internal virtual void OnCloned() { }

        /// <summary>
        /// Destroys at once, so the object reads as null in the very next line; Unity waits until
        /// the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay t is ignored and the object is destroyed at once; Unity waits t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            (obj as MonoBehaviour)?.Destroying();
            obj.destroyed = true;
            if (obj is GameObject go) go.OnDestroyed();
            else if (obj is Component c && c.gameObject != null) c.gameObject.components.Remove(c);
        }

        /// <summary>
        /// Does nothing; Unity moves the object so that a scene load does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => GameObject.Live(includeInactive).OfType<T>().ToArray();
    }
}
