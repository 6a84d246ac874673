// Stand-in for the game's RoR2.EntityLogic.Counter: plain values, no game rules.
using UnityEngine;
using UnityEngine.Events;

namespace RoR2.EntityLogic
{
    public class Counter : MonoBehaviour
    {
        public int value;
        public int threshold;
        public UnityEvent onTrigger = new UnityEvent();

        public void Add(int valueToAdd)
        {
            value += valueToAdd;
            if (value >= threshold) onTrigger.Invoke();
        }
    }
}
