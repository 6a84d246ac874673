// Stand-in for the game's RoR2.ReprieveVehicle: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class ReprieveVehicle : SojournVehicleBase
    {
        public GameObject cyclonePrefab;
        public float blastDamageCoefficient = 1f;
    }
}
