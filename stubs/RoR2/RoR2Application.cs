// Stand-in for the game's RoR2.RoR2Application: the application-wide hooks; the host raises onLoad, Update and FixedUpdate raise the frame hooks.
using System;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static Action onLoad;
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static event Action onNextUpdate;
        public static event Action onShutDown;
        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)DateTime.UtcNow.Ticks);

        public static RoR2Application instance { get; private set; }

        private void Awake() => instance = this;

        private void Update()
        {
            Action next = onNextUpdate;
            onNextUpdate = null;
            next?.Invoke();
            onUpdate?.Invoke();
        }

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void OnApplicationQuit() => onShutDown?.Invoke();
    }
}
