// Stand-in for the game's RoR2.GlobalEventManager: plain values, no game rules; its events are raised by the members the game raises them from.
using System;
using UnityEngine;

namespace RoR2
{
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onDeathProcServer;
        public static event Action<DamageReport, float> onServerCharacterExecuted;
        public static Action<CharacterBody, PickupIndex, int> onCharacterPickupItem;

        public GlobalEventManager()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            ProcessHitEnemy(damageInfo, victim);
        }

        /// <summary>
        /// ProcessHitEnemy and OnHitAllProcess are empty in this stub, so hits trigger no item
        /// procs, unlike the game. OnCharacterDeath here only raises onDeathProcServer and then
        /// onCharacterDeathGlobal, in that order, with no on-kill effects.
        /// </summary>
        public void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
            OnHitAllProcess(damageInfo, hitObject);
        }

        public void OnHitAllProcess(DamageInfo damageInfo, GameObject hitObject)
        {
        }

        public void OnCharacterDeath(DamageReport damageReport)
        {
            HandleCharacterDeath(damageReport);
            onCharacterDeathGlobal?.Invoke(damageReport);
        }

        private void HandleCharacterDeath(DamageReport damageReport)
        {
            onDeathProcServer?.Invoke(damageReport);
        }

        private void ProcBarrierEnemiesOnKill(DamageReport damageReport)
        {
        }

        private void ProcDeathMark(GameObject victim, CharacterBody victimBody, CharacterMaster attackerMaster)
        {
        }

        public static void ProcIgniteOnKill(DamageReport damageReport, int igniteOnKillCount, CharacterBody victimBody, TeamIndex attackerTeamIndex)
        {
        }

        public void OnCrit(CharacterBody body, DamageInfo damageInfo, CharacterMaster master, float procCoefficient, ProcChainMask procChainMask)
        {
        }

        public void OnInteractionBegin(Interactor interactor, IInteractable interactable, GameObject interactableObject)
        {
        }

        public static bool IsImmuneToFallDamage(CharacterBody body) => false;

        public static void OnCharacterHitGroundServer(CharacterBody characterBody)
        {
        }

        public static void ServerDamageDealt(DamageReport damageReport)
        {
            onServerDamageDealt?.Invoke(damageReport);
        }

        public static void ServerCharacterExecuted(DamageReport damageReport, float executionHealthLost)
        {
            onServerCharacterExecuted?.Invoke(damageReport, executionHealthLost);
        }
    }
}
