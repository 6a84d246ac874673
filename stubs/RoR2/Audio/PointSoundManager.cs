// Stand-in for the game's RoR2.Audio.PointSoundManager: no sound is played.
using UnityEngine;

namespace RoR2.Audio
{
    public static class PointSoundManager
    {
        public static uint EmitSoundLocal(string soundEvent, Vector3 position) => 0u;

        public static void EmitSoundServer(NetworkSoundEventIndex networkSoundEventIndex, Vector3 position)
        {
        }
    }
}
