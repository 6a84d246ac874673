// Stand-in for Unity's UnityEngine.Animation (legacy animation component): plain values.
namespace UnityEngine
{
    public sealed class Animation : Behaviour
    {
    }
}
