// Stand-in for Unity's UnityEngine.UI.Graphic: plain values, nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private static Material defaultMaterial;

        /// <summary>
        /// In this stub the material is built once here from a null shader, whereas Unity gets it
        /// from Canvas.GetDefaultCanvasMaterial.
        /// </summary>
        public static Material defaultGraphicMaterial => defaultMaterial ??= new Material(null) { name = "Default UI Material" };

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }
}
