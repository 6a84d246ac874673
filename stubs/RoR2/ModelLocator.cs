// Stand-in for the game's RoR2.ModelLocator: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;

        public ChildLocator modelChildLocator => modelTransform ? modelTransform.GetComponent<ChildLocator>() : null;
    }
}
