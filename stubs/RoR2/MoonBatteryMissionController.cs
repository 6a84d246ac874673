// Stand-in for the game's RoR2.MoonBatteryMissionController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class MoonBatteryMissionController : NetworkBehaviour
    {
        public static MoonBatteryMissionController instance;
        private int _numChargedBatteries;
        private int _numRequiredBatteries;
        private HoldoutZoneController[] batteryHoldoutZones = new HoldoutZoneController[0];
        private EntityStateMachine[] batteryStateMachines = new EntityStateMachine[0];
        private EntityStateMachine[] elevatorStateMachines = new EntityStateMachine[0];

        public int numChargedBatteries => _numChargedBatteries;

        public int Network_numChargedBatteries
        {
            get => _numChargedBatteries;
            set => _numChargedBatteries = value;
        }

        private void Awake() => instance = this;

        public void OnBatteryCharged(HoldoutZoneController holdoutZone) => Network_numChargedBatteries++;
    }
}
