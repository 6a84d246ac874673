// Stand-in for the game's EntityStates.GoldGat states (The Crowdfunder): tuning fields and empty state bodies.
namespace EntityStates.GoldGat
{
    public class GoldGatFire : BaseState
    {
        public static float damageCoefficient = 1f;
        public static float procCoefficient = 0.4f;
        public static float minFireFrequency = 3f;
        public static float maxFireFrequency = 15f;
        public static float windUpDuration = 2f;
        public static int baseMoneyCostPerBullet = 1;
        public static float minSpread;
        public static float maxSpread = 5f;
        public static float force = 100f;

        public void FireBullet() { }
    }
}
