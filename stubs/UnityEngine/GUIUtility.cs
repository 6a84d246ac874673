// Stand-in for Unity's UnityEngine.GUIUtility: a plain clipboard value.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
