// Stand-in for the game's RoR2.CombatDirector: plain values, no spawning.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public class CombatDirector : MonoBehaviour
    {
        [Serializable]
        public class OnSpawnedServer : UnityEvent<GameObject>
        {
        }

        private class DirectorMoneyWave
        {
            public float interval;
            public float timer;
            public float multiplier;
            private float accumulatedAward;

            public float Update(float deltaTime, float difficultyCoefficient)
            {
                return 0f;
            }
        }

        public float monsterCredit;
        public float creditMultiplier = 1f;
        public float minSeriesSpawnInterval = 0.1f;
        public float maxSeriesSpawnInterval = 1f;
        public float minRerollSpawnInterval = 2.333f;
        public float maxRerollSpawnInterval = 4.333f;
        public int maximumNumberToSpawnBeforeSkipping = 6;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool targetPlayers = true;
        public bool shouldSpawnOneWave;
        public CombatSquad combatSquad;
        public OnSpawnedServer onSpawnedServer = new OnSpawnedServer();
        private DirectorMoneyWave[] moneyWaves = new DirectorMoneyWave[0];

        /// <summary>
        /// This always returns null, so no monster card is ever chosen, unlike the game, which
        /// picks an affordable card for the shrine.
        /// </summary>
        public DirectorCard SelectMonsterCardForCombatShrine(float monsterCredit)
        {
            return null;
        }

        public void CombatShrineActivation(Interactor interactor, float monsterCredit, DirectorCard chosenDirectorCard)
        {
            this.monsterCredit += monsterCredit;
        }

        public void SetNextSpawnAsBoss()
        {
        }

        public bool AttemptSpawnOnTarget(Transform spawnTarget, DirectorPlacementRule.PlacementMode placementMode = DirectorPlacementRule.PlacementMode.Approximate)
        {
            return false;
        }

        /// <summary>
        /// This always returns false, so nothing spawns and onSpawnedServer never fires, unlike the
        /// game, which places the card's monster near the target.
        /// </summary>
        public bool Spawn(SpawnCard spawnCard, EliteDef eliteDef, Transform spawnTarget, DirectorCore.MonsterSpawnDistance spawnDistance, bool preventOverhead, float valueMultiplier = 1f, DirectorPlacementRule.PlacementMode placementMode = DirectorPlacementRule.PlacementMode.Approximate)
        {
            return false;
        }
    }
}
