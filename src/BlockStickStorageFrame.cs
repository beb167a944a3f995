using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    // Unfinished stick frame. Holding out a cattail top for 3s with 4 in hand consumes them
    // and swaps the block to the placed bundle.
    public class BlockStickStorageFrame : Block
    {
        // How long this client believes a hold-start should be suppressed. Set when a player
        // releases a completed action, because the server-authoritative block swap arrives a
        // couple of ticks later -- if the player is still holding the button past that point,
        // vanilla would otherwise restart the hold on the now-different block and never finish.
        long _suppressStartUntilMs;
        /// <summary>
        /// One progress bar per block type, shared by every frame of this type.
        /// </summary>
        private readonly HeldInteractionProgressBar _progress = new HeldInteractionProgressBar();

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Stops a new hold from starting on this frame during the short window after a
            // finished hold, before the server's block swap arrives.
            if (Environment.TickCount64 < _suppressStartUntilMs) return false;

            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            var path = slot?.Itemstack?.Collectible?.Code?.Path;
            // Any held item whose code contains "cattailtop" qualifies, and at least 4 are needed;
            // a rejected start also clears any leftover progress bar.
            if (string.IsNullOrEmpty(path) || !path.Contains("cattailtop"))
            {
                _progress.Clear(world);
                return false;
            }
            if (slot.StackSize < StickStorageFrameConstants.RequiredCattailTops)
            {
                _progress.Clear(world);
                return false;
            }
            return true;
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            var path = slot?.Itemstack?.Collectible?.Code?.Path;
            if (string.IsNullOrEmpty(path) || !path.Contains("cattailtop")) return false;
            if (slot.StackSize < StickStorageFrameConstants.RequiredCattailTops) return false;

            if (byPlayer.Entity.World.Side == EnumAppSide.Client)
            {
                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            }

            _progress.Update(world, secondsUsed, StickStorageFrameConstants.HoldDuration);
            // Returning false once 3 seconds have passed ends the hold, which then reaches
            // OnBlockInteractStop.
            return secondsUsed < StickStorageFrameConstants.HoldDuration;
        }

        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            _progress.Clear(world);
            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            _progress.Clear(world);
            // Allows 0.1s of slack under the 3s step limit, so a hold cut short by frame timing
            // still counts.
            if (secondsUsed < 2.9f) return;

            // Always suppress this client's restart -- covers the case where the server's
            // swap is slow, so secondsUsed reached the threshold but the block is still
            // this frame for a few more frames. Cost: ~300ms of no new holds. The server's
            // block is shared by every player, so it is not suppressed there.
            if (world.Side == EnumAppSide.Client) _suppressStartUntilMs = Environment.TickCount64 + 300;

            if (world.Side != EnumAppSide.Server) return;

            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            var path = slot?.Itemstack?.Collectible?.Code?.Path;
            // Item and count are checked again on the server at release, because the hand may have
            // changed since the hold began.
            if (string.IsNullOrEmpty(path) || !path.Contains("cattailtop")) return;
            if (slot == null || slot.StackSize < StickStorageFrameConstants.RequiredCattailTops) return;

            var outputBlock = world.GetBlock(new AssetLocation("loggingmod:stickstorage"));
            // Cattail tops are only consumed once the output block is known to exist.
            if (outputBlock == null || outputBlock.Id == 0) return;

            slot.TakeOut(StickStorageFrameConstants.RequiredCattailTops);
            slot.MarkDirty();

            var pos = blockSel.Position.Copy();
            // The frame is cleared to air before the bundle is placed, so the new block goes into
            // an empty spot.
            world.BlockAccessor.SetBlock(0, pos);
            outputBlock.DoPlaceBlock(world, byPlayer, new BlockSelection { Position = pos, Face = BlockFacing.UP }, null);
            world.PlaySoundAt(new AssetLocation("sounds/block/wood"), pos, 0, byPlayer, true, 16, 1f);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            var stick = world.GetItem(new AssetLocation("game:stick"));
            if (stick == null) return Array.Empty<ItemStack>();
            return new ItemStack[] { new ItemStack(stick, StickStorageFrameConstants.RequiredSticks) };
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            var cattailTop = world.GetItem(new AssetLocation("game:cattailtops"));
            return new WorldInteraction[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-stickstorageframe-finish",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = cattailTop != null ? new ItemStack[] { new ItemStack(cattailTop, StickStorageFrameConstants.RequiredCattailTops) } : Array.Empty<ItemStack>()
                }
            };
        }
    }
}
