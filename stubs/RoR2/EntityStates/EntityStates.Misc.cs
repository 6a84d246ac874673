// Stand-in for small game EntityStates namespaces named by the plug-in (interactables, bosses, drones): fields and empty state bodies.
using RoR2;
using RoR2.AsyncManagement;
using RoR2.Orbs;

namespace EntityStates.MushShot
{
    /// <summary>
    /// Named state types that hold fields only; DoStompExplosionAuthority has an empty body, so
    /// nothing explodes.
    /// </summary>
    public class MushShotFall : BaseState
    {
        public static EntityStateGameObject mushShotSplatPrefab = new EntityStateGameObject();

        public void DoStompExplosionAuthority() { }
    }
}

namespace EntityStates.ScavBackpack
{
    public class Opening : EntityState
    {
        public static float duration = 1f;
    }
}

namespace EntityStates.NewtMonster
{
    public class KickFromShop : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.TeleporterCatastrophe.DLC4.Teleporter
{
    public class OverchargingState : BaseState
    {
        public BossGroup extraBossGroupServer;
        public UnityEngine.GameObject extraBossGroupPrefab;
    }

    public class OverchargingInterludeState : BaseState
    {
    }
}

namespace EntityStates.DroneWeaponsChainGun
{
    public class BaseDroneWeaponChainGunState : EntityState
    {
    }

    public class AimChainGun : BaseDroneWeaponChainGunState
    {
    }

    public class FireChainGun : BaseDroneWeaponChainGunState
    {
    }
}
