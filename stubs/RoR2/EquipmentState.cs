// Stand-in for the game's RoR2.EquipmentState: plain values, no game rules.
using System;

namespace RoR2
{
    public struct EquipmentState : IEquatable<EquipmentState>
    {
        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, default, 0);

        public readonly EquipmentIndex equipmentIndex;
        public readonly Run.FixedTimeStamp chargeFinishTime;
        public readonly byte charges;
        public readonly bool isDisabled;
        public readonly EquipmentDef equipmentDef;

        public EquipmentState(EquipmentIndex equipmentIndex, Run.FixedTimeStamp chargeFinishTime, byte charges, bool isDisabled = false)
        {
            this.equipmentIndex = equipmentIndex;
            this.chargeFinishTime = chargeFinishTime;
            this.charges = charges;
            this.isDisabled = isDisabled;
            equipmentDef = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
        }

        public bool Equals(EquipmentState other) => equipmentIndex == other.equipmentIndex && charges == other.charges && isDisabled == other.isDisabled && chargeFinishTime.Equals(other.chargeFinishTime);
        public override bool Equals(object obj) => obj is EquipmentState other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(equipmentIndex, charges, isDisabled);
    }
}
