// Stand-in for the game's RoR2.EntityStateMachine: runs the states it is given, no game rules.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public NetworkStateMachine networker;
        private EntityState nextState;

        public EntityState state { get; private set; }
        public bool destroying { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            if (mainStateType.stateType != null) SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType));
        }

        public bool CanInterruptState(InterruptPriority interruptPriority) => (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public bool HasPendingState() => nextState != null;

        /// <summary>
        /// The game enters the initial state in Start, not Awake, so here it runs before other
        /// components' Start.
        /// </summary>
        private void Awake()
        {
            if (initialStateType.stateType != null) SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType));
        }

        private void Update()
        {
            state?.Update();
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
        }
    }
}
