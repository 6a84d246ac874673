// Stand-in for the game's DroneTechShieldController: plain values, no game rules.
using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;

public class DroneTechShieldController : NetworkBehaviour
{
    public List<DroneCommandReceiver> Drones = new List<DroneCommandReceiver>();

    public void OnIncomingDamageServer(DamageInfo damageInfo)
    {
    }
}
