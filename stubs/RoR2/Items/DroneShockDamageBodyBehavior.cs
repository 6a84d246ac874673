// Stand-in for the game's RoR2.Items.DroneShockDamageBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class DroneShockDamageBodyBehavior : BaseItemBodyBehavior
    {
        private static float durationBase = 10f;
        private static float durationStack = 0.85f;
        private static float radius = 30f;
        private static float buffDuration = 5f;

        private float duration => durationBase;

        private void TriggerEnergize()
        {
        }
    }
}
