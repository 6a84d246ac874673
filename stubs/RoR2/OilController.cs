// Stand-in for the game's OilController (global namespace; the code finds it by that name): plain values, no game rules.
using UnityEngine;

public class OilController : MonoBehaviour
{
    public float lifetime = 5f;
    public bool isBoosted;
    public bool isFrozen;

    public void IgniteOil(bool fromBody)
    {
    }
}
