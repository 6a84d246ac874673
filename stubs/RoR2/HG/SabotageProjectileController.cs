// Stand-in for the game's HG.SabotageProjectileController: plain, no game rules (chaining detonations is the game's).
using UnityEngine;

namespace HG
{
    public class SabotageProjectileController : MonoBehaviour
    {
        public static void KillAllProjectilesOfComboAndAttacker(GameObject attacker, int comboIndex, Vector3 origin)
        {
        }
    }
}
