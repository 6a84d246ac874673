// Stand-in for the game's RoR2.Items.WispOnKillBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class WispOnKillBehavior : BaseItemBodyBehavior
    {
        private float wispSpawnInterval;
        private int killCount;
        private int wispsToSpawn;
        private float baseOrbitRadius;
        private float orbitRadiusPerStack;

        private void FixedUpdate()
        {
        }

        private void InitializeOrbiter()
        {
        }

        private void OnCharacterDeath(DamageReport damageReport)
        {
        }
    }
}
