// Stand-in for the game's RoR2.LunarDetonatorPassiveAttachment: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class LunarDetonatorPassiveAttachment : NetworkBehaviour
    {
        private class DamageListener : MonoBehaviour
        {
            public LunarDetonatorPassiveAttachment passiveController;

            public void OnDamageDealtServer(DamageReport damageReport)
            {
            }
        }

        private GenericSkill _monitoredSkill;

        public GenericSkill monitoredSkill
        {
            get => _monitoredSkill;
            set => _monitoredSkill = value;
        }
    }
}
