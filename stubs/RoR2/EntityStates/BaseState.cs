// Stand-in for the game's EntityStates.BaseState: the body's stats copied on entering, no game rules.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;
        public float critStat;
        public float moveSpeedStat;

        public bool isGrounded => characterMotor && characterMotor.isGrounded;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            critStat = characterBody.crit;
            moveSpeedStat = characterBody.moveSpeed;
        }

        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : transform ? new Ray(transform.position, transform.forward) : new Ray(Vector3.zero, Vector3.forward);
        /// <summary>
        /// Does nothing here; the game turns the body toward its aim for the duration.
        /// </summary>
        public void StartAimMode(float duration = 2f, bool snap = false) { }
        public bool RollCrit() => characterBody && Util.CheckRoll(critStat, characterBody.master);
        public Transform FindModelChild(string childName) => GetModelChildLocator() ? GetModelChildLocator().FindChild(childName) : null;
    }
}
