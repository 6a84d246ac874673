// Stand-in for the game's EntityStates.Bandit2 states (Bandit): tuning fields and empty state bodies.
using UnityEngine;

namespace EntityStates.Bandit2
{
    public class StealthMode : BaseState
    {
        public static string enterStealthSound;
        public static GameObject smokeBombEffectPrefab;

        public override void OnEnter() { base.OnEnter(); }
        public override void OnExit() { base.OnExit(); }
        /// <summary>
        /// Empty in this stub, so no smoke bomb effect or blast is produced. The game's method
        /// produces both.
        /// </summary>
        public void FireSmokebomb() { }
    }
}

namespace EntityStates.Bandit2.Weapon
{
    public class FireShotgun2 : GenericBulletBaseState
    {
    }

    public class Bandit2FireRifle : GenericBulletBaseState
    {
    }

    public class SlashBlade : BasicMeleeAttack
    {
        public override void OnExit() { base.OnExit(); }
    }

    public class Bandit2FireShiv : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class BasePrepSidearmRevolverState : BaseState
    {
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class BaseSidearmState : BaseState
    {
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class BaseFireSidearmRevolverState : BaseSidearmState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireSidearmResetRevolver : BaseFireSidearmRevolverState
    {
    }

    public class FireSidearmSkullRevolver : BaseFireSidearmRevolverState
    {
    }
}
