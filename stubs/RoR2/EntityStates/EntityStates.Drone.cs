// Stand-in for the game's EntityStates.Drone states: tuning fields and empty state bodies.
using RoR2.AsyncManagement;
using RoR2.Orbs;
using UnityEngine;

namespace EntityStates.Drone
{
    public class Cleanup : BaseState
    {
        public static string processSoundString;
        public static string endProcessSoundString;
        public static string healthDropTransformString;
        public static float healthOrbFlatHealing;
        public static float healthOrbFractionalHealing;
        public static float healthOrbScale = 1f;
        public static int goldPackValue;
        public static EntityStateGameObject healthPackPrefab;
        public static EntityStateGameObject moneyPackPrefab;
        public static float goldPackScale = 1f;
        public GameObject suckEffectPrefab;
        public float radius;
        public float force;
        public float duration;
        public int dropsPerKill = 1;
        public float processDuration;
        public float processTimer;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
        /// <summary>
        /// Empty, so no health pack or money pack is spawned. The game spawns these drops here.
        /// </summary>
        public void SpawnDrop() { }
    }

    public class CleanupRemoteOp : Cleanup
    {
    }
}

namespace EntityStates.Drone.DroneWeapon
{
    public class FireTurret : BaseState
    {
        public static int bulletCount = 1;
        public static float damageCoefficient = 0.5f;
        public static float baseDuration = 2f;
        public static float force;
        public static float minSpread;
        public static float maxSpread;
        public static string attackSoundString;
        public static GameObject tracerEffectPrefab;
        public static GameObject hitEffectPrefab;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireMegaTurret : BaseState
    {
        public static float force;
        public static string attackSoundString;
        public static GameObject effectPrefab;
        public static GameObject tracerEffectPrefab;
        public static GameObject hitEffectPrefab;
    }

    public class FireTwinRocket : BaseState
    {
        public static float force;
        public static GameObject projectilePrefab;
        public static GameObject muzzleEffectPrefab;
    }

    public class FireMissileBarrage : BaseState
    {
        public static GameObject projectilePrefab;
        public static GameObject effectPrefab;
    }

    public class StartHealBeam : BaseState
    {
        public GameObject healBeamPrefab;
    }

    public class HealBeam : BaseState
    {
        public static GameObject healBeamPrefab;
    }

    public class RechargeBeam : BaseState
    {
        public GameObject rechargeBeamPrefab;
    }
}

namespace EntityStates.Drone.Command
{
    public class BaseCommandState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class CommandHealShot : BaseCommandState
    {
        public GameObject orbEffectPrefab;

        public class HealShotOrb : Orb
        {
            /// <summary>
            /// Only calls the base Orb.Begin. The game's override also sets up the orb's travel and
            /// effect.
            /// </summary>
            public override void Begin() { base.Begin(); }
        }
    }

    public class CommandHeadbutt : BaseCommandState
    {
    }

    public class CommandBombardment : BaseCommandState
    {
        public GameObject orbEffectPrefab;
    }

    public class CommandBombardmentPosition : BaseCommandState
    {
        public GameObject effectPrefab;
    }
}

namespace EntityStates.Drone.DroneJunk
{
    public class Surprise : BaseState
    {
        public static int maxItemCount = 5;
        public static float itemsToDropCoefficient = 0.7f;
        public static int extraItemsPerTier = 2;
        public static float forwardDropForce = 20f;
        public static float dropRadiusCoefficient = 0.6f;
        public static float dropHeight = 7f;
        public static float dropDelay;
        public static string itemSpawnLocationString;
    }
}

namespace EntityStates.Drone.DroneJailer
{
    public class JailerDroneSkill : BaseState
    {
        public static string enterSoundString;
    }

    public class JailerDroneRemoteOpSkill : BaseState
    {
        public static GameObject wallsVFX;
    }
}

namespace EntityStates.Drone.DroneBombardment
{
    public class BombardmentDroneRemoteOpSkill : BaseState
    {
        public static float damageCoefficient = 1f;
        public static float radius = 1f;
        public static float maxDuration = 1f;
        public GameObject projectilePrefab;
        public GameObject areaIndicatorPrefab;
    }

    public class BombardmentDroneProjectileSpawnRemoteOp : BaseState
    {
    }

    public class BombardmentDroneProjectileEffect : BaseState
    {
        public float radius;
        public float duration;
        public int rootPulseCount;
        public int extraPulsesPerTier;
        public float juggleForce;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class BombardmentDroneProjectileEffectRemoteOp : BombardmentDroneProjectileEffect
    {
    }
}

namespace EntityStates.Drone.DroneCopycat
{
    public class FireLaserDisc : BaseState
    {
        public static string attackSoundString;
        public GameObject orbEffectPrefab;
        public GameObject chargePrefab;
        public GameObject chargeEffect;
        public float duration;
        public bool hasFired;
        public RoR2.HurtBox initialOrbTarget;

        public override void OnEnter() { base.OnEnter(); }
        /// <summary>
        /// Empty: no laser disc is launched, and hasFired is never set by this stub.
        /// </summary>
        public void Fire() { }
    }
}
