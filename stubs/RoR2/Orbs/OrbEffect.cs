// Stand-in for the game's RoR2.Orbs.OrbEffect: plain values, no drawing.
using UnityEngine;

namespace RoR2.Orbs
{
    public class OrbEffect : MonoBehaviour
    {
        public GameObject endEffect;
    }
}
