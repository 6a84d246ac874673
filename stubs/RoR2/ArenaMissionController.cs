// Stand-in for the game's RoR2.ArenaMissionController: plain values, runs no rounds.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class ArenaMissionController : NetworkBehaviour
    {
        [Serializable]
        public struct MonsterItemStackData
        {
            public PickupDropTable dropTable;
            public int stacks;
        }

        public static ArenaMissionController instance { get; private set; }

        public GameObject[] nullWards = new GameObject[0];
        public CombatDirector[] combatDirectors = new CombatDirector[0];
        public PickupDropTable[] playerRewardOrder = new PickupDropTable[0];
        public MonsterItemStackData[] monsterItemStackOrder = new MonsterItemStackData[0];
        public int totalRoundsMax = 9;
        public int currentRound { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void BeginRound()
        {
            // Only the counter moves in this stub; in the game, BeginRound also adds monster types
            // and monster item stacks as rounds go on.
            currentRound++;
        }

        private void AddMonsterType()
        {
        }

        private void AddItemStack()
        {
        }
    }
}
