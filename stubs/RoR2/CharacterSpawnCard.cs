// Stand-in for the game's RoR2.CharacterSpawnCard: plain values, no game rules.
namespace RoR2
{
    public class CharacterSpawnCard : SpawnCard
    {
    }
}
