// Stand-in for the game's RoR2.CampDirector: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class CampDirector : MonoBehaviour
    {
    }
}
