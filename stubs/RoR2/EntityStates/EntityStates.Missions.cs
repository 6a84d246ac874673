// Stand-in for the game's EntityStates.Missions states: the events and fields the game exposes, empty state bodies.
using System;
using RoR2;

namespace EntityStates.Missions.Arena.NullWard
{
    public class NullWardBaseState : BaseState
    {
        public HoldoutZoneController holdoutZoneController;
    }

    public class Active : NullWardBaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void OnExit() { base.OnExit(); }
    }
}

namespace EntityStates.Missions.Moon
{
    public class MoonBatteryBaseState : BaseState
    {
    }

    public class MoonBatteryActive : MoonBatteryBaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class MoonBatteryComplete : MoonBatteryBaseState
    {
    }

    public class MoonBatteryDisabled : MoonBatteryBaseState
    {
    }
}

namespace EntityStates.Missions.Goldshores
{
    public class Exit : EntityState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Missions.MiniGeodeTracker
{
    public class GeodeDeathState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public class BossDeath : BaseState
    {
        /// <summary>
        /// Nothing in this stub ever raises this event, so subscribers are never called here,
        /// unlike the game, which invokes it on the server when the encounter's boss is defeated.
        /// </summary>
        public static event Action onProvidenceDefeatedServer;
    }
}
