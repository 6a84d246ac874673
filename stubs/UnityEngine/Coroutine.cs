// Stand-in for Unity's UnityEngine.Coroutine: a plain marker.
namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal Coroutine() { }
    }
}
