// Stand-in for the game's RoR2.Util: the plain helpers, no game rules; sounds are not played.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Util
    {
        /// <summary>
        /// Luck and the master are ignored in this stub; the game's CheckRoll draws extra rolls
        /// according to luck, keeping the most favourable one for positive luck and the least
        /// favourable for negative luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null) => percentChance > 0f && Random.Range(0f, 100f) < percentChance;

        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => CheckRoll(percentChance, 0f, effectOriginMaster);

        public static float ConvertAmplificationPercentageIntoReductionPercentage(float amplificationPercentage, float maxChance = 100f) => (1f - 100f / (100f + amplificationPercentage)) * maxChance;

        public static float ConvertAmplificationPercentageIntoReductionNormalized(float amplificationPercentage, float maxChance = 1f) => (1f - 100f / (100f + amplificationPercentage)) * maxChance;

        public static float ConvertAmplificationPercentageIntoReductionNormalizedInverted(float amplificationNormal) => 1f / (1f + amplificationNormal);

        public static float GetHyperbolicReductionCoefficient(int count, float baseAmplificationPercentage, float stackAmplificationPercentage) => 100f / (100f + baseAmplificationPercentage + stackAmplificationPercentage * count);

        public static Vector3 GetCorePosition(GameObject gameObject)
        {
            CharacterBody body = gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            return body ? body.corePosition : gameObject ? gameObject.transform.position : Vector3.zero;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward);

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            NetworkIdentity identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            return NetworkServer.active && (!identity || identity.clientAuthorityOwner == null);
        }

        public static NetworkUser LookUpBodyNetworkUser(GameObject bodyObject) => bodyObject ? LookUpBodyNetworkUser(bodyObject.GetComponent<CharacterBody>()) : null;

        public static NetworkUser LookUpBodyNetworkUser(CharacterBody characterBody)
        {
            CharacterMaster master = characterBody ? characterBody.master : null;
            PlayerCharacterMasterController player = master ? master.GetComponent<PlayerCharacterMasterController>() : null;
            return player ? player.networkUser : null;
        }

        public static bool HasReviveItemOrEquipment(Inventory inventory) => false;

        public static ItemIndex RollTemporaryItemFromItemIndex(ItemIndex itemIndex) => itemIndex;

        public static void NullifyIfInvalid<T>(ref T objRef) where T : Object
        {
            if (!objRef) objRef = null;
        }

        public static uint PlaySound(string soundString, GameObject gameObject) => 0u;

        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => 0u;
    }
}
