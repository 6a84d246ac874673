// Stand-in for the game's RoR2.Items.RandomDebuffOnInteractBehaviour: plain values, no game rules.
using System.Collections.Generic;

namespace RoR2.Items
{
    public class RandomDebuffOnInteractBehaviour : BaseItemBodyBehavior
    {
        public struct BuffConfig
        {
            public BuffIndex buffIndex;
            public float duration;
            public int stacks;
        }

        private static List<BuffConfig> _debuffPool = new List<BuffConfig>();

        private bool RollChanceForDebuff() => false;

        private void ApplyDebuff(CharacterBody victimBody)
        {
        }
    }
}
