// Stand-in for the game's RoR2.AsyncManagement.EntityStateGameObject: holds the prefab an entity state names.
using UnityEngine;

namespace RoR2.AsyncManagement
{
    public class EntityStateGameObject
    {
        public GameObject gameObject;

        public static implicit operator bool(EntityStateGameObject asset) => asset != null && asset.gameObject;

        public static implicit operator GameObject(EntityStateGameObject asset) => asset?.gameObject;

        public static implicit operator EntityStateGameObject(GameObject gameObject) => new EntityStateGameObject { gameObject = gameObject };
    }
}
