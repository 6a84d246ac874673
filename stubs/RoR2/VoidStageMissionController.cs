// Stand-in for the game's RoR2.VoidStageMissionController: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// The Network_ setters only store the count here, while Unity's networking weaver makes such
    /// sync-var setters also mark the value to be sent to clients.
    /// </summary>
    public class VoidStageMissionController : NetworkBehaviour
    {
        public static VoidStageMissionController instance;
        public int batteryCount = 3;
        public InteractableSpawnCard batterySpawnCard;
        public InteractableSpawnCard deepVoidPortalSpawnCard;
        public Transform portalRoot;
        public string portalOpenChatToken;
        public GenericObjectiveProvider deepVoidPortalObjectiveProvider;
        private Xoroshiro128Plus rng;
        private int _numBatteriesSpawned;
        private int _numBatteriesActivated;

        public int numBatteriesSpawned => _numBatteriesSpawned;

        public int Network_numBatteriesSpawned
        {
            get => _numBatteriesSpawned;
            set => _numBatteriesSpawned = value;
        }

        public int Network_numBatteriesActivated
        {
            get => _numBatteriesActivated;
            set => _numBatteriesActivated = value;
        }

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        private void Start()
        {
        }

        public void OnBatteryActivated() => Network_numBatteriesActivated++;
    }
}
