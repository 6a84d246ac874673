// Stand-in for the game's EntityStates.FrozenState: the freeze's duration and overlay, no freeze rules.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class FrozenState : BaseState
    {
        public static GameObject executeEffectPrefab;
        public float duration;
        public TemporaryOverlayInstance temporaryOverlay;

        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}
