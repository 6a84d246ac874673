// Stand-in for Unity's UnityEngine.SkinnedMeshRenderer: plain values.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
    }
}
