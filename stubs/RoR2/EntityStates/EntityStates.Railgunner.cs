// Stand-in for the game's EntityStates.Railgunner states: tuning fields and empty state bodies.
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;

namespace EntityStates.Railgunner.Weapon
{
    /// <summary>
    /// These Railgunner weapon, scope, reload and backpack states keep their tuning fields, but
    /// every override only calls the base. Nothing fires, scopes or charges, unlike the game's
    /// states.
    /// </summary>
    public class FirePistol : GenericProjectileBaseState
    {
    }

    public class BaseFireSnipe : GenericBulletBaseState
    {
        public float critDamageMultiplier = 1.5f;
        public float selfKnockbackForce;

        public override void OnExit() { base.OnExit(); }
    }

    public class FireSnipeHeavy : BaseFireSnipe
    {
    }

    public class FireSnipeLight : BaseFireSnipe
    {
    }

    public class FireSnipeSuper : BaseFireSnipe
    {
    }

    public class FireSnipeCryo : BaseFireSnipe
    {
    }

    public class BaseFireMine : GenericProjectileBaseState
    {
    }

    public class FireMineConcussive : BaseFireMine
    {
    }

    public class FireMineBlinding : BaseFireMine
    {
    }

    public class ChargeSnipeSuper : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ChargeSnipeCryo : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Railgunner.Scope
{
    public class BaseWindUp : BaseState
    {
        public SkillDef primaryOverride;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class WindUpScopeHeavy : BaseWindUp
    {
    }

    public class WindUpScopeLight : BaseWindUp
    {
    }

    public class ActiveScopeHeavy : BaseState
    {
        public SkillDef primaryOverride;
    }

    public class ActiveScopeLight : BaseState
    {
        public SkillDef primaryOverride;
    }
}

namespace EntityStates.Railgunner.Reload
{
    public class Boosted : BaseState
    {
        public float bonusDamageCoefficient = 5f;

        public float GetBonusDamage() => bonusDamageCoefficient;
        /// <summary>
        /// Empty here: no boost is used up and no reload is queued, whatever queueReload says.
        /// </summary>
        public void ConsumeBoost(bool queueReload) { }
    }
}

namespace EntityStates.Railgunner.Backpack
{
    public class BaseBackpack : BaseState
    {
        public string enterSoundString;
        public LoopSoundDef loopSoundDef;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class BaseCharging : BaseBackpack
    {
        public float baseDuration = 2f;
    }

    public class ChargingSuper : BaseCharging
    {
    }

    public class ChargingCryo : BaseCharging
    {
    }

    public class ChargedSuper : BaseBackpack
    {
        public SkillDef primaryOverride;
    }

    public class ChargedCryo : BaseBackpack
    {
        public SkillDef primaryOverride;
    }

    public class Offline : BaseBackpack
    {
    }

    public class UseCryo : BaseBackpack
    {
    }

    public class Reboot : BaseBackpack
    {
    }
}
