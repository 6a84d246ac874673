// Stand-in for the game's RoR2.HurtBoxReference: a hurt box named by its root object and index.
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Stores root object and index plus one; zero or an out-of-range index resolves to null.
    /// </summary>
    public struct HurtBoxReference
    {
        public GameObject rootObject;
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => hurtBox ? new HurtBoxReference { rootObject = hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null, hurtBoxIndexPlusOne = (byte)(hurtBox.indexInGroup + 1) } : default;

        public HurtBox ResolveHurtBox()
        {
            HurtBoxGroup group = rootObject ? rootObject.GetComponentInChildren<HurtBoxGroup>() : null;
            int index = hurtBoxIndexPlusOne - 1;
            return group && index >= 0 && index < group.hurtBoxes.Length ? group.hurtBoxes[index] : null;
        }
    }
}
