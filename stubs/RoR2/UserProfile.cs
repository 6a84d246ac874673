// Stand-in for the game's RoR2.UserProfile: a file name and the unlockables it holds.
using System.Collections.Generic;

namespace RoR2
{
    public class UserProfile
    {
        public string fileName;
        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();
        public bool HasUnlockable(UnlockableDef unlockableDef) => unlockables.Contains(unlockableDef);
    }
}
