// Stand-in for the game's RoR2.MasterCatalog: holds what SetEntries gives it, no game content.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public static class MasterCatalog
    {
        private static CharacterMaster[] masterPrefabMasterComponents = Array.Empty<CharacterMaster>();

        public static IEnumerable<CharacterMaster> allAiMasters => Array.FindAll(masterPrefabMasterComponents, master => master.GetComponent<CharacterAI.BaseAI>());

        public static void SetEntries(CharacterMaster[] newMasterPrefabMasterComponents) => masterPrefabMasterComponents = newMasterPrefabMasterComponents;
    }
}
