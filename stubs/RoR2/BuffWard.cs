// Stand-in for the game's RoR2.BuffWard: plain values, buffs nobody.
using UnityEngine.Networking;

namespace RoR2
{
    public class BuffWard : NetworkBehaviour
    {
        public float radius;
        public float interval = 1f;
        public BuffDef buffDef;
        public float buffDuration;
        public bool expires;
        public float expireDuration;
        public bool permanentBuff;

        /// <summary>
        /// This is a plain field write. The game's generated setter also marks the SyncVar so
        /// clients get the new radius.
        /// </summary>
        public float Networkradius
        {
            get => radius;
            set => radius = value;
        }

        private void FixedUpdate()
        {
        }
    }
}
