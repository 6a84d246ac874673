// Stand-in for the game's RoR2.DroneCatalog: no drones are registered, so look-ups find nothing.
namespace RoR2
{
    public static class DroneCatalog
    {
        public static DroneDef GetDroneDef(DroneIndex droneIndex) => null;

        public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex bodyIndex) => DroneIndex.None;

        public static BodyIndex GetRemoteOpBodyIndexFromDroneIndex(DroneIndex droneIndex) => BodyIndex.None;
    }
}
