// Stand-in for the game's RoR2.HurtBoxGroup: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }
}
