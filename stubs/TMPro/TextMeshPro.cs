// Stand-in for TextMeshPro's TMPro.TextMeshPro (world-space text): plain values, nothing is drawn.
namespace TMPro
{
    public class TextMeshPro : TMP_Text
    {
    }
}
