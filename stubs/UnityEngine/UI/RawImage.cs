// Stand-in for Unity's UnityEngine.UI.RawImage: plain values, nothing is drawn.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
