// Stand-in for the game's RoR2.PortalSpawner: plain values, no portal is spawned.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class PortalSpawner : NetworkBehaviour
    {
        [SerializeField]
        private InteractableSpawnCard portalSpawnCard;
        [SerializeField]
        private string bannedEventFlag;

        public bool WillSpawn { get; set; }

        public event Action<GameObject> onPortalSpawnedServer;

        public InteractableSpawnCard PortalSpawnCard => portalSpawnCard;

        private void Start()
        {
        }

        /// <summary>
        /// Always false here, so no portal ever appears, while the game's version can spawn the
        /// portal and return true.
        /// </summary>
        public bool AttemptSpawnPortalServer() => false;
    }
}
