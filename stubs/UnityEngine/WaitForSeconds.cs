// Stand-in for Unity's UnityEngine.WaitForSeconds: a plain marker.
namespace UnityEngine
{
    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds) { }
    }
}
