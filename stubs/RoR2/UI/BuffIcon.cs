// Stand-in for the game's RoR2.UI.BuffIcon: plain values, draws nothing.
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class BuffIcon : MonoBehaviour
    {
        public BuffDef buffDef;
        public int buffCount;
        public Image iconImage;

        public void UpdateIcon()
        {
            if (iconImage && buffDef) iconImage.sprite = buffDef.iconSprite;
        }
    }
}
