/*
 * Sets up the logging mod: it loads the config first, registers the mod's block, block entity and
 * behavior classes, and applies the attachable-storage bypass Harmony category once per process.
 * When assets are finalized it builds the TreeManager and edits loaded blocks in place. LogConvert
 * goes onto placed upright logs, SawhorseConstruct onto ground storage, and backpack-only storage
 * onto tree trunks when the config asks for it. On the server it starts the FellingListener with
 * that tree manager and applies every Harmony patch in the assembly. It also hooks CanUseBlock so
 * a knife or hammer used on a ground-storage pile of sticks or planks turns the pile into a frame
 * block.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LoggingMod;

public class Core : ModSystem
{
    /// <summary>
    /// Mod id string; the Harmony ids in this class are written as the same literal rather than
    /// read from it.
    /// </summary>
    public static string ModID => "loggingmod";

    private TreeManager _treeManager;
    private FellingListener _fellingListener;
    private Harmony _harmony;
    /// <summary>
    /// Static, so it is shared by every instance of this ModSystem in the process (for example the
    /// client and server instances in one game). The bypass category is therefore patched once, not
    /// once per side.
    /// </summary>
    private static bool _attachableBypassPatched;
    private ICoreServerAPI _sapi;

    public override void StartPre(ICoreAPI api)
    {
        // Runs before Start so that LoggingConfig.Current is filled when AssetsFinalize reads
        // TreeTrunkBackpackOnly.
        LoggingConfig.Load(api);
    }

    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockClass("BlockTreeTrunk", typeof(BlockTreeTrunk));
        api.RegisterBlockEntityClass("TreeTrunk", typeof(BETreeTrunk));
        // Each block entity type is registered under a bare name and under a "loggingtrunk." or
        // "loggingworkstation." prefixed name. Block JSON using either spelling then resolves to
        // the same class.
        api.RegisterBlockEntityClass("loggingtrunk.TreeTrunk", typeof(BETreeTrunk));

        api.RegisterBlockClass("BlockSawhorse", typeof(BlockSawhorse));
        api.RegisterBlockClass("BlockSawhorseStandard", typeof(BlockSawhorseStandard));
        api.RegisterBlockClass("BlockSawhorseAdvanced", typeof(BlockSawhorseAdvanced));

        api.RegisterBlockClass("BlockPlankFrame", typeof(BlockPlankFrame));
        api.RegisterBlockClass("BlockStorageRackFrame", typeof(BlockStorageRackFrame));
        api.RegisterBlockClass("BlockSawhorseFrame", typeof(BlockSawhorseFrame));
        api.RegisterBlockClass("BlockStandardSawhorseFrame", typeof(BlockStandardSawhorseFrame));
        api.RegisterBlockClass("BlockAdvancedSawhorseFrameA", typeof(BlockAdvancedSawhorseFrameA));
        api.RegisterBlockClass("BlockAdvancedSawhorseFrameB", typeof(BlockAdvancedSawhorseFrameB));
        api.RegisterBlockClass("BlockSplittingLog", typeof(BlockSplittingLog));
        api.RegisterBlockClass("BlockSplittingLogUpgrade", typeof(BlockSplittingLogUpgrade));
        api.RegisterBlockClass("BlockAdvancedSplittingLog", typeof(BlockAdvancedSplittingLog));
        api.RegisterBlockClass("BlockDebarkdSplittingLog", typeof(BlockDebarkdSplittingLog));
        api.RegisterBlockClass("BlockBoundSplittingLog", typeof(BlockBoundSplittingLog));
        api.RegisterBlockClass("BlockTrunkStorage", typeof(BlockTrunkStorage));
        api.RegisterBlockClass("BlockStickStorage", typeof(BlockStickStorage));
        api.RegisterBlockClass("BlockStickStorageFrame", typeof(BlockStickStorageFrame));

        api.RegisterBlockEntityClass("Workstation", typeof(BEWorkstation));
        api.RegisterBlockEntityClass("loggingworkstation.Workstation", typeof(BEWorkstation));
        api.RegisterBlockEntityClass("TrunkStorage", typeof(BETrunkStorage));
        api.RegisterBlockEntityClass("loggingtrunk.TrunkStorage", typeof(BETrunkStorage));
        api.RegisterBlockEntityClass("StickStorage", typeof(BEStickStorage));
        api.RegisterBlockEntityClass("loggingtrunk.StickStorage", typeof(BEStickStorage));
        api.RegisterBlockClass("BlockStickStorageFrame", typeof(BlockStickStorageFrame));

        api.RegisterBlockBehaviorClass("LogConvert", typeof(BlockBehaviorLogConvert));

        api.RegisterBlockClass("BlockResinRack", typeof(BlockResinRack));
        api.RegisterBlockEntityClass("ResinRack", typeof(BEResinRack));
        api.RegisterBlockEntityClass("loggingtrunk.ResinRack", typeof(BEResinRack));

        api.RegisterBlockClass("BlockHeatingRackFrame", typeof(BlockHeatingRackFrame));
        PlayerModelLibBlockStackFix.TryApply(api);

        // The flag is set before patching, so a second Start call in the same process skips this
        // block even if the first patch attempt threw.
        if (!_attachableBypassPatched)
        {
            _attachableBypassPatched = true;
            var harmony = new Harmony("loggingmod");
            harmony.PatchCategory(System.Reflection.Assembly.GetExecutingAssembly(), "loggingmod.attachablestoragebypass");
        }
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        // The tree manager is created here rather than in Start, so it sees the finalized asset
        // set. StartServerSide later passes this field to the FellingListener.
        _treeManager = new TreeManager();
        _treeManager.Mod = Mod;
        _treeManager.AssetsFinalize(api);

        int patched = 0;
        foreach (Block block in api.World.Blocks)
        {
            if (block?.Code == null) continue;
            // Only block codes starting with "log-placed-" and ending with "-ud" are touched. A
            // path like "log-placed-oak-ud" qualifies, while one ending in "-ns" does not.
            if (!block.Code.Path.StartsWith("log-placed-")) continue;
            if (!block.Code.Path.EndsWith("-ud")) continue;

            // The behavior array is rebuilt one longer, and LogConvert is appended last. With two
            // existing behaviors, the new array has length 3 and index 2 holds LogConvert.
            BlockBehavior[] newBehaviors = new BlockBehavior[block.BlockBehaviors.Length + 1];
            block.BlockBehaviors.CopyTo(newBehaviors, 0);
            newBehaviors[block.BlockBehaviors.Length] = new BlockBehaviorLogConvert(block);
            block.BlockBehaviors = newBehaviors;
            patched++;
        }
        api.Logger.Notification("[LoggingMod] Applied LogConvert to {0} log blocks.", patched);

        int sawhorsePatched = 0;
        foreach (Block block in api.World.Blocks)
        {
            if (block?.Code == null) continue;
            if (block.Code.Path.StartsWith("groundstorage"))
            {
                // Unlike the log patch, SawhorseConstruct is put at index 0 and the existing
                // behaviors are shifted up by one, so it runs ahead of the ground-storage
                // behaviors already on the block.
                var behaviors = new BlockBehavior[block.BlockBehaviors.Length + 1];
                behaviors[0] = new BlockBehaviorSawhorseConstruct(block);
                block.BlockBehaviors.CopyTo(behaviors, 1);
                block.BlockBehaviors = behaviors;
                sawhorsePatched++;
            }
        }
        api.Logger.Notification("[LoggingMod] Applied SawhorseConstruct to {0} groundstorage blocks.", sawhorsePatched);

        if (LoggingConfig.Current.TreeTrunkBackpackOnly)
        {
            int trunkRestricted = 0;
            foreach (Block block in api.World.Blocks)
            {
                if (block?.Code == null) continue;
                if (!block.Code.Path.StartsWith("treetrunk-")) continue;

                // This replaces the whole flag set with Backpack alone. Each affected code path is
                // also registered with AttachableStorageBypass, which the patched bypass category
                // consults.
                block.StorageFlags = EnumItemStorageFlags.Backpack;
                AttachableStorageBypass.Register(block.Code.Path);
                trunkRestricted++;
            }
            api.Logger.Notification("[LoggingMod] Restricted {0} tree trunk variants to backpack-only storage; registered for attachment-slot bypass.", trunkRestricted);
        }
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        // The listener receives _treeManager as it stands at this moment, so it gets the manager
        // built in AssetsFinalize only if that hook has already run.
        _fellingListener = new FellingListener(_treeManager);
        _fellingListener.Mod = Mod;
        _fellingListener.StartServerSide(api);

        _harmony = new Harmony("loggingmod");
        // PatchAll uses the same "loggingmod" id as the category patch in Start. Dispose's
        // UnpatchAll for that id therefore removes both sets.
        _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

        api.Event.CanUseBlock += OnCanUseBlock;
    }

    /// <summary>
    /// The value returned here is the event's answer for whether the block use may proceed. Every
    /// path returns true, so the default interaction is never blocked; the work is done as a side
    /// effect.
    /// </summary>
    private bool OnCanUseBlock(IServerPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel == null) return true;

        Block targetBlock = _sapi.World.BlockAccessor.GetBlock(blockSel.Position);
        // Only ground-storage piles are handled, matched on the code path prefix, the same test
        // that chose which blocks got SawhorseConstruct.
        if (!targetBlock.Code.Path.StartsWith("groundstorage")) return true;

        ItemSlot activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        ItemStack handitem = activeSlot?.Itemstack;
        if (handitem == null) return true;

        // With a knife, the stick-storage frame conversion is tried first and its result is
        // discarded. The sawhorse conversion then runs on whatever the position holds afterwards.
        if (handitem.Collectible?.Tool == EnumTool.Knife)
        {
            HandleKnifeOnSticksForStorage(byPlayer, blockSel, activeSlot);
            return HandleKnifeOnSticks(byPlayer, blockSel, activeSlot);
        }

        if (handitem.Collectible?.Tool == EnumTool.Hammer)
        {
            return HandleHammerOnPlanks(byPlayer, blockSel, activeSlot);
        }

        return true;
    }

    /// <summary>
    /// Converts a pile holding exactly StickStorageFrameConstants.RequiredSticks sticks into a
    /// stickstorageframe block. Every early exit leaves the world unchanged.
    /// </summary>
    private bool HandleKnifeOnSticksForStorage(
        IServerPlayer byPlayer,
        BlockSelection blockSel,
        ItemSlot activeSlot)
    {
        var container = _sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position) as IBlockEntityContainer;
        if (container == null) return true;

        var inv = container.Inventory;
        ItemSlot stickSlot = null;
        for (int i = 0; i < inv.Count; i++)
        {
            var slot = inv[i];
            // This takes the first slot whose item code path contains "stick" anywhere. Any other
            // slots in the pile are not examined.
            if (slot?.Itemstack?.Collectible?.Code?.Path?.Contains("stick") == true)
            {
                stickSlot = slot;
                break;
            }
        }

        if (stickSlot == null) return true;
        if (stickSlot.StackSize != StickStorageFrameConstants.RequiredSticks) return true;

        var frameBlock = _sapi.World.GetBlock(new AssetLocation("loggingmod:stickstorageframe"));
        // A null block or Id 0 is treated as "frame block not registered", and the conversion is
        // abandoned.
        if (frameBlock == null || frameBlock.Id == 0) return true;

        // The sticks are consumed as the frame's cost. The slot is emptied and marked dirty before
        // the ground storage is replaced with air (block id 0). The frame is then placed on that
        // spot as if clicked from above.
        stickSlot.Itemstack = null;
        stickSlot.MarkDirty();

        _sapi.World.BlockAccessor.SetBlock(0, blockSel.Position);

        var bs = new BlockSelection
        {
            Position = blockSel.Position.Copy(),
            Face = BlockFacing.UP
        };
        frameBlock.DoPlaceBlock(_sapi.World, byPlayer, bs, null);

        _sapi.World.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16, 0.75f);

        return true;
    }

    /// <summary>
    /// Converts a pile of exactly 18 sticks into a sawhorseframe variant that faces away from the
    /// player's look direction. A second block position, the filler, must be replaceable, or the
    /// player gets an error and nothing is consumed.
    /// </summary>
    private bool HandleKnifeOnSticks(
        IServerPlayer byPlayer,
        BlockSelection blockSel,
        ItemSlot activeSlot)
    {
        var container = _sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position) as IBlockEntityContainer;
        if (container == null) return true;

        var inv = container.Inventory;
        ItemSlot stickSlot = null;
        for (int i = 0; i < inv.Count; i++)
        {
            var slot = inv[i];
            if (slot?.Itemstack?.Collectible?.Code?.Path?.Contains("stick") == true)
            {
                stickSlot = slot;
                break;
            }
        }

        if (stickSlot == null) return true;
        if (stickSlot.StackSize != 18) return true;

        // Opposite of the horizontal facing derived from the player's yaw. If that facing is
        // north, the frame code used is "sawhorseframe-south".
        BlockFacing buildFacing = BlockFacing.HorizontalFromAngle(byPlayer.Entity.Pos.Yaw).Opposite;

        Block sawhorseFrameBlock = _sapi.World.GetBlock(
            new AssetLocation($"loggingmod:sawhorseframe-{buildFacing.Code}"));
        // If the facing-specific variant lookup returns null, the north variant is tried instead.
        if (sawhorseFrameBlock == null)
        {
            sawhorseFrameBlock = _sapi.World.GetBlock(
                new AssetLocation("loggingmod:sawhorseframe-north"));
        }
        if (sawhorseFrameBlock == null || sawhorseFrameBlock.Id == 0) return true;

        // The filler block sits one block away, opposite the build facing. For example, north gives
        // +1 on Z and east gives -1 on X.
        BlockPos fillerPos;
        switch (buildFacing.Code)
        {
            case "north": fillerPos = blockSel.Position.AddCopy(0, 0, 1); break;
            case "south": fillerPos = blockSel.Position.AddCopy(0, 0, -1); break;
            case "east": fillerPos = blockSel.Position.AddCopy(-1, 0, 0); break;
            case "west": fillerPos = blockSel.Position.AddCopy(1, 0, 0); break;
            default: fillerPos = blockSel.Position.AddCopy(0, 0, 1); break;
        }

        if (!_sapi.World.BlockAccessor.GetBlock(fillerPos).IsReplacableBy(sawhorseFrameBlock))
        {
            byPlayer.SendIngameError("", "Not enough space to build a sawhorse here");
            return true;
        }

        // The stack size was checked to equal 18 just above, so this difference is 0 when reached.
        int extra = stickSlot.StackSize - 18;
        var stickItem = stickSlot.Itemstack.Item;

        stickSlot.Itemstack = null;
        stickSlot.MarkDirty();

        _sapi.World.BlockAccessor.SetBlock(0, blockSel.Position);

        if (extra > 0)
        {
            _sapi.World.SpawnItemEntity(new ItemStack(stickItem, extra), blockSel.Position.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        var bs = new BlockSelection
        {
            Position = blockSel.Position.Copy(),
            Face = BlockFacing.UP
        };
        sawhorseFrameBlock.DoPlaceBlock(_sapi.World, byPlayer, bs, null);

        // After DoPlaceBlock, the frame's id is also written directly at the clicked position.
        _sapi.World.BlockAccessor.SetBlock(sawhorseFrameBlock.Id, blockSel.Position);

        _sapi.World.PlaySoundAt(new AssetLocation("sounds/block/wood"), blockSel.Position, 0, byPlayer, true, 16, 0.75f);

        return true;
    }

    /// <summary>
    /// Converts a pile of exactly 36 planks into a plankframe block whose wood and facing come from
    /// the plank stack and the player's yaw. As with the sawhorse, the filler position must be free
    /// first.
    /// </summary>
    private bool HandleHammerOnPlanks(
        IServerPlayer byPlayer,
        BlockSelection blockSel,
        ItemSlot activeSlot)
    {
        var container = _sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position) as IBlockEntityContainer;
        if (container == null) return true;

        var inv = container.Inventory;
        ItemSlot plankSlot = null;
        for (int i = 0; i < inv.Count; i++)
        {
            var slot = inv[i];
            // Planks are matched by the code path prefix "plank", and the first such slot is used.
            if (slot?.Itemstack?.Collectible?.Code?.Path?.StartsWith("plank") == true)
            {
                plankSlot = slot;
                break;
            }
        }

        if (plankSlot == null) return true;
        if (plankSlot.StackSize != 36) return true;

        string plankPath = plankSlot.Itemstack.Collectible.Code.Path;
        // The wood name is everything after the first dash. "plank-oak" gives "oak", and
        // "plank-dark-pine" gives "dark-pine". A path with no dash falls back to "oak".
        string plankWood = plankPath.Contains("-") ? plankPath.Substring(plankPath.IndexOf('-') + 1) : "oak";

        BlockFacing frameFacing = BlockFacing.HorizontalFromAngle(byPlayer.Entity.Pos.Yaw).Opposite;

        // With wood "pine" and facing "east", this requests "loggingmod:plankframe-pine-east". A
        // null lookup falls back to the oak north frame.
        Block plankFrame = _sapi.World.GetBlock(
            new AssetLocation($"loggingmod:plankframe-{plankWood}-{frameFacing.Code}"));
        if (plankFrame == null)
        {
            plankFrame = _sapi.World.GetBlock(
                new AssetLocation("loggingmod:plankframe-oak-north"));
        }
        if (plankFrame == null || plankFrame.Id == 0) return true;

        // Unlike the knife path's switch, the filler position here comes from
        // SawhorseFrameHelpers.GetFillerPosForward using the frame facing.
        BlockPos fillerPos = SawhorseFrameHelpers.GetFillerPosForward(blockSel.Position, frameFacing);
        if (!_sapi.World.BlockAccessor.GetBlock(fillerPos).IsReplacableBy(plankFrame))
        {
            byPlayer.SendIngameError("", "Not enough space to build a sawhorse here");
            return true;
        }

        // The same order as the stick conversions applies here: the planks are consumed, the pile
        // is cleared to air, and then the frame is placed from above.
        plankSlot.Itemstack = null;
        plankSlot.MarkDirty();

        _sapi.World.BlockAccessor.SetBlock(0, blockSel.Position);

        var bs = new BlockSelection
        {
            Position = blockSel.Position.Copy(),
            Face = BlockFacing.UP
        };
        plankFrame.DoPlaceBlock(_sapi.World, byPlayer, bs, null);

        _sapi.World.PlaySoundAt(new AssetLocation("sounds/block/planks"), blockSel.Position, 0, byPlayer, true, 16, 0.75f);

        return true;
    }

    public override void Dispose()
    {
        // Only the server side creates the listener and the Harmony instance, so on a client-only
        // instance both calls are skipped through the null checks.
        _fellingListener?.Dispose();
        _harmony?.UnpatchAll("loggingmod");
        // UnpatchAll also removed the bypass category, so the next Start applies it again.
        if (_harmony != null) _attachableBypassPatched = false;
    }
}
