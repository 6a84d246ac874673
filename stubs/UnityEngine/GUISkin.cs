// Stand-in for Unity's UnityEngine.GUISkin: the styles that are used.
namespace UnityEngine
{
    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
    }
}
