// Stand-in for the game's RoR2.GenericSkill: a skill slot holding its SkillDef and stock; the SkillDef decides.
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default, Loadout, Upgrade, Replacement, Contextual, Network
        }

        public string skillName;
        [SerializeField]
        internal SkillFamily _skillFamily;
        public SkillDef baseSkill;
        public bool hideInCharacterSelect;
        public int maxStock = 1;
        public int stock;
        public float rechargeStopwatch;
        public float cooldownScale = 1f;
        public float temporaryCooldownPenalty;
        public int bonusStockFromBody;
        public string loadoutTitleToken;
        public float? overriddenRechargeInterval;
        private int? maxStockOverride;
        private SkillDef _skillDef;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine { get; set; }
        public float flatCooldownReduction { get; set; }
        public float finalRechargeInterval { get; private set; }
        public bool isCooldownBlocked { get; set; }
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public int rechargeStock => skillDef ? skillDef.GetRechargeStock(this) : 1;
        public int requiredStock => skillDef ? skillDef.requiredStock : 1;
        public int stockToConsume => skillDef ? skillDef.stockToConsume : 1;
        public Sprite icon => skillDef ? skillDef.GetCurrentIcon(this) : null;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : null;
        public string skillDescriptionToken => skillDef ? skillDef.skillDescriptionToken : null;
        public float rechargeRate => skillDef ? skillDef.GetRechargeRate(this) : 1f;
        public float cooldownRemaining => Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        public SkillDef skillDef
        {
            get => _skillDef;
            private set
            {
                _skillDef = value;
                skillInstanceData = value ? value.OnAssigned(this) : null;
                RecalculateValues();
            }
        }

        protected void Awake()
        {
            if (!skillDef && baseSkill) skillDef = baseSkill;
            stock = maxStock;
        }

        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            baseSkill = newBaseSkill;
            skillDef = newBaseSkill;
        }

        /// <summary>
        /// This stub ignores source and priority: the latest call simply replaces the skill. In the
        /// game, overrides from several sources are kept and the highest priority wins.
        /// UnsetSkillOverride here restores baseSkill only when the given def is the one currently
        /// shown.
        /// </summary>
        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            this.skillDef = skillDef;
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (this.skillDef == skillDef) this.skillDef = baseSkill;
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public void OnExecute()
        {
            skillDef.OnExecute(this);
        }

        public void DeductStock(int count)
        {
            stock = Mathf.Max(0, stock - count);
        }

        public void AddOneStock()
        {
            stock = Mathf.Min(stock + 1, maxStock);
        }

        public void AddStocks(int count)
        {
            stock = Mathf.Min(stock + count, maxStock);
        }

        public void Reset()
        {
            rechargeStopwatch = 0f;
            stock = maxStock;
        }

        public void RecalculateMaxStock()
        {
            // The ?? binds looser than +, so an override replaces the whole sum and
            // bonusStockFromBody is added only without one: with no override, a def giving 2 and a
            // bonus of 1 yields 3, while an override of 4 yields 4.
            maxStock = maxStockOverride ?? (skillDef ? skillDef.GetMaxStock(this) : 1) + bonusStockFromBody;
        }

        public void OverrideMaxStock(int newMaxStock)
        {
            maxStockOverride = newMaxStock;
            RecalculateMaxStock();
        }

        public void SetBonusStockFromBody(int newBonusStockFromBody)
        {
            bonusStockFromBody = newBonusStockFromBody;
            RecalculateMaxStock();
        }

        public void SetBlockedCooldownSkillState(bool blocked)
        {
            isCooldownBlocked = blocked;
        }

        public void RecalculateValues()
        {
            RecalculateMaxStock();
            RecalculateFinalRechargeInterval();
        }

        public void RecalculateFinalRechargeInterval()
        {
            finalRechargeInterval = CalculateFinalRechargeInterval();
        }

        public float CalculateFinalRechargeInterval() => overriddenRechargeInterval ?? Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction) + temporaryCooldownPenalty;

        public float GetFinalRechargeInterval() => finalRechargeInterval;

        public void RunRecharge(float dt, bool continuous = true)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = Mathf.Min(stock + rechargeStock, maxStock);
        }

        public void RechargeBaseSkill(float dt)
        {
            RunRecharge(dt);
        }

        public void ManagedFixedUpdate(float deltaTime)
        {
            if (skillDef) skillDef.OnFixedUpdate(this, deltaTime);
            RunRecharge(deltaTime);
        }

        private void FixedUpdate()
        {
            ManagedFixedUpdate(Time.fixedDeltaTime);
        }
    }
}
