// Stand-in for the game's RoR2.BuffCatalog: hands out the buff defs it is given.
using System;
using System.Linq;

namespace RoR2
{
    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        public static BuffIndex[] debuffBuffIndices = Array.Empty<BuffIndex>();
        public static BuffIndex[] nonHiddenBuffIndices = Array.Empty<BuffIndex>();
        public static BuffIndex[] ignoreGrowthNectarIndices = Array.Empty<BuffIndex>();

        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            buffDefs = newBuffDefs.ToArray();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
            debuffBuffIndices = buffDefs.Where(b => b.isDebuff).Select(b => b.buffIndex).ToArray();
            nonHiddenBuffIndices = buffDefs.Where(b => !b.isHidden).Select(b => b.buffIndex).ToArray();
            ignoreGrowthNectarIndices = buffDefs.Where(b => b.ignoreGrowthNectar).Select(b => b.buffIndex).ToArray();
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            return buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
        }

        public static BuffIndex FindBuffIndex(string buffName)
        {
            BuffDef def = buffDefs.FirstOrDefault(b => b.name == buffName);
            return def ? def.buffIndex : BuffIndex.None;
        }
    }
}
