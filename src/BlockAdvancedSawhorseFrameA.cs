using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// Standard sawhorse frame plated with iron. Right click with 4 iron rods turns it into the
    /// second advanced frame stage.
    /// </summary>
    public class BlockAdvancedSawhorseFrameA : Block
    {
        private const int RequiredRods = 4;

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.Path != "rod-iron") return false;
            return BlockFrameFinish.ConvertNow(world, byPlayer, blockSel, "advancedsawhorseframea", RequiredRods,
                (frame, facing) => $"loggingmod:advancedsawhorseframeb-{BlockFrameFinish.VariantOr(frame, "wood", "oak")}-{facing.Code}",
                "sounds/block/metal");
        }
    }
}
