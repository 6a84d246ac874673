// Stand-in for the game's RoR2.LegacyResourcesAPI: the game's resources are not here, so loads find nothing but the blank placeholders a job needs.
using UnityEngine;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => AddressablePlaceholders.Find(path) as T;
    }
}
