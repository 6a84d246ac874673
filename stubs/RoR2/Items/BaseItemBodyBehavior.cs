// Stand-in for the game's RoR2.Items.BaseItemBodyBehavior: the body and item stack it serves.
using UnityEngine;

namespace RoR2.Items
{
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        public int stack;

        public CharacterBody body { get; private set; }

        protected void Awake()
        {
            body = GetComponent<CharacterBody>();
        }
    }
}
