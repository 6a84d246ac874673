// Stand-in for the game's RoR2.Orbs.GoldOrb: plain values, no game rules.
namespace RoR2.Orbs
{
    public class GoldOrb : Orb
    {
        public uint goldAmount;
        public float overshoot = 1f;

        public override void Begin()
        {
            base.Begin();
        }

        public override void OnArrival()
        {
            base.OnArrival();
        }
    }
}
