using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// A two-cell frame finished by a material hold (see <see cref="NailBindInteraction"/>). The
    /// result faces the frame's own side and replaces the frame and its filler cell.
    /// </summary>
    public abstract class BlockFrameFinish : Block
    {
        /// <summary>Code path prefix of this frame, used to find the controller cell.</summary>
        protected abstract string FramePrefix { get; }

        /// <summary>Shared hold for this frame type.</summary>
        protected abstract NailBindInteraction NailBind { get; }

        /// <summary>Full code of the block the hold turns the frame into.</summary>
        protected abstract string ResultCode(Block frame, BlockFacing facing);

        protected virtual string FinishSound => "sounds/block/planks";

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            NailBind.OnStart(byPlayer);

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            NailBind.OnStep(world, byPlayer, secondsUsed);

        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            NailBind.OnCancel(world);
            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Past TryComplete the material is already spent.
            if (!NailBind.TryComplete(world, byPlayer, secondsUsed)) return;
            if (!ResolveResult(world, byPlayer, blockSel, FramePrefix, ResultCode, out BlockPos pos, out BlockFacing facing, out string code, out Block result))
            {
                world.Logger.Warning("[LoggingMod] Missing block {0} — materials consumed, frame not converted.", code);
                return;
            }
            SawhorseFrameHelpers.ReplaceMultiblock(world, byPlayer, pos, SawhorseFrameHelpers.GetFillerPosForward(pos, facing), result, FinishSound);
        }

        /// <summary>
        /// Instant right-click finish: needs <paramref name="required"/> of the held item, takes them
        /// on the server only once the result block is known to exist, and replaces the frame.
        /// </summary>
        internal static bool ConvertNow(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, string framePrefix,
            int required, Func<Block, BlockFacing, string> resultCode, string sound)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (slot == null || slot.StackSize < required) return false;
            if (world.Side == EnumAppSide.Server)
            {
                if (!ResolveResult(world, byPlayer, blockSel, framePrefix, resultCode, out BlockPos pos, out BlockFacing facing, out _, out Block result))
                    return false;
                slot.TakeOut(required);
                slot.MarkDirty();
                SawhorseFrameHelpers.ReplaceMultiblock(world, byPlayer, pos, SawhorseFrameHelpers.GetFillerPosForward(pos, facing), result, sound);
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }

        private static bool ResolveResult(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, string framePrefix,
            Func<Block, BlockFacing, string> resultCode, out BlockPos pos, out BlockFacing facing, out string code, out Block result)
        {
            pos = SawhorseFrameHelpers.ResolveControllerPos(world, blockSel.Position, framePrefix);
            Block frame = world.BlockAccessor.GetBlock(pos);
            facing = SawhorseFrameHelpers.ResolveFacing(frame, byPlayer);
            code = null;
            result = null;
            if (!frame.Code.Path.StartsWith(framePrefix)) return false;
            code = resultCode(frame, facing);
            result = world.GetBlock(new AssetLocation(code));
            return result != null && result.Id != 0;
        }

        internal static string VariantOr(Block block, string group, string fallback) =>
            block.Variant.ContainsKey(group) ? block.Variant[group] : fallback;
    }
}
