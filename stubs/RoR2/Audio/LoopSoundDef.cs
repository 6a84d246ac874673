// Stand-in for the game's RoR2.Audio.LoopSoundDef: plain values, no game rules.
using UnityEngine;

namespace RoR2.Audio
{
    public class LoopSoundDef : ScriptableObject
    {
    }
}
