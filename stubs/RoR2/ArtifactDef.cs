// Stand-in for the game's RoR2.ArtifactDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class ArtifactDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public string descriptionToken;
        public Sprite smallIconSelectedSprite;
        public Sprite smallIconDeselectedSprite;

        public ArtifactIndex artifactIndex { get; set; } = ArtifactIndex.None;
    }
}
