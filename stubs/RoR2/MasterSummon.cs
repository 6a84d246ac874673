// Stand-in for the game's RoR2.MasterSummon: copies the master prefab and raises the summon event.
using System;
using UnityEngine;

namespace RoR2
{
    public class MasterSummon
    {
        public struct MasterSummonReport
        {
            public CharacterMaster leaderMasterInstance;
            public CharacterMaster summonMasterInstance;
        }

        public static event Action<MasterSummonReport> onServerMasterSummonGlobal;

        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public Loadout loadout;
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;
        public Action<CharacterMaster> preSpawnSetupCallback;

        /// <summary>
        /// Perform ignores teamIndexOverride, inventoryToCopy, inventoryItemCopyFilter, loadout and
        /// useAmbientLevel here, while the game's MasterSummon applies the team override and copies
        /// the filtered inventory.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            CharacterMaster master = UnityEngine.Object.Instantiate(masterPrefab, position, rotation).GetComponent<CharacterMaster>();
            if (!master) return null;
            preSpawnSetupCallback?.Invoke(master);
            CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            onServerMasterSummonGlobal?.Invoke(new MasterSummonReport { leaderMasterInstance = summoner ? summoner.master : null, summonMasterInstance = master });
            return master;
        }
    }
}
