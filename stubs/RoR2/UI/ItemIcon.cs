// Stand-in for the game's RoR2.UI.ItemIcon: plain values, no game rules.
using UnityEngine;

namespace RoR2.UI
{
    public class ItemIcon : MonoBehaviour
    {
        private int itemCount;

        public ItemIndex itemIndex { get; private set; } = ItemIndex.None;
    }
}
