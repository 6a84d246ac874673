// Stand-in for the game's RoR2.BarrelInteraction: plain values, pays nothing.
using UnityEngine.Networking;

namespace RoR2
{
    public class BarrelInteraction : NetworkBehaviour
    {
        public int goldReward;
        public uint expReward;
        public string displayNameToken = "BARREL1_NAME";
        private bool opened;

        public bool Networkopened
        {
            get => opened;
            set => opened = value;
        }

        public void Start()
        {
        }

        public void OnInteractionBegin(Interactor activator)
        {
            // This stub only marks the barrel opened; the game also pays goldReward and expReward.
            Networkopened = true;
        }

        private void DropPickupIfSpeedOnPickup()
        {
        }
    }
}
