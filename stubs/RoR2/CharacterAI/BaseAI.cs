// Stand-in for the game's RoR2.CharacterAI.BaseAI: plain values, no AI decisions.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            private GameObject _gameObject;

            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }
            public HurtBox bestHurtBox;

            public GameObject gameObject
            {
                get => _gameObject;
                set
                {
                    _gameObject = value;
                    characterBody = value ? value.GetComponent<CharacterBody>() : null;
                    healthComponent = characterBody ? characterBody.healthComponent : null;
                    bestHurtBox = characterBody ? characterBody.mainHurtBox : null;
                }
            }

            public void Reset()
            {
                gameObject = null;
            }

            public bool GetBullseyePosition(out Vector3 position)
            {
                position = bestHurtBox ? bestHurtBox.transform.position : _gameObject ? _gameObject.transform.position : Vector3.zero;
                return _gameObject;
            }
        }

        public struct SkillDriverEvaluation
        {
            public Target target;
            public Target aimTarget;
        }

        public class SkillDriverEvaluationContext
        {
            public bool hasTauntedDebuff;
        }

        public Target currentEnemy = new Target();
        public Target leader = new Target();
        public Target customTarget = new Target();
        public Target bufferedTarget;
        public SkillDriverEvaluation skillDriverEvaluation;
        public float enemyAttention;
        public float enemyAttentionDuration = 5f;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;
        public bool hasAimConfirmation { get; private set; }

        public void SetCustomTargetGameObject(GameObject newTarget)
        {
            customTarget.gameObject = newTarget;
        }

        protected void ManagedFixedUpdate(float deltaTime)
        {
            enemyAttention -= deltaTime;
        }

        public void OnBodyDamaged(DamageReport damageReport)
        {
        }

        protected void UpdateTargets()
        {
        }

        protected void UpdateBodyInputs()
        {
        }

        protected void UpdateBodyAim(float deltaTime)
        {
        }

        public SkillDriverEvaluation EvaluateSkillDrivers()
        {
            return skillDriverEvaluation;
        }

        private SkillDriverEvaluation? EvaluateSingleSkillDriver(AISkillDriver aiSkillDriver, SkillDriverEvaluationContext context)
        {
            return null;
        }

        /// <summary>
        /// This always returns null, so no enemy hurt box is ever found. The game runs a bullseye
        /// search for one.
        /// </summary>
        public HurtBox FindEnemyHurtBox(float maxDistance, bool full360Vision, bool filterByLoS)
        {
            return null;
        }

        /// <summary>
        /// This always reports a clear line of sight. The game raycasts between the two points
        /// against world geometry.
        /// </summary>
        public bool HasLOS(Vector3 start, Vector3 end)
        {
            return true;
        }
    }
}
