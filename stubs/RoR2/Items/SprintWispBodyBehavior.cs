// Stand-in for the game's RoR2.Items.SprintWispBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class SprintWispBodyBehavior : BaseItemBodyBehavior
    {
        private static float damageCoefficient = 3f;
        private static float searchRadius = 40f;
        private static float fireRate = 1f;
        private float procCoefficient = 1f;

        private void FixedUpdate()
        {
        }

        private void Fire()
        {
        }
    }
}
