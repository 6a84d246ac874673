// Stand-in for the game's RoR2.Items.BoostAllStatsBodyBehavior: plain values, no stat rules.
namespace RoR2.Items
{
    public class BoostAllStatsBodyBehavior : BaseItemBodyBehavior
    {
        private void OnBuffFirstStackGained(CharacterBody body, BuffDef buffDef)
        {
        }

        private void RecalculateBuffCount()
        {
        }

        private void UpdateBuffCount(int newCount)
        {
        }
    }
}
