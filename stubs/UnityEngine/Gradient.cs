// Stand-in for Unity's UnityEngine.Gradient: holds its keys.
namespace UnityEngine
{
    public class Gradient
    {
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>
        /// Keeps the caller's arrays rather than copying them as Unity does, so later edits to
        /// those arrays change this gradient.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}
