// Stand-in for the game's RoR2.TeleporterInteraction: plain values, no game rules.
using System;
using EntityStates;
using UnityEngine.Networking;

namespace RoR2
{
    public class TeleporterInteraction : NetworkBehaviour
    {
        public enum ActivationState
        {
            Idle, IdleToCharging, Charging, Charged, Finished
        }

        private class ChargingState : BaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();
            }
        }

        public static TeleporterInteraction instance;
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public ActivationState activationState;
        public int hexBonusStacks;
        public BossGroup bossGroup;
        public CombatDirector bossDirector;
        public HoldoutZoneController holdoutZoneController;
        public EntityStateMachine mainStateMachine;

        public bool isCharging => activationState == ActivationState.Charging;

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        private void Start() => RecalculateHexMountainCount();

        private void RecalculateHexMountainCount()
        {
        }

        public void BeginCharging()
        {
            activationState = ActivationState.Charging;
            onTeleporterBeginChargingGlobal?.Invoke(this);
        }

        public void FinishCharging()
        {
            activationState = ActivationState.Charged;
            onTeleporterChargedGlobal?.Invoke(this);
        }
    }
}
