/*
 * Helpers for stage interactables. They build config-bound spawn settings for a location, shuffle
 * lists with a run RNG, look up items, set game members by reflection, rescale gold costs and drop
 * item pickups. Each method stands alone, and none keeps state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using Config;
using UnityEngine;

namespace Tweaks.Stages
{
    internal static class Stage3SpawnHelper
    {
        /// <summary>
        /// Binds nine entries under the given section, using the given position as defaults and
        /// facing +Z by default. The keys are fixed names, so each location needs its own section.
        /// </summary>
        internal static StageFeatureSpawnHelper.Settings Location(string section, string scene, string name, Vector3 position)
        {
            return new StageFeatureSpawnHelper.Settings
            {
                SceneName = scene,
                Name = name,
                X = ConfigManager.Bind(section, "Position X", position.x, "Spawn position on the X axis."),
                Y = ConfigManager.Bind(section, "Position Y", position.y, "Spawn height."),
                Z = ConfigManager.Bind(section, "Position Z", position.z, "Spawn position on the Z axis."),
                ForwardX = ConfigManager.Bind(section, "Forward X", 0f, "Facing direction on the X axis."),
                ForwardZ = ConfigManager.Bind(section, "Forward Z", 1f, "Facing direction on the Z axis."),
                SnapToGround = ConfigManager.BindBool(section, "Snap To Ground", true, "Place the interactable on the ground."),
                AlignToGround = ConfigManager.BindBool(section, "Align To Ground", true, "Match the slope of the ground."),
                HeightOffset = ConfigManager.Bind(section, "Height Offset", 0f, "Height above the ground."),
                GroundSearchDistance = ConfigManager.Bind(section, "Ground Search Distance", 12f,
                    new ConfigDescription("Distance above and below the spawn height to search for ground.",
                    new AcceptableValueRange<float>(0.1f, 100f)))
            };
        }

        /// <summary>
        /// An in-place Fisher–Yates shuffle over every index. n is drawn from 0 to i, so an element
        /// may stay where it is; lists of zero or one element are unchanged.
        /// </summary>
        internal static void Shuffle<T>(List<T> list, Xoroshiro128Plus rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int n = rng.RangeInt(0, i + 1);
                T temporary = list[i];
                list[i] = list[n];
                list[n] = temporary;
            }
        }

        internal static ItemDef Item(string internalName)
        {
            ItemIndex item = ItemCatalog.FindItemIndex(internalName);
            // Returns null for unknown names instead of throwing.
            return item == ItemIndex.None ? null : ItemCatalog.GetItemDef(item);
        }

        /// <summary>
        /// Prefers a writable property. A read-only or missing property falls back to a field of
        /// the same name, and if neither exists it throws.
        /// </summary>
        internal static void SetMember(object target, string name, object value)
        {
            PropertyInfo property = RaldaLio.ReflectionTools.Property(target.GetType(), name);
            if (property != null && property.CanWrite) { property.SetValue(target, value, null); return; }
            FieldInfo field = RaldaLio.ReflectionTools.Field(target.GetType(), name);
            if (field == null) throw new InvalidOperationException("Missing game field: " + name);
            field.SetValue(target, value);
        }

        internal static void ScaleCost(GameObject instance, float multiplier = 1f)
        {
            PurchaseInteraction purchase = instance.GetComponent<PurchaseInteraction>();
            if (purchase && purchase.costType == CostTypeIndex.Money)
            {
                // Only money costs change. For example, a cost of 25 with multiplier 1.5 becomes
                // 38, and the networked cost is then set to the difficulty-scaled value of 38.
                // Negative results are clamped to 0.
                purchase.cost = Mathf.Max(0, Mathf.RoundToInt(purchase.cost * multiplier));
                purchase.Networkcost = Run.instance.GetDifficultyScaledCost(purchase.cost);
            }
        }

        internal static void Drop(ItemDef item, Vector3 position, int number = 0)
        {
            // Null items, and items SpawnRequirements rejects, are skipped without a message.
            if (!item || !SpawnRequirements.ItemAllowed(item)) return;
            // Each drop number turns the launch direction 137.5 degrees about the vertical, with a
            // sideways speed of 3 and an upward speed of 8, so successive numbers fan out. Number
            // 0 launches along +X.
            Vector3 velocity = Quaternion.AngleAxis(number * 137.5f, Vector3.up) * new Vector3(3f, 8f, 0f);
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item.itemIndex)),
                position = position, rotation = Quaternion.identity
            }, position, velocity);
        }
    }
}
