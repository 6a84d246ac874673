// Stand-in for the game's RoR2.Items.VileCenserDamageItem: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class VileCenserDamageItem : MonoBehaviour
    {

    }
}
