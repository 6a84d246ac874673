// Stand-in for the game's RoR2.KarmaManager: plain values, no game rules.
using System.Collections.Generic;
using RoR2.Karma;
using UnityEngine.Networking;

namespace RoR2
{
    public class KarmaManager : NetworkBehaviour
    {
        public static KarmaManager instance { get; private set; }

        private readonly List<BaseKarmaTrigger> runTriggers = new List<BaseKarmaTrigger>();
        private uint actualKarma;

        public uint NetworkactualKarma
        {
            get => actualKarma;
            set => actualKarma = value;
        }

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public static bool IsKarmaEnabled() => instance;

        public void ModifyKarma(int amount)
        {
            NetworkactualKarma = (uint)System.Math.Max(0, (long)actualKarma + amount);
        }

        private void OnKarmaTriggerFlipped(BaseKarmaTrigger trigger)
        {
        }
    }
}
