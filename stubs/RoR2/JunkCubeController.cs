// Stand-in for the game's JunkCubeController: plain values, no game rules.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

public class JunkCubeController : NetworkBehaviour
{
    [Serializable]
    public class ColliderEvent : UnityEvent<Collider>
    {
    }

    public class TriggerEventRelay : MonoBehaviour
    {
        public ColliderEvent onTriggerEnter = new ColliderEvent();
    }

    public TriggerEventRelay triggerEvent;

    public void OnEntityCollision(Collider other)
    {
    }
}
