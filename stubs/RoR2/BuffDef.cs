// Stand-in for the game's RoR2.BuffDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool isCooldown;
        public bool ignoreGrowthNectar;
    }
}
