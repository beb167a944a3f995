/*
 * Turns a standard sawhorse frame into one of two finished blocks, depending on what the player
 * uses on it. Two iron plates in hand upgrade it at once to an advanced frame. Holding approved
 * nails with a hammer goes through the shared NailBind interaction and, when completed, produces a
 * standard sawhorse variant for the frame's wood, the nails' metal and the resolved facing. Both
 * paths find the controller block first, then hand the controller and forward filler positions to
 * SawhorseFrameHelpers.ReplaceMultiblock. Breaking the frame drops planks of its wood.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    public class BlockStandardSawhorseFrame : Block
    {
        private const int RequiredPlates = 2;
        private const int RequiredNails = 20;
        private const float HoldDuration = 3f;

        /// <summary>
        /// Accepts only nail-and-strip item paths that also name copper, tin bronze, bismuth bronze
        /// or black bronze, so a path with any other metal is rejected.
        /// </summary>
        private static readonly NailBindInteraction NailBind = new NailBindInteraction(
            path => !string.IsNullOrEmpty(path) && path.Contains("metalnailsandstrips")
                    && (path.Contains("copper") || path.Contains("tinbronze")
                        || path.Contains("bismuthbronze") || path.Contains("blackbronze")),
            RequiredNails, HoldDuration, EnumTool.Hammer);

        private static bool IsIronPlate(string path)
        {
            return path == "metalplate-iron";
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            string path = slot?.Itemstack?.Collectible?.Code?.Path;

            // The plate upgrade runs entirely inside this start call, with no hold time, unlike
            // the nail path below.
            if (IsIronPlate(path))
            {
                if (slot == null || slot.StackSize < RequiredPlates) return false;
                // Only the server checks blocks, takes items and swaps the multiblock; the client
                // just plays the hand animation and reports the interaction as handled.
                if (world.Side == EnumAppSide.Server)
                {
                    // The clicked position is mapped to the controller position, and the prefix
                    // check below stops the upgrade if that block is not a standard frame.
                    BlockPos controllerPos = SawhorseFrameHelpers.ResolveControllerPos(world, blockSel.Position, "standardsawhorseframe");
                    Block controllerBlock = world.BlockAccessor.GetBlock(controllerPos);

                    if (!controllerBlock.Code.Path.StartsWith("standardsawhorseframe")) return false;

                    // A frame block without a wood variant is treated as oak, both here and in the
                    // nail and drop paths.
                    string wood = controllerBlock.Variant.ContainsKey("wood") ? controllerBlock.Variant["wood"] : "oak";
                    BlockFacing facing = SawhorseFrameHelpers.ResolveFacing(controllerBlock, byPlayer);

                    // If the block for this wood and facing is not found, the oak, north-facing
                    // advanced frame is tried instead.
                    Block advancedBlock = world.GetBlock(new AssetLocation($"loggingmod:advancedsawhorseframea-{wood}-{facing.Code}"))
                                          ?? world.GetBlock(new AssetLocation("loggingmod:advancedsawhorseframea-oak-north"));

                    if (advancedBlock == null || advancedBlock.Id == 0) return false;

                    // Plates are taken only after a usable target block is found, so a failed
                    // lookup costs the player nothing.
                    slot.TakeOut(RequiredPlates);
                    slot.MarkDirty();

                    BlockPos fillerPos = SawhorseFrameHelpers.GetFillerPosForward(controllerPos, facing);

                    SawhorseFrameHelpers.ReplaceMultiblock(
                        world, byPlayer, controllerPos, fillerPos, advancedBlock, "sounds/block/metal");
                }

                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                return true;
            }

            // Any held item other than an iron plate goes to the nail interaction, which decides
            // whether the hold begins.
            return NailBind.OnStart(byPlayer);
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            return NailBind.OnStep(world, byPlayer, secondsUsed);
        }

        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            NailBind.OnCancel(world);
            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            // The held item's path is read before TryComplete runs. The warning below describes
            // the nails as already consumed once that call has succeeded.
            string path = slot.Itemstack?.Collectible?.Code?.Path;

            if (!NailBind.TryComplete(world, byPlayer, secondsUsed)) return;

            BlockPos controllerPos = SawhorseFrameHelpers.ResolveControllerPos(world, blockSel.Position, "standardsawhorseframe");
            Block controllerBlock = world.BlockAccessor.GetBlock(controllerPos);

            if (!controllerBlock.Code.Path.StartsWith("standardsawhorseframe")) return;

            string wood = controllerBlock.Variant.ContainsKey("wood") ? controllerBlock.Variant["wood"] : "oak";

            if (path == null) return;
            // The metal is the text after the last hyphen, so "metalnailsandstrips-tinbronze"
            // gives "tinbronze". A path with no hyphen falls back to copper.
            string metal = path.Contains("-") ? path.Substring(path.LastIndexOf('-') + 1) : "copper";

            BlockFacing facing = SawhorseFrameHelpers.ResolveFacing(controllerBlock, byPlayer);

            Block sawhorseBlock = world.GetBlock(new AssetLocation($"loggingmod:sawhorsestandard-{wood}-{metal}-{facing.Code}"));

            // If no block exists for this wood, metal and facing, a warning is logged and the
            // frame stays as it is.
            if (sawhorseBlock == null || sawhorseBlock.Id == 0)
            {
                world.Logger.Warning("[LoggingMod] Missing sawhorsestandard variant for wood={0} metal={1} facing={2} — nails consumed, frame not converted.",
                    wood, metal, facing.Code);
                return;
            }

            BlockPos fillerPos = SawhorseFrameHelpers.GetFillerPosForward(controllerPos, facing);

            SawhorseFrameHelpers.ReplaceMultiblock(
                world, byPlayer, controllerPos, fillerPos, sawhorseBlock, "sounds/block/planks");
        }

        /// <summary>
        /// Drops planks that match the frame's wood. If TreeManager is unavailable or the plank
        /// item cannot be found, nothing drops.
        /// </summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            string wood = world.BlockAccessor.GetBlock(pos).Variant.ContainsKey("wood")
                ? world.BlockAccessor.GetBlock(pos).Variant["wood"] : "oak";

            AssetLocation plankCode = TreeManager.Instance?.GetPlankCode(wood);
            Item plank = plankCode != null ? world.GetItem(plankCode) : null;

            if (plank == null) return Array.Empty<ItemStack>();
            return new ItemStack[] { new ItemStack(plank, StandardSawhorseFrameConstants.RequiredPlanks) };
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            // The help hint shows copper nails as the example, although the nail check also
            // accepts three other metals.
            Item nail = world.GetItem(new AssetLocation("game:metalnailsandstrips-copper"));
            Item plate = world.GetItem(new AssetLocation("game:metalplate-iron"));

            return new WorldInteraction[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-standardsawhorseframe-nail",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = nail != null ? new ItemStack[] { new ItemStack(nail, RequiredNails) } : Array.Empty<ItemStack>()
                },
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-standardsawhorseframe-plate",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = plate != null ? new ItemStack[] { new ItemStack(plate, RequiredPlates) } : Array.Empty<ItemStack>()
                }
            };
        }
    }

}
