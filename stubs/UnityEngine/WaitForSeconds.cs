// Stand-in for Unity's UnityEngine.WaitForSeconds: holds the wait, which a coroutine measures by Time.time.
namespace UnityEngine
{
    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
}
