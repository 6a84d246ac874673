// Stand-in for the game's RoR2.MimicController: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class MimicController : MonoBehaviour
    {
        private static bool IsValidTarget(CharacterBody victimBody, CharacterBody mimicBody) => victimBody && victimBody != mimicBody;
    }
}
