// Stand-in for the game's RoR2.CaptainDefenseMatrixController: plain values, grants nothing.
using UnityEngine;

namespace RoR2
{
    public class CaptainDefenseMatrixController : MonoBehaviour
    {
        public int defenseMatrixToGrantPlayer = 1;
        public int defenseMatrixToGrantMechanicalAllies = 1;

        private void Start()
        {
        }

        private void OnServerMasterSummonGlobal(MasterSummon.MasterSummonReport summonReport)
        {
        }
    }
}
