// Stand-in for Unity's UnityEngine.WaitForSecondsRealtime: holds the wait, which a coroutine measures by real time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time) => seconds = time;
    }
}
