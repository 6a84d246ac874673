// Stand-in for the game's RoR2.ExpansionManagement.ExpansionRequirementComponent: plain values, no game rules.
using UnityEngine;

namespace RoR2.ExpansionManagement
{
    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;
    }
}
