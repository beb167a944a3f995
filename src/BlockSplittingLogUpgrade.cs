/*
 * Replaces the inherited chisel handling of the splitting log. With a chisel in the active slot
 * and a hammer in the off hand, the server turns the block into the debarked splitting log of the
 * same wood, wears the chisel and plays the chisel sound. Any other hand combination goes to
 * BlockSplittingLog unchanged, so loading and splitting work as in the parent.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LoggingMod
{
    // The splitting log upgrade stage. All splitting behaviour lives in BlockSplittingLog;
    // this override only controls the debarking step - chisel in hand, hammer in the off hand.
    public class BlockSplittingLogUpgrade : BlockSplittingLog
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Tool != EnumTool.Chisel ||
                byPlayer.Entity.LeftHandItemSlot?.Itemstack?.Collectible?.Tool != EnumTool.Hammer)
            {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }

            if (world.Side == EnumAppSide.Server)
            {
                string woodType = world.BlockAccessor.GetBlock(blockSel.Position).Variant.ContainsKey("wood")
                    ? world.BlockAccessor.GetBlock(blockSel.Position).Variant["wood"] : "oak";
                Block debarkedBlock = world.GetBlock(new AssetLocation("loggingmod:debarkedsplittinglog-" + woodType));
                // Unlike the parent, an unregistered debarked code makes the click return false.
                if (debarkedBlock == null || debarkedBlock.Id == 0) return false;

                world.BlockAccessor.ExchangeBlock(debarkedBlock.Id, blockSel.Position);
                // The wear falls on the chisel in the active slot, not on the hammer.
                byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack.Collectible
                    .DamageItem(world, byPlayer.Entity, byPlayer.InventoryManager.ActiveHotbarSlot);
                world.PlaySoundAt(new AssetLocation("sounds/tool/chisel1"), blockSel.Position, 0, byPlayer);
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }
    }
}
