// Stand-in for the game's RoR2.Audio.LoopSoundManager: no sound engine, so loops only get a handle.
using UnityEngine;

namespace RoR2.Audio
{
    public static class LoopSoundManager
    {
        public struct SoundLoopPtr
        {
            public GameObject gameObject;
            public LoopSoundDef loopSoundDef;

            public bool isValid => gameObject && loopSoundDef;
        }

        public static SoundLoopPtr PlaySoundLoopLocal(GameObject gameObject, LoopSoundDef loopSoundDef) => new SoundLoopPtr { gameObject = gameObject, loopSoundDef = loopSoundDef };

        public static void StopSoundLoopLocal(SoundLoopPtr ptr)
        {
        }
    }
}
