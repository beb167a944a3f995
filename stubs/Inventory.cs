// Stand-in for the host game's API (inventories and slots): written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IInventory : IEnumerable<ItemSlot>
    {
        string ClassName { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; }
        bool Empty { get; }
        bool CanContain(ItemSlot sinkSlot, ItemSlot sourceSlot);
    }

    public abstract class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public string InventoryID { get; }
        /// <summary>The part of the id before the first dash.</summary>
        public string ClassName => InventoryID.Split('-')[0];

        protected InventoryBase(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
        }

        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; }
        public virtual bool Empty => this.All(slot => slot.Empty);
        public virtual bool CanContain(ItemSlot sinkSlot, ItemSlot sourceSlot) => true;

        /// <summary>Writes the slot count and a copy of each stack under "slots", keyed by slot index.</summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("qslots", Count);
            var slots = new TreeAttribute();
            for (int i = 0; i < Count; i++)
                if (this[i].Itemstack != null) slots[i.ToString()] = new ItemstackAttribute(this[i].Itemstack.Clone());
            tree["slots"] = slots;
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree)
        {
            var slots = tree["slots"] as ITreeAttribute;
            for (int i = 0; i < Count; i++)
                this[i].Itemstack = (slots?[i.ToString()] as ItemstackAttribute)?.value?.Clone();
        }

        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public delegate ItemSlot NewSlotDelegate(int slotId, InventoryGeneric self);

    public class InventoryGeneric : InventoryBase
    {
        private readonly ItemSlot[] _slots;

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(invId, api)
        {
            _slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) _slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlot(this);
        }

        public override int Count => _slots.Length;
        public override ItemSlot this[int slotId] => _slots[slotId];
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public InventoryBase Inventory;
        public virtual int MaxSlotStackSize { get; set; } = 999999;
        /// <summary>Which storage flags this slot takes.</summary>
        public EnumItemStorageFlags StorageType = EnumItemStorageFlags.General;

        public ItemSlot(InventoryBase inventory) { Inventory = inventory; }

        public bool Empty => Itemstack == null;
        public int StackSize => Itemstack?.StackSize ?? 0;

        /// <summary>The item's storage flags must meet the slot's storage type, then the inventory decides.</summary>
        public virtual bool CanHold(ItemSlot itemstackFromSourceSlot)
        {
            var collectible = itemstackFromSourceSlot?.Itemstack?.Collectible;
            if (collectible == null || (collectible.StorageFlags & StorageType) == 0) return false;
            return Inventory?.CanContain(this, itemstackFromSourceSlot) ?? true;
        }

        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            if (!CanHold(sourceSlot)) return false;
            var stack = sourceSlot.Itemstack;
            return (Itemstack == null || Itemstack.Collectible.GetMergableQuantity(Itemstack, stack, priority) > 0)
                   && GetRemainingSlotSpace(stack) > 0;
        }

        public virtual int GetRemainingSlotSpace(ItemStack forItemstack) =>
            Math.Max(0, Math.Min(MaxSlotStackSize, forItemstack.Collectible.MaxStackSize) - StackSize);

        public ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null) return null;
            if (quantity >= Itemstack.StackSize) return TakeOutWhole();
            var taken = Itemstack.Clone();
            taken.StackSize = quantity;
            Itemstack.StackSize -= quantity;
            return taken;
        }

        public ItemStack TakeOutWhole()
        {
            var stack = Itemstack;
            Itemstack = null;
            return stack;
        }

        /// <summary>Would tell the inventory's watchers; the stand-in has none.</summary>
        public virtual void MarkDirty() { }
    }

    /// <summary>A slot that takes any item.</summary>
    public class ItemSlotUniversal : ItemSlot
    {
        public ItemSlotUniversal(InventoryBase inventory) : base(inventory)
        {
            StorageType = (EnumItemStorageFlags)int.MaxValue;
        }
    }
}
