// Stand-in for the game's RoR2.Orbs.HealOrb: plain values, no game rules.
namespace RoR2.Orbs
{
    public class HealOrb : Orb
    {
        public float healValue;
        public float overrideDuration = 0.3f;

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
