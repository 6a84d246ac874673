// Stand-in for the game's EntityStates.Treebot states (REX): tuning fields and empty state bodies.
using RoR2;
using RoR2.AsyncManagement;
using UnityEngine;

namespace EntityStates.Treebot
{
    public class Proliferation : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class EnterProliferationTeleport : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ProliferationTeleport : BaseState
    {
        public GameObject teleportationVFX;
        public string teleportationStartSound;
        public string teleportationEndSound;

        public override void OnEnter() { base.OnEnter(); }
        public void DestroyTurretServer() { }
        public void HandleHealingServer() { }
    }

    public class TreebotPrepFruitSeed : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class TreebotFireFruitSeed : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Treebot.Weapon
{
    public class FireSyringe : BaseState
    {
        public static float damageCoefficient = 0.8f;
        public static int projectileCount = 3;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class AimMortar : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class AimMortarRain : AimThrowableBase
    {
    }

    public class AimMortar2 : AimThrowableBase
    {
    }

    public class FireMortar2 : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ChargeSonicBoom : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ChargePlantSonicBoom : ChargeSonicBoom
    {
    }

    public class FireSonicBoom : BaseState
    {
        public string sound;
        public EntityStateGameObject fireEffectPrefab;

        public override void OnEnter() { base.OnEnter(); }
        public virtual void AddDebuff(CharacterBody body) { }
    }

    public class FirePlantSonicBoom : FireSonicBoom
    {
        public override void AddDebuff(CharacterBody body) { base.AddDebuff(body); }
    }
}

namespace EntityStates.Treebot.TreebotFlower
{
    public class TreebotFlower2Projectile : BaseState
    {
        public static float radius = 10f;
        public static float duration = 5f;
        public static float healthFractionYieldPerHit = 0.1f;
        public static int rootPulseCount = 5;
        public static int healPulseCount = 5;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Empty in this stub, so no enemies are rooted or damaged, unlike the game's flower, which
        /// roots enemies in its radius on each pulse.
        /// </summary>
        public void RootPulse() { }
        /// <summary>
        /// Empty in this stub, so no healing happens, unlike the game's flower, which heals its
        /// owner on each pulse.
        /// </summary>
        public void HealPulse() { }
    }
}

namespace EntityStates
{
    public class PrepFlower2 : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireFlower2 : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.ProliferationFlowerTurret
{
    public class FireShot : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
