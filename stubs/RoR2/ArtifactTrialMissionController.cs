// Stand-in for the game's RoR2.ArtifactTrialMissionController: plain values, runs no trial.
using EntityStates;
using UnityEngine.Networking;

namespace RoR2
{
    public class ArtifactTrialMissionController : NetworkBehaviour
    {
        private class ArtifactTrialMissionControllerBaseState : EntityState
        {
            protected ArtifactTrialMissionController missionController { get; private set; }
        }

        private class CombatState : ArtifactTrialMissionControllerBaseState
        {
            private void OnCharacterDeathGlobal(DamageReport damageReport)
            {
            }
        }

        public PickupDropTable keyDropTable;

        public UniquePickup GenerateDrop()
        {
            return keyDropTable ? keyDropTable.GeneratePickup(new Xoroshiro128Plus(0UL)) : UniquePickup.none;
        }
    }
}
