// Stand-in for the game's RoR2.InputBindingDisplayController: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class InputBindingDisplayController : MonoBehaviour
    {
        public string actionName;
    }
}
