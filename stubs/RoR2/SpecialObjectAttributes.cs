// Stand-in for the game's RoR2.SpecialObjectAttributes: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SpecialObjectAttributes : MonoBehaviour
    {
        public int durability = 1;
        public CharacterBody overrideBody;
    }
}
