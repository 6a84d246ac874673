// Stand-in for the game's RoR2.EntityLocator: points a collider's object at the entity it belongs to.
using UnityEngine;

namespace RoR2
{
    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;

        public static GameObject GetEntity(GameObject gameObject)
        {
            if (!gameObject) return null;
            EntityLocator locator = gameObject.GetComponent<EntityLocator>();
            return locator ? locator.entity : null;
        }
    }
}
