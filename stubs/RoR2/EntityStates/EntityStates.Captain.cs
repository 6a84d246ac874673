// Stand-in for the game's EntityStates.Captain, CaptainSupplyDrop and CaptainDefenseMatrixItem states: tuning fields and empty state bodies.
using RoR2;
using UnityEngine;

namespace EntityStates.Captain.Weapon
{
    public class ChargeCaptainShotgun : BaseState
    {
        public static float baseMinChargeDuration = 0.2f;
        public static float baseChargeDuration = 1.2f;
        public static GameObject holdChargeVfxPrefab;
        public GameObject chargeupVfxGameObject;
        public GameObject holdChargeVfxGameObject;
        public Transform muzzleTransform;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class FireCaptainShotgun : GenericBulletBaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireTazer : BaseState
    {
        public static GameObject projectilePrefab;
        public static float damageCoefficient = 1f;
        public static float baseDuration = 0.5f;

        public override void OnEnter() { base.OnEnter(); }
        public void Fire() { }
    }

    public class SetupAirstrike : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class SetupAirstrikeAlt : SetupAirstrike
    {
    }

    public class CallAirstrikeBase : AimThrowableBase
    {
        public float airstrikeRadius;
    }

    public class CallAirstrike1 : CallAirstrikeBase
    {
    }

    public class CallAirstrike2 : CallAirstrikeBase
    {
    }

    public class CallAirstrike3 : CallAirstrikeBase
    {
    }

    public class CallAirstrikeAlt : CallAirstrikeBase
    {
    }

    public class SetupSupplyDrop : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class CallSupplyDropBase : BaseSkillState
    {
        public GameObject supplyDropPrefab;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class CallSupplyDropHealing : CallSupplyDropBase
    {
    }

    public class CallSupplyDropShocking : CallSupplyDropBase
    {
    }

    public class CallSupplyDropEquipmentRestock : CallSupplyDropBase
    {
    }

    public class CallSupplyDropHacking : CallSupplyDropBase
    {
    }
}

namespace EntityStates.CaptainSupplyDrop
{
    public class BaseCaptainSupplyDropState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void Update() { base.Update(); }
    }

    public class EntryState : BaseCaptainSupplyDropState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class HitGroundState : BaseCaptainSupplyDropState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class BaseMainState : BaseCaptainSupplyDropState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class HealZoneMainState : BaseMainState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ShockZoneMainState : BaseMainState
    {
        public static GameObject shockEffectPrefab;

        public override void OnEnter() { base.OnEnter(); }
        public void Shock() { }
    }

    public class EquipmentRestockMainState : BaseMainState
    {
        public override void OnEnter() { base.OnEnter(); }
        /// <summary>
        /// Ignores the activator and always reports Available. The game's restock pod answers from
        /// its own state.
        /// </summary>
        public Interactability GetInteractability(Interactor activator) => Interactability.Available;
        public void OnInteractionBegin(Interactor activator) { }
    }

    public class HackingMainState : BaseMainState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Relies on Unity's object-to-bool conversion, so any PurchaseInteraction that is not null
        /// or destroyed passes. The game's check is stricter.
        /// </summary>
        public static bool PurchaseInteractionIsValidTarget(PurchaseInteraction purchaseInteraction) => purchaseInteraction;
    }

    public class HackingInProgressState : BaseMainState
    {
        public PurchaseInteraction target;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class UnlockTargetState : BaseCaptainSupplyDropState
    {
        public PurchaseInteraction target;

        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.CaptainDefenseMatrixItem
{
    public class DefenseMatrixOn : BaseState
    {
        public static float projectileEraserRadius = 20f;
        public static float minimumFireFrequency = 10f;
        public static float baseRechargeFrequency = 0.5f;

        /// <summary>
        /// Both frequencies return their base statics unchanged here. The game scales them by the
        /// item stack.
        /// </summary>
        public float rechargeFrequency => baseRechargeFrequency;
        public float fireFrequency => minimumFireFrequency;

        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Fixed at 0 in this stub, so no inventory is read. The game counts the owner's defense
        /// matrix items.
        /// </summary>
        public int GetItemStack() => 0;
        /// <summary>
        /// Always false here, so no projectile is ever found or erased. The game's method deletes
        /// one in range and reports whether it did.
        /// </summary>
        public bool DeleteNearbyProjectile() => false;
    }
}

namespace EntityStates.TeleporterHealNovaController
{
    public class TeleporterHealNovaGeneratorMain : BaseState
    {
        public static GameObject pulsePrefab;
    }

    public class TeleporterHealNovaPulse : BaseState
    {
        private class HealPulse
        {
            public void HealTarget(HealthComponent target) { }
        }
    }
}
