// Stand-in for the game's RoR2.HitBoxGroup: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }
}
