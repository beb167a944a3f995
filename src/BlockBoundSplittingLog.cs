/*
 * Runs the bound splitting log's last upgrade step: a timed hold with iron nails and strips and a
 * hammer in the off hand turns it into the advanced splitting log of the same wood. Start, step,
 * cancel and stop all pass to one shared NailBindInteraction. Only when its TryComplete succeeds
 * does Stop swap the block, wear the off-hand item and play the anvil sound.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace LoggingMod
{
    // The "boundsplittinglog" transitional stage (8 nails + 3s hold →
    // advancedsplittinglog). Hold iron nails-and-strips with a hammer in the
    // off hand and right click for a set time.
    public class BlockBoundSplittingLog : Block
    {
        private const int RequiredNails = 8;
        private const float HoldDuration = 3f;
        /// <summary>
        /// Static, so every bound log of this class shares one instance. The predicate is a
        /// substring test, so any held item path containing "metalnailsandstrips-iron" is accepted.
        /// </summary>
        private static readonly NailBindInteraction NailBind = new NailBindInteraction(
            path => !string.IsNullOrEmpty(path) && path.Contains("metalnailsandstrips-iron"),
            RequiredNails, HoldDuration, EnumTool.Hammer);

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            NailBind.OnStart(byPlayer);

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            NailBind.OnStep(world, byPlayer, secondsUsed);

        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer,
            BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            // Moving away does not cancel the binding.
            if (cancelReason == EnumItemUseCancelReason.MovedAway) return false;
            // Any other cancel reason is passed to the shared interaction, and the cancel is
            // allowed.
            NailBind.OnCancel(world);
            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (!NailBind.TryComplete(world, byPlayer, secondsUsed)) return;
            // The wood variant carries over, so a bound birch log becomes
            // "loggingmod:advancedsplittinglog-birch"; a block with no wood variant falls back to
            // oak.
            string woodType = world.BlockAccessor.GetBlock(blockSel.Position).Variant.ContainsKey("wood")
                ? world.BlockAccessor.GetBlock(blockSel.Position).Variant["wood"] : "oak";
            Block advancedBlock = world.GetBlock(new AssetLocation("loggingmod:advancedsplittinglog-" + woodType));
            // An unregistered target code leaves the block unchanged.
            if (advancedBlock == null || advancedBlock.Id == 0) return;

            world.BlockAccessor.ExchangeBlock(advancedBlock.Id, blockSel.Position);
            // The off-hand item, the hammer the interaction asks for, takes the wear; if that slot
            // is empty, the null checks skip the wear.
            byPlayer.Entity.LeftHandItemSlot?.Itemstack?.Collectible
                .DamageItem(world, byPlayer.Entity, byPlayer.Entity.LeftHandItemSlot);
            world.PlaySoundAt(new AssetLocation("sounds/block/anvil"), blockSel.Position, 0, byPlayer);
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            // The hint shows a stack of eight nails and strips, or no items if that item is not
            // registered.
            Item item = world.GetItem(new AssetLocation("game:metalnailsandstrips-iron"));
            return new WorldInteraction[] {
                new WorldInteraction() { ActionLangCode = "loggingmod:wi-boundsplittinglog-nail", MouseButton = EnumMouseButton.Right,
                    Itemstacks = item != null ? new ItemStack[]{ new ItemStack(item, RequiredNails) } : System.Array.Empty<ItemStack>() },
            };
        }
    }
}
