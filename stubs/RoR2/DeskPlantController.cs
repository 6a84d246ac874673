// Stand-in for the game's RoR2.DeskPlantController: plain values, no game rules.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class DeskPlantController : MonoBehaviour
    {
        public abstract class DeskPlantBaseState : BaseState
        {
            protected DeskPlantController controller;

            public override void OnEnter()
            {
                base.OnEnter();
                controller = GetComponent<DeskPlantController>();
            }
        }

        public class SeedState : DeskPlantBaseState
        {
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (fixedAge >= seedDuration) outer.SetNextState(new SproutState());
            }
        }

        public class SproutState : DeskPlantBaseState
        {
            /// <summary>
            /// Computed but unused here; the game scales the plant model by it.
            /// </summary>
            private float CalcScale() => Mathf.Clamp01(fixedAge / scaleDuration);

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (fixedAge >= scaleDuration) outer.SetNextState(new MainState());
            }
        }

        public class MainState : DeskPlantBaseState
        {
            public static float healFraction = 0.05f;

            /// <summary>
            /// Spawns nothing here and healFraction goes unused, unlike the game, where this state
            /// places the plant's healing ward.
            /// </summary>
            public override void OnEnter()
            {
                base.OnEnter();
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (fixedAge >= mainDuration) outer.SetNextState(new DeathState());
            }
        }

        public class DeathState : DeskPlantBaseState
        {
            private float CalcScale() => 1f - Mathf.Clamp01(fixedAge / scaleDuration);

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (fixedAge >= scaleDuration) Destroy(gameObject);
            }
        }

        public static float seedDuration = 5f;
        public static float mainDuration = 10f;
        public static float scaleDuration = 0.5f;

        private void Awake()
        {
        }
    }
}
