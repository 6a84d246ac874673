// Stand-in for the game's RoR2.RunArtifactManager: artifacts enabled by SetArtifactEnabled.
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RoR2
{
    public class RunArtifactManager : NetworkBehaviour
    {
        public static RunArtifactManager instance;
        private readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && enabledArtifacts.Contains(artifactDef);

        /// <summary>
        /// Unlike the game's version, no artifact enabled or disabled event is raised here.
        /// </summary>
        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled) enabledArtifacts.Add(artifactDef);
            else enabledArtifacts.Remove(artifactDef);
        }
    }
}
