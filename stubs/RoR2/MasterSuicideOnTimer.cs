// Stand-in for the game's RoR2.MasterSuicideOnTimer: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class MasterSuicideOnTimer : MonoBehaviour
    {
        public float lifeTimer;
    }
}
