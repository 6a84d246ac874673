// Stand-in for the game's RoR2.EquipmentCatalog: holds the equipment defs it is given and answers from them.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public static class EquipmentCatalog
    {
        private static EquipmentDef[] equipmentDefs = Array.Empty<EquipmentDef>();
        private static readonly Dictionary<string, EquipmentIndex> equipmentNameToIndex = new Dictionary<string, EquipmentIndex>();

        // Blank placeholders besides Jade Elephant's: the lunar equipment, whose settings the lunar load makes.
        static EquipmentCatalog() => SetEquipmentDefs(new[] { RoR2Content.Equipment.GainArmor,
            Blank("BurnNearby"), Blank("CrippleWard"), Blank("Meteor"), Blank("SpawnAltar"), Blank("Tonic") });

        static EquipmentDef Blank(string name)
        {
            var def = UnityEngine.ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = name;
            def.nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME";
            return def;
        }

        public static void SetEquipmentDefs(EquipmentDef[] newEquipmentDefs)
        {
            equipmentDefs = (EquipmentDef[])newEquipmentDefs.Clone();
            equipmentNameToIndex.Clear();
            for (int i = 0; i < equipmentDefs.Length; i++)
            {
                equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
                equipmentNameToIndex[equipmentDefs[i].name] = (EquipmentIndex)i;
            }
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => equipmentIndex >= 0 && (int)equipmentIndex < equipmentDefs.Length ? equipmentDefs[(int)equipmentIndex] : null;

        public static EquipmentIndex FindEquipmentIndex(string equipmentName) => equipmentName != null && equipmentNameToIndex.TryGetValue(equipmentName, out EquipmentIndex index) ? index : EquipmentIndex.None;
    }
}
