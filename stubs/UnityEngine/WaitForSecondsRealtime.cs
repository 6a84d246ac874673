// Stand-in for Unity's UnityEngine.WaitForSecondsRealtime: a plain marker.
namespace UnityEngine
{
    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { }
    }
}
