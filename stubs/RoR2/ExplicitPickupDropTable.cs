// Stand-in for the game's RoR2.ExplicitPickupDropTable: plain values, no game rules.
namespace RoR2
{
    public class ExplicitPickupDropTable : PickupDropTable
    {
    }
}
