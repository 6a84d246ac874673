// Stand-in for the game's RoR2.CharacterMaster: plain values, no game rules; a stage's start on the server runs its per-stage upgrades.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public struct SpawnBodyArgs
        {
            public Vector3 spawnPointPosition;
            public Quaternion spawnPointRotation;
            public bool spawnPointIsFootPos;
        }

        public struct RespawnArgs
        {
            public SpawnBodyArgs spawnBodyArgs;
            public bool wasRevivedMidStage;
            public bool ignoreMetamorphosis;
        }

        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public event Action<CharacterBody> onBodyStart;

        public GameObject bodyPrefab;
        public GameObject originalBodyPrefab;
        public bool isBoss;
        public bool preventRespawnUntilNextStageServer;
        public int numberOfBeadStatsGained_XPGainNerf;
        public uint trackedFreeUnlocks;
        private Xoroshiro128Plus cloverVoidRng;
        private GameObject bodyInstanceObject;
        private readonly List<DeployableInfo> deployablesList = new List<DeployableInfo>();
        private uint _money;

        private struct DeployableInfo
        {
            public Deployable deployable;
            public DeployableSlot slot;
        }

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public TeamIndex teamIndex { get; set; }
        public Loadout loadout { get; } = new Loadout();
        public bool hasBody => bodyInstanceObject;
        public float luck { get; set; }

        public uint money
        {
            get => _money;
            set => _money = value;
        }

        private void Awake()
        {
        }

        private void OnEnable()
        {
            instancesList.Add(this);
            Stage.onServerStageBegin += OnServerStageBegin;
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
            Stage.onServerStageBegin -= OnServerStageBegin;
        }

        private void OnServerStageBegin(Stage stage)
        {
            TryCloverVoidUpgrades();
            TryRegenerateScrap();
            TrySaleStar();
        }

        public CharacterBody GetBody()
        {
            return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// The body is only instantiated locally. The game's SpawnBody also spawns it on the
        /// network with NetworkServer.Spawn.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            bodyInstanceObject = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            CharacterBody body = bodyInstanceObject.GetComponent<CharacterBody>();
            if (body)
            {
                body.masterObject = gameObject;
                onBodyStart?.Invoke(body);
            }
            return body;
        }

        // A master with an original body prefab comes back as that body.
        public CharacterBody Respawn(RespawnArgs respawnArgs)
        {
            if (originalBodyPrefab) bodyPrefab = originalBodyPrefab;
            return SpawnBody(respawnArgs.spawnBodyArgs.spawnPointPosition, respawnArgs.spawnBodyArgs.spawnPointRotation);
        }

        public CharacterBody Respawn(string bodyName)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (prefab) bodyPrefab = prefab;
            return SpawnBody(transform.position, Quaternion.identity);
        }

        public Vector3 CalculateSafeRespawnPosition()
        {
            return GetBody() ? GetBody().footPosition : transform.position;
        }

        public void OnBodyDeath(CharacterBody body)
        {
        }

        public void TrueKill()
        {
            CharacterBody body = GetBody();
            if (body && body.healthComponent) body.healthComponent.Suicide();
        }

        public void GiveMoney(uint amount)
        {
            money += amount;
        }

        public void GiveMoney(uint amount, bool shouldScale)
        {
            GiveMoney(amount);
        }

        public void GiveMoneyWithOnLevelUpFreeUnlock(uint amount)
        {
            GiveMoney(amount);
        }

        public void TrackBeadExperience(ulong amount)
        {
        }

        public void AddDeployable(Deployable deployable, DeployableSlot slot)
        {
            deployablesList.Add(new DeployableInfo { deployable = deployable, slot = slot });
        }

        public int GetDeployableCount(DeployableSlot slot)
        {
            return deployablesList.FindAll(d => d.slot == slot).Count;
        }

        /// <summary>
        /// The limit is always 1 for every slot. In the game it depends on the slot and on the
        /// master's items, so each slot can hold only one deployable here.
        /// </summary>
        public int GetDeployableSameSlotLimit(DeployableSlot slot)
        {
            return 1;
        }

        public bool IsDeployableLimited(DeployableSlot slot)
        {
            return GetDeployableCount(slot) >= GetDeployableSameSlotLimit(slot);
        }

        public void PushBodyHandlingConfig(BodyHandlingConfig handlingConfig)
        {
        }

        public void SpawnRemoteOperationDrone(string droneBodyToSpawn, uint moneyToUse)
        {
        }

        public void TryTeleportOnLowHealthRegen()
        {
        }

        private void SetUpGummyClone()
        {
        }

        private void RespawnExtraLifeVoid()
        {
        }

        private void TryReviveOnBodyDeath(CharacterBody body)
        {
        }

        private void TryCloverVoidUpgrades()
        {
        }

        private void TryRegenerateScrap()
        {
        }

        private void TrySaleStar()
        {
        }
    }
}
