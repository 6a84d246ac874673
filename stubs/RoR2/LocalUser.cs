// Stand-in for the game's RoR2.LocalUser: plain values, no game rules.
using RoR2.UI;

namespace RoR2
{
    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody;
        public MPEventSystem eventSystem;
        public UserProfile userProfile;
    }
}
