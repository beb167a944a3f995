/*
 * Holds a tree trunk in a BEResinRack block entity and lets players scrape resin from it with a
 * knife. An empty-hand right-click takes back the stored trunk, or stores one found by
 * BlockWorkstation.FindTrunkSlot. Clicking with a loggingmod trunk block stores it directly.
 * Holding a knife runs a timed hold through HarvestHoldInteraction, whose start, step, cancel and
 * completion calls are spread across the four interaction overrides, while HeldAnimationController
 * plays the scrape animation on the server. Block entity state moves into and out of item stacks
 * on placement and pick-block, and breaking the rack ejects a stored trunk.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace LoggingMod;

public class BlockResinRack : Block
{
    /// <summary>
    /// The hold can start only when the block entity reports IsReadyToScrape. The instance is a
    /// field of the block type, so every placed rack and every player shares it.
    /// </summary>
    private readonly HarvestHoldInteraction _harvest = new(
        (world, _, sel) => world.BlockAccessor.GetBlockEntity(sel.Position) is BEResinRack { IsReadyToScrape: true },
        holdDuration: ResinRackConstants.ScrapeHoldDuration);
    private readonly HeldAnimationController _anim = new();
    /// <summary>
    /// This returns null here. Derived block classes can override it to name the animation that
    /// _anim.Start plays while scraping.
    /// </summary>
    protected virtual string? ScrapeAnimCode => null;

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack? byItemStack)
    {
        // Base placement runs first so the block entity exists before its state is loaded from the
        // stack.
        if (!base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack)) return false;
        if (byItemStack?.Attributes != null &&
            world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEResinRack be)
        {
            // The entity gets its position before it loads the stack's attributes, and MarkDirty
            // then gets the restored state saved and sent to clients.
            be.Pos = blockSel.Position.Copy();
            be.FromItemStack(byItemStack);
            be.MarkDirty();
        }
        return true;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Positions without a BEResinRack fall back to default block behaviour.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEResinRack be)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        var heldSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        var held = heldSlot?.Itemstack;

        // A knife is checked before the other branches, so a knife always means scraping. OnStart
        // runs on both sides, but the animation is started only by the server.
        if (held?.Collectible?.Tool == EnumTool.Knife)
        {
            bool started = _harvest.OnStart(world, byPlayer, blockSel);
            if (started && world.Side == EnumAppSide.Server) _anim.Start(byPlayer, ScrapeAnimCode);
            return started;
        }

        if (held == null)
        {
            // Retrieval takes priority over storing, so with an empty hand one click returns a
            // stored trunk and the next click stores a trunk from the inventory.
            if (world.Side == EnumAppSide.Server)
            {
                var returned = be.TryRetrieveTrunk();
                if (returned != null)
                {
                    // If the inventory cannot take the trunk, it is dropped just above the block's
                    // centre.
                    if (!byPlayer.InventoryManager.TryGiveItemstack(returned, false))
                        world.SpawnItemEntity(returned, blockSel.Position.ToVec3d().Add(0.5, 1.0, 0.5));
                    world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0.0, byPlayer, true, 16, 0.75f);
                }
                else
                {
                    var slot = BlockWorkstation.FindTrunkSlot(byPlayer,
                        LoggingConfig.Current.RequireBranchRemovalForProcessing);
                    // The slot is emptied only when TryStoreTrunk accepts the stack, and then the
                    // whole stack is removed.
                    if (slot?.Itemstack != null && be.TryStoreTrunk(slot.Itemstack, byPlayer))
                    {
                        slot.TakeOutWhole();
                        slot.MarkDirty();
                        world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0.0, byPlayer, true, 16, 0.75f);
                    }
                }
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            // The client always returns true here, and so does the server, even when nothing was
            // stored or retrieved.
            return true;
        }

        if (held.Block?.Code?.Domain == "loggingmod" && held.Block.Code.Path.StartsWith("treetrunk"))
        {
            if (world.Side == EnumAppSide.Server)
            {
                // Only the server can reject the trunk. The client still returns true and plays
                // the animation.
                if (!be.TryStoreTrunk(held, byPlayer)) return false;
                heldSlot!.TakeOutWhole();
                heldSlot.MarkDirty();
                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0.0, byPlayer, true, 16, 0.75f);
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }

        return false;
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEResinRack)
            return false;

        var held = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
        // Switching away from the knife during the hold stops the animation, cancels the harvest
        // and ends the interaction by returning false.
        if (held?.Collectible?.Tool != EnumTool.Knife)
        {
            if (world.Side == EnumAppSide.Server) _anim.Stop(byPlayer);
            _harvest.OnCancel(world);
            return false;
        }
        return _harvest.OnStep(world, byPlayer, blockSel, secondsUsed);
    }

    /// <summary>
    /// Always returns true, so the hold can be cancelled at any time, and the animation and harvest
    /// state are reset.
    /// </summary>
    public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
    {
        if (world.Side == EnumAppSide.Server) _anim.Stop(byPlayer);
        _harvest.OnCancel(world);
        return true;
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.Side == EnumAppSide.Server) _anim.Stop(byPlayer);
        // The animation stops before the completion check, so it ends even when the hold was too
        // short. The entity and the knife are checked again after completion.
        if (!_harvest.TryComplete(world, byPlayer, blockSel, secondsUsed)) return;
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEResinRack be) return;

        var held = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (held?.Itemstack?.Collectible?.Tool != EnumTool.Knife) return;

        // A result of zero produces nothing: no resin, no knife damage and no sound.
        int qty = be.TryExtractResin();
        if (qty > 0)
        {
            var resin = world.GetItem(new AssetLocation("game:resin"));
            if (resin != null)
            {
                var drop = new ItemStack(resin, qty);
                if (!byPlayer.InventoryManager.TryGiveItemstack(drop, false))
                    world.SpawnItemEntity(drop, blockSel.Position.ToVec3d().Add(0.5, 1.0, 0.5));
            }
            // The knife takes one point of damage whenever resin was extracted, even when the
            // resin item cannot be resolved.
            held.Itemstack?.Collectible.DamageItem(world, byPlayer.Entity, held, 1);
            world.PlaySoundAt(new AssetLocation("sounds/block/scrape"), blockSel.Position, 0.0, byPlayer, true, 16, 1f);
        }
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Only the server ejects the stored trunk, at the block centre, before base breaking. This
        // keeps the trunk out of the rack's regular drops.
        if (world.Side == EnumAppSide.Server && world.BlockAccessor.GetBlockEntity(pos) is BEResinRack be)
        {
            var trunk = be.TryRetrieveTrunk();
            if (trunk != null)
                world.SpawnItemEntity(trunk, pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Drops come only from CraftingReturnMaterials, and the stored trunk is handled in
        // OnBlockBroken.
        return CraftingReturnMaterials.GetReturnDrops(world, pos, this);
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BEResinRack be)
        {
            // Pick-block copies the block entity's state into the stack, which DoPlaceBlock reads
            // back through FromItemStack.
            var stack = new ItemStack(this, 1);
            be.ToItemStack(stack);
            return stack;
        }
        return base.OnPickBlock(world, pos);
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        // The three entries are built once and cached under a key on the API. The store hint
        // always shows a pine trunk, and the knife stacks have their own cache. The base entries
        // are appended on each call, outside the cache.
        return ObjectCacheUtil.GetOrCreate(world.Api, "loggingmod-wi-resinrack",
                () => new WorldInteraction[]
                {
                    new()
                    {
                        ActionLangCode = "loggingmod:wi-resinrack-store",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = [new ItemStack(world.GetBlock(new AssetLocation("loggingmod:treetrunk-pine-xs-no-north")))]
                    },
                    new()
                    {
                        ActionLangCode = "loggingmod:wi-resinrack-retrieve",
                        MouseButton = EnumMouseButton.Right,
                        RequireFreeHand = true
                    },
                    new()
                    {
                        ActionLangCode = "loggingmod:wi-resinrack-scrape",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = ObjectCacheUtil.GetOrCreate(world.Api, "loggingmod-wi-knife",
                            () => ObjectCacheUtil.GetToolStacks(world.Api, EnumTool.Knife))
                    }
                })
            .Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
    }
}
