// Stand-in for the game's RoR2.PhysForceInfo: plain values.
using UnityEngine;

namespace RoR2
{
    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool ignoreGroundStick;
        public bool disableAirControlUntilCollision;
        public bool massIsOne;
        public bool resetVelocity;
        public bool respectKnockupImmune;

        public static PhysForceInfo Create() => new PhysForceInfo { respectKnockupImmune = true };
    }
}
