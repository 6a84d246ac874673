// Stand-in for Unity's UnityEngine.RenderTexture: a plain pixel array that Graphics.Blit fills.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always allocates a fresh texture and ignores depth and format; Unity hands out pooled
        /// textures that ReleaseTemporary returns.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }
}
