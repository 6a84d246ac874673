// Stand-in for the game's RoR2.DroneCommandReceiver: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DroneCommandReceiver : MonoBehaviour
    {
        public CharacterBody leaderBody;

        public CharacterBody characterBody => GetComponent<CharacterBody>();
    }
}
