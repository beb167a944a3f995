/*
 * Replaces a normal tree felling with spawned trunk items. StartServerSide hooks OnBreakBlock onto
 * the server's BreakBlock event, and Dispose unhooks it. For an axe break on a log of a known wood
 * type, OnBreakBlock collects the tree through ItemAxe.FindTree, or through FindTreeCompat and
 * SpreadTreeCompat when that returns nothing, then counts matching logs, resin logs and branchy
 * leaves. It marks those positions in FellingDropSuppression and lets SpawnTrunk split the logs
 * into trunk stacks at the lowest position. The static delegates let other code change the log
 * count and the resin capacity, and let it observe each felling.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace LoggingMod;

/// <summary>
/// Intercepts block breaks made with an axe. When the broken block is a log of a known
/// wood type and the tree holds enough logs, the collected trunk blocks have their own
/// drops suppressed and tree trunk items are spawned at the stump instead.
///
/// The tree is found with vanilla's <see cref="ItemAxe.FindTree"/>; if that finds nothing,
/// an iterative scan with an explicit queue is used instead.
/// </summary>
public class FellingListener
{
    private readonly TreeManager _treeManager;
    private ICoreServerAPI? _sapi;
    public Mod Mod { get; set; } = null!;
    /// <summary>
    /// Given the player and the counted logs, returns the log count to use; it runs before the
    /// MinLogsForTrunk check, so it can push a tree over or under the threshold.
    /// </summary>
    public static Func<IServerPlayer, int, int>? LogYieldModifier;
    /// <summary>
    /// Receives the player, the stump position, the wood name without its "grown-" prefix and the
    /// log count after LogYieldModifier.
    /// </summary>
    public static Action<IServerPlayer, BlockPos, string, int>? OnTreeFelled;
    /// <summary>
    /// Receives the player, wood name, logs in the trunk, MlPerLog and the computed capacity, and
    /// returns the capacity to store; when unset, the computed value is used.
    /// </summary>
    public static Func<IServerPlayer, string, int, float, float, float>? ResinCapacityModifier;

    public FellingListener(TreeManager treeManager) => _treeManager = treeManager;

    public void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        // OnBreakBlock never changes handling or dropQuantityMultiplier, so the broken block still
        // breaks as usual; trunk blocks lose their drops only through FellingDropSuppression.
        api.Event.BreakBlock += OnBreakBlock;
    }

    private void OnBreakBlock(IServerPlayer byPlayer, BlockSelection blockSel,
                              ref float dropQuantityMultiplier, ref EnumHandling handling)
    {
        var activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        // Only a collectible that is an ItemAxe starts a felling; any other held item, or an empty
        // hand, leaves the break untouched.
        if (activeSlot?.Itemstack?.Collectible is not ItemAxe axeTool)
        {
            _sapi!.World.Logger.VerboseDebug(
                $"[LoggingMod] Ignoring block break, active item is not an axe: {activeSlot?.Itemstack?.Collectible?.GetType().Name ?? "null"}");
            return;
        }

        var startBlock = _sapi!.World.BlockAccessor.GetBlock(blockSel.Position);
        if (startBlock?.Code == null) return;
        // The broken block itself must map to a wood type; that type decides which logs and leaves
        // count as part of the tree.
        var woodType = _treeManager.GetWoodType(startBlock.Code);
        if (woodType == null) return;

        // The two out values from FindTree are discarded; only the collected positions are used.
        var tree = axeTool.FindTree(_sapi.World, blockSel.Position, out _, out _);

        // Fall back to the iterative scan when vanilla finds nothing.
        if (tree.Count == 0)
        {
            tree = FindTreeCompat(_sapi.World, blockSel.Position);
        }
        if (tree.Count == 0) return;

        var logCount = 0;
        var branchCount = 0;
        var resinLogCount = 0;
        var stumpPos = blockSel.Position;
        var trunkPositions = new List<BlockPos>(tree.Count);
        foreach (var pos in tree)
        {
            // The stump is the lowest position found, starting from the broken block; on equal
            // heights the first one reached is kept.
            if (pos.Y < stumpPos.Y) stumpPos = pos;

            var block = _sapi.World.BlockAccessor.GetBlock(pos);
            if (block?.Code == null) continue;

            var blockWood = _treeManager.GetWoodType(block.Code);
            // Only logs of exactly the start block's wood type are counted and marked. Blocks of
            // other woods and plain leaves are not marked, so their drops are not suppressed.
            if (blockWood == woodType)
            {
                logCount++;
                if (_treeManager.IsResinBearingLog(block.Code)) resinLogCount++;
                trunkPositions.Add(pos);
            }
            else if (IsLeafBlock(block.Code, woodType) && IsBranchyLeaf(block.Code))
            {
                // Branchy leaves of the same wood count as branches.
                branchCount++;
                trunkPositions.Add(pos);
            }
        }

        var minLogs = LoggingConfig.Current.MinLogsForTrunk;
        // Example: with MinLogsForTrunk 5, a tree of 4 logs stops here unless LogYieldModifier
        // raises the count to at least 5.
        logCount = LogYieldModifier?.Invoke(byPlayer, logCount) ?? logCount;
        if (logCount < minLogs) return;
        // Branches are scaled by StickYieldRatio with half-away rounding; for example 7 branches
        // at 0.5 give 3.5, which rounds to 4.
        branchCount = (int)Math.Round(branchCount * LoggingConfig.Current.StickYieldRatio, MidpointRounding.AwayFromZero);

        // Only the collected positions have their drops suppressed.
        FellingDropSuppression.MarkRange(trunkPositions);

        // Marking comes before spawning. The marked set is static, and TryConsume clears each
        // position the first time it is queried.
        SpawnTrunk(byPlayer, stumpPos, woodType, logCount, branchCount, resinLogCount);

        // Removes the six-character "grown-" prefix, so observers get the plain wood name.
        var typeName = woodType.StartsWith("grown-") ? woodType[6..] : woodType;
        OnTreeFelled?.Invoke(byPlayer, stumpPos, typeName, logCount);
    }

    /// <summary>
    /// Iterative tree scan driven by explicit queues. Trunk blocks are collected first while
    /// adjacent leaves are queued and counted per leaf class; then the most common leaf class
    /// is merged into the tree.
    /// </summary>
    private Stack<BlockPos> FindTreeCompat(IWorldAccessor world, BlockPos startPos)
    {
        var queue = new Queue<Vec4i>();
        var leafQueue = new Queue<Vec4i>();
        var checkedPositions = new HashSet<BlockPos>();
        var trunkPositions = new Stack<BlockPos>();

        var axeBlock = world.BlockAccessor.GetBlock(startPos);
        if (axeBlock.Code == null) return trunkPositions;

        // All three attributes come from the struck block. A chop flag of false, a spread index
        // below 2 or a missing group code yields an empty result.
        var treeFellingGroupCode = axeBlock.Attributes?["treeFellingGroupCode"].AsString(null);
        var spreadIndex = axeBlock.Attributes?["treeFellingGroupSpreadIndex"].AsInt() ?? 0;
        if (axeBlock.Attributes?["treeFellingCanChop"].AsBool(true) == false) return trunkPositions;
        if (spreadIndex < 2) return trunkPositions;
        if (treeFellingGroupCode == null) return trunkPositions;

        // W of each Vec4i holds the spread index of the block at that position, and
        // SpreadTreeCompat uses it as the limit for how far spreading may continue.
        queue.Enqueue(new Vec4i(startPos, spreadIndex));
        checkedPositions.Add(startPos);

        // One counter per leaf class, for prefix digits 1 to 7, at index digit minus 1.
        var adjacentLeaves = new int[7];
        while (queue.Count > 0)
        {
            var pos = queue.Dequeue();
            trunkPositions.Push(new BlockPos(pos.X, pos.Y, pos.Z));
            // The count is checked after the push, so the trunk pass can stop holding 2501
            // positions.
            if (trunkPositions.Count > 2500) break;
            SpreadTreeCompat(pos, world.BlockAccessor, checkedPositions, startPos,
                             treeFellingGroupCode, queue, leafQueue, adjacentLeaves);
        }

        // Choose the leaf class with the most adjacent leaves and prefix its index so only
        // that class is merged into the tree.
        int max = 0, maxIndex = -1;
        // The strict comparison makes the lowest index win a tie. With no leaves counted, maxIndex
        // stays -1 and the code is left unchanged.
        for (int i = 0; i < adjacentLeaves.Length; i++) if (adjacentLeaves[i] > max) { max = adjacentLeaves[i]; maxIndex = i; }
        // Example: if class index 2 has the most leaves, the code becomes "3" followed by the
        // trunk code, which is how those leaves' group codes are written.
        if (maxIndex >= 0) treeFellingGroupCode = (maxIndex + 1) + treeFellingGroupCode;

        while (leafQueue.Count > 0)
        {
            var pos = leafQueue.Dequeue();
            trunkPositions.Push(new BlockPos(pos.X, pos.Y, pos.Z));
            if (trunkPositions.Count > 2500) break;
            // Passing null for the leaf queue and the counters means only blocks whose group code
            // equals the prefixed code spread in this pass. Leaves already queued during the trunk
            // pass are pushed whatever their class.
            SpreadTreeCompat(pos, world.BlockAccessor, checkedPositions, startPos,
                             treeFellingGroupCode, leafQueue, null, null);
        }

        return trunkPositions;
    }

    private void SpreadTreeCompat(Vec4i pos, IBlockAccessor blockAccessor, HashSet<BlockPos> checkedPositions,
        BlockPos startPos, string treeFellingGroupCode, Queue<Vec4i> queue,
        Queue<Vec4i>? leafQueue, int[]? adjacentLeaves)
    {
        foreach (var dir in Vec3i.DirectAndIndirectNeighbours)
        {
            var newPos = new BlockPos(pos.X + dir.X, pos.Y + dir.Y, pos.Z + dir.Z);
            // The search only grows upward in a cone: the horizontal distance minus one must be
            // below twice the height above the start. At 1 block up the distance must be under 3,
            // and at 0 blocks up it must be under 1, so nothing beside or below the start is
            // reached.
            var distanceToStart = MathF.Sqrt(newPos.HorDistanceSqTo(startPos.X, startPos.Z)) - 1f;
            if (distanceToStart >= 2f * (newPos.Y - startPos.Y)) continue;
            if (checkedPositions.Contains(newPos)) continue;

            var block = blockAccessor.GetBlock(newPos, 1);
            if (block.Code == null || block.Id == 0) continue;

            var blockTreeFellingGroupCode = block.Attributes?["treeFellingGroupCode"].AsString(null);
            Queue<Vec4i> activeQueue;
            // An exact match joins the queue being spread; during the trunk pass that is the trunk
            // queue, and during the leaf pass it is the leaf queue.
            if (blockTreeFellingGroupCode == treeFellingGroupCode)
            {
                activeQueue = queue;
            }
            else if (blockTreeFellingGroupCode != null && leafQueue != null && adjacentLeaves != null)
            {
                // Leaves carry the trunk's group code with a one-character prefix
                if (block.BlockMaterial == EnumBlockMaterial.Leaves &&
                    blockTreeFellingGroupCode.Length == treeFellingGroupCode.Length + 1 &&
                    blockTreeFellingGroupCode.EndsWithOrdinal(treeFellingGroupCode))
                {
                    activeQueue = leafQueue;
                    // The first character's digit value picks the class. For example, "4" followed
                    // by the trunk code counts at index 3, and non-digit characters are clamped to
                    // class 1 or 7.
                    var treeAdjacentLeavesIndex = GameMath.Clamp(blockTreeFellingGroupCode[0] - '0', 1, 7);
                    adjacentLeaves[treeAdjacentLeavesIndex - 1]++;
                }
                else continue;
            }
            else continue;

            var spreadIndex = block.Attributes?["treeFellingGroupSpreadIndex"].AsInt() ?? 0;
            // A block can only continue the spread if its own spread index is no higher than its
            // parent's.
            if (pos.W < spreadIndex) continue;

            // A position is marked checked only after passing every test, so a block rejected
            // above can still be reached from another neighbour.
            checkedPositions.Add(newPos);
            activeQueue.Enqueue(new Vec4i(newPos, spreadIndex));
        }
    }

    private static bool IsLeafBlock(AssetLocation code, string woodType)
    {
        var path = code.Path;
        if (!path.StartsWith("leaves-") && !path.StartsWith("leavesbranchy-")) return false;
        var typeName = woodType.StartsWith("grown-") ? woodType[6..] : woodType;
        // This is a substring test on the wood name without its prefix: any leaf path containing
        // "-" followed by that name matches.
        return path.Contains($"-{typeName}");
    }

    private static bool IsBranchyLeaf(AssetLocation code) => code.Path.StartsWith("leavesbranchy-");

    private void SpawnTrunk(IServerPlayer byPlayer, BlockPos stumpPos, string woodType, int logCount, int branchCount, int resinLogCount)
    {
        var typeName = woodType.StartsWith("grown-") ? woodType[6..] : woodType;
        var maxLogs = LoggingConfig.Current.MaxLogsPerTrunk;

        var remainingLogs = logCount;
        var remainingBranch = branchCount;
        var remainingResin = resinLogCount;
        var count = 0;

        // Centre of the stump block.
        var baseDropPos = stumpPos.ToVec3d().Add(0.5, 0.5, 0.5);

        // Logs are cut into trunks of at most MaxLogsPerTrunk, and branches and resin logs are
        // shared in proportion. Example: 10 logs, cap 4, 6 branches and 3 resin logs give trunks
        // of 4, 4 and 2 logs, with 2, 2 and 2 branches and 1, 1 and 1 resin logs; the last trunk
        // takes whatever remains.
        while (remainingLogs > 0)
        {
            var perTrunk = Math.Min(remainingLogs, maxLogs);
            remainingLogs -= perTrunk;
            var perBranch = remainingLogs > 0
                ? (int)Math.Round(branchCount * ((double)perTrunk / logCount))
                : remainingBranch;
            remainingBranch -= perBranch;
            var perResin = remainingLogs > 0
                ? (int)Math.Round(resinLogCount * ((double)perTrunk / logCount))
                : remainingResin;
            remainingResin -= perResin;

            // Whether the trunk has branches picks the "yes" or "no" variant of the trunk block.
            var branchSuffix = perBranch > 0 ? "yes" : "no";
            var sizeClass = BlockTreeTrunk.GetSizeClass(perTrunk);

            // Prefix needed for non-default domain
            var blockCode = new AssetLocation($"loggingmod:treetrunk-{typeName}-{sizeClass}-{branchSuffix}-north");
            var block = _sapi!.World.GetBlock(blockCode);

            if (block == null || block.Id == 0)
            {
                _sapi.World.Logger.Error(
                    $"[LoggingMod] Could not resolve treetrunk block for wood '{typeName}' size '{sizeClass}' branches '{branchSuffix}', dropping logs as fallback.");
                DropLogsAsFallback(stumpPos, woodType, perTrunk);
                // A trunk that falls back to plain logs does not increase count, so it adds no
                // stacking height and is left out of the trunk total that is logged.
                continue;
            }

            var stack = new ItemStack(block, 1);

            var attrInventory = new TreeTrunkInventory(_sapi, null);

            // The wood name without the prefix is tried first, then the full wood type.
            var ok = attrInventory.TrySetLogs(typeName, perTrunk);
            if (!ok) ok = attrInventory.TrySetLogs(woodType, perTrunk);

            // Logs are written to the stack's attributes only if one of the TrySetLogs calls
            // succeeded.
            if (ok) attrInventory.ToTreeAttributes(stack.Attributes);
            if (perBranch > 0) stack.Attributes.SetInt("branchCount", perBranch);
            if (perResin > 0) stack.Attributes.SetInt("resinLogCount", perResin);

            var cfg = LoggingConfig.Current;
            var ownMl = cfg.MlPerLog;
            // only pine and acacia trunks hold resin
            var chamberMl = typeName is "pine" or "acacia"
                ? ownMl * perTrunk + cfg.MlPerLeakyLog * perResin
                : 0f;
            // Example: with MlPerLog 10 and MlPerLeakyLog 5, a pine trunk of 4 logs with 1 resin
            // log gets 10 × 4 + 5 × 1 = 45 ml, and resinMaxMl is stored only when the result is
            // above zero.
            var maxMl = ResinCapacityModifier?.Invoke(byPlayer, typeName, perTrunk, ownMl, chamberMl) ?? chamberMl;
            if (maxMl > 0) stack.Attributes.SetFloat("resinMaxMl", maxMl);

            // scatter each trunk slightly and stack them upward so they don't spawn in one point
            var jitterX = (_sapi.World.Rand.NextDouble() - 0.5) * 0.5;
            var jitterZ = (_sapi.World.Rand.NextDouble() - 0.5) * 0.5;
            var jitterY = (_sapi.World.Rand.NextDouble() - 0.5) * 0.08;
            // The offset is up to ±0.25 horizontally and ±0.04 vertically, and each trunk is
            // raised 0.28 more; the third trunk (count 2) sits about 0.56 above the stump centre.
            var dropPos = new Vec3d(baseDropPos.X + jitterX, baseDropPos.Y + count * 0.28 + jitterY, baseDropPos.Z + jitterZ);

            _sapi.World.SpawnItemEntity(stack, dropPos);
            count++;
        }

        _sapi!.World.Logger.Notification(
            $"[LoggingMod] Felled tree: spawned {count} trunk(s) from {logCount} logs/{branchCount} branches/{resinLogCount} resin logs of '{typeName}' at {stumpPos}");

        _sapi.World.PlaySoundAt(new AssetLocation("sounds/block/wood"),
            baseDropPos.X, baseDropPos.Y, baseDropPos.Z, byPlayer, randomizePitch: true, range: 32f);
    }

    private void DropLogsAsFallback(BlockPos pos, string woodType, int logCount)
    {
        var typeName = woodType.StartsWith("grown-") ? woodType[6..] : woodType;
        // The plain name is looked up first, then the full wood type; if neither resolves, or the
        // block is missing or has id 0, the logs are dropped silently.
        var baseCode = _treeManager.GetUprightLogCode(typeName) ?? _treeManager.GetUprightLogCode(woodType);
        if (baseCode == null) return;
        var block = _sapi!.World.GetBlock(baseCode);
        if (block == null || block.Id == 0) return;
        // All the logs of the failed trunk go into one stack at the stump centre.
        _sapi.World.SpawnItemEntity(new ItemStack(block, logCount),
                             pos.ToVec3d().Add(0.5, 0.5, 0.5));
    }

    public void Dispose()
    {
        // Only unhooks if StartServerSide ran, since _sapi is set there.
        if (_sapi != null)
            _sapi.Event.BreakBlock -= OnBreakBlock;
    }
}
