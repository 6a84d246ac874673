// Stand-in for the game's RoR2.GoldTitanManager: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public static class GoldTitanManager
    {
        public static bool TryStartChannelingTitansServer(object channeler, Vector3 approximatePosition, Vector3? lookAtPosition = null, System.Action channelEndCallback = null) => false;
    }
}
