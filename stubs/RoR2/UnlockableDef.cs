// Stand-in for the game's RoR2.UnlockableDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class UnlockableDef : ScriptableObject
    {
    }
}
