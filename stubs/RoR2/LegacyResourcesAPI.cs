// Stand-in for the game's RoR2.LegacyResourcesAPI: the game's resources are not here, so loads find nothing.
using UnityEngine;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => null;
    }
}
