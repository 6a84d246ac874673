// Stand-in for the game's RoR2.Inventory: item counts and equipment held for real, no game rules.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Inventory : NetworkBehaviour
    {
        public struct ItemTransformation
        {
            public struct TryTransformResult
            {
                public ItemIndex originalItemIndex;
                public ItemIndex newItemIndex;
                public int totalTransformed;
            }

            public struct CanTakeResult
            {
                public int permanentCount;
                public int totalToTake;
            }

            public ItemIndex originalItemIndex;
            public ItemIndex newItemIndex;
            public int minToTransform;
            public int maxToTransform;
            public ItemTransformationTypeIndex transformationType;

            public bool CanTake(Inventory inventory, out CanTakeResult result)
            {
                int have = inventory.GetItemCountPermanent(originalItemIndex);
                int take = Math.Min(have, maxToTransform <= 0 ? int.MaxValue : maxToTransform);
                result = new CanTakeResult { permanentCount = have, totalToTake = take };
                return take > 0 && take >= minToTransform;
            }

            public bool TryTransform(Inventory inventory, out TryTransformResult result)
            {
                result = new TryTransformResult { originalItemIndex = originalItemIndex, newItemIndex = newItemIndex };
                if (!CanTake(inventory, out CanTakeResult take)) return false;
                inventory.RemoveItemPermanent(originalItemIndex, take.totalToTake);
                if (newItemIndex != ItemIndex.None) inventory.GiveItemPermanent(newItemIndex, take.totalToTake);
                result.totalTransformed = take.totalToTake;
                return true;
            }
        }

        public struct TryTransformRandomItemArgs
        {
            public struct FilterArgs
            {
                public ItemIndex itemIndex;
                public int count;
            }

            public delegate ItemIndex FilterDelegate(FilterArgs args);

            public FilterDelegate filter;
            public Xoroshiro128Plus rng;
            public ItemTransformationTypeIndex transformationType;
        }

        private class TempItemsStorage
        {
            public readonly Dictionary<ItemIndex, float> counts = new Dictionary<ItemIndex, float>();
            public float decayDuration = 80f;

            public void SetDecayDurationServer(float newDecayDuration) => decayDuration = newDecayDuration;
        }

        public static Func<ItemIndex, bool> defaultItemCopyFilterDelegate = index => true;

        public event Action onInventoryChanged;

        private readonly Dictionary<ItemIndex, int> permanentItems = new Dictionary<ItemIndex, int>();
        private readonly TempItemsStorage tempItems = new TempItemsStorage();
        private readonly List<EquipmentState[]> equipmentSets = new List<EquipmentState[]>();
        private float itemDecayDuration = 80f;
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public uint infusionBonus;
        public EquipmentLocation activeEquipmentLocation;
        public uint equipmentSlotCount = 1;
        public uint accessibleEquipmentSetCount = 1;
        public bool inventoryDisabled => disablers > 0;
        private int disablers;
        private bool equipmentDisabled;

        public uint equipmentSetCount => (uint)equipmentSets.Count;
        public byte activeEquipmentSlot => (byte)activeEquipmentLocation.slot;
        public EquipmentIndex currentEquipmentIndex => GetEquipment(in activeEquipmentLocation).equipmentIndex;

        private void Changed()
        {
            onInventoryChanged?.Invoke();
        }

        public int GetItemCountPermanent(ItemIndex itemIndex) => permanentItems.TryGetValue(itemIndex, out int count) ? count : 0;
        public int GetItemCountPermanent(ItemDef itemDef) => itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0;
        public int GetItemCountTemp(ItemIndex itemIndex) => tempItems.counts.TryGetValue(itemIndex, out float count) ? Mathf.CeilToInt(count) : 0;
        public int GetItemCountTemp(ItemDef itemDef) => itemDef ? GetItemCountTemp(itemDef.itemIndex) : 0;
        public int GetItemCountTotal(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex) + GetItemCountTemp(itemIndex);
        public int GetItemCountEffective(ItemIndex itemIndex) => IsItemDisabled(itemIndex) ? 0 : GetItemCountTotal(itemIndex);
        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;
        public int GetItemCount(ItemIndex itemIndex) => GetItemCountEffective(itemIndex);
        public bool IsItemDisabled(ItemIndex itemIndex) => inventoryDisabled;

        public void GiveItemPermanent(ItemIndex itemIndex, int countToAdd = 1)
        {
            if (itemIndex == ItemIndex.None || countToAdd == 0) return;
            int count = Math.Max(0, GetItemCountPermanent(itemIndex) + countToAdd);
            permanentItems[itemIndex] = count;
            if (count > 0 && !itemAcquisitionOrder.Contains(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            if (count == 0 && GetItemCountTemp(itemIndex) == 0) itemAcquisitionOrder.Remove(itemIndex);
            Changed();
        }

        public void GiveItemPermanent(ItemDef itemDef, int countToAdd = 1)
        {
            if (itemDef) GiveItemPermanent(itemDef.itemIndex, countToAdd);
        }

        public void GiveItemRented(ItemIndex itemIndex, int countToAdd = 1)
        {
            GiveItemPermanent(itemIndex, countToAdd);
        }

        public void GiveItemTemp(ItemIndex itemIndex, float countToAdd = 1f)
        {
            if (itemIndex == ItemIndex.None) return;
            tempItems.counts.TryGetValue(itemIndex, out float count);
            tempItems.counts[itemIndex] = Mathf.Max(0f, count + countToAdd);
            if (!itemAcquisitionOrder.Contains(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            Changed();
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            GiveItemPermanent(itemIndex, -count);
        }

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1)
        {
            if (itemDef) RemoveItemPermanent(itemDef.itemIndex, count);
        }

        public void ResetItemPermanent(ItemIndex itemIndex)
        {
            GiveItemPermanent(itemIndex, -GetItemCountPermanent(itemIndex));
        }

        public void ResetItemPermanent(ItemDef itemDef)
        {
            if (itemDef) ResetItemPermanent(itemDef.itemIndex);
        }

        public void SetItemDecayDurationServer(float duration)
        {
            itemDecayDuration = duration;
            tempItems.SetDecayDurationServer(duration);
        }

        public bool HasAtLeastXTotalRemovablePermanentItemsOfTier(ItemTier itemTier, int x)
        {
            int total = 0;
            foreach (KeyValuePair<ItemIndex, int> pair in permanentItems)
            {
                ItemDef def = ItemCatalog.GetItemDef(pair.Key);
                if (def && def.tier == itemTier && def.canRemove) total += pair.Value;
            }
            return total >= x;
        }

        public ItemIndex TryTransformRandomItem(in TryTransformRandomItemArgs args) => ItemIndex.None;

        private void ShrineRestackInventory(Xoroshiro128Plus rng)
        {
        }

        public void CopyItemsFrom(Inventory other)
        {
            CopyItemsFrom(other, defaultItemCopyFilterDelegate);
        }

        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
        {
            permanentItems.Clear();
            itemAcquisitionOrder.Clear();
            foreach (ItemIndex itemIndex in other.itemAcquisitionOrder)
            {
                if (!filter(itemIndex)) continue;
                permanentItems[itemIndex] = other.GetItemCountPermanent(itemIndex);
                itemAcquisitionOrder.Add(itemIndex);
            }
            Changed();
        }

        public void AddInfusionBonus(uint value)
        {
            infusionBonus += value;
            Changed();
        }

        public void AddInventoryDisabler()
        {
            disablers++;
            Changed();
        }

        public void RemoveInventoryDisabler()
        {
            disablers = Math.Max(0, disablers - 1);
            Changed();
        }

        public EquipmentState GetEquipment(in EquipmentLocation location) => location.set < equipmentSets.Count && location.slot < equipmentSets[(int)location.set].Length ? equipmentSets[(int)location.set][location.slot] : EquipmentState.empty;
        public EquipmentState GetEquipment(uint slot, uint set) => GetEquipment(new EquipmentLocation { slot = slot, set = set });
        public EquipmentState GetEquipment(uint slot) => GetEquipment(slot, activeEquipmentLocation.set);
        public EquipmentIndex GetEquipmentIndex() => currentEquipmentIndex;
        public bool HasEquipment(EquipmentIndex equipmentIndex)
        {
            foreach (EquipmentState[] set in equipmentSets)
                foreach (EquipmentState state in set)
                    if (state.equipmentIndex == equipmentIndex) return true;
            return false;
        }

        public void SetEquipment(in EquipmentState equipmentState, in EquipmentLocation location)
        {
            while (equipmentSets.Count <= location.set) equipmentSets.Add(new EquipmentState[0]);
            EquipmentState[] set = equipmentSets[(int)location.set];
            if (set.Length <= location.slot)
            {
                int old = set.Length;
                Array.Resize(ref set, (int)location.slot + 1);
                for (int i = old; i < set.Length; i++) set[i] = EquipmentState.empty;
                equipmentSets[(int)location.set] = set;
            }
            set[location.slot] = equipmentState;
            Changed();
        }

        public void SetEquipment(EquipmentState equipmentState, uint slot)
        {
            SetEquipment(in equipmentState, new EquipmentLocation { slot = slot, set = activeEquipmentLocation.set });
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, in EquipmentLocation location)
        {
            EquipmentState old = GetEquipment(in location);
            SetEquipment(new EquipmentState(newEquipmentIndex, old.chargeFinishTime, old.charges, old.isDisabled), in location);
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            SetEquipmentIndex(newEquipmentIndex, in activeEquipmentLocation);
        }

        public bool TrySetActiveEquipmentLocation(in EquipmentLocation location)
        {
            if (location.slot >= equipmentSlotCount || location.set >= accessibleEquipmentSetCount) return false;
            activeEquipmentLocation = location;
            Changed();
            return true;
        }

        public void SetEquipmentDisabled(bool disabled)
        {
            equipmentDisabled = disabled;
        }

        public bool GetEquipmentDisabled() => equipmentDisabled;

        public void DeductEquipmentCharges(in EquipmentLocation location, int deduction)
        {
            EquipmentState state = GetEquipment(in location);
            SetEquipment(new EquipmentState(state.equipmentIndex, state.chargeFinishTime, (byte)Math.Max(0, state.charges - deduction), state.isDisabled), in location);
        }

        public void DeductEquipmentCharges(byte slot, int deduction)
        {
            DeductEquipmentCharges(new EquipmentLocation { slot = slot, set = activeEquipmentLocation.set }, deduction);
        }

        /// <summary>
        /// Always 1 in this stub, unlike the game, where certain items raise how many charges an
        /// equipment slot holds.
        /// </summary>
        public int GetEquipmentSlotMaxCharges() => 1;

        /// <summary>
        /// Always 1 in this stub, unlike the game, where certain items shorten equipment cooldowns.
        /// </summary>
        public float CalculateEquipmentCooldownScale() => 1f;

        public void RestockActiveEquipmentCharges(int amount)
        {
        }

        private void UpdateEquipment()
        {
        }
    }
}
