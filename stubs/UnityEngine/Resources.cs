// Stand-in for Unity's UnityEngine.Resources: finds the live objects this process has made.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.Live(true).Concat(Object.Assets()).OfType<T>().ToArray();
    }
}
