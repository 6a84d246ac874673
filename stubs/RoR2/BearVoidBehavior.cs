// Stand-in for the game's RoR2.BearVoidBehavior: plain values, no item effect.
using RoR2.Items;

namespace RoR2
{
    public class BearVoidBehavior : BaseItemBodyBehavior
    {
    }
}
