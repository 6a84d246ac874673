// Stand-in for the game's RoR2.HitBox: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class HitBox : MonoBehaviour
    {
    }
}
