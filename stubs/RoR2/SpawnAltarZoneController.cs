// Stand-in for the game's RoR2.SpawnAltarZoneController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class SpawnAltarZoneController : NetworkBehaviour
    {
        private PickupDropTable[] altarDropTables = new PickupDropTable[0];
    }
}
