// Stand-in for the game's RoR2.Items.ConvertHealingToAttackSpeedBehavior: plain values, no item effect.
namespace RoR2.Items
{
    public class ConvertHealingToAttackSpeedBehavior : BaseItemBodyBehavior
    {
        private static int GetAttackSpeedBuffCountForHeal(float healAmount, CharacterBody body)
        {
            return 0;
        }

        private void RecalculateBaseAttackSpeedBuffCount()
        {
        }
    }
}
