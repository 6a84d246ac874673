// Stand-in for the game's RoR2.PurchaseEvent: a UnityEvent taking the interactor.
using System;
using UnityEngine.Events;

namespace RoR2
{
    [Serializable]
    public class PurchaseEvent : UnityEvent<Interactor>
    {
    }
}
