// Stand-in for the game's RoR2.HoldoutZoneController: radius held as a plain value; the charge grows as the game's does,
// at its rate times (living players inside ÷ living players) ^ playerCountScaling, not while none is inside.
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

            /// <summary>
            /// Empty in this stub, so Focus Convergence leaves the radius and charge rate
            /// unchanged, unlike the game, which shrinks the zone and speeds charging with each
            /// stack up to the cap.
            /// </summary>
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

        public static int CountLivingPlayers(TeamIndex teamIndex) => CountLivingPlayersWithin(Vector3.zero, float.PositiveInfinity, teamIndex);

        public static int CountPlayersInRadius(HoldoutZoneController holdoutZoneController, Vector3 origin, float chargingRadiusSqr, TeamIndex teamIndex) =>
            CountLivingPlayersWithin(origin, chargingRadiusSqr, teamIndex);

        // The living bodies of the team's player-controlled masters whose position lies within the radius; a body under remote operation is left out.
        private static int CountLivingPlayersWithin(Vector3 origin, float radiusSqr, TeamIndex teamIndex)
        {
            int count = 0;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player ? player.master : null;
                CharacterBody body = master && master.teamIndex == teamIndex ? master.GetBody() : null;
                if (body && !body.isRemoteOp && body.healthComponent && body.healthComponent.alive && (body.corePosition - origin).sqrMagnitude <= radiusSqr) count++;
            }
            return count;
        }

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
            // The radius jumps straight to its new value in this stub, unlike the game, which
            // eases toward it over radiusSmoothTime.
            currentRadius = radius;
            float rate = baseChargeDuration > 0f ? 1f / baseChargeDuration : 0f;
            calcChargeRate?.Invoke(ref rate);
            currentChargeRateServer = rate;
            int living = CountLivingPlayers(chargingTeam);
            int inside = CountPlayersInRadius(this, transform.position, currentRadius * currentRadius, chargingTeam);
            float accumulated = charge;
            if (inside > 0) accumulated += rate * deltaTime * Mathf.Pow((float)inside / living, playerCountScaling);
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
