// Stand-in for the game's RoR2.Orbs.HuntressFlurryArrowOrb: plain values, no game rules.
namespace RoR2.Orbs
{
    public class HuntressFlurryArrowOrb : GenericDamageOrb
    {
        public override void Begin()
        {
            base.Begin();
        }
    }
}
