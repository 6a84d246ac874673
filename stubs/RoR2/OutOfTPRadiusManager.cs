// Stand-in for the game's RoR2.OutOfTPRadiusManager: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class OutOfTPRadiusManager : MonoBehaviour
    {
        private static GameObject _fogDamageControllerPrefab;
        private static Dictionary<TeamIndex, FogDamageController> _teamIndextoFogDamageController = new Dictionary<TeamIndex, FogDamageController>();

        private static void InstantiateDamagerForTeam(TeamIndex teamIndex)
        {
        }

        private static int GetOutOfTPRadiusCountFromTeam(TeamIndex teamIndex) => 0;
    }
}
