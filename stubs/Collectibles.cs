// Stand-in for the host game's API (blocks, items and stacks): written from the mod's calls and
// comments, not the game itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public EnumTool? Tool;
        public int MaxStackSize = 64;
        public int Durability;
        public EnumItemStorageFlags StorageFlags = EnumItemStorageFlags.General;
        public JsonObject Attributes;

        public abstract EnumItemClass ItemClass { get; }

        /// <summary>Durability left on the stack: its "durability" attribute, or the full durability.</summary>
        public int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", Durability);

        /// <summary>Wears a tool with durability; at zero the stack is gone from the slot.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1, bool destroyOnZeroDurability = true)
        {
            if (Durability <= 0 || itemslot?.Itemstack == null) return;
            int remaining = GetRemainingDurability(itemslot.Itemstack) - amount;
            itemslot.Itemstack.Attributes.SetInt("durability", Math.Max(0, remaining));
            if (remaining <= 0 && destroyOnZeroDurability) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }

        /// <summary>How many of the source stack fit onto the sink stack: same collectible and attributes.</summary>
        public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority)
        {
            // Stacks that carry any attributes never merge here, even when the attributes are
            // equal. The game compares the two stacks with their attributes (ignoring a set of
            // attribute keys) and merges equal ones up to MaxStackSize.
            if (sinkStack.Collectible != sourceStack.Collectible) return 0;
            if (sinkStack.Attributes.Count > 0 || sourceStack.Attributes.Count > 0) return 0;
            return Math.Max(0, Math.Min(MaxStackSize - sinkStack.StackSize, sourceStack.StackSize));
        }

        /// <summary>
        /// Only a durability line is written here. The game's version also lists other properties
        /// of the held item, such as storage, nutrition or temperature.
        /// </summary>
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            if (Durability > 0 && inSlot.Itemstack != null)
                dsc.AppendLine($"Durability: {GetRemainingDurability(inSlot.Itemstack)} / {Durability}");
        }
    }

    public class Item : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public class Block : CollectibleObject
    {
        public Dictionary<string, string> Variant = new();
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
        public string EntityClass;
        /// <summary>Names of the entity behaviors the block's entity gets.</summary>
        public string[] EntityBehaviorNames = Array.Empty<string>();
        public int Replaceable;
        public EnumBlockMaterial BlockMaterial;
        public BlockSounds Sounds;

        public override EnumItemClass ItemClass => EnumItemClass.Block;

        /// <summary>This cell is free (Replaceable above 5000) and the other block is less replaceable.</summary>
        public virtual bool IsReplacableBy(Block block) => Replaceable > 5000 && block.Replaceable < Replaceable;

        /// <summary>
        /// Runs the behaviors in order. A behavior that sets PreventDefault gives the result, and one
        /// that sets PreventSubsequent gives it at once; with none of them the result is false.
        /// </summary>
        private bool RunBehaviors(Func<BlockBehavior, EnumHandling, (bool result, EnumHandling handling)> call, bool fallback)
        {
            bool result = fallback;
            foreach (var behavior in BlockBehaviors)
            {
                var (r, handling) = call(behavior, EnumHandling.PassThrough);
                if (handling != EnumHandling.PassThrough) result = r;
                if (handling == EnumHandling.PreventSubsequent) return r;
            }
            return result;
        }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            RunBehaviors((b, h) => (b.OnBlockInteractStart(world, byPlayer, blockSel, ref h), h), false);

        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            RunBehaviors((b, h) => (b.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel, ref h), h), false);

        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            foreach (var behavior in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                behavior.OnBlockInteractStop(secondsUsed, world, byPlayer, blockSel, ref handling);
                if (handling == EnumHandling.PreventSubsequent) return;
            }
        }

        public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) =>
            RunBehaviors((b, h) => (b.OnBlockInteractCancel(secondsUsed, world, byPlayer, blockSel, cancelReason, ref h), h), true);

        /// <summary>Places into a replaceable cell.</summary>
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            // Only the replaceable check runs before placing. The game's placement also checks
            // land-claim access and collisions with entities in the cell.
            if (!world.BlockAccessor.GetBlock(blockSel.Position).IsReplacableBy(this))
            {
                failureCode = "notreplaceable";
                return false;
            }
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(Id, blockSel.Position, byItemStack);
            return true;
        }

        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            SpawnDropsAndRemoveBlock(world, pos, byPlayer, dropQuantityMultiplier);
        }

        /// <summary>
        /// The entity's break hook, the break sound (server, not creative), the drops at the block
        /// centre, the particles, then air.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SpawnDropsAndRemoveBlock(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (EntityClass != null) world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            if (world.Side == EnumAppSide.Server && Sounds != null &&
                (byPlayer == null || byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative))
                world.PlaySoundAt(Sounds.GetBreakSound(byPlayer), pos, 0, byPlayer);
            foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? Array.Empty<ItemStack>())
                world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            SpawnBlockBrokenParticles(pos, byPlayer);
            world.BlockAccessor.SetBlock(0, pos);
        }

        /// <summary>Particles are drawn by the renderer, which the stand-in does not have.</summary>
        public virtual void SpawnBlockBrokenParticles(BlockPos pos, IPlayer byPlayer) { }

        /// <summary>
        /// Always gives one of this block and ignores dropQuantityMultiplier. The game rolls the
        /// block's drop list and scales the quantities by the multiplier.
        /// </summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) =>
            new[] { new ItemStack(this) };

        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new(this);

        /// <summary>Called when the block leaves its cell; removes its entity.</summary>
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos) => world.BlockAccessor.RemoveBlockEntity(pos);

        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) =>
            Array.Empty<WorldInteraction>();
    }

    public abstract class BlockBehavior
    {
        protected Block block;
        protected BlockBehavior(Block block) { this.block = block; }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) { }
        public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason, ref EnumHandling handling) => true;
    }

    public class ItemStack
    {
        public EnumItemClass Class;
        public int Id;
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible;
            StackSize = stacksize;
            if (collectible == null) return;
            Class = collectible.ItemClass;
            Id = collectible.Id;
        }

        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;

        public ItemStack Clone() => new(Collectible, StackSize) { Class = Class, Id = Id, Attributes = (ITreeAttribute)Attributes.Clone() };

        /// <summary>Looks the collectible up again by class and id.</summary>
        public bool ResolveBlockOrItem(IWorldAccessor world)
        {
            Collectible = Class == EnumItemClass.Block ? world.GetBlock(Id) : world.GetItem(Id);
            return Collectible != null;
        }

        public override string ToString() => $"{StackSize}x {Collectible?.Code}";
    }
}
