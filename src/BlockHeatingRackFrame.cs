using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// Sawhorse frame carrying a fired bowl. A 3 s hold with 6 rope finishes it into a resin rack
    /// of the bowl's colour.
    /// </summary>
    public class BlockHeatingRackFrame : BlockFrameFinish
    {
        private static readonly NailBindInteraction RopeBind = new NailBindInteraction(path => path == "rope", 6, 3f, null);

        protected override string FramePrefix => "heatingrackframe";
        protected override NailBindInteraction NailBind => RopeBind;
        protected override string FinishSound => "sounds/block/wood";
        protected override string ResultCode(Block frame, BlockFacing facing) =>
            $"loggingmod:resinrack-{VariantOr(frame, "color", "blue")}-{facing.Code}";
    }
}
