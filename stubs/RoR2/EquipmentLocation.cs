// Stand-in for the game's RoR2.EquipmentLocation: plain values, no game rules.
namespace RoR2
{
    public struct EquipmentLocation
    {
        public uint slot;
        public uint set;
    }
}
