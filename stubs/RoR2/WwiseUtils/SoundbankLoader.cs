// Stand-in for the game's RoR2.WwiseUtils.SoundbankLoader: plain values, no sound banks.
using UnityEngine;

namespace RoR2.WwiseUtils
{
    public class SoundbankLoader : MonoBehaviour
    {
        public string[] soundbankStrings;
    }
}
