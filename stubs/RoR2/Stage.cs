// Stand-in for the game's RoR2.Stage: plain values, no game rules.
using System;
using UnityEngine.Networking;

namespace RoR2
{
    public class Stage : NetworkBehaviour
    {
        public static Stage instance;
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onServerStageComplete;

        public SceneDef sceneDef;
        public float entryDifficultyCoefficient = 1f;
        public Run.FixedTimeStamp entryTime;

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        private void Start()
        {
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
            onStageStartGlobal?.Invoke(this);
        }

        /// <summary>
        /// Ignores destinationStage and only raises the event; the game goes on to move the run to
        /// that stage.
        /// </summary>
        public void BeginAdvanceStage(SceneDef destinationStage) => onServerStageComplete?.Invoke(this);
    }
}
