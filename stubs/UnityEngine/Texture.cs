// Stand-in for Unity's UnityEngine.Texture: a size and a plain pixel array (rows from the bottom).
namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }
}
