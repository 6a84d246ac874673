// Stand-in for the game's RoR2.InteractableSpawnCard: plain values, no game rules.
namespace RoR2
{
    public class InteractableSpawnCard : SpawnCard
    {
        public int maxSpawnsPerStage = -1;
    }
}
