// Stand-in for Unity's UnityEngine.ParticleSystemRenderer: plain values.
namespace UnityEngine
{
    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
