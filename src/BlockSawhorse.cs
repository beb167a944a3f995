/*
 * Turns a player's tool use on a loaded sawhorse into an output stack. ProcessWithTool picks a
 * branch from the held tool and the off-hand item. A Get*Output helper then resolves the wood type
 * to a log, debarked log or plank stack through TreeManager, and a Produce helper removes input
 * from the block entity and spawns the result. Yields and help-text language codes are virtual
 * properties, so subclasses change amounts and labels without rewriting the flow.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Util;

namespace LoggingMod;

// Base primitive sawhorse. Axe: fells the loaded log. Saw: rips the loaded log into a plank.
public class BlockSawhorse : BlockWorkstation
{
    protected virtual string AxeLangCode => "loggingmod:wi-sawhorse-axe";
    protected virtual string SawLangCode => "loggingmod:wi-sawhorse-saw";
    protected virtual string DebarkLangCode => "loggingmod:wi-sawhorse-debark";

    /// <summary>
    /// Yields are read from LoggingConfig.Current on every access rather than stored, so each use
    /// takes whatever the current config holds.
    /// </summary>
    protected virtual int LogYield => LoggingConfig.Current.PrimitiveSawhorseLogYield;
    protected virtual int DebarkYield => LoggingConfig.Current.PrimitiveSawhorseDebarkYield;
    protected virtual int PlankYield => LoggingConfig.Current.PrimitiveSawhorsePlankYield;
    protected virtual string AxeAnimCode => null;
    protected virtual string SawAnimCode => null;

    protected override string GetHoldAnimCode(EnumTool? tool) => tool switch
    {
        EnumTool.Axe => AxeAnimCode,
        EnumTool.Saw => SawAnimCode,
        _ => null,
    };

    /// <summary>
    /// Returning false leaves the interaction unhandled, so an empty sawhorse or a tool that is
    /// neither axe nor saw does nothing.
    /// </summary>
    protected override bool ProcessWithTool(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, BEWorkstation be, ItemSlot toolSlot, ItemStack toolStack)
    {
        if (be.Inventory.Empty) return false;

        switch (toolStack.Collectible?.Tool)
        {
            // This guarded case must stay above the plain Axe case, which matches every axe and
            // would otherwise also catch the knife combination.
            case EnumTool.Axe when byPlayer.Entity.LeftHandItemSlot?.Itemstack?.Collectible?.Tool == EnumTool.Knife:
                return ProduceDebarkedLog(world, byPlayer, blockSel, be, toolSlot, DebarkYield);

            case EnumTool.Axe:
                return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
                    GetLogOutput(world, be.Inventory.WoodType, LogYield), "sounds/block/wood");

            case EnumTool.Saw:
                return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
                    GetPlankOutput(world, be.Inventory.WoodType, PlankYield), "sounds/tool/saw");

            default:
                return false;
        }
    }

    // Consumes one log and gives one output.
    protected static bool ProduceOne(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, BEWorkstation be, ItemSlot toolSlot, ItemStack output, string sound)
    {
        // A null output means the wood type could not be resolved, so the interaction is refused
        // on both sides.
        if (output == null) return false;
        // The client only reports success so the interaction continues; removing the log, spawning
        // the output, tool wear and sound all happen on the server.
        if (world.Side != EnumAppSide.Server) return true;

        be.TakeOne();
        be.MarkDirty(true);
        SpawnTowardPlayer(world, byPlayer, blockSel.Position, output);
        toolSlot.Itemstack?.Collectible?.DamageItem(world, byPlayer.Entity, toolSlot, 1);
        world.PlaySoundAt(new AssetLocation(sound), blockSel.Position, 0, byPlayer, true, 16, 1f);
        (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
        return true;
    }

    // Axe used with a knife in the off hand. One loaded log yields a single debarked log;
    // two or more logs loaded yield fullYield debarked logs.
    protected static bool ProduceDebarkedLog(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, BEWorkstation be, ItemSlot toolSlot, int fullYield)
    {
        // With fullYield 3, a single loaded log gives 1 debarked log and two or more give 3;
        // ProduceOne still removes just one log either way.
        int quantity = be.Inventory.LogCount >= 2 ? fullYield : 1;
        return ProduceOne(world, byPlayer, blockSel, be, toolSlot,
            GetDebarkedLogOutput(world, be.Inventory.WoodType, quantity), "sounds/block/wood");
    }

    protected static ItemStack GetLogOutput(IWorldAccessor world, string woodType, int quantity = 1)
    {
        if (woodType == null) return null;
        // The "grown-" prefix is stripped so a grown variant maps to the same lookup key, e.g.
        // "grown-oak" becomes "oak".
        string baseWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
        AssetLocation code = TreeManager.Instance?.GetPlacedLogCode(baseWood);
        if (code == null) return null;
        Block block = world.GetBlock(code);
        // A missing block, or one with Id 0, counts as unresolved and yields null, which makes the
        // Produce helpers refuse the interaction.
        return block != null && block.Id != 0 ? new ItemStack(block, quantity) : null;
    }

    protected static ItemStack GetDebarkedLogOutput(IWorldAccessor world, string woodType, int quantity = 1)
    {
        if (woodType == null) return null;
        string baseWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
        AssetLocation code = TreeManager.Instance?.GetDebarkedLogCode(baseWood);
        if (code == null) return null;
        Block block = world.GetBlock(code);
        return block != null && block.Id != 0 ? new ItemStack(block, quantity) : null;
    }

    // Consumes two logs and gives one output.
    protected static bool ProduceOneConsumeTwo(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, BEWorkstation be, ItemSlot toolSlot, ItemStack output, string sound)
    {
        // Callers must first check that at least two logs are loaded, because on the server this
        // takes two; the remaining steps mirror ProduceOne.
        if (output == null) return false;
        if (world.Side != EnumAppSide.Server) return true;

        be.TakeOne();
        be.TakeOne();
        be.MarkDirty(true);
        SpawnTowardPlayer(world, byPlayer, blockSel.Position, output);
        toolSlot.Itemstack?.Collectible?.DamageItem(world, byPlayer.Entity, toolSlot, 1);
        world.PlaySoundAt(new AssetLocation(sound), blockSel.Position, 0, byPlayer, true, 16, 1f);
        (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
        return true;
    }

    protected static ItemStack GetPlankOutput(IWorldAccessor world, string woodType, int quantity)
    {
        if (woodType == null) return null;
        string baseWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
        AssetLocation code = TreeManager.Instance?.GetPlankCode(baseWood);
        if (code == null) return null;
        // Planks resolve through GetItem rather than GetBlock, so they come out as an item stack;
        // null and Id 0 are handled as in GetLogOutput.
        Item item = world.GetItem(code);
        return item != null && item.Id != 0 ? new ItemStack(item, quantity) : null;
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        // The list is cached per block code path, so the scan over every collectible runs once;
        // the base block's help is appended on each call, outside the cache.
        return ObjectCacheUtil.GetOrCreate(world.Api, "loggingmod-wi-" + Code.Path, () =>
        {
            var axeItems = new List<ItemStack>();
            var sawItems = new List<ItemStack>();
            foreach (var obj in world.Collectibles)
            {
                if (obj == null) continue;
                if (obj.Tool == EnumTool.Axe) axeItems.Add(new ItemStack(obj, 1));
                if (obj.Tool == EnumTool.Saw) sawItems.Add(new ItemStack(obj, 1));
            }

            // Five hints in order: load, unload with a free hand, axe, saw and debark; the debark
            // hint lists the same axes as the axe hint and does not show the off-hand knife it
            // needs.
            return new WorldInteraction[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-sawhorse-load",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = new ItemStack[] { new ItemStack(world.GetBlock(new AssetLocation("loggingmod:treetrunk-oak-xs-no-north")), 1) },
                },
                new WorldInteraction
                {
                    ActionLangCode = "loggingmod:wi-sawhorse-unload",
                    MouseButton = EnumMouseButton.Right,
                    RequireFreeHand = true,
                },
                new WorldInteraction
                {
                    ActionLangCode = AxeLangCode,
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = axeItems.ToArray(),
                },
                new WorldInteraction
                {
                    ActionLangCode = SawLangCode,
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = sawItems.ToArray(),
                },
                new WorldInteraction
                {
                    ActionLangCode = DebarkLangCode,
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = axeItems.ToArray(),
                },
            };
        }).Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
    }
}
