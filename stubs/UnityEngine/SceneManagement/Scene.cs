// Stand-in for Unity's UnityEngine.SceneManagement.Scene: a handle and a name; roots are the live top-level GameObjects in it.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }

        public int handle { get; }
        public string name { get; }
        public bool isLoaded => SceneManager.IsLoaded(this);
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return GameObject.Live(true).OfType<GameObject>().Where(g => g.transform.parent == null && g.scene.handle == h).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }
}
