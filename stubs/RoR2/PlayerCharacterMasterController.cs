// Stand-in for the game's RoR2.PlayerCharacterMasterController: plain values, no game rules.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine.Networking;

namespace RoR2
{
    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        public float lunarCoinChanceMultiplier = 0.5f;
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake()
        {
        }

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);
    }
}
