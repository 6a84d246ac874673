// Stand-in for the game's RoR2.FreeChestDropTable: plain values, no game rules.
namespace RoR2
{
    public class FreeChestDropTable : PickupDropTable
    {
        public float tier1Weight = 0.79f;
        public float tier2Weight = 0.2f;
        public float tier3Weight = 0.01f;

        public void RebuildSelection()
        {
        }
    }
}
