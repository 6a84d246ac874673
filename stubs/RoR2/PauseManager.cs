// Stand-in for the game's RoR2.PauseManager: never paused unless told.
namespace RoR2
{
    public static class PauseManager
    {
        public static bool isPaused { get; set; }
    }
}
