// Stand-in for the game's RoR2.EntityStatePreloadCatalog: nothing to preload without the game's assets.
namespace RoR2
{
    public static class EntityStatePreloadCatalog
    {
        public enum LoadPhase
        {
            Immediate, Deferred
        }

        public static void LoadEntityStateContent(EntityStateIndex entityStateIndex, LoadPhase loadPhase)
        {
        }
    }
}
