// Stand-in for the game's RoR2.UI.LogBook.Entry: plain values, no game rules.
using UnityEngine;

namespace RoR2.UI.LogBook
{
    public class Entry
    {
        public string nameToken;
        public string categoryTypeToken;
        public Color color;
        public Texture iconTexture;
        public GameObject modelPrefab;
        public object extraData;
    }
}
