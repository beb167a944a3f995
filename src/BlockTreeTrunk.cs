/*
 * Implements a placeable tree-trunk block whose block entity (BETreeTrunk) holds a log inventory
 * and a branch count, and which fills a multiblock footprint sized by log count and facing.
 * Placement reads the contents from the item stack's attributes, picks a block variant by wood,
 * size class, branch state and facing, checks that the footprint is free, and copies the state
 * into the block entity on the server. Knife, shears, axe and saw work as timed holds: Start
 * checks the tool and begins a shared static hold helper, Step continues it, Stop completes it and
 * applies the yield, and Cancel stops everything. Axe and saw use up logs and clear the whole
 * footprint once the trunk is empty. An empty-hand pickup, the drops and pick-block each turn the
 * state back into an item stack carrying the same attributes.
 */
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace LoggingMod
{
    /// <summary>
    /// Every handler looks up BETreeTrunk at the selected position and does nothing useful without
    /// it. Yields and the branch-removal rule are read from LoggingConfig.Current each time an
    /// action runs, so a config change applies to the next action.
    /// </summary>
    public class BlockTreeTrunk : Block
    {
        // Seconds to hold the knife or shears for one branch action.
        private const float BranchRemoveDuration = 2f;
        // Seconds to hold the axe or saw for one action.
        private const float ToolHoldDuration = 0.75f;

        // Core yields from each harvest action come from LoggingConfig.

        // Cost and batch size for branch removal with the knife.
        private const int SaplingBranchCost = 12;
        /// <summary>
        /// Equal to SaplingBranchCost, so one knife batch and one shears snip each use up to 12
        /// branches.
        /// </summary>
        private const int BranchRemoveBatchSize = 12;

        // Optional hook: transforms the sticks yielded by removing a batch of branches.
        // Receives the player and the base amount, returns the modified amount.
        // Null when not set.
        public static Func<IPlayer, int, int> StickYieldModifier;

        // Optional hook: when it returns true, snipping a sapling yields a second one.
        // Null when not set.
        public static Func<IPlayer, bool> BonusSaplingRoll;

        // First-person held animation codes per tool; null disables the animation.
        private const string DebranchAnimCode = null;
        private const string SaplingSnipAnimCode = null;
        private const string AxeAnimCode = null;
        private const string SawAnimCode = null;
        /// <summary>
        /// Each hold helper gets a predicate over world, player and selection plus the required
        /// hold time. The fields are static, so one helper per tool is shared by every trunk in the
        /// world. The knife predicate only needs one branch or more.
        /// </summary>
        private static readonly HarvestHoldInteraction _knifeHarvest = new HarvestHoldInteraction(
            (world, _, sel) => world.BlockAccessor.GetBlockEntity(sel.Position) is BETreeTrunk be && be.BranchCount > 0,
            BranchRemoveDuration);
        /// <summary>
        /// Shears need at least SaplingBranchCost branches. A trunk left with 6 branches can
        /// therefore be finished only by the knife.
        /// </summary>
        private static readonly HarvestHoldInteraction _shearsHarvest = new HarvestHoldInteraction(
            (world, _, sel) => world.BlockAccessor.GetBlockEntity(sel.Position) is BETreeTrunk be && be.BranchCount >= SaplingBranchCost,
            BranchRemoveDuration);
        // Axe and saw holds end at once while the branches must come off first.
        private static readonly HarvestHoldInteraction _axeHarvest = new HarvestHoldInteraction(
            (world, _, sel) => world.BlockAccessor.GetBlockEntity(sel.Position) is BETreeTrunk be && be.Inventory.LogCount >= 1
                && (be.BranchCount == 0 || !LoggingConfig.Current.RequireBranchRemovalForProcessing),
            ToolHoldDuration);
        /// <summary>
        /// The saw predicate is identical to the axe's: at least one log, plus the same branch rule
        /// when the config requires branch removal.
        /// </summary>
        private static readonly HarvestHoldInteraction _sawHarvest = new HarvestHoldInteraction(
            (world, _, sel) => world.BlockAccessor.GetBlockEntity(sel.Position) is BETreeTrunk be && be.Inventory.LogCount >= 1
                && (be.BranchCount == 0 || !LoggingConfig.Current.RequireBranchRemovalForProcessing),
            ToolHoldDuration);
        /// <summary>
        /// One controller per tool. They are started only on the server in OnBlockInteractStart and
        /// stopped in Stop, Step and Cancel.
        /// </summary>
        private static readonly HeldAnimationController _knifeAnim = new HeldAnimationController();
        private static readonly HeldAnimationController _shearsAnim = new HeldAnimationController();
        private static readonly HeldAnimationController _axeAnim = new HeldAnimationController();
        private static readonly HeldAnimationController _sawAnim = new HeldAnimationController();

        // Returns size class based on remaining log count
        public static string GetSizeClass(int logCount)
        {
            // Thresholds are inclusive upper bounds: 3 logs give xs, 4 give sm, 16 give lg, and 36
            // or more give xxl. Zero or negative counts also fall into xs.
            return logCount switch
            {
                <= 3  => "xs",
                <= 8  => "sm",
                <= 15 => "md",
                <= 24 => "lg",
                <= 35 => "xl",
                _ => "xxl"
            };
        }

        // Returns (sizeX, sizeY, sizeZ, originX, originY, originZ) for a multiblock size+facing.
        // Origin is the anchor block's local offset within the multiblock (0,0,0 = one end).
        // The dims describe the bounding box after rotation: the length runs along Z for
        // north/south facings and along X for east/west.
        public static (int sx, int sy, int sz, int cx, int cy, int cz) GetMultiblockDims(string size, string facing)
        {
            // For ("md","north") the anchor sits at local z 0, so the three cells run from the
            // anchor toward +Z. For ("md","south") the anchor sits at local z 2, so the cells run
            // from anchor.Z-2 to anchor.Z. Unknown pairs and xs give a single cell at the anchor.
            // The placement check and both removal loops share this table, so changing an entry
            // changes all three together.
            return (size, facing) switch
            {
                ("sm", "north") => (1, 1, 2, 0, 0, 0),
                ("sm", "east")  => (2, 1, 1, 1, 0, 0),
                ("sm", "south") => (1, 1, 2, 0, 0, 1),
                ("sm", "west")  => (2, 1, 1, 0, 0, 0),
                ("md", "north") => (1, 1, 3, 0, 0, 0),
                ("md", "east")  => (3, 1, 1, 2, 0, 0),
                ("md", "south") => (1, 1, 3, 0, 0, 2),
                ("md", "west")  => (3, 1, 1, 0, 0, 0),
                ("lg", "north") => (1, 1, 4, 0, 0, 2),
                ("lg", "east")  => (4, 1, 1, 1, 0, 0),
                ("lg", "south") => (1, 1, 4, 0, 0, 1),
                ("lg", "west")  => (4, 1, 1, 2, 0, 0),
                ("xl", "north") => (2, 2, 4, 0, 0, 2),
                ("xl", "east")  => (4, 2, 2, 1, 0, 0),
                ("xl", "south") => (2, 2, 4, 1, 0, 1),
                ("xl", "west")  => (4, 2, 2, 2, 0, 1),
                ("xxl", "north") => (2, 2, 5, 0, 0, 2),
                ("xxl", "east")  => (5, 2, 2, 2, 0, 0),
                ("xxl", "south") => (2, 2, 5, 1, 0, 2),
                ("xxl", "west")  => (5, 2, 2, 2, 0, 1),
                ("xs", _)        => (1, 1, 1, 0, 0, 0),
                _ => (1, 1, 1, 0, 0, 0)
            };
        }

        // Multiblock placement validity: every cell of the (sx,sy,sz) multiblock whose anchor sits
        // at (cx,cy,cz) must be replaceable (Replaceable > 5000). The anchor cell itself is skipped.
        private static bool CanPlaceMultiblock(IWorldAccessor world, BlockPos origin, int sx, int sy, int sz, int cx, int cy, int cz)
        {
            // Shifts from the anchor to the footprint's minimum corner. For example, md east with
            // its anchor at (10,5,20) has cx=2, so the minimum X is 8 and cells 8, 9 and 10 are
            // visited, with 10 skipped as the anchor.
            int originX = origin.X - cx;
            int originY = origin.Y - cy;
            int originZ = origin.Z - cz;

            for (int x = 0; x < sx; x++)
                for (int y = 0; y < sy; y++)
                    for (int z = 0; z < sz; z++)
                    {
                        if (x == cx && y == cy && z == cz) continue;
                        var cell = new BlockPos(originX + x, originY + y, originZ + z, origin.dimension);
                        var cellBlock = world.BlockAccessor.GetBlock(cell);
                        // A single blocking cell fails the whole footprint, and the method returns
                        // as soon as it finds one.
                        if (cellBlock.Replaceable <= 5000) return false;
                    }
            return true;
        }

        /// <summary>
        /// Only the anchor block is set here. The snapshot inventory is a throwaway object used
        /// just to read the stack's attributes. On failure it sets failureCode and returns false.
        /// On the client it passes the same checks and returns true without changing the world,
        /// because SetBlock and the block-entity copy are server-only.
        /// </summary>
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            // Read log count and wood type from the item stack attributes
            var invSnapshot = new TreeTrunkInventory(world.Api, null);
            invSnapshot.FromTreeAttributes(itemstack.Attributes);
            int logCount = invSnapshot.LogCount;
            string woodType = invSnapshot.WoodType;

            if (logCount <= 0 || woodType == null)
            {
                failureCode = "loggingmod:trunk-empty";
                return false;
            }

            var heldBlock = itemstack.Block;
            // A size variant on the held block takes precedence over the log count. Only a held
            // block without a size variant gets its size from GetSizeClass; for example, 10 logs
            // give md.
            string size = heldBlock?.Variant?.ContainsKey("size") == true ? heldBlock.Variant["size"] : null;
            string computedSize = size ?? GetSizeClass(logCount);
            string branches = heldBlock?.Variant?.ContainsKey("branches") == true
                ? heldBlock.Variant["branches"]
                : "no";

            // A trunk can only be placed with "yes" if it actually has branches to
            // keep; branch data is stored on the item stack.
            int itemBranchCount = itemstack.Attributes.GetInt("branchCount", 0);
            // The check uses the stack's branchCount attribute, which the pickup, GetDrops and
            // OnPickBlock paths write only when the count is above zero. A stack without it
            // therefore reads as 0.
            if (branches == "yes" && itemBranchCount == 0) branches = "no";

            // The trunk faces away from the player.
            var lookupFacing = BlockFacing.HorizontalFromAngle(byPlayer.Entity.Pos.Yaw).Opposite;

            // Strip "grown-" prefix — block codes use clean wood names
            string cleanWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;

            // The dimensions depend on the computed size and the facing code, which is the same
            // string used in the block code below.
            var (spawnSx, spawnSy, spawnSz, spawnCx, spawnCy, spawnCz) = GetMultiblockDims(computedSize, lookupFacing.Code);

            // Every other cell of the multiblock must be replaceable.
            if (!CanPlaceMultiblock(world, blockSel.Position, spawnSx, spawnSy, spawnSz, spawnCx, spawnCy, spawnCz))
            {
                failureCode = "notenoughspace";
                return false;
            }

            // Look up the block based on wood type, size, and facing. If a branched
            // variant does not exist for this wood/size, fall back to the bare trunk.
            AssetLocation blockCode = new AssetLocation($"loggingmod:treetrunk-{cleanWood}-{computedSize}-{branches}-{lookupFacing.Code}");
            // For example, if treetrunk-oak-lg-yes-east does not exist, it retries with
            // treetrunk-oak-lg-no-east. It also resets the branch count so the block entity starts
            // with zero branches, matching the bare variant.
            Block trunkBlock = world.GetBlock(blockCode);

            if (trunkBlock == null || trunkBlock.Id == 0)
            {
                if (branches == "yes")
                {
                    blockCode = new AssetLocation($"loggingmod:treetrunk-{cleanWood}-{computedSize}-no-{lookupFacing.Code}");
                    trunkBlock = world.GetBlock(blockCode);
                    itemBranchCount = 0;
                    branches = "no";
                }
            }

            // When the bare code also fails, or the request was already "no", the method ends here
            // with trunk-noblock.
            if (trunkBlock == null || trunkBlock.Id == 0)
            {
                failureCode = "loggingmod:trunk-noblock";
                return false;
            }

            if (world.Side == EnumAppSide.Server)
            {
                // The block entity can be looked up only after SetBlock has put the block in
                // place. Its inventory is then loaded from the stack, and its branch count is
                // taken from itemBranchCount, which may have been zeroed by the fallback above.
                world.BlockAccessor.SetBlock(trunkBlock.Id, blockSel.Position, itemstack);
                world.BlockAccessor.TriggerNeighbourBlockUpdate(blockSel.Position);

                // Copy inventory and branch state from item stack to block entity.
                if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BETreeTrunk be)
                {
                    be.Inventory.FromTreeAttributes(itemstack.Attributes);
                    be.BranchCount = itemBranchCount;
                    be.MarkDirty(true);
                }

                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
            }

            return true;
        }

        /// <summary>
        /// After the base placement succeeds, this copies only the inventory attributes into the
        /// block entity. The branch count is left to whatever the block entity already holds.
        /// </summary>
        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            if (!base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack)) return false;

            // Copy inventory and branch state from item stack to block entity
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BETreeTrunk be)
            {
                be.Inventory.FromTreeAttributes(byItemStack.Attributes);
                be.MarkDirty(true);
            }

            return true;
        }
        // Knife removes branches for sticks, shears snip saplings, axe splits off logs,
        // saw cuts planks; an empty hand picks the trunk up.
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // The held tool decides the branch: knife, shears, then axe or saw, then an empty
            // hand. Any other held item returns false. Animations start only on the server, and
            // only after the hold helper has accepted the start.
            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            ItemStack held = slot?.Itemstack;

            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BETreeTrunk;
            if (be == null) return false;

            if (held?.Collectible?.Tool == EnumTool.Knife)
            {
                bool started = _knifeHarvest.OnStart(world, byPlayer, blockSel);
                if (started && world.Side == EnumAppSide.Server) _knifeAnim.Start(byPlayer, DebranchAnimCode);
                return started;
            }

            if (held?.Collectible?.Tool == EnumTool.Shears)
            {
                bool started = _shearsHarvest.OnStart(world, byPlayer, blockSel);
                if (started && world.Side == EnumAppSide.Server) _shearsAnim.Start(byPlayer, SaplingSnipAnimCode);
                return started;
            }

            if (held?.Collectible?.Tool == EnumTool.Axe || held?.Collectible?.Tool == EnumTool.Saw)
            {
                // When the config requires branch removal, a branched trunk turns away the axe and
                // saw before any hold begins. The method still returns true, and only the server
                // sends the error text to the player.
                if (be.BranchCount > 0 && LoggingConfig.Current.RequireBranchRemovalForProcessing)
                {
                    // Branches must be stripped first — block both tools and surface feedback.
                    if (world.Side == EnumAppSide.Server)
                        (byPlayer as IServerPlayer)?.SendIngameError("",
                            Lang.Get("loggingmod:treetrunk-branches-first"));
                    return true;
                }

                if (held?.Collectible?.Tool == EnumTool.Axe)
                {
                    // An empty inventory is rejected here directly, before the helper's own
                    // predicate would check the same thing.
                    if (be.Inventory.LogCount < 1) return false;
                    bool started = _axeHarvest.OnStart(world, byPlayer, blockSel);
                    if (started && world.Side == EnumAppSide.Server) _axeAnim.Start(byPlayer, AxeAnimCode);
                    return started;
                }

                if (held?.Collectible?.Tool == EnumTool.Saw)
                {
                    if (be.Inventory.LogCount < 1) return false;
                    bool started = _sawHarvest.OnStart(world, byPlayer, blockSel);
                    if (started && world.Side == EnumAppSide.Server) _sawAnim.Start(byPlayer, SawAnimCode);
                    return started;
                }
            }

            // Bare-hand pickup. When the carryon mod is enabled, sneaking leaves the
            // interaction to carryon.
            if (held == null)
            {
                if (byPlayer.Entity.Controls.Sneak && world.Api.ModLoader.IsModEnabled("carryon")) return false;
                // The client reports success and leaves the pickup itself to the server.
                if (world.Side != EnumAppSide.Server) return true;

                var currentBlock = world.BlockAccessor.GetBlock(blockSel.Position);
                string branchVariant = currentBlock.Variant.ContainsKey("branches") ? currentBlock.Variant["branches"] : "no";
                // The pickup item's size comes from the current log count, and its facing is
                // always north. The branch variant is carried over from the placed block.
                var pickupBlock = GetTrunkItemBlock(world, be.Inventory.WoodType, be.Inventory.LogCount, branchVariant);
                if (pickupBlock == null) return false;

                var pickupStack = new ItemStack(pickupBlock, 1);
                // The contents move onto the stack as attributes, with branchCount added only when
                // above zero; TryPlaceBlock reads the same keys back. The inventory is then
                // cleared, so the logs exist only on the picked-up stack.
                be.Inventory.ToTreeAttributes(pickupStack.Attributes);
                if (be.BranchCount > 0)
                    pickupStack.Attributes.SetInt("branchCount", be.BranchCount);
                be.Inventory.Clear();
                be.MarkDirty(false);

                // Remove every block of the multiblock.
                string size = currentBlock.Variant.ContainsKey("size") ? currentBlock.Variant["size"] : "xs";
                string side = currentBlock.Variant.ContainsKey("side") ? currentBlock.Variant["side"] : "north";
                // The loop clears the footprint using the size and side variants of the block
                // standing there, not the size the remaining log count would give. Missing
                // variants fall back to xs and north.
                var (sizeX, sizeY, sizeZ, cx, cy, cz) = GetMultiblockDims(size, side);

                // The loop includes the anchor cell. For md south with the anchor at z=20, cells
                // 18, 19 and 20 are all set to block id 0.
                for (int x = 0; x < sizeX; x++)
                    for (int y = 0; y < sizeY; y++)
                        for (int z = 0; z < sizeZ; z++)
                            world.BlockAccessor.SetBlock(0, blockSel.Position.AddCopy(x - cx, y - cy, z - cz));

                // If the player's inventory cannot take the stack, it drops at the block's centre
                // instead.
                if (!byPlayer.InventoryManager.TryGiveItemstack(pickupStack, false))
                    world.SpawnItemEntity(pickupStack, blockSel.Position.ToVec3d().Add(0.5, 0.5, 0.5), null);
                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The tool is read fresh on every step, so swapping from a knife to an axe mid-hold sends
        /// the step to the axe helper. If the hotbar no longer holds one of the four tools, all
        /// animations stop, all helpers are cancelled, and returning false ends the hold.
        /// </summary>
        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            EnumTool? tool = slot?.Itemstack?.Collectible?.Tool;
            if (tool == EnumTool.Knife) return _knifeHarvest.OnStep(world, byPlayer, blockSel, secondsUsed);
            if (tool == EnumTool.Shears) return _shearsHarvest.OnStep(world, byPlayer, blockSel, secondsUsed);
            if (tool == EnumTool.Axe) return _axeHarvest.OnStep(world, byPlayer, blockSel, secondsUsed);
            if (tool == EnumTool.Saw) return _sawHarvest.OnStep(world, byPlayer, blockSel, secondsUsed);

            if (world.Side == EnumAppSide.Server)
            {
                _knifeAnim.Stop(byPlayer);
                _shearsAnim.Stop(byPlayer);
                _axeAnim.Stop(byPlayer);
                _sawAnim.Stop(byPlayer);
            }
            _knifeHarvest.OnCancel(world);
            _shearsHarvest.OnCancel(world);
            _axeHarvest.OnCancel(world);
            _sawHarvest.OnCancel(world);
            return false;
        }

        /// <summary>
        /// Each tool branch first stops its own animation, then asks its helper through TryComplete
        /// whether the hold lasted long enough. The block entity is re-read and re-checked only
        /// after that, so changes made during the hold are taken into account.
        /// </summary>
        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            ItemStack held = slot?.Itemstack;

            if (held?.Collectible?.Tool == EnumTool.Knife)
            {
                if (world.Side == EnumAppSide.Server) _knifeAnim.Stop(byPlayer);
                if (!_knifeHarvest.TryComplete(world, byPlayer, blockSel, secondsUsed)) return;
                var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BETreeTrunk;
                if (be == null) return;
                if (be.BranchCount <= 0) return;

                // For a trunk with 30 branches, three knife completions remove 12, 12 and then 6.
                int branchesToRemove = Math.Min(be.BranchCount, BranchRemoveBatchSize);

                // One stick per removed branch, passed through the optional hook and
                // scaled by the player's stick drop rate.
                int sticks = StickYieldModifier?.Invoke(byPlayer, branchesToRemove) ?? branchesToRemove;
                float stickMult = byPlayer.Entity.Stats.GetBlended("stickDropRate");
                int stickCount = (int)Math.Round(sticks * stickMult);

                be.BranchCount -= branchesToRemove;
                be.MarkDirty(true);

                // Branches gone: swap to the bare trunk.
                if (be.BranchCount == 0)
                {
                    // Missing variants fall back to oak, xs and north. The exchange is skipped
                    // when the bare block does not exist or is already the current block.
                    var currentBlock = world.BlockAccessor.GetBlock(blockSel.Position);
                    string wood = currentBlock.Variant.ContainsKey("wood") ? currentBlock.Variant["wood"] : "oak";
                    string size = currentBlock.Variant.ContainsKey("size") ? currentBlock.Variant["size"] : "xs";
                    string side = currentBlock.Variant.ContainsKey("side") ? currentBlock.Variant["side"] : "north";
                    var noBranchCode = new AssetLocation($"loggingmod:treetrunk-{wood}-{size}-no-{side}");
                    var noBranchBlock = world.GetBlock(noBranchCode);
                    if (noBranchBlock != null && noBranchBlock.Id != 0 && noBranchBlock.Id != currentBlock.Id)
                        world.BlockAccessor.ExchangeBlock(noBranchBlock.Id, blockSel.Position);
                }

                var stickItem = world.GetItem(new AssetLocation("game:stick"));
                if (stickItem != null)
                {
                    // Sticks spawn in stacks of at most MaxStackSize, or 64 when that value is not
                    // positive; for example, 150 sticks become stacks of 64, 64 and 22. A stick
                    // count of zero spawns nothing. If game:stick is missing, no sticks spawn but
                    // the branches are still removed.
                    int maxStack = stickItem.MaxStackSize > 0 ? stickItem.MaxStackSize : 64;
                    int remaining = stickCount;
                    while (remaining > 0)
                    {
                        int thisStack = Math.Min(maxStack, remaining);
                        SpawnTowardPlayer(world, byPlayer, blockSel.Position,
                            new ItemStack(stickItem, thisStack));
                        remaining -= thisStack;
                    }
                }
                // The knife takes one point of damage per removed branch.
                held.Collectible.DamageItem(world, byPlayer.Entity, slot, branchesToRemove, true);
                world.PlaySoundAt(new AssetLocation("sounds/block/leaves"), blockSel.Position, 0, byPlayer, true, 16f, 1f);
                return;
            }

            // Shears snip one free sapling of the trunk's wood off the branches.
            if (held?.Collectible?.Tool == EnumTool.Shears)
            {
                if (world.Side == EnumAppSide.Server) _shearsAnim.Stop(byPlayer);
                if (!_shearsHarvest.TryComplete(world, byPlayer, blockSel, secondsUsed)) return;
                if (!(world.BlockAccessor.GetBlockEntity(blockSel.Position) is BETreeTrunk shearsBe)) return;
                // The branch count is checked again after the hold. Below 12, nothing is snipped
                // and the shears take no damage.
                if (shearsBe.BranchCount < SaplingBranchCost) return;

                string shearsWood = shearsBe.Inventory.WoodType;
                if (shearsWood == null) return;
                string cleanWood = shearsWood.StartsWith("grown-")
                    ? shearsWood.Substring("grown-".Length) : shearsWood;

                // The sapling code uses the wood name without its grown- prefix. If the sapling
                // block is missing, the action ends before any branch is spent.
                Block sapling = world.GetBlock(new AssetLocation($"game:sapling-{cleanWood}-free"));
                if (sapling == null || sapling.Id == 0) return;

                // Taking the last branches swaps to the bare trunk, as the knife does.
                shearsBe.BranchCount -= SaplingBranchCost;
                shearsBe.MarkDirty(true);
                var branchedBlock = world.BlockAccessor.GetBlock(blockSel.Position);
                // The bare variant is found by replacing -yes- with -no- in the current block's
                // code.
                var bareTrunk = world.GetBlock(new AssetLocation(branchedBlock.Code.ToString().Replace("-yes-", "-no-")));
                if (shearsBe.BranchCount == 0 && bareTrunk != null && bareTrunk.Id != 0)
                    world.BlockAccessor.ExchangeBlock(bareTrunk.Id, blockSel.Position);

                SpawnTowardPlayer(world, byPlayer, blockSel.Position, new ItemStack(sapling, 1));
                // Optional hook: a second sapling.
                if (BonusSaplingRoll?.Invoke(byPlayer) == true)
                    SpawnTowardPlayer(world, byPlayer, blockSel.Position, new ItemStack(sapling, 1));
                held.Collectible.DamageItem(world, byPlayer.Entity, slot, 1, true);
                world.PlaySoundAt(new AssetLocation("sounds/block/leaves"), blockSel.Position, 0, byPlayer, true, 16f, 1f);
                return;
            }

            if (held?.Collectible?.Tool == EnumTool.Axe)
            {
                if (world.Side == EnumAppSide.Server) _axeAnim.Stop(byPlayer);
                if (!_axeHarvest.TryComplete(world, byPlayer, blockSel, secondsUsed)) return;

                var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BETreeTrunk;
                if (be == null || be.Inventory.LogCount < 1) return;

                string woodType = be.Inventory.WoodType;
                if (woodType == null) return;
                string cleanWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;

                // A hammer in the off hand yields debarked logs.
                ItemSlot offHandSlot = byPlayer.Entity.LeftHandItemSlot;
                bool offHandHammer = offHandSlot != null && offHandSlot.Itemstack?.Collectible?.Tool == EnumTool.Hammer;
                AssetLocation logAsset = offHandHammer
                    ? TreeManager.Instance?.GetDebarkedLogCode(cleanWood)
                    : TreeManager.Instance?.GetPlacedLogCode(cleanWood);
                if (logAsset == null) return;

                Block logBlock = world.GetBlock(logAsset);
                if (logBlock == null || logBlock.Id == 0) return;

                // Takes two logs whenever at least two remain, otherwise one. With 5 logs the
                // trunk drops to 3; with 1 log it drops to 0.
                bool takeTwo = be.Inventory.LogCount >= 2;
                be.Inventory.DecrementOne();
                if (takeTwo) be.Inventory.DecrementOne();
                // When the count reaches zero, UpdateTrunkBlock clears the whole footprint, so the
                // last axe stroke on a 1- or 2-log trunk removes the trunk.
                UpdateTrunkBlock(world, blockSel.Position, be);

                // The output size is the configured debark or log yield, and it is the same
                // whether one or two logs were taken.
                var output = new ItemStack(logBlock, offHandHammer ? LoggingConfig.Current.TreeTrunkDebarkYield : LoggingConfig.Current.TreeTrunkLogYield);
                SpawnTowardPlayer(world, byPlayer, blockSel.Position, output);
                held.Collectible.DamageItem(world, byPlayer.Entity, slot, 1, true);
                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
                be.MarkDirty(true);
                return;
            }

            // Saw cuts one log into planks; plank yield comes from config.
            if (held?.Collectible?.Tool == EnumTool.Saw)
            {
                if (world.Side == EnumAppSide.Server) _sawAnim.Stop(byPlayer);
                if (!_sawHarvest.TryComplete(world, byPlayer, blockSel, secondsUsed)) return;

                var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BETreeTrunk;
                if (be == null || be.Inventory.LogCount < 1) return;

                string woodType = be.Inventory.WoodType;
                if (woodType == null) return;
                string cleanWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;

                // The plank code from TreeManager is resolved as an item, not a block. Any missing
                // link stops the action before a log is consumed.
                AssetLocation plankAsset = TreeManager.Instance?.GetPlankCode(cleanWood);
                if (plankAsset == null) return;

                Item plankItem = world.GetItem(plankAsset);
                if (plankItem == null || plankItem.Id == 0) return;

                // The saw always takes exactly one log, so 5 logs become 4, whereas the axe would
                // take them from 5 to 3.
                be.Inventory.DecrementOne();
                UpdateTrunkBlock(world, blockSel.Position, be);

                var output = new ItemStack(plankItem, LoggingConfig.Current.TreeTrunkPlankYield);
                SpawnTowardPlayer(world, byPlayer, blockSel.Position, output);
                held.Collectible.DamageItem(world, byPlayer.Entity, slot, 1, true);
                world.PlaySoundAt(new AssetLocation("sounds/tool/saw"), blockSel.Position, 0, byPlayer, true, 16f, 1f);
                be.MarkDirty(true);
                return;
            }
        }

        /// <summary>
        /// Cancel stops all four animations and cancels all four helpers, whichever tool was in
        /// use, and then returns true.
        /// </summary>
        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel,
            EnumItemUseCancelReason cancelReason)
        {
            if (world.Side == EnumAppSide.Server)
            {
                _knifeAnim.Stop(byPlayer);
                _shearsAnim.Stop(byPlayer);
                _axeAnim.Stop(byPlayer);
                _sawAnim.Stop(byPlayer);
            }
            _knifeHarvest.OnCancel(world);
            _shearsHarvest.OnCancel(world);
            _axeHarvest.OnCancel(world);
            _sawHarvest.OnCancel(world);
            return true;
        }

        // Small impulse toward the player so output tumbles in their direction.
        private static void SpawnTowardPlayer(IWorldAccessor world, IPlayer byPlayer, BlockPos fromPos, ItemStack output)
        {
            // The item spawns at the block's centre. The target is the player's position raised by
            // half the local eye height. The direction is normalised and scaled to length 0.15, so
            // the output drifts toward the player's midsection at the same speed from any
            // distance.
            Vec3d spawnPos = fromPos.ToVec3d().Add(0.5, 0.5, 0.5);
            Vec3d target = byPlayer.Entity.Pos.XYZ.Add(0, byPlayer.Entity.LocalEyePos.Y * 0.5, 0);
            Vec3d velocity = target.Sub(spawnPos).Normalize().Mul(0.15);
            world.SpawnItemEntity(output, spawnPos, velocity);
        }

        /// <summary>
        /// Runs after logs are taken. The block's size variant is not changed here, so the
        /// footprint stays as placed until the last log is gone; then every cell, including the
        /// anchor, is set to block id 0.
        /// </summary>
        private static void UpdateTrunkBlock(IWorldAccessor world, BlockPos pos, BETreeTrunk be)
        {
            if (be.Inventory.LogCount <= 0)
            {
                // Trunk is empty — remove all blocks in the multiblock, using the size and
                // facing from the block code's variants.
                var multiBlock = world.BlockAccessor.GetBlock(pos);
                string size = multiBlock.Variant.ContainsKey("size") ? multiBlock.Variant["size"] : "xs";
                string facing = multiBlock.Variant.ContainsKey("side") ? multiBlock.Variant["side"] : "north";
                var (sizeX, sizeY, sizeZ, cx, cy, cz) = GetMultiblockDims(size, facing);

                for (int x = 0; x < sizeX; x++)
                    for (int y = 0; y < sizeY; y++)
                        for (int z = 0; z < sizeZ; z++)
                            world.BlockAccessor.SetBlock(0, pos.AddCopy(x - cx, y - cy, z - cz));
            }
            else
            {
                be.MarkDirty(true);
            }
        }

        // Get the correct item block code for the current trunk state
        private static Block GetTrunkItemBlock(IWorldAccessor world, string woodType, int logCount = 0, string branches = "no")
        {
            // A null wood type becomes oak, and the grown- prefix is stripped. Zero logs give xs;
            // otherwise the size comes from GetSizeClass. Item blocks always use the north facing.
            // If the exact code does not exist, the oak xs bare block is used, while the stack's
            // attributes still carry the real wood and logs. The method returns null only when
            // that fallback is also missing.
            string clean = woodType ?? "oak";
            if (clean.StartsWith("grown-")) clean = clean.Substring("grown-".Length);

            string size = logCount > 0 ? GetSizeClass(logCount) : "xs";
            var code = new AssetLocation($"loggingmod:treetrunk-{clean}-{size}-{branches}-north");
            var block = world.GetBlock(code);
            if (block == null || block.Id == 0)
            {
                code = new AssetLocation("loggingmod:treetrunk-oak-xs-no-north");
                block = world.GetBlock(code);
            }
            return block != null && block.Id != 0 ? block : null;
        }

        /// <summary>
        /// Returns at most one stack: the trunk item with the inventory attributes, plus
        /// branchCount when above zero. A missing block entity or an empty inventory drops nothing.
        /// </summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            var trunk = world.BlockAccessor.GetBlockEntity(pos) as BETreeTrunk;
            if (trunk != null && !trunk.Inventory.Empty)
            {
                var currentBlock = world.BlockAccessor.GetBlock(pos);
                // The size is derived from the log count.
                string branchVariant = currentBlock.Variant.ContainsKey("branches") ? currentBlock.Variant["branches"] : "no";
                var dropBlock = GetTrunkItemBlock(world, trunk.Inventory.WoodType, trunk.Inventory.LogCount, branchVariant);
                if (dropBlock != null)
                {
                    var dropStack = new ItemStack(dropBlock, 1);
                    trunk.Inventory.ToTreeAttributes(dropStack.Attributes);
                    if (trunk.BranchCount > 0)
                        dropStack.Attributes.SetInt("branchCount", trunk.BranchCount);
                    return new[] { dropStack };
                }
            }
            return Array.Empty<ItemStack>();
        }

        // Middle-click pick block should give the multiblock trunk item with contents preserved
        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            // Builds the same stack as GetDrops, but when there is no trunk state it falls back to
            // the base pick result instead of returning nothing.
            var trunk = world.BlockAccessor.GetBlockEntity(pos) as BETreeTrunk;
            if (trunk != null && !trunk.Inventory.Empty)
            {
                var currentBlock = world.BlockAccessor.GetBlock(pos);
                string branchVariant = currentBlock.Variant.ContainsKey("branches") ? currentBlock.Variant["branches"] : "no";
                var dropBlock = GetTrunkItemBlock(world, trunk.Inventory.WoodType, trunk.Inventory.LogCount, branchVariant);
                if (dropBlock != null)
                {
                    var pickStack = new ItemStack(dropBlock, 1);
                    trunk.Inventory.ToTreeAttributes(pickStack.Attributes);
                    if (trunk.BranchCount > 0)
                        pickStack.Attributes.SetInt("branchCount", trunk.BranchCount);
                    return pickStack;
                }
            }
            return base.OnPickBlock(world, pos);
        }

        // Stacking: never merge trunks
        public override int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority) => 0;

        /// <summary>
        /// Wood and log lines come from a throwaway inventory loaded from the stack. The wood name
        /// is localised under loggingmod:wood-&lt;wood&gt;, with the raw name as the fallback.
        /// Resin lines do not depend on the inventory and appear only when resinMaxMl is above
        /// zero.
        /// </summary>
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var invSnapshot = new TreeTrunkInventory(world.Api, null);
            if (inSlot.Itemstack == null) return;
            invSnapshot.FromTreeAttributes(inSlot.Itemstack.Attributes);
            if (!invSnapshot.Empty)
            {
                string wood = invSnapshot.WoodType ?? "unknown";
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-wood", Lang.Get($"loggingmod:wood-{wood}", wood)));
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-logs", invSnapshot.LogCount));
            }

            // Resin info
            float resinMax = inSlot.Itemstack.Attributes.GetFloat("resinMaxMl", 0f);
            if (resinMax > 0f)
            {
                // A charred trunk shows the charred line in place of the resin amount.
                bool isCharred = inSlot.Itemstack.Attributes.GetBool("charred", false);
                if (isCharred)
                {
                    dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-charred"));
                }
                else
                {
                    float drained = inSlot.Itemstack.Attributes.GetFloat("resinDrainedMl", 0f);
                    // For example, resinMax 250 with 99.6 drained leaves 150.4 available, shown as
                    // 150 of 250, because both casts truncate.
                    float available = resinMax - drained;
                    dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-resin",
                        (int)available, (int)resinMax));
                }
            }
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            // The list is built once per API under the cache key and reused for every trunk and
            // player. The tool lists therefore reflect the collectibles known at the first call,
            // whereas the base help is appended fresh on every call. Entries appear in the order
            // knife, shears, pickup, axe, saw.
            return ObjectCacheUtil.GetOrCreate(world.Api, "loggingmod-wi-treetrunk", () =>
            {
                var axeStacks = world.Collectibles
                    .Where(c => c?.Tool == EnumTool.Axe)
                    .Select(c => new ItemStack(c, 1))
                    .ToArray();

                var sawStacks = world.Collectibles
                    .Where(c => c?.Tool == EnumTool.Saw)
                    .Select(c => new ItemStack(c, 1))
                    .ToArray();

                var knifeStacks = world.Collectibles
                    .Where(c => c?.Tool == EnumTool.Knife)
                    .Select(c => new ItemStack(c, 1))
                    .ToArray();

                var shearsStacks = world.Collectibles
                    .Where(c => c?.Tool == EnumTool.Shears)
                    .Select(c => new ItemStack(c, 1))
                    .ToArray();

                return new[]
                {
                    new WorldInteraction
                    {
                        ActionLangCode = "loggingmod:wi-treetrunk-knife",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = knifeStacks
                    },
                    new WorldInteraction
                    {
                        ActionLangCode = "loggingmod:wi-treetrunk-shears",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = shearsStacks
                    },
                    new WorldInteraction
                    {
                        ActionLangCode = "loggingmod:wi-treetrunk-pickup",
                        MouseButton = EnumMouseButton.Right,
                        RequireFreeHand = true
                    },
                    new WorldInteraction
                    {
                        ActionLangCode = "loggingmod:wi-treetrunk-axe",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = axeStacks
                    },
                    new WorldInteraction
                    {
                        ActionLangCode = "loggingmod:wi-treetrunk-saw",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = sawStacks
                    }
                };
            }).Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }
    }
}
