/*
 * Builds the stacks given back when one of the mod's crafted blocks is broken. GetReturnDrops
 * picks a per-class list by the block's runtime type and reads wood, metal or colour from the
 * block's variant. Each list passes recipe amounts scaled by Return to AddItem or AddBlock, which
 * resolve the code against the world registry and skip anything that does not resolve. A block of
 * no listed class gets itself back as one stack.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod;

/// <summary>
/// 75% of the crafting recipe, as stacks, returned when a crafted block is broken.
/// </summary>
public static class CraftingReturnMaterials
{
    // 75% of the given amount, rounded half away from zero.
    private const float ReturnFraction = 0.75f;
    /// <summary>
    /// Rounds half away from zero: 18 gives 13.5 and so 14, 6 gives 4.5 and so 5, 4 gives 3, 2
    /// gives 1.5 and so 2, and 1 gives 0.75 and so 1; a zero result is skipped by the Add helpers.
    /// </summary>
    private static int Return(int required) => (int)Math.Round(required * ReturnFraction, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Stacks to spawn when the block is broken, chosen by the block's class.
    /// </summary>
    public static ItemStack[] GetReturnDrops(IWorldAccessor world, BlockPos pos, Block block)
    {
        // Wood resolved from the block's own variant.
        var wood = block.Variant.TryGetValue("wood", out var w) ? w : "oak";

        // Arms are tested top to bottom and the first match wins, so if one of these types derives
        // from another, its arm must stay above the base type's arm. A matched class whose codes
        // all fail to resolve yields an empty array, not the block itself; only the default arm's
        // null leads to the fallback.
        var drops = block switch
        {
            BlockSawhorseAdvanced   => AdvancedSawhorse(world, wood),
            BlockSawhorseStandard  s => StandardSawhorse(world, wood, s),
            BlockSawhorse           => PrimitiveSawhorse(world),
            BlockAdvancedSplittingLog => AdvancedSplittingLog(world, wood),
            BlockSplittingLog       => SplittingLog(world, wood),
            BlockTrunkStorage       => TrunkStorage(world, wood),
            BlockStickStorage       => StickStorage(world),
            BlockResinRack          => ResinRack(world, block),
            _                       => null,
        };

        // Unknown block: give back the block itself rather than nothing.
        return drops?.ToArray() ?? [new ItemStack(block, 1)];
    }

    // ── Class-specific stack lists ──────────────────────────────────────────

    private static List<ItemStack> PrimitiveSawhorse(IWorldAccessor world)
    {
        var list = new List<ItemStack>();
        // 18 sticks return 14 and 4 rope return 3.
        AddItem(list, world, "game:stick", Return(18));
        AddItem(list, world, "game:rope", Return(4));
        return list;
    }

    private static List<ItemStack> StandardSawhorse(IWorldAccessor world, string wood, Block block)
    {
        // metalnailsandstrips is per-metal, so it comes from the variant.
        var metal = block.Variant.TryGetValue("metal", out var m) ? m : "copper";

        var list = new List<ItemStack>();
        // When TreeManager.Instance is null the code lookup yields null, and the AssetLocation
        // overloads return early on a null code.
        AddItem(list, world, TreeManager.Instance?.GetPlankCode(wood), Return(StandardSawhorseFrameConstants.RequiredPlanks));
        AddBlock(list, world, TreeManager.Instance?.GetDebarkedLogCode(wood), Return(2));
        // Metal comes from the block's "metal" variant, falling back to "copper" when the variant
        // is absent.
        AddItem(list, world, "game:metalnailsandstrips-" + metal, Return(StandardSawhorseFrameConstants.RequiredNails));
        return list;
    }

    private static List<ItemStack> AdvancedSawhorse(IWorldAccessor world, string wood)
    {
        var list = new List<ItemStack>();
        // 36 planks return 27, 2 logs return 2, 2 plates return 2, 4 rods return 3 and 20 nails
        // return 15.
        AddItem(list, world, TreeManager.Instance?.GetPlankCode(wood), Return(36));
        AddBlock(list, world, TreeManager.Instance?.GetDebarkedLogCode(wood), Return(2));
        AddItem(list, world, "game:metalplate-iron", Return(2));
        AddItem(list, world, "game:rod-iron", Return(4));
        AddItem(list, world, "game:metalnailsandstrips-iron", Return(20));
        return list;
    }

    private static List<ItemStack> SplittingLog(IWorldAccessor world, string wood)
    {
        var list = new List<ItemStack>();
        // Return(1) is 1, so the log comes back whole.
        AddBlock(list, world, TreeManager.Instance?.GetPlacedLogCode(wood), Return(1));
        return list;
    }

    private static List<ItemStack> AdvancedSplittingLog(IWorldAccessor world, string wood)
    {
        var list = new List<ItemStack>();
        // One debarked log, 2 hoops return 2 and 8 nails return 6.
        AddBlock(list, world, TreeManager.Instance?.GetDebarkedLogCode(wood), Return(1));
        AddItem(list, world, "game:hoop-iron", Return(2));
        AddItem(list, world, "game:metalnailsandstrips-iron", Return(8));
        return list;
    }

    private static List<ItemStack> TrunkStorage(IWorldAccessor world, string wood)
    {
        var list = new List<ItemStack>();
        // 36 planks return 27, 4 rods return 3, and 10 nails give 7.5, which rounds to 8.
        AddItem(list, world, TreeManager.Instance?.GetPlankCode(wood), Return(36));
        AddItem(list, world, "game:rod-iron", Return(4));
        AddItem(list, world, "game:metalnailsandstrips-iron", Return(10));
        return list;
    }

    private static List<ItemStack> StickStorage(IWorldAccessor world)
    {
        var list = new List<ItemStack>();
        AddItem(list, world, "game:stick", Return(StickStorageFrameConstants.RequiredSticks));
        AddItem(list, world, "game:cattailtops", Return(StickStorageFrameConstants.RequiredCattailTops));
        return list;
    }

    private static List<ItemStack> ResinRack(IWorldAccessor world, Block block)
    {
        var color = block.Variant.TryGetValue("color", out var c) ? c : "blue";
        var list = new List<ItemStack>();
        // 18 sticks return 14 and 6 rope give 4.5, which rounds to 5; the bowl's colour comes from
        // the block's "color" variant and defaults to "blue".
        AddItem(list, world, "game:stick", Return(18));
        AddItem(list, world, "game:rope", Return(6));
        AddBlock(list, world, "game:bowl-" + color + "-fired", Return(1));   // colored, not always blue
        return list;
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private static void AddItem(List<ItemStack> list, IWorldAccessor world, string code, int qty)
    {
        // A quantity of zero or less adds nothing, so a rounded-down Return result never produces
        // an empty stack.
        if (qty <= 0) return;
        var item = world.GetItem(new AssetLocation(code));
        // An item that is missing or has id 0 counts as unresolved and is skipped without logging,
        // so a returned list can be shorter than its recipe or empty.
        if (item != null && item.Id != 0) list.Add(new ItemStack(item, qty));
    }

    private static void AddItem(List<ItemStack> list, IWorldAccessor world, AssetLocation code, int qty)
    {
        // This overload also returns on a null code, which is what a TreeManager lookup gives when
        // TreeManager.Instance is null.
        if (qty <= 0 || code == null) return;
        var item = world.GetItem(code);
        if (item != null && item.Id != 0) list.Add(new ItemStack(item, qty));
    }

    private static void AddBlock(List<ItemStack> list, IWorldAccessor world, string code, int qty)
    {
        if (qty <= 0) return;
        var block = world.GetBlock(new AssetLocation(code));
        // Same rule as for items: a null block or one with id 0 is left out of the list.
        if (block != null && block.Id != 0) list.Add(new ItemStack(block, qty));
    }

    private static void AddBlock(List<ItemStack> list, IWorldAccessor world, AssetLocation code, int qty)
    {
        if (qty <= 0 || code == null) return;
        var block = world.GetBlock(code);
        if (block != null && block.Id != 0) list.Add(new ItemStack(block, qty));
    }
}
