// Stand-in for Unity's UnityEngine.Coroutine: a started routine; a nested IEnumerator runs to its end
// first, and each yield waits a frame (WaitForSeconds by Time.time, WaitForSecondsRealtime by real time).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private int frame;
        private float until;
        private bool realtime;

        internal Coroutine(IEnumerator routine) => routines.Push(routine);

        internal bool Ready => Time.frameCount != frame && (realtime ? Time.realtimeSinceStartup : Time.time) >= until;

        // Runs to the next yield; false once the routine has ended (an exception ends it, logged).
        internal bool Step()
        {
            try
            {
                while (routines.Count > 0)
                {
                    if (!routines.Peek().MoveNext()) { routines.Pop(); continue; }
                    object current = routines.Peek().Current;
                    if (current is IEnumerator nested) { routines.Push(nested); continue; }
                    frame = Time.frameCount;
                    realtime = current is WaitForSecondsRealtime;
                    until = current is WaitForSeconds s ? Time.time + s.seconds : current is WaitForSecondsRealtime r ? Time.realtimeSinceStartup + r.seconds : 0f;
                    return true;
                }
            }
            catch (Exception e) { Debug.LogError(e); }
            return false;
        }
    }
}
