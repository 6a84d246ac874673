// Stand-in for the game's RoR2.Hologram.HologramProjector: plain values, no game rules.
using UnityEngine;

namespace RoR2.Hologram
{
    public class HologramProjector : MonoBehaviour
    {
        public bool disableHologramRotation;
    }
}
