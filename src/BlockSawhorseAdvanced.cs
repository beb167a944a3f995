/*
 * Overrides the sawhorse tool handling so axe work, with or without an off-hand knife, can consume
 * two loaded logs for a larger configured yield, while sawing keeps the base flow with the
 * advanced plank yield.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace LoggingMod;

// Advanced sawhorse: with two logs loaded, axe work consumes both for a bonus yield.
public class BlockSawhorseAdvanced : BlockSawhorse
{
    protected override int PlankYield => LoggingConfig.Current.AdvancedSawhorsePlankYield;
    protected override string AxeLangCode => "loggingmod:wi-sawhorseadvanced-axe";
    protected override string SawLangCode => "loggingmod:wi-sawhorseadvanced-saw";
    protected override string DebarkLangCode => "loggingmod:wi-sawhorseadvanced-debark";

    protected override bool ProcessWithTool(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, BEWorkstation be, ItemSlot toolSlot, ItemStack toolStack)
    {
        if (be.Inventory.Empty) return false;

        switch (toolStack.Collectible?.Tool)
        {
            case EnumTool.Axe when byPlayer.Entity.LeftHandItemSlot?.Itemstack?.Collectible?.Tool == EnumTool.Knife:
                // A load marked LoadedFromLogs is handled one log at a time with a single output,
                // before the log count is considered.
                if (be.Inventory.LoadedFromLogs)
                    return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
                        GetDebarkedLogOutput(world, be.Inventory.WoodType), "sounds/block/wood");
                // Debarking here ignores the DebarkYield property: one log gives one debarked log,
                // and the two-log path uses AdvancedSawhorseDebarkYield directly.
                if (be.Inventory.LogCount < 2)
                    return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
                        GetDebarkedLogOutput(world, be.Inventory.WoodType), "sounds/block/wood");
                // With two or more logs and, say, AdvancedSawhorseDebarkYield 4, two logs are
                // taken and 4 debarked logs are spawned in one stack.
                return ProduceOneConsumeTwo(world, byPlayer, blockSel, be, toolSlot,
                    GetDebarkedLogOutput(world, be.Inventory.WoodType, LoggingConfig.Current.AdvancedSawhorseDebarkYield),
                    "sounds/block/wood");
            case EnumTool.Axe:
                // As in the debark branch, LoadedFromLogs forces the single-log path with one
                // plain log as output.
                if (be.Inventory.LoadedFromLogs)
                    return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
                        GetLogOutput(world, be.Inventory.WoodType), "sounds/block/wood");
                // Mirrors the debark branch; without these guards ProduceOneConsumeTwo would take
                // two logs from a one-log load.
                if (be.Inventory.LogCount < 2)
                    return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
                        GetLogOutput(world, be.Inventory.WoodType), "sounds/block/wood");
                // two logs loaded - consume both and give a bonus
                return ProduceOneConsumeTwo(world, byPlayer, blockSel, be, toolSlot,
                    GetLogOutput(world, be.Inventory.WoodType, LoggingConfig.Current.AdvancedSawhorseLogYield),
                    "sounds/block/wood");

            // Sawing is unchanged from the base apart from PlankYield, which this class reads from
            // the advanced setting.
            case EnumTool.Saw:
                return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
                    GetPlankOutput(world, be.Inventory.WoodType, PlankYield), "sounds/tool/saw");

            default:
                return false;
        }
    }
}
