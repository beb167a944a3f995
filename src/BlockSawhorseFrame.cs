using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// Stick sawhorse frame. Right click with a fired bowl turns it into a heating rack frame of the
    /// bowl's colour; a 3 s hold with 4 rope binds it into a primitive sawhorse.
    /// </summary>
    public class BlockSawhorseFrame : BlockFrameFinish
    {
        private static readonly NailBindInteraction RopeBind = new NailBindInteraction(path => path == "rope", 4, 3f, null);

        protected override string FramePrefix => "sawhorseframe";
        protected override NailBindInteraction NailBind => RopeBind;
        protected override string FinishSound => "sounds/block/wood";
        protected override string ResultCode(Block frame, BlockFacing facing) => $"loggingmod:sawhorse-{facing.Code}";

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // bowl-{color}-fired gives {color}.
            string path = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.Path;
            if (path != null && path.StartsWith("bowl-") && path.EndsWith("-fired"))
            {
                string color = path["bowl-".Length..^"-fired".Length];
                return ConvertNow(world, byPlayer, blockSel, FramePrefix, 1,
                    (_, facing) => $"loggingmod:heatingrackframe-{color}-{facing.Code}", "sounds/block/ceramicplace");
            }
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }
    }
}
