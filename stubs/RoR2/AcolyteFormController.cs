// Stand-in for the game's RoR2.AcolyteFormController: plain values, no form rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class AcolyteFormController : NetworkBehaviour
    {
        public int maxSoul = 100;
        public int soulCount;
        public bool isEchoForm;
        public bool isReaperForm;
        public bool inTransformation;

        public float regainPercentOfDealtDamage => 0f;

        private void Awake()
        {
        }

        public void AddSouls(int amount)
        {
            soulCount += amount;
        }

        private void OnKilledOtherServer(DamageReport damageReport)
        {
        }
    }
}
