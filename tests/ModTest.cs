using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HostStandIn;
using LoggingMod;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

// The mod keeps static state (config, tree manager, drop suppression, shared holds).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoggingMod.Tests;

/// <summary>
/// Boots the stand-in server on the built mod folder, as the example does, with a fresh data folder,
/// and gives a player to act through the stand-in's dispatch.
/// </summary>
public abstract class ModTest : IDisposable
{
    protected GameHost Host;
    protected HostPlayer Player;
    protected string DataFolder;
    private readonly List<GameHost> _hosts = new();
    private readonly List<string> _dataFolders = new();

    protected ModTest() => Boot();

    /// <summary>Starts a world; the config JSON, when given, is the data folder's LoggingMod.json.</summary>
    protected GameHost Boot(string configJson = null, EnumAppSide side = EnumAppSide.Server, params string[] enabledMods)
    {
        Host?.Dispose();
        string data = DataFolder = Path.Combine(Path.GetTempPath(), "loggingmod-test-" + Guid.NewGuid());
        if (configJson != null)
        {
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "LoggingMod.json"), configJson);
        }
        Host = GameHost.Start(AppContext.BaseDirectory, data, side, enabledMods);
        _dataFolders.Add(data);
        _hosts.Add(Host);
        // Yaw 0 looks north, so what faces the player faces south.
        Player = Host.AddPlayer(0.5, 0, 5.5);
        // The hand is the last hotbar slot, so items given to the player do not land in it first.
        Player.ActiveSlotIndex = 9;
        return Host;
    }

    public void Dispose()
    {
        foreach (var host in _hosts) host.Dispose();
        foreach (var folder in _dataFolders) Directory.Delete(folder, true);
        // Shared holds stay blocked for 300 ms after completing, so the next test waits that out.
        if (_held) AfterHold();
    }

    protected static BlockPos P(int x, int y, int z) => new(x, y, z);

    protected CollectibleObject C(string code) =>
        (CollectibleObject)Host.World.GetBlock(new AssetLocation(code)) ?? Host.World.GetItem(new AssetLocation(code))
        ?? throw new ArgumentException("unknown code " + code);

    protected ItemStack Stack(string code, int size = 1) => new(C(code), size);

    protected Block At(BlockPos pos) => Host.World.GetBlock(pos);
    protected string CodeAt(BlockPos pos) => At(pos).Code.ToString();
    protected T Entity<T>(BlockPos pos) where T : BlockEntity => (T)Host.World.GetBlockEntity(pos);

    protected void Set(BlockPos pos, string code) => Host.World.SetBlock(C(code).Id, pos);

    protected ItemSlot Hold(string code, int size = 1) => Hold(code == null ? null : Stack(code, size));

    protected ItemSlot Hold(ItemStack stack)
    {
        Player.ActiveHotbarSlot.Itemstack = stack;
        return Player.ActiveHotbarSlot;
    }

    protected void OffHand(string code) => Player.Entity.LeftHandItemSlot.Itemstack = code == null ? null : Stack(code);

    private bool _held;

    protected bool Use(BlockPos pos, float seconds = 0)
    {
        _held |= seconds > 0;
        return Host.Use(Player, pos, seconds);
    }

    /// <summary>A completed hold blocks a restart of the same hold for 300 ms of real time.</summary>
    protected static void AfterHold() => System.Threading.Thread.Sleep(320);

    /// <summary>Items of that code spawned into the world so far, all stacks together.</summary>
    protected int Spawned(string code) =>
        Host.World.SpawnedItems.Where(s => s.Stack.Collectible.Code.ToString() == code).Sum(s => s.Stack.StackSize);

    protected List<ItemStack> SpawnedStacks(string codePrefix) =>
        Host.World.SpawnedItems.Select(s => s.Stack).Where(s => s.Collectible.Code.ToString().StartsWith(codePrefix)).ToList();

    /// <summary>How many of that code the player holds anywhere.</summary>
    protected int Carried(string code) =>
        Player.AllStacks.Where(s => s.Collectible.Code.ToString() == code).Sum(s => s.StackSize);

    /// <summary>How many logs a trunk item carries in its attributes.</summary>
    protected int LogsIn(ItemStack trunk)
    {
        var logs = new TreeTrunkInventory(Host, null);
        logs.FromTreeAttributes(trunk.Attributes);
        return logs.LogCount;
    }

    /// <summary>A trunk item as the felling makes it: the logs in its attributes, and its branches.</summary>
    protected ItemStack Trunk(string wood, int logs, int branches = 0)
    {
        var stack = Stack($"loggingmod:treetrunk-{wood}-{BlockTreeTrunk.GetSizeClass(logs)}-{(branches > 0 ? "yes" : "no")}-north");
        var inventory = new TreeTrunkInventory(Host, null);
        Assert.True(inventory.TrySetLogs(wood, logs));
        inventory.ToTreeAttributes(stack.Attributes);
        if (branches > 0) stack.Attributes.SetInt("branchCount", branches);
        return stack;
    }
}
