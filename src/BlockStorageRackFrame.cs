using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// Plank frame fitted with iron rods. A 3 s hold with 10 iron nails and a hammer in the off hand
    /// finishes it into an empty trunk storage of the frame's wood.
    /// </summary>
    public class BlockStorageRackFrame : BlockFrameFinish
    {
        private static readonly NailBindInteraction IronNailBind = new NailBindInteraction(
            path => path.Contains("metalnailsandstrips-iron"), 10, 3f, EnumTool.Hammer);

        protected override string FramePrefix => "storagerackframe";
        protected override NailBindInteraction NailBind => IronNailBind;
        protected override string ResultCode(Block frame, BlockFacing facing) =>
            $"loggingmod:trunkstorage-{VariantOr(frame, "wood", "oak")}-empty-{facing.Code}";
    }
}
