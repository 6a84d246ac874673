// Stand-in for R2API's ColorsAPI: hands out new DamageColorIndex values after the game's own.
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class ColorsAPI
    {
        private static int registered;

        public static DamageColorIndex RegisterDamageColor(Color color) => (DamageColorIndex)((int)DamageColorIndex.Count + registered++);
    }
}
