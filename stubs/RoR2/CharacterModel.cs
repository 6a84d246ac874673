// Stand-in for the game's RoR2.CharacterModel: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
    }
}
