// Stand-in for the game's RoR2.CombatSquad: tracks its members and raises its events.
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RoR2
{
    public class CombatSquad : NetworkBehaviour
    {
        private readonly List<CharacterMaster> membersList = new List<CharacterMaster>();

        public event Action<CharacterMaster> onMemberAddedServer;
        public event Action<CharacterMaster> onMemberDiscovered;
        public event Action<CharacterMaster> onMemberLost;
        public event Action onDefeatedServer;

        public int memberCount => membersList.Count;

        public void AddMember(CharacterMaster memberMaster)
        {
            membersList.Add(memberMaster);
            if (NetworkServer.active) onMemberAddedServer?.Invoke(memberMaster);
            onMemberDiscovered?.Invoke(memberMaster);
        }

        public void RemoveMember(CharacterMaster memberMaster)
        {
            if (!membersList.Remove(memberMaster)) return;
            onMemberLost?.Invoke(memberMaster);
            if (membersList.Count == 0 && NetworkServer.active) onDefeatedServer?.Invoke();
        }
    }
}
