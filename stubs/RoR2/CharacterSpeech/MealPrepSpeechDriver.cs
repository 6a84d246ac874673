// Stand-in for the game's RoR2.CharacterSpeech.MealPrepSpeechDriver: plain values, no game rules.
using UnityEngine;

namespace RoR2.CharacterSpeech
{
    public class MealPrepSpeechDriver : MonoBehaviour
    {

    }
}
