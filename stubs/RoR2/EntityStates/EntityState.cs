// Stand-in for the game's EntityStates.EntityState: components read from the state machine's GameObject, no game rules.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public float age { get; set; }
        public float fixedAge { get; set; }
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        /// <summary>
        /// Differs from the game, which asks the object's network identity: here a host owns every
        /// state and a pure client owns none.
        /// </summary>
        public bool isAuthority => NetworkServer.active || !NetworkClient.active;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual void ModifyNextState(EntityState nextState) { }
        public float GetDeltaTime() => Time.fixedDeltaTime;
        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;
        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public Animator GetModelAnimator() => GetModelTransform() ? GetModelTransform().GetComponent<Animator>() : null;
        public ChildLocator GetModelChildLocator() => GetModelTransform() ? GetModelTransform().GetComponent<ChildLocator>() : null;
        /// <summary>
        /// The animation calls do nothing in this stub, unlike the game, which drives the model's
        /// Animator.
        /// </summary>
        public void PlayAnimation(string layerName, string animationStateName) { }
        public void PlayAnimation(string layerName, int animationStateHash) { }
        public void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) { }
        public void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) { }
        public static void Destroy(Object obj) => Object.Destroy(obj);
        public static T Instantiate<T>(T original) where T : Object => Object.Instantiate(original);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Object.Instantiate(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Object.Instantiate(original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Object.Instantiate(original, position, rotation, parent);
    }
}
