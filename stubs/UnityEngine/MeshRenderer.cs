// Stand-in for Unity's UnityEngine.MeshRenderer: plain values.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
