// Stand-in for the game's RoR2.NetworkSoundEventDef: plain values.
using UnityEngine;

namespace RoR2
{
    public class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
        public string eventName;
    }
}
