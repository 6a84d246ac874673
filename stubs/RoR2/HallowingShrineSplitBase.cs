// Stand-in for the game's HallowingShrineSplitBase (global namespace): the hand prefabs it spawns, held as a plain value.
using UnityEngine;

public class HallowingShrineSplitBase : MonoBehaviour
{
    public GameObject[] NodePrefabsToSpawn;
}
