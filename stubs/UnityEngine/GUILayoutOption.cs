// Stand-in for Unity's UnityEngine.GUILayoutOption: an opaque layout option.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }
}
