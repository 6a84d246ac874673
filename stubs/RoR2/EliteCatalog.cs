// Stand-in for the game's RoR2.EliteCatalog: no elites are registered, so the list is empty.
namespace RoR2
{
    public static class EliteCatalog
    {
        private static EliteDef[] eliteDefs = new EliteDef[0];
    }
}
