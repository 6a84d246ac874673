// Stand-in for the game's RoR2.BossGroup: plain values; joined to its squad, whose defeat raises the event; drops no rewards.
using System;
using UnityEngine;

namespace RoR2
{
    [RequireComponent(typeof(CombatSquad))]
    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;

        public float bossDropChance = 0.15f;
        public bool scaleRewardsByPlayerCount = true;
        public Transform dropPosition;
        private Xoroshiro128Plus rng;

        public CombatSquad combatSquad => GetComponent<CombatSquad>();

        private void Awake()
        {
            combatSquad.onMemberAddedServer += OnMemberAddedServer;
            combatSquad.onDefeatedServer += OnDefeatedServer;
        }

        private void OnMemberAddedServer(CharacterMaster memberMaster)
        {
        }

        private void OnDefeatedServer()
        {
            DropRewards();
            onBossGroupDefeatedServer?.Invoke(this);
        }

        /// <summary>
        /// Empty in this stub, so a defeat drops no items; the game's version spawns the boss
        /// rewards.
        /// </summary>
        public void DropRewards()
        {
        }
    }
}
