// Stand-in for the game's RoR2.ArtifactCatalog: hands out the artifact defs it is given.
using System;
using System.Linq;

namespace RoR2
{
    public static class ArtifactCatalog
    {
        private static ArtifactDef[] artifactDefs = Array.Empty<ArtifactDef>();

        public static int artifactCount => artifactDefs.Length;

        public static void SetArtifactDefs(ArtifactDef[] newArtifactDefs)
        {
            artifactDefs = newArtifactDefs.ToArray();
            for (int i = 0; i < artifactDefs.Length; i++) artifactDefs[i].artifactIndex = (ArtifactIndex)i;
        }

        public static ArtifactDef GetArtifactDef(ArtifactIndex artifactIndex)
        {
            return artifactIndex >= 0 && (int)artifactIndex < artifactDefs.Length ? artifactDefs[(int)artifactIndex] : null;
        }

        public static ArtifactDef FindArtifactDef(string artifactName)
        {
            return artifactDefs.FirstOrDefault(a => a.cachedName == artifactName);
        }
    }
}
