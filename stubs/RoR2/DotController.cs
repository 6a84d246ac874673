// Stand-in for the game's RoR2.DotController: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class DotController : NetworkBehaviour
    {
        public enum DotIndex
        {
            None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, StrongerBurn, Fracture, LunarRuin, Haunt, Count
        }

        public class DotDef
        {
            public float interval;
            public float damageCoefficient;
            public DamageColorIndex damageColorIndex;
            public BuffDef associatedBuff;
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float timer;
            public float totalDuration;
            public float damage;
            public DamageTypeCombo damageType;
        }

        private static readonly Dictionary<int, DotController> dotControllerLocator = new Dictionary<int, DotController>();
        private static readonly DotDef[] dotDefs = new DotDef[(int)DotIndex.Count];
        private readonly List<DotStack> dotStackList = new List<DotStack>();
        public GameObject victimObject;

        public static DotDef GetDotDef(DotIndex dotIndex) => dotIndex >= 0 && dotIndex < DotIndex.Count ? dotDefs[(int)dotIndex] ??= new DotDef() : null;

        /// <summary>
        /// Nothing here adds to the locator, so this always gives null; in the game each controller
        /// registers itself.
        /// </summary>
        public static DotController FindDotController(GameObject victimObject) => victimObject && dotControllerLocator.TryGetValue(victimObject.GetInstanceID(), out DotController controller) ? controller : null;

        /// <summary>
        /// Applies no damage over time here, unlike the game, which adds a stack on the victim's
        /// controller.
        /// </summary>
        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
        }

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f, uint? maxStacksFromAttacker = null)
        {
            InflictDotInfo info = new InflictDotInfo { victimObject = victimObject, attackerObject = attackerObject, dotIndex = dotIndex, duration = duration, damageMultiplier = damageMultiplier, maxStacksFromAttacker = maxStacksFromAttacker };
            InflictDot(ref info);
        }

        public bool HasDotActive(DotIndex dotIndex) => dotStackList.Exists(stack => stack.dotIndex == dotIndex);

        private void AddDot(GameObject attackerObject, float duration, DotIndex dotIndex, float damageMultiplier, uint? maxStacksFromAttacker, float? totalDamage, DotIndex? preUpgradeDotIndex)
        {
        }

        private void FixedUpdate()
        {
        }

        private void EvaluateDotStacksForType(DotIndex dotIndex, float dt, out int remainingActive)
        {
            remainingActive = 0;
        }

        private void RemoveDotStackAtServer(int i)
        {
            dotStackList.RemoveAt(i);
        }
    }
}
