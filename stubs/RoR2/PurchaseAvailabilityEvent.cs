// Stand-in for the game's RoR2.PurchaseAvailabilityEvent: a plain UnityEvent.
using System;
using UnityEngine.Events;

namespace RoR2
{
    [Serializable]
    public class PurchaseAvailabilityEvent : UnityEvent
    {
    }
}
