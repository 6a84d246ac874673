// Stand-in for the game's RoR2.Orbs.OrbStorageUtility: asset loads find nothing.
using UnityEngine;

namespace RoR2.Orbs
{
    public static class OrbStorageUtility
    {
        public static GameObject Get(string path) => null;
    }
}
