/*
 * Turns a debarked splitting log into a bound splitting log of the same wood when the player
 * right-clicks it holding at least two iron hoops. The server swaps the block, removes the hoops
 * and plays the anvil sound, while the client only plays the attack animation.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LoggingMod
{
    // The "debarkedsplittinglog" transitional stage (bind with hoops →
    // boundsplittinglog). Hold 2+ iron hoops and right-click to bind it.
    public class BlockDebarkdSplittingLog: Block
    {
        private const int RequiredHoops = 2;

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            string heldPath = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.Path;
            // This is a prefix match, so any held item whose path begins with "hoop-iron"
            // qualifies.
            if (string.IsNullOrEmpty(heldPath) || !heldPath.StartsWith("hoop-iron")) return false;

            // Binding uses up the required number of hoops.
            if ((byPlayer.InventoryManager.ActiveHotbarSlot?.StackSize ?? 0) < RequiredHoops) return false;

            if (world.Side == EnumAppSide.Server)
            {
                // With a wood variant of "pine" the target is "loggingmod:boundsplittinglog-pine";
                // with no variant it defaults to oak.
                string woodType = world.BlockAccessor.GetBlock(blockSel.Position).Variant.ContainsKey("wood")
                    ? world.BlockAccessor.GetBlock(blockSel.Position).Variant["wood"] : "oak";
                Block boundBlock = world.GetBlock(new AssetLocation("loggingmod:boundsplittinglog-" + woodType));
                if (boundBlock == null || boundBlock.Id == 0) return false;

                world.BlockAccessor.ExchangeBlock(boundBlock.Id, blockSel.Position);
                // Exactly two hoops are taken whatever the stack size, so a stack of five leaves
                // three.
                byPlayer.InventoryManager.ActiveHotbarSlot.TakeOut(RequiredHoops);
                byPlayer.InventoryManager.ActiveHotbarSlot.MarkDirty();
                world.PlaySoundAt(new AssetLocation("sounds/block/anvil"), blockSel.Position, 0, byPlayer);
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemAttack);
            return true;
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            // The hint shows two hoops, or no items when "game:hoop-iron" is not registered.
            Item item = world.GetItem(new AssetLocation("game:hoop-iron"));
            return new WorldInteraction[] {
                new WorldInteraction() { ActionLangCode = "loggingmod:wi-debarkedsplittinglog-hoop", MouseButton = EnumMouseButton.Right,
                    Itemstacks = item != null ? new ItemStack[]{ new ItemStack(item, RequiredHoops) } : System.Array.Empty<ItemStack>() },
            };
        }
    }
}
