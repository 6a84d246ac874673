// Stand-in for Unity's UnityEngine.Canvas: plain values, nothing is drawn.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }
}
