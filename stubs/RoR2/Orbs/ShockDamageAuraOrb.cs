// Stand-in for the game's RoR2.Orbs.ShockDamageAuraOrb: plain values, no game rules.
namespace RoR2.Orbs
{
    public class ShockDamageAuraOrb : Orb
    {
        public float buffDuration;

        public override void OnArrival()
        {
        }
    }
}
