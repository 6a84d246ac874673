// Stand-in for the game's RoR2.GoldshoresMissionController: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class GoldshoresMissionController : NetworkBehaviour
    {
        public static GoldshoresMissionController instance { get; private set; }

        public Transform bossSpawnPosition;

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }
}
