// Stand-in for Unity's UnityEngine.Sprite: a texture area with a full-rect quad mesh.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2[] vertices { get; private set; }
        public Vector2[] uv { get; private set; }
        public ushort[] triangles { get; private set; }

        /// <summary>
        /// Always builds a four-corner quad, ignoring extrude and meshType; Unity defaults to Tight
        /// and traces the sprite's outline.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.FullRect)
        {
            Vector2 p = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            Vector2[] corners = { new Vector2(0f, rect.height), new Vector2(rect.width, rect.height), new Vector2(0f, 0f), new Vector2(rect.width, 0f) };
            Sprite s = new Sprite { texture = texture, rect = rect, pivot = p, pixelsPerUnit = pixelsPerUnit, triangles = new ushort[] { 0, 1, 3, 3, 2, 0 } };
            s.vertices = System.Array.ConvertAll(corners, c => (c - p) / pixelsPerUnit);
            s.uv = System.Array.ConvertAll(corners, c => new Vector2((rect.x + c.x) / texture.width, (rect.y + c.y) / texture.height));
            return s;
        }
    }
}
