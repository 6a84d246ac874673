// Stand-in for Unity's UnityEngine.MonoBehaviour: Unity's messages, found by name on the behaviour's class
// or a base class, and its coroutines. Awake and OnEnable/OnDisable follow the object's activity and
// enabled, OnDestroy its destroy; each frame of the host (RunFrame) sends Start, FixedUpdate, Update
// and LateUpdate and resumes the coroutines, as Unity's player loop does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private List<Coroutine> routines = new List<Coroutine>();
        private bool awoken, onEnabled, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) routines.Add(coroutine);
            return coroutine;
        }

        public static void RunFrame()
        {
            MonoBehaviour[] all = GameObject.Live(false).OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in all)
                if (!b.started && b.Running) { b.started = true; b.Send("Start"); }
            Send(all, "FixedUpdate");
            Send(all, "Update");
            foreach (MonoBehaviour b in all) b.Resume();
            Send(all, "LateUpdate");
        }

        private static void Send(MonoBehaviour[] all, string message)
        {
            foreach (MonoBehaviour b in all) if (b.started && b.Running) b.Send(message);
        }

        private bool Running => this && isActiveAndEnabled;

        // A routine of a behaviour whose object is active goes on when its wait is over.
        private void Resume()
        {
            if (!this || !gameObject.activeInHierarchy) return;
            foreach (Coroutine coroutine in routines.ToArray())
                if (routines.Contains(coroutine) && coroutine.Ready && !coroutine.Step()) routines.Remove(coroutine);
        }

        // Awake once the object is active, then OnEnable or OnDisable as the behaviour comes to be
        // active and enabled or stops being so; an inactive object's routines stop.
        internal void Refresh()
        {
            if (!this) return;
            if (!awoken && gameObject.activeInHierarchy) { awoken = true; Send("Awake"); }
            bool now = Running;
            if (now == onEnabled) return;
            onEnabled = now;
            if (!now && !gameObject.activeInHierarchy) routines.Clear();
            Send(now ? "OnEnable" : "OnDisable");
        }

        internal void Destroying()
        {
            routines.Clear();
            if (onEnabled) { onEnabled = false; Send("OnDisable"); }
            if (awoken) { awoken = false; Send("OnDestroy"); }
        }

        internal override void OnCloned()
        {
            routines = new List<Coroutine>();
            awoken = onEnabled = started = false;
        }

        // As in Unity, an exception in one behaviour's message is logged and the others still get theirs.
        private void Send(string message)
        {
            MethodInfo method;
            lock (messages)
                if (!messages.TryGetValue((GetType(), message), out method))
                    messages[(GetType(), message)] = method = Message(GetType(), message);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        private static MethodInfo Message(Type type, string name)
        {
            for (; type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }
    }
}
