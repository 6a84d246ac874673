// Stand-in for the game's RoR2.LocalUserManager: no local players sign in here, so the list stays empty.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RoR2
{
    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();

        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;
    }
}
