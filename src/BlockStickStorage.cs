/*
 * Lets players add sticks to a placed bundle whose count is kept in a BEStickStorage block entity,
 * and take them back out. All changes to the count and to the player's inventory happen on the
 * server; the client only animates. Sticks that come out of the bundle, whether taken by hand or
 * dumped when the block is removed, are split into stacks no larger than the stick item's maximum
 * stack size. Sticks taken by hand that do not fit the player's inventory are spawned at the
 * block's centre.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    // Placed stick bundle. Right-click adds one stick from the held slot, shift+right-click
    // adds the whole held stack. Right-click with an empty hand takes one stick back,
    // shift+right-click takes them all.
    public class BlockStickStorage : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BEStickStorage;
            // Without its block entity the bundle has no count, so the click is not handled.
            if (be == null) return false;

            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            var held = slot?.Itemstack;
            bool bulk = byPlayer.Entity.Controls.ShiftKey;

            // The path must be exactly "stick"; other stick-like items are not accepted.
            bool holdingSticks = held != null && held.Collectible?.Code?.Path == "stick";

            if (holdingSticks)
            {
                if (be.IsFull) return false;

                if (world.Side == EnumAppSide.Server)
                {
                    // Shift asks to add the whole held stack. AddSticks returns how many the
                    // entity actually accepted, and only that number is taken from the slot, so a
                    // full bundle leaves the extra sticks in hand.
                    int want = bulk ? held.StackSize : 1;
                    int added = be.AddSticks(want);
                    if (added > 0)
                    {
                        slot.TakeOut(added);
                        slot.MarkDirty();
                        PlayMoveSound(world, byPlayer, blockSel.Position);
                    }
                }

                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                return true;
            }

            // A non-stick item in hand falls through to the final false, so neither adding nor
            // taking happens.
            if (held == null)
            {
                if (be.IsEmpty) return false;

                if (world.Side == EnumAppSide.Server)
                {
                    int want = bulk ? be.StickCount : 1;
                    int removed = be.RemoveSticks(want);
                    if (removed > 0)
                    {
                        var stickItem = world.GetItem(new AssetLocation("game:stick"));
                        if (stickItem != null)
                        {
                            // The stack limit falls back to 64 if the item reports none. Taking
                            // 150 sticks therefore hands out 64, 64 and then 22.
                            int maxPerStack = stickItem.MaxStackSize > 0 ? stickItem.MaxStackSize : 64;
                            int remaining = removed;
                            while (remaining > 0)
                            {
                                int give = Math.Min(maxPerStack, remaining);
                                var drop = new ItemStack(stickItem, give);
                                // A stack the inventory will not accept is dropped at the block's
                                // centre rather than lost.
                                if (!byPlayer.InventoryManager.TryGiveItemstack(drop, true))
                                    world.SpawnItemEntity(drop, blockSel.Position.ToVec3d().Add(0.5, 0.5, 0.5));
                                remaining -= give;
                            }
                        }
                        PlayMoveSound(world, byPlayer, blockSel.Position);
                    }
                }

                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                return true;
            }

            return false;
        }

        private static void PlayMoveSound(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
        {
            world.PlaySoundAt(new AssetLocation("sounds/block/planks"), pos, 0, byPlayer, true, 16, 0.6f);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // Block drops come from CraftingReturnMaterials. The stored sticks are handled
            // separately in OnBlockRemoved.
            return CraftingReturnMaterials.GetReturnDrops(world, pos, this);
        }

        // Breaking the bundle dumps its stored sticks as world items.
        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            var be = world.BlockAccessor.GetBlockEntity(pos) as BEStickStorage;
            // The stored count is read and spawned before the base removal runs, while the block
            // entity can still be looked up at this position.
            if (be != null && be.StickCount > 0)
            {
                var stickItem = world.GetItem(new AssetLocation("game:stick"));
                if (stickItem != null)
                {
                    int maxPerStack = stickItem.MaxStackSize > 0 ? stickItem.MaxStackSize : 64;
                    int remaining = be.StickCount;
                    while (remaining > 0)
                    {
                        int give = Math.Min(maxPerStack, remaining);
                        world.SpawnItemEntity(new ItemStack(stickItem, give), pos.ToVec3d().Add(0.5, 0.5, 0.5));
                        remaining -= give;
                    }
                }
            }
            // The base removal runs last, after any stored sticks have been spawned.
            base.OnBlockRemoved(world, pos);
        }

        /// <summary>
        /// The two "take" hints list no item stack because taking requires an empty hand.
        /// </summary>
        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            var stick = world.GetItem(new AssetLocation("game:stick"));
            return new WorldInteraction[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-stickstorage-add",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = stick != null ? new ItemStack[] { new ItemStack(stick, 1) } : Array.Empty<ItemStack>()
                },
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-stickstorage-addbulk",
                    MouseButton = EnumMouseButton.Right,
                    HotKeyCode = "shift",
                    Itemstacks = stick != null ? new ItemStack[] { new ItemStack(stick, 1) } : Array.Empty<ItemStack>()
                },
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-stickstorage-take",
                    MouseButton = EnumMouseButton.Right
                },
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-stickstorage-takebulk",
                    MouseButton = EnumMouseButton.Right,
                    HotKeyCode = "shift"
                }
            };
        }
    }
}
