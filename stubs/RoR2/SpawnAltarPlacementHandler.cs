// Stand-in for the game's RoR2.SpawnAltarPlacementHandler: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SpawnAltarPlacementHandler : MonoBehaviour
    {
        private GameObject altarObject;
    }
}
