using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LoggingMod;

/// <summary>
/// Base block for workstations that process tree trunks into materials.
/// Each subclass defines how it processes trunks.
///
/// Lifecycle:
///   1. Player places a treetrunk item onto the block
///   2. OnBlockInteractStart gives it to the BE
///   3. Player holds right-click with a tool
///   4. If BE has a trunk: ProcessWithTool() is called once the hold completes
///   5. If BE is empty and the player right-clicks with an empty hand or a non-tool item: try to auto-load a trunk from inventory
///   6. Player right-clicks with an empty hand → take trunk back as item
/// </summary>
public abstract class BlockWorkstation : Block
{
    /// <summary>
    /// Seconds a tool hold on the workstation takes.
    /// </summary>
    private const float InteractDuration = 0.75f;

    /// <summary>
    /// Called when a tool hold on this workstation completes.
    /// Implementations that process a trunk are responsible for emptying the BE
    /// and returning the trunk to the player as an item via:
    ///   world.SpawnItemEntity(trunk, pos.Add(0.5,0.5,0.5));
    ///   OR byPlayer.InventoryManager.TryGiveItemstack(trunk);
    /// </summary>
    protected abstract bool ProcessWithTool(
        IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel,
        BEWorkstation be, ItemSlot toolSlot, ItemStack toolStack);

    /// <summary>
    /// Spawns an item from the workstation toward the player so it arcs out naturally.
    /// </summary>
    protected static void SpawnTowardPlayer(IWorldAccessor world, IPlayer byPlayer, BlockPos fromPos, ItemStack output)
    {
        // Spawns 1.2 blocks up from the block corner at the horizontal centre, so the item clears
        // the workstation's top.
        var spawnPos = fromPos.ToVec3d().Add(0.5, 1.2, 0.5);
        // Bias toward player's upper body (head/chest) rather than feet so the
        // item arcs naturally rather than landing at their feet
        var playerTarget = byPlayer.Entity.Pos.XYZ.Add(0, byPlayer.Entity.LocalEyePos.Y * 0.5, 0);
        // Unit direction times 0.15 gives a fixed launch speed whatever the player's distance.
        var playerDir = playerTarget.Sub(spawnPos).Normalize();
        var velocity = playerDir.Mul(0.15);
        world.SpawnItemEntity(output, spawnPos, velocity);
    }

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        // Place the block first — only restore workstation state on success
        if (!base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack)) return false;

        if (byItemStack != null &&
            world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEWorkstation be)
        {
            // Workstation contents travel in the item stack's attributes, the same format
            // OnPickBlock writes via GetSelfDrop.
            be.Inventory.FromTreeAttributes(byItemStack.Attributes);
        }
        return true;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEWorkstation be)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        var heldSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        var held = heldSlot?.Itemstack;

        // ── Remove contents with empty hand ───────────────────────────────
        if (held == null)
        {
            if (!be.Inventory.Empty)
            {
                if (world.Side == EnumAppSide.Server)
                {
                    var unloadStack = be.BuildUnloadStack(world);
                    // BuildUnloadStack returns null while the load is incomplete; returning true
                    // still consumes the click so nothing else happens.
                    if (unloadStack == null) return true; // not fully loaded yet — do nothing
                    // The unload stack is built before clearing, and clearing happens before it is
                    // handed out, so the contents cannot be taken twice.
                    be.Inventory.Clear();
                    be.InvalidateMesh();
                    be.MarkDirty(redrawOnClient: true);
                    // When the inventory is full the stack drops one block above the workstation.
                    if (!byPlayer.InventoryManager.TryGiveItemstack(unloadStack))
                        world.SpawnItemEntity(unloadStack, blockSel.Position.ToVec3d().Add(0.5, 1, 0.5));
                    world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.5f);
                }
                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                return true;
            }

            // Empty workstation: auto-load trunk from inventory
            return TryAutoLoadTrunk(world, byPlayer, be);
        }

        // ── Load a TreeTrunk item onto the workstation ────────────────────
        if (held.Block?.Code?.Domain == "loggingmod" &&
            held.Block.Code.Path.StartsWith("treetrunk"))
        {
            if (LoggingConfig.Current.RequireBranchRemovalForProcessing)
            {
                // Blocks without a branches variant count as debranched; a trunk is refused if
                // either the variant or the branchCount attribute shows branches.
                var branchesVariant = held.Block.Variant.ContainsKey("branches") ? held.Block.Variant["branches"] : "no";
                int branchCount = held.Attributes.GetInt("branchCount", 0);
                if (branchesVariant == "yes" || branchCount > 0)
                {
                    if (world.Side == EnumAppSide.Server)
                        (byPlayer as IServerPlayer)?.SendIngameError("", Lang.Get("loggingmod:treetrunk-branches-first"));
                    // Returns true even when refusing, so the click is consumed and the error
                    // shown instead of falling through to other handlers.
                    return true;
                }
            }

            // A trunk on an occupied workstation is still claimed (returns true) but is neither
            // loaded nor taken from the hand.
            if (be.Inventory.Empty && world.Side == EnumAppSide.Server)
            {
                be.Inventory.FromTreeAttributes(held.Attributes);
                be.InvalidateMesh();
                be.MarkDirty(redrawOnClient: true);
                heldSlot.TakeOutWhole();
                heldSlot.MarkDirty();
                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }

        // ── Load vanilla logs ─────────────────────────────────────────────
        if (IsVanillaLog(held, out string woodType))
        {
            if (!be.Inventory.Empty) return false;
            if (world.Side == EnumAppSide.Server)
            {
                // At most 16 logs load per click; e.g. a stack of 20 leaves 4 in hand.
                int toConsume = System.Math.Min(held.StackSize, 16);
                be.Inventory.TrySetLogs(woodType, toConsume);
                // Marks the contents as coming from plain logs rather than a trunk item.
                be.Inventory.LoadedFromLogs = true;
                be.InvalidateMesh();
                be.MarkDirty(redrawOnClient: true);
                heldSlot.TakeOut(toConsume);
                heldSlot.MarkDirty();
                world.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16f, 0.75f);
            }
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return true;
        }

        // ── Auto-load a trunk when empty and not holding a tool ───────────
        if (be.Inventory.Empty)
        {
            // A tool on an empty workstation returns false, so no hold starts with nothing to
            // process.
            if (held.Collectible?.Tool != null) return false;
            return TryAutoLoadTrunk(world, byPlayer, be);
        }

        // ── Process with held tool ────────────────────────────────────────
        bool started = _harvest.OnStart(world, byPlayer, blockSel);
        // The animation is driven from the server only; the harvest hold runs on both sides.
        if (started && world.Side == EnumAppSide.Server)
            _anim.Start(byPlayer, GetHoldAnimCode(heldSlot?.Itemstack?.Collectible?.Tool));
        return started;
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return _harvest.OnStep(world, byPlayer, blockSel, secondsUsed);
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.Side == EnumAppSide.Server) _anim.Stop(byPlayer);
        // Processing happens only when the shared hold reports a completed duration; an early
        // release does nothing.
        if (!_harvest.TryComplete(world, byPlayer, blockSel, secondsUsed)) return;
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEWorkstation be)
            return;
        var heldSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        var held = heldSlot?.Itemstack;
        // The held item is read again at stop time, since it may have changed during the hold.
        if (held == null) return;
        ProcessWithTool(world, byPlayer, blockSel, be, heldSlot, held);
    }

    public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world,
        IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
    {
        if (world.Side == EnumAppSide.Server) _anim.Stop(byPlayer);
        _harvest.OnCancel(world);
        return true;
    }

    // ── Auto-load trunk helper ───────────────────────────────────────────

    /// <summary>
    /// Attempts to load any trunk item from the player's inventory into an empty workstation.
    /// </summary>
    private static bool TryAutoLoadTrunk(IWorldAccessor world, IPlayer byPlayer, BEWorkstation be)
    {
        var cfg = LoggingConfig.Current;
        bool requireDebranched = cfg.RequireBranchRemovalForProcessing;
        // Under the branch-removal setting only debranched trunks qualify, so auto-loading never
        // bypasses the check used for a trunk held in hand.
        var trunkSlot = FindTrunkSlot(byPlayer, requireDebranched);
        if (trunkSlot?.Itemstack == null) return false;

        var trunkStack = trunkSlot.Itemstack;

        if (world.Side == EnumAppSide.Server)
        {
            be.Inventory.FromTreeAttributes(trunkStack.Attributes);
            be.InvalidateMesh();
            be.MarkDirty(redrawOnClient: true);
            trunkSlot.TakeOutWhole();
            trunkSlot.MarkDirty();
            world.PlaySoundAt(new AssetLocation("sounds/block/wood"), be.Pos, 0, byPlayer, true, 16f, 0.75f);
        }

        (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
        return true;
    }

    // ── Slot search helpers ───────────────────────────────────────────────

    internal static ItemSlot? FindTrunkSlot(IPlayer byPlayer, bool requireDebranched)
    {
        // The hotbar is searched before the backpack; the first matching slot in that order is
        // used.
        var hotbar = byPlayer.InventoryManager.GetOwnInventory(GlobalConstants.hotBarInvClassName);
        if (hotbar != null)
            foreach (var slot in hotbar)
                if (IsTrunkItem(slot.Itemstack, requireDebranched)) return slot;

        var backpack = byPlayer.InventoryManager.GetOwnInventory(GlobalConstants.backpackInvClassName);
        if (backpack != null)
            foreach (var slot in backpack)
                if (IsTrunkItem(slot.Itemstack, requireDebranched)) return slot;

        return null;
    }

    /// <summary>
    /// Same trunk test as the held-item path: loggingmod domain, treetrunk prefix and, if required,
    /// no branches by variant or attribute.
    /// </summary>
    internal static bool IsTrunkItem(ItemStack? stack, bool requireDebranched = false) =>
        stack?.Block?.Code?.Domain == "loggingmod" &&
        stack.Block.Code.Path.StartsWith("treetrunk") &&
        (!requireDebranched ||
         !((stack.Block.Variant.ContainsKey("branches") ? stack.Block.Variant["branches"] : "no") == "yes" ||
           stack.Attributes.GetInt("branchCount", 0) > 0));


    private static bool IsVanillaLog(ItemStack stack, out string woodType)
    {
        woodType = null!;
        if (stack.Block == null) return false;
        var code = stack.Block.Code.Path;
        if (!code.StartsWith("log-placed-") || !code.EndsWith("-ud")) return false;
        // Strips the prefix and suffix, e.g. "log-placed-oak-ud" gives "oak". Only upright logs
        // match.
        woodType = code[("log-placed-".Length)..^"-ud".Length];
        return true;
    }

    // ── Shared ───────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the hold-animation code to play when the player starts chopping/sawing.
    /// Null means no animation. Override in subclasses to enable.
    /// </summary>
    protected virtual string? GetHoldAnimCode(EnumTool? tool) => null;

    /// <summary>
    /// One shared instance serves every workstation; it only proceeds while the targeted
    /// workstation has contents and a tool is held.
    /// </summary>
    private static readonly HarvestHoldInteraction _harvest = new(
        (world, player, sel) =>
        {
            var w = world.BlockAccessor.GetBlockEntity(sel.Position) as BEWorkstation;
            return w != null && !w.Inventory.Empty && player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Tool != null;
        },
        InteractDuration);

    private static readonly HeldAnimationController _anim = new();

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Drop workstation contents when it is broken
        if (world.Side == EnumAppSide.Server &&
            world.BlockAccessor.GetBlockEntity(pos) is BEWorkstation be)
        {
            // Return whatever is in the workstation as a trunk item
            var storedStack = be.BuildUnloadStack(world);
            // Contents that are not fully loaded give a null stack, and no item is dropped for
            // them.
            if (storedStack != null)
                world.SpawnItemEntity(storedStack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        return CraftingReturnMaterials.GetReturnDrops(world, pos, this);
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        // Picking an empty workstation gives the plain block; a loaded one gives a stack carrying
        // its contents.
        if (world.BlockAccessor.GetBlockEntity(pos) is BEWorkstation be && !be.Inventory.Empty)
            return be.GetSelfDrop();
        return base.OnPickBlock(world, pos);
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

        // A temporary inventory only to read attributes for the tooltip; it is not tied to any
        // block.
        var inv = new TreeTrunkInventory(world.Api, null!);
        if (inSlot.Itemstack == null) return;
        inv.FromTreeAttributes(inSlot.Itemstack.Attributes);
        if (inv.Empty) return;

        if (inv.LoadedFromFirewood)
        {
            dsc.AppendLine(Lang.Get("loggingmod:workstation-firewood-loaded", inv.LogCount));
        }
        else
        {
            // Falls back to the raw wood type when no translation exists.
            dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-wood", Lang.Get($"loggingmod:wood-{inv.WoodType}", inv.WoodType)));
            dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-logs", inv.LogCount));
        }
    }
}
