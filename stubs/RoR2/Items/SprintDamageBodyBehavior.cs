// Stand-in for the game's RoR2.Items.SprintDamageBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class SprintDamageBodyBehavior : BaseItemBodyBehavior
    {

    }
}
