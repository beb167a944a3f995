using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    public class TreeTrunkInventory : InventoryGeneric
    {
        private const string InvId = "LM_TreeTrunk-trunk";

        public TreeTrunkInventory(ICoreAPI api, BlockPos pos)
        : base(1, InvId, api, OnNewSlot)
        {
            Pos = pos;
        }

        /// <summary>
        /// Lifting the stack size cap lets the whole pile of logs sit in one stack, however large.
        /// </summary>
        private static ItemSlot OnNewSlot(int slotId, InventoryGeneric self) => new ItemSlotUniversal(self) { MaxSlotStackSize = int.MaxValue };


        /// <summary>
        /// Emptiness depends only on the single slot.
        /// </summary>
        public override bool Empty => this[0].Empty;

        // Wood type of the stored log: log-placed-{wood}-{orientation} or
        // log-{...}-{orientation}; anything else yields null.
        public string? WoodType
        {
            get
            {
                if (Empty) return null;
                var code = this[0].Itemstack?.Block?.Code?.Path ?? "";
                if (code.StartsWith("log-placed-"))
                {
                    // For example, log-placed-oak-ud gives tail oak-ud, and the wood type is oak.
                    var tail = code["log-placed-".Length..];
                    var split = tail.Split('-');
                    if (split.Length < 2) return null;
                    return string.Join("-", split, 0, split.Length - 1);
                }
                if (code.StartsWith("log-"))
                {
                    var split = code.Split('-');
                    if (split.Length < 3) return null;
                    // The middle segments are joined; for example, log-grown-pine-ud gives
                    // "grown-pine".
                    return string.Join("-", split, 1, split.Length - 2);
                }
                return null;
            }
        }

        /// <summary>
        /// Reads 0 both when empty and when the stack is null.
        /// </summary>
        public int LogCount => Empty ? 0 : this[0].Itemstack?.StackSize ?? 0;

        /// <summary>
        /// Tracks whether this inventory was loaded from actual stacked logs.
        /// </summary>
        public bool LoadedFromLogs { get; set; }

        /// <summary>
        /// Tracks whether this tree trunk was loaded from firewood rather than logs.
        /// </summary>
        public bool LoadedFromFirewood { get; set; }

        /// <summary>
        /// Sets this slot's contents as firewood with the given stack size.
        /// Returns true if the firewood item was resolved and the slot was updated;
        /// false if the item lookup failed.
        /// </summary>
        public bool TrySetFirewood(ICoreAPI api, int count)
        {
            // Always looks in the game domain, whatever domain the stored logs come from.
            var firewoodItem = api.World.GetItem(new AssetLocation("game:firewood"));
            if (firewoodItem == null) return false;
            this[0].Itemstack = new ItemStack(firewoodItem, count);
            this[0].MarkDirty();
            return true;
        }

        /// <summary>
        /// Sets this slot's contents as the upright log of the given wood type
        /// (placed- form first, then grown-, then the bare wood type) with the
        /// given stack size. Returns true if the block was resolved and the slot
        /// was updated; false otherwise.
        /// </summary>
        public bool TrySetLogs(string woodType, int count)
        {
            // Returns false when TreeManager has not finished AssetsFinalize, because Instance is
            // still null then.
            var code = TreeManager.Instance?.GetUprightLogCode("placed-" + woodType)
                    ?? TreeManager.Instance?.GetUprightLogCode("grown-" + woodType)
                    ?? TreeManager.Instance?.GetUprightLogCode(woodType);
            var logBlock = code != null ? Api.World.GetBlock(code) : null;
            if (logBlock == null) return false;
            this[0].Itemstack = new ItemStack(logBlock, count);
            this[0].MarkDirty();
            return true;
        }

        /// <summary>
        /// Adds logs to the stored stack. Does nothing if the slot is currently empty.
        /// </summary>
        public void AddLogs(int count)
        {
            if (Empty) return;
            if (this[0].Itemstack == null) return;
            // There is no cap; MaxSlotStackSize is int.MaxValue, and count is not checked, so a
            // negative count lowers the stack.
            this[0].Itemstack.StackSize += count;
            this[0].MarkDirty();
        }

        /// <summary>
        /// Extracts all logs from this slot, leaving it empty.
        /// </summary>
        public ItemStack? TakeAll()
        {
            if (Empty) return null;

            // Partial log recovery: the returned stack is scaled by the configured
            // recovery rate, with a floor of 1 log.
            float rate = LoggingConfig.Current.LogRecoveryRate;
            // Math.Round uses banker's rounding; for example, 5 logs at 0.5 give 2.5, which rounds
            // to 2, and 1 log at 0.1 still gives 1.
            int recovered = (int)Math.Max(1, Math.Round(LogCount * rate));

            if (this[0].Itemstack == null) return null;
            ItemStack stack = this[0].Itemstack.Clone();
            stack.StackSize = recovered;
            this[0].Itemstack = null;
            this[0].MarkDirty();

            return stack;
        }

        /// <summary>
        /// Removes one log from the stored stack, emptying the slot when the last
        /// log is removed. Does nothing if the slot is currently empty.
        /// </summary>
        public void DecrementOne()
        {
            if (Empty) return;
            if (this[0].Itemstack == null) return;
            if (this[0].Itemstack.StackSize <= 1)
            {
                // The stack is nulled rather than left at zero, so Empty becomes true.
                this[0].Itemstack = null;
            }
            else
            {
                this[0].Itemstack.StackSize--;
            }
            this[0].MarkDirty();
        }

        /// <summary>
        /// Clears this slot's contents (without removing the block).
        /// </summary>
        public void Clear()
        {
            this[0].Itemstack = null;
            this[0].MarkDirty();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // The two load-source flags are stored beside the base inventory data and read back
            // under the same keys.
            tree.SetBool("loadedFromLogs", LoadedFromLogs);
            tree.SetBool("loadedFromFirewood", LoadedFromFirewood);
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            base.FromTreeAttributes(tree);
            // A missing key reads as false, so older saves load with both flags off.
            LoadedFromLogs = tree.GetBool("loadedFromLogs");
            LoadedFromFirewood = tree.GetBool("loadedFromFirewood");
        }
    }
}
