// Stand-in for the game's RoR2.Projectile.ProjectileController: plain values, no collision or flight.
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public class ProjectileController : NetworkBehaviour
    {
        public int catalogIndex = -1;
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public ProjectileGhostController ghost;
        public GameObject owner;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public bool isPrediction;
        public ushort predictionId;
        public byte combo;
        public event Action<ProjectileController> onInitialized;

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        /// <summary>
        /// A plain accessor in this stub, while in the game this is the networked setter that syncs
        /// owner to clients.
        /// </summary>
        public GameObject Networkowner
        {
            get => owner;
            set => owner = value;
        }

        private void Start() => DispatchOnInitialized();

        private void DisconnectFromGhost()
        {
        }

        private void DispatchOnInitialized() => onInitialized?.Invoke(this);

        public void IgnoreCollisionsWithOwner(bool shouldIgnore)
        {
        }

        public void PerformImpact(ProjectileImpactInfo impactInfo)
        {
        }
    }
}
