// Stand-in for the game's RoR2.Loadout: plain values, no game rules.
namespace RoR2
{
    public class Loadout
    {
        public class BodyLoadoutManager
        {
            private static void Init()
            {
            }
        }
    }
}
