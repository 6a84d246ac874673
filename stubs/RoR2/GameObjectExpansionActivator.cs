// Stand-in for the game's RoR2.GameObjectExpansionActivator: plain values, no game rules.
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public class GameObjectExpansionActivator : MonoBehaviour
    {
        public ExpansionDef expansionDef;

        private void ActivateOrDeactivateGameObject(GameObject obj)
        {
        }
    }
}
