// Stand-in for the game's RoR2.Orbs.Orb: an orb's travel values; OrbManager calls Begin and OnArrival.
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float arrivalTime;

        public float duration { get; protected set; }
        protected float distanceToTarget => target ? Vector3.Distance(target.transform.position, origin) : 0f;

        public virtual void Begin()
        {
        }

        public virtual void OnArrival()
        {
        }
    }
}
