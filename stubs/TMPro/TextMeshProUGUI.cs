// Stand-in for TextMeshPro's TMPro.TextMeshProUGUI (UI text): plain values, nothing is drawn.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
