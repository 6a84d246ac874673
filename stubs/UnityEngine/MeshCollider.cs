// Stand-in for Unity's UnityEngine.MeshCollider: plain values.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }
}
