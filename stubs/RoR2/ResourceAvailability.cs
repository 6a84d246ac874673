// Stand-in for the game's RoR2.ResourceAvailability: whether a catalog has loaded.
namespace RoR2
{
    public struct ResourceAvailability
    {
        public bool available;
    }
}
