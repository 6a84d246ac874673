// Stand-in for the game's EntityStates.Chef states (CHEF): tuning fields and empty state bodies.
using UnityEngine;

namespace EntityStates.Chef
{
    public class Dice : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public void TrySpawnCleavers() { }
    }

    public class Sear : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class IceBox : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class RolyPoly : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
        /// <summary>
        /// Always Vector3.zero in this stub. The game's version returns a real movement velocity
        /// for the roll.
        /// </summary>
        public Vector3 GetIdealVelocity() => Vector3.zero;
    }

    public class OilSpillBase : BaseSkillState
    {
        public static GameObject projectilePrefab;

        /// <summary>
        /// Fixed false here, so an extra bounce is never reported as allowed.
        /// </summary>
        public bool canPerformExtraBounce => false;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public void PerformBounce() { }
    }

    public class Glaze : BaseSkillState
    {
        public static GameObject projectilePrefab;
        public static GameObject effectPrefab;
        public static string attackSoundString;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class YesChef : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
