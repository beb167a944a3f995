// Stand-in for the host game's players: a hotbar, an off hand and a backpack, plus what the game
// would show them (errors, first-person animations). Not the game itself.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace HostStandIn
{
    public abstract class HostPlayer : IPlayer, IPlayerInventoryManager, IWorldPlayerData, IAnimationManager
    {
        public const int BagSlots = 4;

        public EntityPlayer Entity { get; }
        public InventoryGeneric Hotbar { get; }
        /// <summary>The first four slots take only backpack-flagged items, the rest general ones.</summary>
        public InventoryGeneric Backpack { get; }
        public InventoryGeneric OffHand { get; }
        public int ActiveSlotIndex { get; set; }
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public HashSet<string> RunningAnimations { get; } = new();

        protected HostPlayer(GameHost host)
        {
            Hotbar = new InventoryGeneric(10, GlobalConstants.hotBarInvClassName + "-player", host);
            Backpack = new InventoryGeneric(BagSlots + 16, GlobalConstants.backpackInvClassName + "-player", host,
                (id, inv) => new ItemSlot(inv) { StorageType = id < BagSlots ? EnumItemStorageFlags.Backpack : EnumItemStorageFlags.General });
            OffHand = new InventoryGeneric(1, "offhand-player", host);
            Entity = new EntityPlayer { Player = this, World = host.World, AnimManager = this, LeftHandItemSlot = OffHand[0] };
        }

        public IPlayerInventoryManager InventoryManager => this;
        public IWorldPlayerData WorldData => this;
        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlotIndex];

        public IInventory GetOwnInventory(string inventoryClassName) =>
            new IInventory[] { Hotbar, Backpack, OffHand }.FirstOrDefault(inv => inv.ClassName == inventoryClassName);

        /// <summary>
        /// Fills the slots that can take the stack, hotbar first: onto equal stacks, then into empty
        /// slots. True when all of it was given; what is left stays in the stack.
        /// </summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            var source = new ItemSlot(null) { Itemstack = itemstack };
            var slots = Hotbar.Concat(Backpack).ToList();
            foreach (var slot in slots.Where(s => !s.Empty).Concat(slots.Where(s => s.Empty)))
            {
                if (itemstack.StackSize <= 0) break;
                if (!slot.CanTakeFrom(source)) continue;
                int move = System.Math.Min(itemstack.StackSize, slot.GetRemainingSlotSpace(itemstack));
                if (slot.Empty)
                {
                    slot.Itemstack = itemstack.Clone();
                    slot.Itemstack.StackSize = move;
                }
                else slot.Itemstack.StackSize += move;
                itemstack.StackSize -= move;
            }
            return itemstack.StackSize <= 0;
        }

        public bool StartAnimation(string animCode) => RunningAnimations.Add(animCode);
        public void StopAnimation(string animCode) => RunningAnimations.Remove(animCode);

        /// <summary>Every stack the player holds: hotbar, backpack and off hand.</summary>
        public IEnumerable<ItemStack> AllStacks => Hotbar.Concat(Backpack).Concat(OffHand).Where(s => !s.Empty).Select(s => s.Itemstack);
    }

    public class ServerPlayer : HostPlayer, IServerPlayer
    {
        private readonly GameHost _host;
        public ServerPlayer(GameHost host) : base(host) { _host = host; }

        public void SendIngameError(string errorCode, string text = null, params object[] langparams) =>
            _host.IngameErrors.Add((errorCode, text));
    }

    public class ClientPlayer : HostPlayer, IClientPlayer
    {
        public ClientPlayer(GameHost host) : base(host) { }
        public List<EnumHandInteract> FpAnimations { get; } = new();
        public void TriggerFpAnimation(EnumHandInteract anim) => FpAnimations.Add(anim);
    }

}
