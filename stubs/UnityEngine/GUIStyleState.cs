// Stand-in for Unity's UnityEngine.GUIStyleState: a text colour.
namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }
}
