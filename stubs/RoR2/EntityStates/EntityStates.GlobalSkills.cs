// Stand-in for the game's EntityStates.GlobalSkills states (the Heresy skills): tuning fields, empty bodies.
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.GlobalSkills.LunarNeedle
{
    /// <summary>
    /// Heresy skill states with tuning numbers only; ModifyProjectile just defers to the base and
    /// ignores minSpeed and maxSpeed.
    /// </summary>
    public class FireLunarNeedle : BaseSkillState
    {
        public static float baseDuration = 0.11f;
        public static GameObject projectilePrefab;
    }

    public class ChargeLunarSecondary : Mage.Weapon.BaseChargeBombState
    {
    }

    public class ThrowLunarSecondary : Mage.Weapon.BaseThrowBombState
    {
        public float minSpeed;
        public float maxSpeed;

        public override void ModifyProjectile(ref FireProjectileInfo projectileInfo) { base.ModifyProjectile(ref projectileInfo); }
    }
}

namespace EntityStates.GlobalSkills.LunarDetonator
{
    public class Detonate : BaseState
    {
        public static float baseDuration = 0.8f;
        public static float baseDamageCoefficient = 3f;
        public static float damageCoefficientPerStack = 1.2f;
    }
}
