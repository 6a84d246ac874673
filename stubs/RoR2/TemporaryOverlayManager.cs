// Stand-in for the game's RoR2.TemporaryOverlayManager: hands out plain overlay instances.
using UnityEngine;

namespace RoR2
{
    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject) => new TemporaryOverlayInstance(gameObject);
    }
}
