// Stand-in for the game's RoR2.UniquePickup: a pickup index with its per-instance values.
using System;

namespace RoR2
{
    [Serializable]
    public struct UniquePickup : IEquatable<UniquePickup>
    {
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public PickupIndex pickupIndex;
        public float decayValue;
        public int upgradeValue;
        public bool isTempItem;
        public bool isRental;
        public bool ignoreArtifactBasedPickupReplacements;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            decayValue = 0f;
            upgradeValue = 0;
            isTempItem = false;
            isRental = false;
            ignoreArtifactBasedPickupReplacements = false;
        }

        public bool isValid => pickupIndex.isValid;

        public UniquePickup WithPickupIndex(PickupIndex newPickupIndex)
        {
            UniquePickup copy = this;
            copy.pickupIndex = newPickupIndex;
            return copy;
        }

        public bool Equals(UniquePickup other) => pickupIndex == other.pickupIndex && decayValue == other.decayValue && upgradeValue == other.upgradeValue && isTempItem == other.isTempItem;
        public override bool Equals(object obj) => obj is UniquePickup other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(pickupIndex, decayValue, upgradeValue, isTempItem);
        public static bool operator ==(UniquePickup a, UniquePickup b) => a.Equals(b);
        public static bool operator !=(UniquePickup a, UniquePickup b) => !a.Equals(b);
    }
}
