// Stand-in for the game's RoR2.SceneExitController: plain values, no scene change.
using UnityEngine;

namespace RoR2
{
    public class SceneExitController : MonoBehaviour
    {
        public enum ExitState
        {
            Idle, ExtractExp, TeleportOut, Finished
        }

        public static bool isRunning { get; private set; }

        public SceneDef destinationScene;
        public SceneDef tier1AlternateDestinationScene;
        public SceneDef tier2AlternateDestinationScene;
        public SceneDef tier3AlternateDestinationScene;
        public SceneDef tier4AlternateDestinationScene;
        public SceneDef tier5AlternateDestinationScene;
        public bool useRunNextStageScene;
        public bool isAlternatePath;
        public bool isColossusPortal;
        public bool doNotIncrementStageNumber;
        private ExitState exitState;

        public void Begin()
        {
            if (exitState == ExitState.Idle) SetState(ExitState.ExtractExp);
        }

        /// <summary>
        /// Only records the state here; the game's also grants experience and changes the stage.
        /// </summary>
        public void SetState(ExitState newState)
        {
            exitState = newState;
            isRunning = newState != ExitState.Idle && newState != ExitState.Finished;
            if (newState == ExitState.TeleportOut) TryDetermineDestinationScene(out _);
        }

        private bool TryDetermineDestinationScene(out SceneDef result)
        {
            result = useRunNextStageScene && Run.instance ? Run.instance.nextStageScene : destinationScene;
            return result;
        }

        public SceneDef GetLoopedStageOrDefault(SceneDef sceneDef) => sceneDef && sceneDef.loopedSceneDef ? sceneDef.loopedSceneDef : sceneDef;
    }
}
