// Stand-in for the game's RoR2.EffectCatalog: no effects are registered, so look-ups find nothing.
using System;

namespace RoR2
{
    public static class EffectCatalog
    {
        private static readonly EffectDef[] entries = Array.Empty<EffectDef>();

        public static int effectCount => entries.Length;

        public static EffectDef GetEffectDef(EffectIndex effectIndex) => effectIndex >= 0 && (int)effectIndex < entries.Length ? entries[(int)effectIndex] : null;
    }
}
