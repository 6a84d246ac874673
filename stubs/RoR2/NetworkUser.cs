// Stand-in for the game's RoR2.NetworkUser: plain values, no game rules.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<NetworkUser> onNetworkUserLoadedSceneServer;

        public uint netLunarCoins;
        public NetworkUserId id { get; set; }
        public bool isParticipating;
        public CharacterMaster master;
        public LocalUser localUser;
        public SurvivorDef survivorPreference;
        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();

        public uint NetworknetLunarCoins
        {
            get => netLunarCoins;
            set => netLunarCoins = value;
        }

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        public SurvivorDef GetSurvivorPreference() => survivorPreference;

        public void AwardLunarCoins(uint count) => NetworknetLunarCoins += count;

        public void DeductLunarCoins(uint count) => NetworknetLunarCoins -= Math.Min(count, netLunarCoins);

        public void SyncLunarCoinsToServer()
        {
        }
    }
}
