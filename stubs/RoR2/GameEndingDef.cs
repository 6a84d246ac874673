// Stand-in for the game's RoR2.GameEndingDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class GameEndingDef : ScriptableObject
    {
        public string endingTextToken;
        public bool isWin;
    }
}
