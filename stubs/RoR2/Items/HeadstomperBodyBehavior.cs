// Stand-in for the game's RoR2.Items.HeadstomperBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class HeadstomperBodyBehavior : BaseItemBodyBehavior
    {
    }
}
