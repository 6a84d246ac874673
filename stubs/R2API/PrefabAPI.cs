// Stand-in for R2API's PrefabAPI: clones a prefab, renamed, under an inactive holder so it stays a prefab.
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        private static GameObject holder;

        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("ClonedPrefabsHolder");
                holder.SetActive(false);
            }
            var prefab = Object.Instantiate(g, holder.transform);
            prefab.name = nameToSet;
            return prefab;
        }
    }
}
