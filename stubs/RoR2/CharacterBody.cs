// Stand-in for the game's RoR2.CharacterBody: plain values and buff counts; stats are base plus level values, no item or buff effects.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 1,
            Mechanical = 2,
            Masterless = 4,
            ImmuneToGoo = 8,
            IsSprintImmune = 16,
            ResistantToAOE = 32,
            SprintAnyDirection = 64,
            Devotion = 128,
            ImmuneToExecutes = 256,
            Void = 512,
            HasBackstabPassive = 1024,
            OverheatImmune = 2048,
            IgnoreItemUpdates = 4096,
            ImmuneToVoidDeath = 8192,
            ImmuneToLava = 16384
        }

        public enum PickupClass { Minor, Major, Orb, Temporary }

        public enum TamperedHeartStat { AttackSpeed, Armor, MoveSpeed, HealthRegen }

        public struct NetworkItemBehaviorData
        {
            public ItemIndex itemIndex;
            public float floatValue;

            public NetworkItemBehaviorData(ItemIndex itemIndex, float floatValue)
            {
                this.itemIndex = itemIndex;
                this.floatValue = floatValue;
            }
        }

        public static class CommonAssets
        {
            public static SkillDef disabledSkill;
            public static GameObject droneDynamiteProjectile;
            public static GameObject wyrmOnHitProjectile;
        }

        private class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        public event Action<GenericSkill> onSkillActivatedServer;
        public event Action onInventoryChanged;

        public string baseNameToken;
        public BodyIndex bodyIndex = BodyIndex.None;
        public BodyFlags bodyFlags;
        public GameObject masterObject;
        public Transform coreTransform;
        public HurtBox mainHurtBox;
        public EntityStateMachine[] vehicleIdleStateMachine = new EntityStateMachine[0];
        public AnimationCurve spreadBloomCurve;
        public bool autoCalculateLevelStats = true;
        public bool isChampion;
        public bool hasOneShotProtection;
        public float oneShotProtectionFraction = 0.1f;
        public float radius = 1f;
        public float bestFitRadius = 1f;
        public float sprintingSpeedMultiplier = 1.45f;
        public float baseMaxHealth;
        public float baseRegen;
        public float baseMaxShield;
        public float baseMoveSpeed;
        public float baseAcceleration;
        public float baseJumpPower;
        public float baseDamage;
        public float baseAttackSpeed;
        public float baseCrit;
        public float baseArmor;
        public float baseVisionDistance = float.PositiveInfinity;
        public int baseJumpCount = 1;
        public float levelMaxHealth;
        public float levelRegen;
        public float levelMaxShield;
        public float levelMoveSpeed;
        public float levelJumpPower;
        public float levelDamage;
        public float levelAttackSpeed;
        public float levelCrit;
        public float levelArmor;
        private float outOfDangerStopwatch;
        private float outOfCombatStopwatch;
        private float notMovingStopwatch;
        private float aimTimer;
        private float spreadBloomInternal;
        private float meteorBlastAttackDelay = 0.5f;
        private float delayedDamageRefreshTime = 3f;
        private float delayedDamageRefreshTimer;
        private bool statsDirty;
        private int[] buffs = new int[0];
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory => GetComponent<Inventory>() ?? (master ? master.inventory : null);
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public VehicleSeat currentVehicle { get; set; }
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition => transform.position;
        /// <summary>
        /// Authority here follows only whether the server is active. The game also gives it to the
        /// client that holds network authority over the body.
        /// </summary>
        public bool hasEffectiveAuthority => NetworkServer.active;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool isBoss => master && master.isBoss;
        public bool isElite { get; set; }
        public bool isRemoteOp { get; set; }
        public bool IsDrone { get; set; }
        public bool outOfDanger => outOfDangerStopwatch >= 7f;
        public float level { get; set; } = 1f;
        public float maxHealth { get; set; }
        public float maxShield { get; set; }
        public float regen { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float jumpPower { get; set; }
        public int maxJumpCount { get; set; } = 1;
        public float damage { get; set; }
        public float attackSpeed { get; set; } = 1f;
        public float crit { get; set; }
        public float bleedChance { get; set; }
        public float critMultiplier { get; set; } = 2f;
        public float armor { get; set; }
        public float visionDistance { get; set; } = float.PositiveInfinity;
        public float maxBarrier { get; set; }
        public float cursePenalty { get; set; } = 1f;
        public float spreadBloomAngle { get; set; }
        public float executeEliteHealthFraction { get; set; }
        public bool isSprinting { get; set; }

        private void Awake()
        {
        }

        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void OnDestroy()
        {
            onBodyDestroyGlobal?.Invoke(this);
        }

        /// <summary>
        /// Nothing here counts timed buffs down, so a buff given through AddTimedBuff never runs
        /// out and keeps its stack until ClearTimedBuffs or ClearAllBuffs. The game's FixedUpdate
        /// ticks each timer and removes the buff when it ends.
        /// </summary>
        public void FixedUpdate()
        {
            UpdateOutOfCombatAndDanger(Time.fixedDeltaTime);
            aimTimer = Math.Max(0f, aimTimer - Time.fixedDeltaTime);
            if (statsDirty) RecalculateStats();
        }

        public void RecalculateStats()
        {
            statsDirty = false;
            float levelBonus = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * levelBonus;
            maxShield = baseMaxShield + levelMaxShield * levelBonus;
            regen = baseRegen + levelRegen * levelBonus;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * levelBonus;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * levelBonus;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * levelBonus;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levelBonus;
            crit = baseCrit + levelCrit * levelBonus;
            critMultiplier = 2f;
            armor = baseArmor + levelArmor * levelBonus;
            visionDistance = baseVisionDistance;
            maxBarrier = maxHealth + maxShield;
            bleedChance = 0f;
        }

        public void MarkAllStatsDirty()
        {
            statsDirty = true;
        }

        public void OnInventoryChanged()
        {
            MarkAllStatsDirty();
            onInventoryChanged?.Invoke();
        }

        public bool HasBuff(BuffIndex buffType)
        {
            return GetBuffCount(buffType) > 0;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return buffDef && HasBuff(buffDef.buffIndex);
        }

        public int GetBuffCount(BuffIndex buffType)
        {
            return buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        }

        /// <summary>
        /// There is no server check here, so clients can change buff counts too. The game's buff
        /// changes warn and do nothing when the server is not active.
        /// </summary>
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType < 0) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, (int)buffType + 1);
            buffs[(int)buffType] = Math.Max(0, newCount);
            MarkAllStatsDirty();
        }

        public void AddBuff(BuffIndex buffType)
        {
            SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        }

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef) AddBuff(buffDef.buffIndex);
        }

        public void RemoveBuff(BuffIndex buffType)
        {
            SetBuffCount(buffType, GetBuffCount(buffType) - 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef) RemoveBuff(buffDef.buffIndex);
        }

        public void AddUnmanagedBuff(BuffDef buffDef, int count)
        {
            if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) + count);
        }

        public void RemoveUnmanagedBuff(BuffDef buffDef, int count)
        {
            if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) - count);
        }

        public void ClearAllBuffs(BuffDef buffDef)
        {
            if (!buffDef) return;
            ClearTimedBuffs(buffDef);
            SetBuffCount(buffDef.buffIndex, 0);
        }

        /// <summary>
        /// Each call always adds one stack with its own timer. The game instead refreshes the
        /// existing timer for a buff that cannot stack.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            AddBuff(buffDef);
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration, totalDuration = duration });
        }

        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (buffDef && GetBuffCount(buffDef) < maxStacks) AddTimedBuff(buffDef, duration);
        }

        public void AddTimedBuff(BuffIndex buffType, float duration)
        {
            AddTimedBuff(BuffCatalog.GetBuffDef(buffType), duration);
        }

        public void ClearTimedBuffs(BuffIndex buffType)
        {
            int removed = timedBuffs.RemoveAll(b => b.buffIndex == buffType);
            SetBuffCount(buffType, GetBuffCount(buffType) - removed);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (buffDef) ClearTimedBuffs(buffDef.buffIndex);
        }

        public void SetTimedBuffDurationIfPresent(BuffDef buffDef, float duration, bool setAllStacks = true)
        {
            if (!buffDef) return;
            foreach (TimedBuff timedBuff in timedBuffs)
                if (timedBuff.buffIndex == buffDef.buffIndex)
                {
                    timedBuff.timer = duration;
                    if (!setAllStacks) return;
                }
        }

        private void HandleCascadingBuffs()
        {
        }

        private void RemoveBuffInternal(BuffIndex buffType)
        {
            RemoveBuff(buffType);
        }

        /// <summary>
        /// Both stopwatches only grow here, since nothing in this class resets them. outOfDanger
        /// turns true 7 seconds after the body starts and stays true. In the game, damage restarts
        /// these stopwatches.
        /// </summary>
        private void UpdateOutOfCombatAndDanger(float deltaTime)
        {
            outOfDangerStopwatch += deltaTime;
            outOfCombatStopwatch += deltaTime;
        }

        public void AddMultiKill(int kills)
        {
        }

        private void AddIncreasedDamageMultiKillTime()
        {
        }

        private void RunicLensUpdateVariables()
        {
        }

        public void AddFreeChestBuff()
        {
        }

        public void AddIncreasePrimaryDamageStack()
        {
        }

        public int GetMaxIncreasedDamageMultiKillBuffsForCharacter()
        {
            return 0;
        }

        public static float GetIncreasedDamageFromMultiKillBuffsForCharacter(int itemCount, int buffCount)
        {
            return 0f;
        }

        private float ComputeTamperedHeartBonus(TamperedHeartStat statType)
        {
            return 0f;
        }

        private void CalculateAppliedBeadStats()
        {
        }

        public void UpdateDelayedDamage(float deltaTime)
        {
            delayedDamageRefreshTimer -= deltaTime;
        }

        public bool GetNotMoving()
        {
            return notMovingStopwatch >= 1f;
        }

        public bool RollCrit()
        {
            return crit > 0f && UnityEngine.Random.Range(0f, 100f) < crit;
        }

        public void SetAimTimer(float duration)
        {
            aimTimer = duration;
        }

        public void OnSkillActivated(GenericSkill skill)
        {
            if (NetworkServer.active) onSkillActivatedServer?.Invoke(skill);
        }

        public void OnPickup(PickupClass pickupClass)
        {
        }

        public void TriggerEnemyDebuffs(DamageReport damageReport)
        {
        }

        private void TriggerJumpEventGlobally()
        {
        }

        public void TransmitItemBehavior(NetworkItemBehaviorData itemBehaviorData)
        {
        }
    }
}
