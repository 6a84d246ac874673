// Stand-in for the game's RoR2.PickupTransmutationManager: nothing to rebuild without game content.
namespace RoR2
{
    public static class PickupTransmutationManager
    {
        public static void RebuildPickupGroups()
        {
        }
    }
}
