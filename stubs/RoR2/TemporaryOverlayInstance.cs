// Stand-in for the game's RoR2.TemporaryOverlayInstance: plain values, no drawing.
using UnityEngine;

namespace RoR2
{
    public class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public Material originalMaterial;
        public float duration = 1f;
        public CharacterModel characterModel;

        public TemporaryOverlayInstance(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        /// <summary>
        /// Unlike the game, this only stores the model and registers no overlay with it.
        /// </summary>
        public void AddToCharacterModel(CharacterModel characterModel) => this.characterModel = characterModel;

        public void Destroy() => characterModel = null;
    }
}
