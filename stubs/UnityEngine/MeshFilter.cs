// Stand-in for Unity's UnityEngine.MeshFilter: holds a mesh.
namespace UnityEngine
{
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
