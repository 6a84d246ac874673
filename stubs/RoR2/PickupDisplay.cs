// Stand-in for the game's RoR2.PickupDisplay: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class PickupDisplay : MonoBehaviour
    {

    }
}
