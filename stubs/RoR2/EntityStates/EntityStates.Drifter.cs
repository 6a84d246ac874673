// Stand-in for the game's EntityStates.Drifter states: tuning fields and empty state bodies.
using RoR2;
using RoR2.AsyncManagement;
using UnityEngine.Networking;

namespace EntityStates.Drifter
{
    public class BluntForceEntry : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class BluntForceBase : BasicMeleeAttack
    {
        public override void OnExit() { base.OnExit(); }
    }

    public class BluntForceHit1 : BluntForceBase
    {
    }

    public class BluntForceHit2 : BluntForceBase
    {
    }

    public class BluntForceHit3 : BluntForceBase
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class BluntForceTornado : BluntForceBase
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class AimMagicBag : AimThrowableBase
    {
        public EntityStateGameObject shotgunShotPrefab;
        public EntityStateGameObject shotgunMuzzleFlashPrefab;
        public int numShotgunProjectiles = 5;
        public float minSpeed;
        public float maxSpeed;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class CubeSlam : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class AimRepossess : AimThrowableBase
    {
    }

    public class Repossess : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class RepossessExit : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class SuffocateSlam : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class EmptyBag : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ChargeTornadoSlam : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class TornadoSlam : BaseState
    {
        public float damageCoefficient = 1f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Leaves the overlap attack unchanged in this stub.
        /// </summary>
        public void ModifyOverlapInfo(OverlapAttack attack) { }
    }

    public class Salvage : BaseState
    {
        public float junkDropChance;

        public override void OnEnter() { base.OnEnter(); }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); }
        public override void ModifyNextState(EntityState nextState) { base.ModifyNextState(nextState); }
        /// <summary>
        /// Empty: no temporary item is dropped, unlike the game's server-side drop.
        /// </summary>
        public void DropTempItemServer() { }
    }

    public class CastTinker : GenericProjectileBaseState
    {
    }
}

namespace EntityStates.Drifter.Bag
{
    public class BaggedObject : BaseState
    {
        public float baseBreakoutTime = 5f;
        public CharacterBody targetBody;
        public UnityEngine.GameObject targetObject;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
        public void UpdateBreakoutTimer() { }
        /// <summary>
        /// Always false in this stub, so the bag never reads as holding a body that can break out.
        /// The game's version checks the bagged target.
        /// </summary>
        public bool HoldsBreakoutBody() => false;
        public void Breakout() { }
    }
}
