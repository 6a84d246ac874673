// Stand-in for the game's RoR2.TinkerableObjectAttributes: plain values.
using UnityEngine;

namespace RoR2
{
    public class TinkerableObjectAttributes : MonoBehaviour
    {
        public bool tinkerable = true;
        public int maxTinkers = 2;

        public bool IsTinkerable => tinkerable;
    }
}
