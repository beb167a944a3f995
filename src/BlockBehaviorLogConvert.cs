using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LoggingMod
{
    /// <summary>
    /// On upright placed logs: right click with an axe turns the log into a splitting log of the
    /// same wood. Any other item, or a wood with no splitting log, passes through.
    /// </summary>
    public class BlockBehaviorLogConvert : BlockBehavior
    {
        public BlockBehaviorLogConvert(Block block) : base(block) { }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (slot?.Itemstack?.Collectible?.Tool != EnumTool.Axe) return false;

            // log-placed-{wood}-ud gives {wood}.
            string path = block.Code.Path;
            string wood = path["log-placed-".Length..^"-ud".Length];
            Block splittingLog = world.GetBlock(new AssetLocation("loggingmod:splittinglog-" + wood));
            if (splittingLog == null || splittingLog.Id == 0) return false;

            if (world.Side == EnumAppSide.Server)
            {
                // SetBlock, not ExchangeBlock, so the workstation entity is created.
                world.BlockAccessor.SetBlock(splittingLog.Id, blockSel.Position);
                slot.Itemstack.Collectible.DamageItem(world, byPlayer.Entity, slot, 1);
                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16, 1f);
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemAttack);
            handling = EnumHandling.PreventDefault;
            return true;
        }
    }
}
