// Stand-in for the game's EntityStates.LaserTurbine states (Resonance Disc): tuning fields and empty state bodies.
using UnityEngine;

namespace EntityStates.LaserTurbine
{
    public class LaserTurbineBaseState : EntityState
    {
        protected RoR2.CharacterBody ownerBody { get; set; }
        public Ray GetAimRay() => new Ray(transform.position, transform.forward);
    }

    public class ReadyState : LaserTurbineBaseState
    {
        public static float baseDuration = 1f;
    }

    public class AimState : LaserTurbineBaseState
    {
        public static float targetAcquisitionRadius = 40f;
        public bool foundTarget;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class ChargeMainBeamState : LaserTurbineBaseState
    {
        public static float baseDuration = 3f;

        public override void Update() { base.Update(); }
    }

    public class FireMainBeamState : LaserTurbineBaseState
    {
        public static float baseDuration = 1f;
        public static float mainBeamDamageCoefficient = 30f;
        public static float mainBeamProcCoefficient = 1f;
        public static float mainBeamForce;
        public static float mainBeamRadius = 1f;
        public static float mainBeamMaxDistance = 1000f;
        public static float secondBombDamageCoefficient = 10f;
        public static GameObject secondBombPrefab;
        public Ray initialAimRay;

        public override void OnEnter() { base.OnEnter(); }
        /// <summary>
        /// Empty in this stub, so no beam is fired and no damage is dealt, unlike the game, where
        /// this method fires the disc's main beam on the server.
        /// </summary>
        public void FireBeamServer(Ray aimRay, GameObject tracerEffectPrefab, float maxDistance, bool isInitialBeam) { }
    }

    public class RechargeState : LaserTurbineBaseState
    {
        public static int killChargesRequired = 4;
        public static int killChargeDuration = 4;
    }
}
