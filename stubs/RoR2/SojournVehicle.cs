// Stand-in for the game's RoR2.SojournVehicle: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SojournVehicle : SojournVehicleBase
    {
        public GameObject cyclonePrefab;
        public float turnSpeedCoeficient = 1f;
        public float afterGraceLerpDownTime = 1f;
        public float agePerTenthSecondsCheck = 0.1f;
        public float incrementalFlightDamage;
        public float delayedIncreasedFlightDamage;
        public float thresholdToStartExtraFlightDamage;
        public float delayedSecondsToIncreaseFlightDamage;
        public float speedIncreasePercent;
        public float speedIncreaseFrenquency;
        public float blastDamageCoefficient = 1f;
        public float baseMaxBlastSize;
    }
}
