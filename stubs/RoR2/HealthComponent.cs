// Stand-in for the game's RoR2.HealthComponent: plain values, no game rules.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HealthComponent : NetworkBehaviour
    {
        public struct HealthBarValues
        {
            public bool isElite;
            public bool isBoss;
            public float cullFraction;
            public float ospFraction;
        }

        private class RepeatHealComponent : MonoBehaviour
        {
            public float reserve;
            public float timer;
            public HealthComponent healthComponent;
            public float healthFractionToRestorePerSecond;

            public void RecalculateStats()
            {
            }

            private void FixedUpdate()
            {
            }

            public void AddReserve(float amount, float max)
            {
                reserve = Mathf.Min(reserve + amount, max);
            }
        }

        public const float lowHealthFraction = 0.25f;
        public static float regainableHealthPercentReductionPerSecond = 0.1f;

        public static event Action<HealthComponent, float, ProcChainMask> onCharacterHealServer;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float health;
        public float shield;
        public float barrier;
        public float regainableHealth;
        public bool godMode;
        public float ospTimer;
        public bool destroyModelOnDeath;
        public DamageType killingDamageType;
        public bool isInFrozenState { get; set; }

        public float Networkhealth
        {
            get => health;
            set => health = value;
        }

        public float Networkbarrier
        {
            get => barrier;
            set => barrier = value;
        }

        public bool NetworkdestroyModelOnDeath
        {
            get => destroyModelOnDeath;
            set => destroyModelOnDeath = value;
        }

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => body ? body.maxBarrier : 0f;
        public float combinedHealth => health + shield + barrier;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool isHealthLow => fullCombinedHealth > 0f && (health + shield) / fullCombinedHealth <= lowHealthFraction;

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            onCharacterHealServer?.Invoke(this, amount, procChainMask);
            return health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

        public void GrantRegainableHealthServer(float amount)
        {
            regainableHealth += amount;
        }

        public void AddBarrier(float value)
        {
            if (alive) barrier = Mathf.Max(0f, Mathf.Min(barrier + value, fullBarrier));
        }

        public void AddBarrierAuthority(float value)
        {
            AddBarrier(value);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            TakeDamageProcess(damageInfo);
        }

        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || godMode || damageInfo.rejected) return;
            float before = combinedHealth;
            // Damage is taken exactly as given in this stub, unlike the game, which reduces it by
            // armor and other modifiers before it reaches barrier, shield and health.
            float damage = damageInfo.damage;
            float fromBarrier = Mathf.Min(barrier, damage);
            barrier -= fromBarrier;
            float fromShield = Mathf.Min(shield, damage - fromBarrier);
            shield -= fromShield;
            health = Mathf.Max(0f, health - (damage - fromBarrier - fromShield));
            UpdateLastHitTime(damage, damageInfo.position, false, damageInfo.attacker);
            DamageReport damageReport = new DamageReport(damageInfo, this, damage, before);
            GlobalEventManager.ServerDamageDealt(damageReport);
            if (!alive) GlobalEventManager.instance?.OnCharacterDeath(damageReport);
        }

        /// <summary>
        /// Does nothing in this stub, unlike the game, which applies the hit's force to the body as
        /// knockback.
        /// </summary>
        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
        }

        public void TakeDamageForce(PhysForceInfo forceInfo)
        {
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (alive) TakeDamage(new DamageInfo { damage = combinedHealth, attacker = killerOverride, inflictor = inflictorOverride, damageType = damageType });
        }

        public HealthBarValues GetHealthBarValues() => new HealthBarValues { isElite = body && body.isElite, isBoss = body && body.isBoss };

        public float GetBarrierDecayRate() => fullBarrier / 30f;

        public float GetShieldBoosterDamage(int stack) => 0f;

        public void UpdateLastHitTime(float damageValue, Vector3 damagePosition, bool damageIsSilent, GameObject attacker, bool delayedDamage = false, bool firstHitOfDelayedDamage = false)
        {
        }

        private void TriggerOneShotProtection()
        {
        }

        private void DoWarp(DamageInfo damageInfo)
        {
        }

        private void ServerFixedUpdate(float deltaTime)
        {
        }

        private void FixedUpdate()
        {
        }
    }
}
