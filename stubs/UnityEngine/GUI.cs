// Stand-in for Unity's UnityEngine.GUI (immediate-mode GUI): holds its settings, draws nothing.
namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Draws nothing here, unlike Unity, which draws in the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void FocusControl(string name) { }
    }
}
