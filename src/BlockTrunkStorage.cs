/*
 * Keeps up to MaxSlots tree trunk stacks in a BETrunkStorage block entity and moves them in and
 * out through right-clicks. A held loggingmod treetrunk block is cloned into storage and the hand
 * slot is emptied. An empty hand pops one stored trunk back to the player, or, when storage is
 * empty, pulls the first trunk that BlockWorkstation.FindTrunkSlot finds in the hotbar or
 * backpack. State changes only on the server; the client only plays the hand animation. Contents
 * go into the picked item through ToItemStack and are restored from it by DoPlaceBlock, while
 * breaking the block spawns each stored trunk separately from the material drops.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace LoggingMod;

public class BlockTrunkStorage : Block
{
    /// <summary>
    /// Both loading paths check this limit, so a push is refused once TrunkCount reaches 4.
    /// </summary>
    public const int MaxSlots = 4;

    /// <summary>
    /// Accepts every trunk here; subclasses can override it to filter, and both loading paths
    /// consult it.
    /// </summary>
    protected virtual bool CanStoreTrunk(ItemStack trunk) => true;

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        // The block is placed first so the block entity exists before its contents are restored.
        if (!base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack)) return false;

        // Contents are restored only when the placing stack carries attributes, such as one
        // produced by OnPickBlock.
        if (byItemStack?.Attributes != null &&
            world.BlockAccessor.GetBlockEntity(blockSel.Position) is BETrunkStorage be)
        {
            be.FromItemStack(byItemStack);
            be.MarkDirty(true);
        }
        return true;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BETrunkStorage be)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        var heldSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        var held     = heldSlot?.Itemstack;

        if (held == null)
        {
            if (world.Side == EnumAppSide.Server)
            {
                // With an empty hand, retrieving takes priority, and loading from inventory
                // happens only when nothing is stored.
                if (be.TrunkCount > 0)
                {
                    var popped = be.PopTrunk();
                    be.MarkDirty(true);
                    // If the inventory cannot take the trunk, it drops one block above the block's
                    // centre.
                    if (!byPlayer.InventoryManager.TryGiveItemstack(popped, false))
                        world.SpawnItemEntity(popped, blockSel.Position.ToVec3d().Add(0.5, 1.0, 0.5));
                    world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
                }
                else
                {
                    // Passing false lets trunks that still have branches be stored, unlike the
                    // workstation's auto-load.
                    var trunkSlot = BlockWorkstation.FindTrunkSlot(byPlayer, false);
                    if (trunkSlot?.Itemstack != null && CanStoreTrunk(trunkSlot.Itemstack) && be.TrunkCount < BlockTrunkStorage.MaxSlots)
                    {
                        // The stack is cloned before TakeOutWhole empties the slot, so storage
                        // keeps its own copy.
                        be.PushTrunk(trunkSlot.Itemstack.Clone());
                        be.MarkDirty(true);
                        trunkSlot.TakeOutWhole();
                        trunkSlot.MarkDirty();
                        world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
                    }
                }
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            // Reports the interaction as handled on both sides, even when nothing was stored or
            // retrieved.
            return true;
        }

        // Same domain and path-prefix test as BlockWorkstation.IsTrunkItem, but with no branch
        // condition.
        if (held.Block?.Code?.Domain == "loggingmod" && held.Block.Code.Path.StartsWith("treetrunk"))
        {
            if (world.Side == EnumAppSide.Server)
            {
                // When storage is full or the trunk is rejected, the server leaves the held stack
                // untouched.
                if (be.TrunkCount >= BlockTrunkStorage.MaxSlots) return false;
                if (!CanStoreTrunk(held)) return false;
                be.PushTrunk(held.Clone());
                be.MarkDirty(true);
                heldSlot.TakeOutWhole();
                heldSlot.MarkDirty();
                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }

        // Any other held item is not handled by this block.
        return false;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        if (world.Side == EnumAppSide.Server &&
            world.BlockAccessor.GetBlockEntity(pos) is BETrunkStorage be)
        {
            // Runs only on the server so the items spawn once, before base.OnBlockBroken runs
            // while the block entity is still readable.
            foreach (var trunk in be.GetStoredTrunks())
                world.SpawnItemEntity(trunk, pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Stored trunks are not part of these drops; OnBlockBroken spawns them separately.
        return CraftingReturnMaterials.GetReturnDrops(world, pos, this);
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BETrunkStorage be)
        {
            // The picked stack carries the stored trunks, which DoPlaceBlock reads back through
            // FromItemStack.
            var pick = new ItemStack(this);
            be.ToItemStack(pick);
            return pick;
        }
        return base.OnPickBlock(world, pos);
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        // The help array is built once per API under a fixed key, and the base help is appended on
        // every call.
        return ObjectCacheUtil.GetOrCreate(world.Api, "loggingmod-wi-trunkstorage", () =>
        {
            return new[]
            {
                new WorldInteraction
                {
                    // This stack only supplies the icon shown next to the store action.
                    ActionLangCode = "loggingmod:wi-trunkstorage-store",
                    MouseButton    = EnumMouseButton.Right,
                    Itemstacks     = new[] { new ItemStack(world.GetBlock(new AssetLocation("loggingmod:treetrunk-oak-xs-no-north")), 1) }
                },
                new WorldInteraction
                {
                    ActionLangCode  = "loggingmod:wi-trunkstorage-retrieve",
                    MouseButton     = EnumMouseButton.Right,
                    RequireFreeHand = true
                }
            };
        }).Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
    }
}
