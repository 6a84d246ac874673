// Stand-in for Unity's UnityEngine.UI.Image: plain values, nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }
}
