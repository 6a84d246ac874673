// Stand-in for the game's RoR2.ShakeEmitter: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class ShakeEmitter : MonoBehaviour
    {
    }
}
