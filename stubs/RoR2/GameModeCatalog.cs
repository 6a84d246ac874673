// Stand-in for the game's RoR2.GameModeCatalog: no game modes are registered, so look-ups find nothing.
namespace RoR2
{
    public static class GameModeCatalog
    {
        public static GameModeIndex FindGameModeIndex(string name) => GameModeIndex.Invalid;

        public static string GetGameModeName(GameModeIndex gameModeIndex) => null;
    }
}
