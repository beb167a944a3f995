/*
 * A workstation block that holds loaded wood and splits it one piece per tool use. An axe yields
 * firewood, or sticks if the load came from firewood, and a saw yields the wood's support beam.
 * Before the workstation's own handling runs, a chisel with a hammer in the off hand turns the
 * block into the debarked splitting log, and a held stack of firewood loads an empty station.
 * Yields and hint language codes are virtual properties that the advanced variant overrides with
 * its own config values, while ProcessWithTool, ProduceOne and the output lookups are shared. The
 * LoadedFromFirewood flag, set when firewood is loaded, decides what the tools produce later.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace LoggingMod
{
    public class BlockSplittingLog : BlockWorkstation
    {
        protected virtual int FirewoodYield => LoggingConfig.Current.PrimitiveSplittingLogFirewoodYield;
        protected virtual int BeamYield => LoggingConfig.Current.PrimitiveSplittingLogBeamYield;
        protected virtual int StickYield => LoggingConfig.Current.PrimitiveSplittingLogStickYield;
        protected virtual string AxeLangCode => "loggingmod:wi-splittinglog-axe";
        protected virtual string SawLangCode => "loggingmod:wi-splittinglog-saw";

        /// <summary>
        /// Both codes are null here, so GetHoldAnimCode returns null for every tool unless a
        /// subclass overrides them.
        /// </summary>
        protected virtual string AxeAnimCode => null;
        protected virtual string SawAnimCode => null;

        protected override string GetHoldAnimCode(EnumTool? tool) => tool switch
        {
            EnumTool.Axe => AxeAnimCode,
            EnumTool.Saw => SawAnimCode,
            _ => null
        };

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot handSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            // Checked before the firewood and base handling, so a chisel-and-hammer click always
            // debarks instead of loading or splitting.
            if (handSlot?.Itemstack?.Collectible?.Tool == EnumTool.Chisel &&
                byPlayer.Entity.LeftHandItemSlot?.Itemstack?.Collectible?.Tool == EnumTool.Hammer)
            {
                // Strip bark
                if (world.Side == EnumAppSide.Server)
                {
                    Block currentBlock = world.BlockAccessor.GetBlock(blockSel.Position);
                    // A log with wood variant "maple" becomes
                    // "loggingmod:debarkedsplittinglog-maple", and a missing variant falls back to
                    // oak. An unregistered target leaves the block as it is, yet the click still
                    // counts as handled.
                    string woodType = currentBlock.Variant.ContainsKey("wood") ? currentBlock.Variant["wood"] : "oak";
                    Block debarkedBlock = world.GetBlock(new AssetLocation("loggingmod:debarkedsplittinglog-" + woodType));

                    if (debarkedBlock != null && debarkedBlock.Id != 0)
                    {
                        world.BlockAccessor.ExchangeBlock(debarkedBlock.Id, blockSel.Position);
                        world.PlaySoundAt(new AssetLocation("sounds/tool/chisel1"), blockSel.Position, 0, byPlayer, true);
                    }
                }
                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                return true;
            }

            // While empty, right-clicking firewood loads the block with that many
            // firewood. Requires empty because the firewood count is the load count.
            if (IsFirewood(handSlot?.Itemstack) &&
                world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEWorkstation blockEntity)
            {
                // Returning false ends the interaction without passing it on to the base
                // workstation.
                if (!blockEntity.Inventory.Empty) return false;

                if (world.Side == EnumAppSide.Server)
                {
                    // The whole held stack sets the load, so holding 12 firewood loads 12 pieces
                    // and empties the hand.
                    int quantity = handSlot.Itemstack.StackSize;
                    blockEntity.Inventory.TrySetFirewood(world.Api, quantity);
                    // This flag makes later axe use give sticks and makes the saw refuse the load.
                    blockEntity.Inventory.LoadedFromFirewood = true;
                    // Invalidating the mesh and calling MarkDirty(true) let clients redraw the new
                    // load.
                    blockEntity.InvalidateMesh();
                    blockEntity.MarkDirty(true);

                    // Spend all the firewood used
                    handSlot.TakeOutWhole();
                    handSlot.MarkDirty();
                    world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
                }

                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemAttack);
                return true;
            }

            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Don't keep animating the swing while a chisel is in hand and we're about to bark the log
            ItemSlot handSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            // Returning false ends the hold, since the whole chisel action already ran in
            // OnBlockInteractStart.
            if (handSlot?.Itemstack?.Collectible?.Tool == EnumTool.Chisel &&
                byPlayer.Entity.LeftHandItemSlot?.Itemstack?.Collectible?.Tool == EnumTool.Hammer)
                return false;

            return base.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel);
        }

        private static bool IsFirewood(ItemStack stack)
        {
            // Matches only the exact code "game:firewood"; a null stack or code gives false.
            return stack?.Collectible?.Code?.Equals(new AssetLocation("game:firewood")) == true;
        }

        protected override bool ProcessWithTool(
            IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel,
            BEWorkstation be, ItemSlot toolSlot, ItemStack toolStack)
        {
            // An empty station yields nothing for any tool.
            if (be.Inventory.Empty) return false;

            switch (toolStack.Collectible?.Tool)
            {
                case EnumTool.Axe:
                    // On a primitive log loaded from firewood, each axe use takes one piece and
                    // gives StickYield sticks; a log load gives FirewoodYield firewood instead.
                    ItemStack output = be.Inventory.LoadedFromFirewood
                        ? GetStickOutput(world, StickYield) : GetFirewoodOutput(world, FirewoodYield);
                    return ProduceOne(world, byPlayer, blockSel, be, toolSlot, output, "sounds/block/wood");
                case EnumTool.Saw:
                    // Firewood loads cannot be sawn into beams.
                    if (be.Inventory.LoadedFromFirewood) return false;
                    return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
                        GetSupportBeamOutput(world, be.Inventory.WoodType, BeamYield), "sounds/tool/saw");
                default:
                    return false;
            }
        }

        // Shared split step: consume one loaded piece, give the output, wear the tool.
        private static bool ProduceOne(
            IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, BEWorkstation be,
            ItemSlot toolSlot, ItemStack output, string sound)
        {
            if (output == null) return false; // nothing to produce, leave the load untouched
            // The client reports success without changing anything; only the server takes the
            // piece, spawns the output and wears the tool.
            if (world.Side != EnumAppSide.Server) return true;

            be.TakeOne();
            be.MarkDirty(true);
            SpawnTowardPlayer(world, byPlayer, blockSel.Position, output);
            // Wear goes to whatever is in the tool slot, the axe or saw that started the split.
            toolSlot.Itemstack?.Collectible?.DamageItem(world, byPlayer.Entity, toolSlot);
            world.PlaySoundAt(new AssetLocation(sound), blockSel.Position, 0, byPlayer);
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }

        // Output lookup shared by the Primitive and Advanced splitting logs (same recipes).
        // Items first - in case another mod patches block-form outputs to items. Quantities
        // come from the per-variant config.
        protected static ItemStack GetFirewoodOutput(IWorldAccessor world, int quantity)
        {
            AssetLocation code = new AssetLocation("game:firewood");
            Item item = world.GetItem(code);
            // An Id of 0 counts as unregistered, so the lookup falls through to the block form and
            // then to null, which ProduceOne turns into a refused split.
            if (item != null && item.Id != 0) return new ItemStack(item, quantity);
            Block block = world.GetBlock(code);
            if (block != null && block.Id != 0) return new ItemStack(block, quantity);
            return null;
        }

        protected static ItemStack GetStickOutput(IWorldAccessor world, int quantity)
        {
            AssetLocation code = new AssetLocation("game:stick");
            Item item = world.GetItem(code);
            if (item != null && item.Id != 0) return new ItemStack(item, quantity);
            Block block = world.GetBlock(code);
            if (block != null && block.Id != 0) return new ItemStack(block, quantity);
            return null;
        }

        // The loaded wood's support beam. A "grown-" prefix is stripped to get the base wood.
        protected static ItemStack GetSupportBeamOutput(IWorldAccessor world, string woodType, int quantity)
        {
            if (woodType == null) return null;
            // For "grown-oak" the base wood is "oak"; other names pass through unchanged.
            string baseWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
            // If there is no TreeManager instance, or no beam code for the wood, the result is
            // null and sawing that load is refused.
            AssetLocation code = TreeManager.Instance?.GetSupportBeamCode(baseWood);
            if (code == null) return null;
            Block block = world.GetBlock(code);
            return block == null || block.Id == 0 ? null : new ItemStack(block, quantity);
        }

        // Called by the client when determining what on this block the player is pointing at.
        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            // The hint array is cached in the API's object cache under the block code, so the scan
            // over all collectibles runs once per code. A variant with a different code gets its
            // own entry with its own language codes, and the base hints are appended on every
            // call.
            return ObjectCacheUtil.GetOrCreate(world.Api, "loggingmod-wi-" + Code.Path, () =>
            {
                List<ItemStack> axes = new List<ItemStack>();
                List<ItemStack> saws = new List<ItemStack>();

                // Gather all axes and saws
                foreach (CollectibleObject collectible in world.Collectibles)
                {
                    if (collectible == null) continue;
                    // Each collectible whose tool type is axe or saw adds a one-item stack to its
                    // list, so the axe and saw hints show every such tool.
                    if (collectible.Tool == EnumTool.Axe) axes.Add(new ItemStack(collectible, 1));
                    if (collectible.Tool == EnumTool.Saw) saws.Add(new ItemStack(collectible, 1));
                }

                return new WorldInteraction[] {
                    new WorldInteraction() { ActionLangCode = "loggingmod:wi-splittinglog-load", MouseButton = EnumMouseButton.Right, // Load with wood
                        Itemstacks = new ItemStack[]{ new ItemStack(world.GetBlock(new AssetLocation("loggingmod:treetrunk-oak-xs-no-north")), 1) } },
                    new WorldInteraction() { ActionLangCode = "loggingmod:wi-splittinglog-load-firewood", MouseButton = EnumMouseButton.Right, // Load with firewood
                        Itemstacks = new ItemStack[]{ new ItemStack(world.GetItem(new AssetLocation("game:firewood")), 1) } },
                    new WorldInteraction() { ActionLangCode = "loggingmod:wi-splittinglog-unload", MouseButton = EnumMouseButton.Right, // Unload with empty hand
                        RequireFreeHand = true },
                    new WorldInteraction() { ActionLangCode = AxeLangCode, MouseButton = EnumMouseButton.Right, // Process with axe in hand
                        Itemstacks = axes.ToArray() },
                    new WorldInteraction() { ActionLangCode = SawLangCode, MouseButton = EnumMouseButton.Right, // Process with saw in hand
                        Itemstacks = saws.ToArray() },
                };
            }).Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));

        }
    }
}
