// Stand-in for the game's RoR2.HoldoutZoneController: charge and radius held as plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HoldoutZoneController : NetworkBehaviour
    {
        public delegate void CalcRadiusDelegate(ref float radius);

        public delegate void CalcChargeRateDelegate(ref float rate);

        public delegate void CalcAccumulatedChargeDelegate(ref float charge);

        private class FocusConvergenceController : MonoBehaviour
        {
            private static float cap = 3f;
            private static float startupDelay = 3f;
            private HoldoutZoneController holdoutZoneController;
            private int currentFocusConvergenceCount;

            private void Awake()
            {
                holdoutZoneController = GetComponent<HoldoutZoneController>();
            }

            private void OnEnable()
            {
                holdoutZoneController.calcRadius += ApplyRadius;
                holdoutZoneController.calcChargeRate += ApplyRate;
            }

            private void OnDisable()
            {
                holdoutZoneController.calcRadius -= ApplyRadius;
                holdoutZoneController.calcChargeRate -= ApplyRate;
            }

            private void ApplyRadius(ref float radius)
            {
            }

            private void ApplyRate(ref float rate)
            {
            }

            private void DoUpdate()
            {
            }
        }

        public float baseRadius;
        public float minimumRadius;
        public float chargeRadiusDelta;
        public float baseChargeDuration;
        public float radiusSmoothTime;
        public float playerCountScaling = 1f;
        public bool applyFocusConvergence;
        public bool applyHealingNova;
        public bool applyDevotedEvolution;
        public bool showObjective = true;
        public TeamIndex chargingTeam = TeamIndex.Player;
        public Renderer radiusIndicator;
        public Transform healingNovaRoot;
        public float maxCharge = 1f;
        [SerializeField]
        private bool ignorePlayersInRadiusForCharging;

        public event CalcRadiusDelegate calcRadius;
        public event CalcChargeRateDelegate calcChargeRate;
        public event CalcAccumulatedChargeDelegate calcAccumulatedCharge;

        public float currentRadius { get; private set; }
        public float charge { get; set; }
        public float currentChargeRateServer { get; private set; }
        public bool isFullyCharged => charge >= maxCharge;

        public static int CountLivingPlayers(TeamIndex teamIndex) => 0;

        public static int CountPlayersInRadius(HoldoutZoneController holdoutZoneController, Vector3 origin, float chargingRadiusSqr, TeamIndex teamIndex) => 0;

        public bool IsBodyInChargingRadius(CharacterBody body) => body && (body.corePosition - transform.position).sqrMagnitude <= currentRadius * currentRadius;

        private void Awake()
        {
            if (applyFocusConvergence) gameObject.AddComponent<FocusConvergenceController>();
        }

        private void Start()
        {
            currentRadius = baseRadius;
        }

        private void Update()
        {
        }

        private void FixedUpdate()
        {
            DoUpdate(Time.fixedDeltaTime);
        }

        public void DoUpdate(float deltaTime)
        {
            float radius = baseRadius;
            calcRadius?.Invoke(ref radius);
            currentRadius = radius;
            float rate = baseChargeDuration > 0f ? 1f / baseChargeDuration : 0f;
            calcChargeRate?.Invoke(ref rate);
            currentChargeRateServer = rate;
            float accumulated = charge;
            calcAccumulatedCharge?.Invoke(ref accumulated);
            charge = Mathf.Min(accumulated, maxCharge);
        }

        private void UpdateHealingNovas(bool isCharging)
        {
        }

        private void OnDisable()
        {
        }
    }
}
