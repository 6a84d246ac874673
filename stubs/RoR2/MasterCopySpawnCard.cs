// Stand-in for the game's RoR2.MasterCopySpawnCard: plain values, no game rules.
using System;

namespace RoR2
{
    public class MasterCopySpawnCard : CharacterSpawnCard
    {
        /// <summary>
        /// Here copyItems, copyEquipment and onPreSpawnSetup are ignored, unlike the game, which
        /// copies the master's items and equipment.
        /// </summary>
        public static MasterCopySpawnCard FromMaster(CharacterMaster srcCharacterMaster, bool copyItems, bool copyEquipment, Action<CharacterMaster> onPreSpawnSetup = null)
        {
            MasterCopySpawnCard spawnCard = CreateInstance<MasterCopySpawnCard>();
            spawnCard.prefab = srcCharacterMaster ? srcCharacterMaster.gameObject : null;
            return spawnCard;
        }
    }
}
