/*
 * Upgrades a placed plank frame into another frame block when it is right-clicked with the right
 * held stack. Two upright debarked logs (path starting "debarkedlog-" and ending "-ud") turn it
 * into a standard sawhorse frame. Four "rod-iron" turn it into a storage rack frame. The new frame
 * keeps the plank frame's wood variant and its facing from GetFacing. Every inventory and block
 * change runs only on the server, and the upgrade is kept only if the cell one step forward, from
 * SawhorseFrameHelpers.GetFillerPosForward, can be replaced. Breaking the frame drops planks, and
 * the help overlay lists both recipes.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LoggingMod;

public class BlockPlankFrame : Block
{
    /// <summary>
    /// These counts are used for the stack-size checks, the amount taken out, the log refund and
    /// the stacks shown in the interaction help, so each recipe's cost is changed in one place.
    /// </summary>
    private const int RequiredDebarkedLogs = 2;
    private const int RequiredRods = 4;

    public override bool OnBlockInteractStart(
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel)
    {
        // Only the path is compared, so the item's domain is ignored. The value is null when the
        // slot is empty, and then nothing is handled.
        string? heldCode = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.Path;
        if (string.IsNullOrEmpty(heldCode)) return false;

        var block = world.BlockAccessor.GetBlock(blockSel.Position);
        // The wood variant selects the target block codes and the refund or drop items, and falls
        // back to "oak" when the block has no "wood" variant.
        string wood = block.Variant.ContainsKey("wood") ? block.Variant["wood"] : "oak";

        if (heldCode.StartsWith("debarkedlog-") && heldCode.EndsWith("-ud"))
        {
            // This check runs on both sides, so the client neither animates nor reports success
            // when the stack is too small.
            if (byPlayer.InventoryManager.ActiveHotbarSlot!.StackSize < RequiredDebarkedLogs) return false;

            if (world.Side == EnumAppSide.Server)
            {
                // The north variant is looked up before anything is taken, so a missing sawhorse
                // block for this wood returns false with the inventory and world unchanged.
                var northFrame = world.GetBlock(new AssetLocation($"loggingmod:standardsawhorseframe-{wood}-north"));
                if (northFrame == null || northFrame.Id == 0) return false;

                // The logs are taken out before the space check, which is why the blocked branch
                // below has to give them back and restore the frame.
                byPlayer.InventoryManager.ActiveHotbarSlot!.TakeOut(RequiredDebarkedLogs);
                byPlayer.InventoryManager.ActiveHotbarSlot!.MarkDirty();

                world.BlockAccessor.SetBlock(0, blockSel.Position);
                // The facing is read from the block captured before clearing, so setting the cell
                // to air does not change it.
                BlockFacing facing = GetFacing(block);

                // Falls back to the north sawhorse frame when there is no variant for the current
                // facing.
                var sawhorseFrame = world.GetBlock(new AssetLocation($"loggingmod:standardsawhorseframe-{wood}-{facing.Code}")) ?? northFrame;
                var fillerPos = SawhorseFrameHelpers.GetFillerPosForward(blockSel.Position, facing);
                if (!world.BlockAccessor.GetBlock(fillerPos).IsReplacableBy(sawhorseFrame))
                {
                    // Filler column not clear - restore the frame and return the debarked logs.
                    var debarkedLogCode = TreeManager.Instance?.GetDebarkedLogCode(wood);
                    // The refund adds two to the slot's remaining stack, or puts a new stack of
                    // the debarked log block into the slot when the slot is now empty.
                    var debarkedLog = debarkedLogCode != null ? world.GetBlock(debarkedLogCode) : null;
                    var slot = byPlayer.InventoryManager.ActiveHotbarSlot!;
                    if (slot.Itemstack != null)
                        slot.Itemstack.StackSize += RequiredDebarkedLogs;
                    else if (debarkedLog != null)
                        slot.Itemstack = new ItemStack(debarkedLog, RequiredDebarkedLogs);
                    slot.MarkDirty();
                    // Puts the original plank frame back at its position, using the id captured
                    // before clearing.
                    world.BlockAccessor.SetBlock(block.Id, blockSel.Position);

                    if (byPlayer is IServerPlayer sp)
                        sp.SendIngameError("", "Not enough space here");
                    return false;
                }

                // The position is copied, so this selection does not share the caller's BlockPos.
                // Face UP is passed as the clicked face.
                var blockSelection = new BlockSelection { Position = blockSel.Position.Copy(), Face = BlockFacing.UP };
                sawhorseFrame.DoPlaceBlock(world, byPlayer, blockSelection, null);
                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0.0, byPlayer, true, 16, 1f);
            }

            // This runs on the client, where none of the server work above happens, and plays the
            // first-person use animation.
            if (byPlayer is IClientPlayer cp)
                cp.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);

            return true;
        }
        // Only exact "rod-iron" matches.
        if (heldCode == "rod-iron")
        {
            if (byPlayer.InventoryManager.ActiveHotbarSlot!.StackSize < RequiredRods) return false;

            if (world.Side == EnumAppSide.Server)
            {
                BlockFacing facing = GetFacing(block);
                // The facing variant is tried first and the north variant is the fallback. Here a
                // missing rack block for this wood also returns false before anything is taken.
                var rackFrame =
                    world.GetBlock(new AssetLocation($"loggingmod:storagerackframe-{wood}-{facing.Code}")) ??
                    world.GetBlock(new AssetLocation($"loggingmod:storagerackframe-{wood}-north"));
                if (rackFrame == null || rackFrame.Id == 0) return false;

                // As in the log branch, a taken filler cell leaves the rods and frame untouched.
                var fillerPos = SawhorseFrameHelpers.GetFillerPosForward(blockSel.Position, facing);
                if (!world.BlockAccessor.GetBlock(fillerPos).IsReplacableBy(rackFrame))
                {
                    if (byPlayer is IServerPlayer sp)
                        sp.SendIngameError("", "Not enough space here");
                    return false;
                }

                // Rods are removed only after the space check has passed, so no refund path is
                // needed here.
                byPlayer.InventoryManager.ActiveHotbarSlot!.TakeOut(RequiredRods);
                byPlayer.InventoryManager.ActiveHotbarSlot!.MarkDirty();

                // Both the filler cell and the frame cell are set to air before DoPlaceBlock, so
                // both cells are free when the rack frame is placed.
                world.BlockAccessor.SetBlock(0, fillerPos);
                world.BlockAccessor.SetBlock(0, blockSel.Position);

                var blockSelection = new BlockSelection { Position = blockSel.Position.Copy(), Face = BlockFacing.UP };
                rackFrame.DoPlaceBlock(world, byPlayer, blockSelection, null);
                world.PlaySoundAt(new AssetLocation("sounds/block/metal"), blockSel.Position, 0.0, byPlayer, true, 16, 1f);
            }

            if (byPlayer is IClientPlayer cp)
                cp.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);

            return true;
        }

        // Any other held item leaves the interaction unhandled.
        return false;
    }

    /// <summary>
    /// An absent "side" variant, or a code that BlockFacing.FromCode does not know, yields NORTH.
    /// For example, "side" = "east" gives EAST.
    /// </summary>
    private static BlockFacing GetFacing(Block block)
    {
        return block.Variant.ContainsKey("side")
            ? BlockFacing.FromCode(block.Variant["side"]) ?? BlockFacing.NORTH
            : BlockFacing.NORTH;
    }

    /// <summary>
    /// Drops a fixed stack of 36 planks of the frame's wood, whatever dropQuantityMultiplier is. It
    /// returns an empty array when TreeManager is absent or the plank item cannot be resolved.
    /// </summary>
    public override ItemStack[] GetDrops(
        IWorldAccessor world,
        BlockPos pos,
        IPlayer? byPlayer,
        float dropQuantityMultiplier = 1f)
    {
        var block = world.BlockAccessor.GetBlock(pos);
        string wood = block.Variant.ContainsKey("wood") ? block.Variant["wood"] : "oak";
        var plankCode = TreeManager.Instance?.GetPlankCode(wood);
        var plank = plankCode != null ? world.GetItem(plankCode) : null;
        if (plank == null) return Array.Empty<ItemStack>();
        return [new ItemStack(plank, 36)];
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(
        IWorldAccessor world,
        BlockSelection selection,
        IPlayer forPlayer)
    {
        var block = world.BlockAccessor.GetBlock(selection.Position);
        string wood = block.Variant.ContainsKey("wood") ? block.Variant["wood"] : "oak";
        var debarkedLogCode = TreeManager.Instance?.GetDebarkedLogCode(wood);
        var debarkedLog = debarkedLogCode != null ? world.GetBlock(debarkedLogCode) : null;
        // The rod is always the base-game iron rod, whatever the wood. If a stack cannot be
        // resolved, its help entry is still shown with no item stacks.
        var rod = world.GetItem(new AssetLocation("game:rod-iron"));

        return
        [
            new WorldInteraction
            {
                ActionLangCode = "loggingmod:wi-plankframe-log",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = debarkedLog != null ? [new ItemStack(debarkedLog, RequiredDebarkedLogs)] : Array.Empty<ItemStack>()
            },
            new WorldInteraction
            {
                ActionLangCode = "loggingmod:wi-plankframe-rod",
                MouseButton = EnumMouseButton.Right,
                Itemstacks = rod != null ? [new ItemStack(rod, RequiredRods)] : Array.Empty<ItemStack>()
            }
        ];
    }
}
