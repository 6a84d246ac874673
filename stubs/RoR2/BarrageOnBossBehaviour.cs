// Stand-in for the game's RoR2.BarrageOnBossBehaviour: plain values, fires no missiles.
using RoR2.Items;
using UnityEngine;

namespace RoR2
{
    public class BarrageOnBossBehaviour : BaseItemBodyBehavior
    {
        private static float BarrageRadius = 2.5f;
        public int missileBarrageCount = 5;
        public float initialMissileDelay = 5f;
        public float fireDelay = 0.3f;
        public float searchRange = 50f;
        private CharacterBody targetBody;

        private int maxBuffCount => 20;

        private bool isTargetBoss => targetBody && targetBody.isBoss;

        private void Start()
        {
        }

        private void OnEnable()
        {
        }

        private void StartWarBondOnBossGroup()
        {
        }

        private void StartMissileCountdown()
        {
        }

        private void StartMissileBarrage()
        {
        }

        private void UpdateBarrage()
        {
        }

        private void UpdateExtraMissileMoneyCount()
        {
        }

        private Vector3 CalculateHitPosition()
        {
            return targetBody ? targetBody.corePosition : transform.position;
        }

        private float CalculateMissileDamage(CharacterBody targetBody)
        {
            return body ? body.damage : 0f;
        }
    }
}
