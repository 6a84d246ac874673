// Stand-in for the game's RoR2.PickupDropletController: a droplet object holding its pickup, no physics.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class PickupDropletController : NetworkBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;

        public PickupIndex pickupIndex => createPickupInfo.pickup.pickupIndex;

        public PickupIndex GetPickupIndex() => pickupIndex;

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity) => CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity);

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity) => CreatePickupDroplet(pickup, position, velocity, false);

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isDuplicated) => CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position, rotation = Quaternion.identity, duplicated = isDuplicated }, position, velocity);

        /// <summary>
        /// The velocity argument is ignored and the droplet is a bare object that is never spawned
        /// over the network, while the game's version creates a networked droplet prefab and
        /// launches it with that velocity.
        /// </summary>
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            GameObject droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            droplet.AddComponent<PickupDropletController>().createPickupInfo = pickupInfo;
        }

        public void OnEnable()
        {
        }

        private void OnDisable()
        {
        }

        public void InitializePickup()
        {
        }

        private void CreatePickup()
        {
        }

        private void CreateCommandCube()
        {
        }
    }
}
