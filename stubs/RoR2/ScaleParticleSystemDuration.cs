// Stand-in for the game's RoR2.ScaleParticleSystemDuration: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class ScaleParticleSystemDuration : MonoBehaviour
    {
        public float newDuration = 1f;
    }
}
