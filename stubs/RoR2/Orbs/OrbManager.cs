// Stand-in for the game's RoR2.Orbs.OrbManager: begins each orb and lands it once its duration has passed.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance;
        private readonly List<Orb> travelingOrbs = new List<Orb>();

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        private void FixedUpdate()
        {
            foreach (Orb orb in travelingOrbs.ToArray())
            {
                if (orb.arrivalTime > Time.fixedTime) continue;
                travelingOrbs.Remove(orb);
                orb.OnArrival();
            }
        }

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orb.arrivalTime = Time.fixedTime + orb.duration;
            travelingOrbs.Add(orb);
        }
    }
}
