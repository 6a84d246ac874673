// Stand-in for the game's RoR2.GenericObjectiveProvider: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class GenericObjectiveProvider : MonoBehaviour
    {
    }
}
