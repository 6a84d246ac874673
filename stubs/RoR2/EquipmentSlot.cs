// Stand-in for the game's RoR2.EquipmentSlot: plain values, no game rules; a use calls the held equipment's Fire member.
using System;
using UnityEngine.Networking;

namespace RoR2
{
    public class EquipmentSlot : NetworkBehaviour
    {
        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;

        public static float tonicBuffDuration = 20f;
        public int stock;
        public int maxStock;
        private float subcooldownTimer;

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Inventory inventory => characterBody ? characterBody.inventory : null;
        public EquipmentIndex equipmentIndex => inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;
        public EquipmentLocation activeEquipmentLocation => inventory ? inventory.activeEquipmentLocation : default;
        public byte activeEquipmentSlot => inventory ? inventory.activeEquipmentSlot : (byte)0;

        public void ExecuteAllIfReady()
        {
            // This stub checks only that some equipment is held, not stock or cooldown, unlike the
            // game, where an empty stock stops the use. Every Fire member here returns false, so
            // OnEquipmentExecuted and onServerEquipmentActivated are never reached through this
            // path.
            if (equipmentIndex != EquipmentIndex.None) Execute();
        }

        private void Execute()
        {
            if (PerformEquipmentAction(EquipmentCatalog.GetEquipmentDef(equipmentIndex))) OnEquipmentExecuted();
        }

        // The held equipment's own Fire member, by the def's name.
        private bool PerformEquipmentAction(EquipmentDef equipmentDef)
        {
            switch (equipmentDef ? equipmentDef.name : null)
            {
                case "BFG": return FireBfg();
                case "BurnNearby": return FireBurnNearby();
                case "CommandMissile": return FireCommandMissile();
                case "CrippleWard": return FireCrippleWard();
                case "CritOnUse": return FireCritOnUse();
                case "DroneBackup": return FireDroneBackup();
                case "Fruit": return FireFruit();
                case "GainArmor": return FireGainArmor();
                case "LifestealOnHit": return FireLifeStealOnHit();
                case "Lightning": return FireLightning();
                case "PassiveHealing": return FirePassiveHealing();
                case "TeamWarCry": return FireTeamWarCry();
                case "Tonic": return FireTonic();
                default: return false;
            }
        }

        public void OnEquipmentExecuted()
        {
            EquipmentLocation location = activeEquipmentLocation;
            OnEquipmentExecuted(ref location, equipmentIndex);
        }

        public void OnEquipmentExecuted(ref EquipmentLocation location, EquipmentIndex equipmentIndex)
        {
            onServerEquipmentActivated?.Invoke(this, equipmentIndex);
        }

        private void UpdateInventory()
        {
        }

        private void MyFixedUpdate(float deltaTime)
        {
        }

        private bool FireBfg() => false;
        private bool FireBurnNearby() => false;
        private bool FireCommandMissile() => false;
        private bool FireCrippleWard() => false;
        private bool FireCritOnUse() => false;
        private bool FireDroneBackup() => false;
        private bool FireFruit() => false;
        private bool FireGainArmor() => false;
        private bool FireLifeStealOnHit() => false;
        private bool FireLightning() => false;
        private bool FirePassiveHealing() => false;
        private bool FireTeamWarCry() => false;
        private bool FireTonic() => false;

        private void FireMissile()
        {
        }
    }
}
