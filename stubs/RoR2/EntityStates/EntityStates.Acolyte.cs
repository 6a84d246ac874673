// Stand-in for the game's EntityStates.Acolyte and LilReaper states: empty state bodies.
namespace EntityStates.Acolyte
{
    /// <summary>
    /// These Acolyte and LilReaper states keep their damage numbers and prefab fields, but every
    /// override only calls the base. Entering one starts no attack, throw, dash, catch, swap or
    /// transform, unlike the game's states, which run their skill logic there.
    /// </summary>
    public class BolaWhip : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class AimSoulJar : AimThrowableBase
    {
    }

    public class BladeSling : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ThrowJavelin : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class BladeDash : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class BladeCatch : BaseSkillState
    {
        public float damageCoefficient = 4f;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class EnterBodySwap : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class EnterTransformBackpack : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Acolyte.Weapon
{
    public class Blade : BasicMeleeAttack
    {
        public override void OnExit() { base.OnExit(); }
    }

    public class BladeCombo : Blade
    {
    }

    public class BladeSprintStrike : Blade
    {
    }

    public class AimSacrifice : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class Sacrifice : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Acolyte.BackpackWeapon
{
    public class BackBladeCombo : Weapon.Blade
    {
    }

    public class BackBladeSprintStrike : Weapon.Blade
    {
    }

    public class BackBladeCatch : BaseSkillState
    {
        public float damageCoefficient = 4f;

        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Acolyte.Backpack
{
    public class BackpackActivate : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.LilReaper
{
    public class SlashStorm : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class EnterBanish : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.LilReaper.Weapon
{
    public class ChainStorm : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class AimSoulStorm : AimThrowableBase
    {
    }

    public class SoulStorm : BaseSkillState
    {
        public float damageCoefficient = 2f;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class ReactivateSoulStorm : BaseSkillState
    {
        public float damageCoefficient = 3f;
        public UnityEngine.GameObject projectilePrefab;

        public override void OnEnter() { base.OnEnter(); }
    }
}
