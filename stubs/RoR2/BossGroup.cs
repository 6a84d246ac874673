// Stand-in for the game's RoR2.BossGroup: plain values; drops no rewards.
using System;
using UnityEngine;

namespace RoR2
{
    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;

        public float bossDropChance = 0.15f;
        public bool scaleRewardsByPlayerCount = true;
        public Transform dropPosition;
        private Xoroshiro128Plus rng;

        public CombatSquad combatSquad => GetComponent<CombatSquad>();

        private void OnMemberAddedServer(CharacterMaster memberMaster)
        {
        }

        private void OnDefeatedServer()
        {
            onBossGroupDefeatedServer?.Invoke(this);
        }

        public void DropRewards()
        {
        }
    }
}
