// Stand-in for the game's RoR2.TeleportHelper: moves the object, nothing more.
using UnityEngine;

namespace RoR2
{
    public static class TeleportHelper
    {
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition) => gameObject.transform.position = newPosition;

        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle = false) => body.transform.position = targetFootPosition;
    }
}
