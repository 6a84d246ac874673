// Stand-in for the game's RoR2.SeekerController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class SeekerController : NetworkBehaviour
    {
        public SeekerSoulSpiralManager soulSpiralManager;

        private void UnlockPalmBlastEffects(byte chakraGate)
        {
        }

        private void UpdatePetalsUI(byte value)
        {
        }

        public void CmdIncrementChakraGate()
        {
        }

        /// <summary>
        /// Runs the command locally; a UNet CallCmd sends it to the server.
        /// </summary>
        public void CallCmdIncrementChakraGate() => CmdIncrementChakraGate();

        private void UnlockGateEffects(byte chakraGate)
        {
        }

        private void Start()
        {
        }
    }
}
