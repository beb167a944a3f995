using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    // Shared helpers for placing and replacing two-block frame multiblocks.
    public static class SawhorseFrameHelpers
    {
        // Resolves which block is the controller from wherever the player clicked
        // -- the controller itself, or one of its horizontal neighbors.
        public static BlockPos ResolveControllerPos(IWorldAccessor world, BlockPos clickedPos, string codePrefix)
        {
            // The clicked block itself is checked first, so a controller is never swapped for a
            // neighbouring controller.
            var clicked = world.BlockAccessor.GetBlock(clickedPos);
            if (clicked.Code.Path.StartsWith(codePrefix))
                return clickedPos;
            // Neighbours are tried in BlockFacing.HORIZONTALS order; the first match wins if two
            // controllers touch the clicked block.
            foreach (var facing in BlockFacing.HORIZONTALS)
            {
                BlockPos adjacent = clickedPos.AddCopy(facing);
                if (world.BlockAccessor.GetBlock(adjacent).Code.Path.StartsWith(codePrefix))
                    return adjacent;
            }
            // When nothing matches, the clicked position comes back unchanged, so callers must
            // check the block there themselves.
            return clickedPos;
        }

        // Filler offset for a two-cell-long skeleton (one controller + one filler)
        // -- the filler sits on the side opposite the controller's facing.
        public static BlockPos GetFillerPosForward(BlockPos controllerPos, BlockFacing facing)
        {
            // An unknown facing code falls back to the north offset.
            return facing.Code switch
            {
                "north" => controllerPos.AddCopy(0, 0, 1),
                "south" => controllerPos.AddCopy(0, 0, -1),
                "east" => controllerPos.AddCopy(-1, 0, 0),
                "west" => controllerPos.AddCopy(1, 0, 0),
                _ => controllerPos.AddCopy(0, 0, 1)
            };
        }

        // Filler offset for the other placement of a two-cell frame -- the filler
        // sits on the controller's facing side.
        public static BlockPos GetFillerPosBackward(BlockPos controllerPos, BlockFacing facing)
        {
            // An unknown facing code falls back to the north offset.
            return facing.Code switch
            {
                "north" => controllerPos.AddCopy(0, 0, -1),
                "south" => controllerPos.AddCopy(0, 0, 1),
                "east" => controllerPos.AddCopy(1, 0, 0),
                "west" => controllerPos.AddCopy(-1, 0, 0),
                _ => controllerPos.AddCopy(0, 0, -1)
            };
        }

        public static void PlaceFacingBlock(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, Block block)
        {
            var blockSel = new BlockSelection
            {
                Position = pos.Copy(),
                Face = BlockFacing.UP
            };
            // DoPlaceBlock runs the block's own placement logic; SetBlock then makes sure the id
            // lands at the position anyway.
            block.DoPlaceBlock(world, byPlayer, blockSel, null);
            world.BlockAccessor.SetBlock(block.Id, pos);
        }

        public static void ReplaceMultiblock(IWorldAccessor world, IPlayer byPlayer, BlockPos controllerPos, BlockPos fillerPos, Block replacement, string soundPath)
        {
            // The filler is cleared before the controller, and both are cleared before the
            // replacement is placed on the controller cell.
            world.BlockAccessor.SetBlock(0, fillerPos);
            world.BlockAccessor.SetBlock(0, controllerPos);
            PlaceFacingBlock(world, byPlayer, controllerPos, replacement);
            world.PlaySoundAt(new AssetLocation(soundPath), controllerPos, 0, byPlayer, true, 16f, 1f);
        }

        // Uses the controller's own "side" variant when it has one (preserving its
        // orientation); otherwise derives the facing from the player's yaw.
        public static BlockFacing ResolveFacing(Block controller, IPlayer byPlayer)
        {
            // An unparseable "side" value falls back to north; with no variant, the facing points
            // back toward the player.
            return controller.Variant.ContainsKey("side")
                ? BlockFacing.FromCode(controller.Variant["side"]) ?? BlockFacing.NORTH
                : BlockFacing.HorizontalFromAngle(byPlayer.Entity.Pos.Yaw).Opposite;
        }
    }
}
