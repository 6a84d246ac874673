// Stand-in for the game's RoR2.EffectData: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = Color.white;
        public Vector3 start;
        public float genericFloat;
        public GameObject rootObject;
        public HurtBox hurtBox;

        public void SetHurtBoxReference(HurtBox hurtBox)
        {
            this.hurtBox = hurtBox;
            rootObject = hurtBox ? hurtBox.gameObject : null;
        }

        public void SetNetworkedObjectReference(GameObject networkedObject)
        {
            rootObject = networkedObject;
        }

        /// <summary>
        /// childIndex is ignored here, unlike the game, which stores it with the root.
        /// </summary>
        public void SetChildLocatorTransformReference(GameObject rootObject, int childIndex)
        {
            this.rootObject = rootObject;
        }
    }
}
