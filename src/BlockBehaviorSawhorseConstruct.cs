using Vintagestory.API.Common;

namespace LoggingMod
{
    /// <summary>
    /// First behavior of ground-storage piles. Core's CanUseBlock handler turns a pile into a frame
    /// before the pile's own interaction runs; once the pile is gone, this behavior claims the
    /// knife or hammer click so the pile's handling does not run on a block that no longer exists.
    /// </summary>
    public class BlockBehaviorSawhorseConstruct : BlockBehavior
    {
        public BlockBehaviorSawhorseConstruct(Block block) : base(block) { }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            EnumTool? tool = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Tool;
            if (tool != EnumTool.Knife && tool != EnumTool.Hammer) return false;
            if (world.BlockAccessor.GetBlock(blockSel.Position).Code.Path.StartsWith("groundstorage")) return false;

            handling = EnumHandling.PreventSubsequent;
            return true;
        }
    }
}
