// Stand-in for the game's RoR2.HurtBox: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public short indexInGroup = -1;

        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
        public Vector3 center => transform.position;
    }
}
