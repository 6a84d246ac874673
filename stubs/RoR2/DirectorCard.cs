// Stand-in for the game's RoR2.DirectorCard: plain values, no game rules.
using System;

namespace RoR2
{
    [Serializable]
    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public int minimumStageCompletions;

        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;

        public SpawnCard GetSpawnCard() => spawnCard;

        public bool IsAvailable() => spawnCard;
    }
}
