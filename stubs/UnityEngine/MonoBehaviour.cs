// Stand-in for Unity's UnityEngine.MonoBehaviour: StartCoroutine runs the routine to its first yield only.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            routine.MoveNext();
            return new Coroutine();
        }
    }
}
