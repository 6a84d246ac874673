// Stand-in for the game's RoR2.CharacterMasterNotificationQueue: shows no notifications.
using UnityEngine;

namespace RoR2
{
    public class CharacterMasterNotificationQueue : MonoBehaviour
    {
        public enum TransformationType { Default, ContagiousVoid, CloverVoid, RandomizedItemDrop, LunarSun, RegeneratingScrapRegen, SaleStarRegen }

        public class NotificationInfo
        {
            public object data;
            public string titleText;
            public string descriptionText;
            public Color iconColor = Color.white;
        }

        public static void SendTransformNotification(CharacterMaster characterMaster, ItemIndex oldIndex, ItemIndex newIndex, TransformationType transformationType)
        {
            SendTransformNotificationInternal(characterMaster, PickupCatalog.FindPickupIndex(oldIndex), PickupCatalog.FindPickupIndex(newIndex), transformationType);
        }

        /// <summary>
        /// Empty in this stub, as is SendCustomNotification below, so no notification is ever
        /// shown; in the game both put a notification in front of the master's player.
        /// </summary>
        private static void SendTransformNotificationInternal(CharacterMaster characterMaster, PickupIndex oldIndex, PickupIndex newIndex, TransformationType transformationType)
        {
        }

        public static void SendCustomNotification(CharacterMaster characterMaster, ItemIndex itemIndex, NotificationInfo info)
        {
        }
    }
}
