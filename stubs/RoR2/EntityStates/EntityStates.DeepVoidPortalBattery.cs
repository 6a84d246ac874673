// Stand-in for the game's EntityStates.DeepVoidPortalBattery states (Void Locus signals): empty state bodies.
using RoR2;

namespace EntityStates.DeepVoidPortalBattery
{
    public class BaseDeepVoidPortalBatteryState : BaseState
    {
    }

    public class Charging : BaseDeepVoidPortalBatteryState
    {
        public HoldoutZoneController holdoutZoneController;

        public override void OnEnter() { base.OnEnter(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class Charged : BaseDeepVoidPortalBatteryState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
