// Stand-in for the game's RoR2.LayerIndex: Unity layers by the game's numbers.
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
            public static readonly LayerMask interactable = world.mask | defaultLayer.mask;
        }

        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(22);

        public readonly int intVal;

        private LayerIndex(int intVal)
        {
            this.intVal = intVal;
        }

        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;
    }
}
