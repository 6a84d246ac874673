// Stand-in for the game's RoR2.OutOfTPRadiusManager: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class OutOfTPRadiusManager : MonoBehaviour
    {
        private static GameObject _fogDamageControllerPrefab;
        private class FogDamagerEntry
        {
            public FogDamageController fogDamageControllerInstance;
        }

        private static Dictionary<TeamIndex, FogDamagerEntry> _teamIndextoFogDamageController = new Dictionary<TeamIndex, FogDamagerEntry>();

        private static void InstantiateDamagerForTeam(TeamIndex teamIndex)
        {
        }

        private static int GetOutOfTPRadiusCountFromTeam(TeamIndex teamIndex) => 0;
    }
}
