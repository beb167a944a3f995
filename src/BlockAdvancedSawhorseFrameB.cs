using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// Advanced sawhorse frame with plates and rods. A 3 s hold with 20 iron nails and a hammer in
    /// the off hand finishes it into the advanced sawhorse.
    /// </summary>
    public class BlockAdvancedSawhorseFrameB : BlockFrameFinish
    {
        private static readonly NailBindInteraction IronNailBind = new NailBindInteraction(
            path => path.Contains("metalnailsandstrips-iron"), 20, 3f, EnumTool.Hammer);

        protected override string FramePrefix => "advancedsawhorseframeb";
        protected override NailBindInteraction NailBind => IronNailBind;
        protected override string ResultCode(Block frame, BlockFacing facing) =>
            $"loggingmod:sawhorseadvanced-{VariantOr(frame, "wood", "oak")}-{facing.Code}";

    }
}
