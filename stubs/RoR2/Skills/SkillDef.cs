// Stand-in for the game's RoR2.Skills.SkillDef: plain values; stock checks read the slot.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData
        {
        }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool attackSpeedBuffsRestockSpeed;
        public float attackSpeedBuffsRestockSpeed_Multiplier = 1f;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCooldownBlockedUntilManuallyReset;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool canceledFromSprinting;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool hideStockCount;
        public bool hideCooldown;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;

        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;

        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;

        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;

        public virtual float GetRechargeRate(GenericSkill skillSlot) => 1f;

        public bool HasRequiredStockAndDelay(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        /// <summary>
        /// Checks stock only; the game also needs the slot's state machine able to take the new
        /// state at interruptPriority.
        /// </summary>
        public virtual bool CanExecute(GenericSkill skillSlot) => IsReady(skillSlot);

        public virtual bool IsReady(GenericSkill skillSlot) => HasRequiredStockAndDelay(skillSlot);

        protected bool IsAlreadyInState(GenericSkill skillSlot) => skillSlot.stateMachine && skillSlot.stateMachine.state?.GetType() == activationState.stateType;

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot) => EntityStateCatalog.InstantiateState(ref activationState);

        /// <summary>
        /// Only removes stock; the game also puts the activation state on the slot's state machine.
        /// </summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stock -= stockToConsume;
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
        }
    }
}
