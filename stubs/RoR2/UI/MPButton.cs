// Stand-in for the game's RoR2.UI.MPButton: a plain UI button.
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPButton : Button
    {
        public bool disableGamepadClick;
    }
}
