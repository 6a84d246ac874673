// Stand-in for the game's RoR2.InstanceTracker: lists of live instances per type, filled by Add/Remove.
using System.Collections.Generic;

namespace RoR2
{
    public static class InstanceTracker
    {
        private static class TypeData<T>
        {
            public static readonly List<T> instances = new List<T>();
        }

        public static void Add<T>(T instance)
        {
            TypeData<T>.instances.Add(instance);
        }

        public static void Remove<T>(T instance)
        {
            TypeData<T>.instances.Remove(instance);
        }

        public static List<T> GetInstancesList<T>() => TypeData<T>.instances;
    }
}
