/*
 * These tests build small worlds on the shared Host and drive the mod's rules through player
 * actions: placing, breaking, using and holding, via the ModTest helpers. Each test then checks
 * the blocks, stacks and attributes that result. The tests share Host.World and its BlockList, so
 * blocks added in one test remain registered. Felling tests move their trees to distinct x
 * offsets. AfterHold is called between holds so that a new hold can start.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LoggingMod.Tests;

/// <summary>The rules and branches the jobs rest on.</summary>
public class RuleTests : ModTest
{
    [Fact]
    public void TreeManagerReadsWoodTypesFromCodes()
    {
        // The blocks must be in BlockList before AssetsFinalize runs so the manager can index
        // them; each Id is the current list count, so it is the next free index.
        foreach (var code in new[] { "game:log-resinharvested-maple-ud", "game:logsection-placed-walnut-ne-ud", "game:logsection-placed-ne-ud", "game:log-grown-oak-ns" })
            Host.World.BlockList.Add(new Block { Code = new AssetLocation(code), Id = Host.World.BlockList.Count });
        var manager = new TreeManager { Mod = new Mod { Logger = Host.Logger } };
        // Every lookup below relies on the tables this call builds from the registered blocks.
        manager.AssetsFinalize(Host);

        (string Code, string Wood)[] cases =
        {
            ("game:log-grown-pine-ud", "grown-pine"),
            ("game:log-resin-acacia-ud", "grown-acacia"),   // resin logs join the grown wood
            ("game:log-resinharvested-maple-ud", "maple"),  // no grown maple: the bare wood
            ("game:log-placed-birch-we", "placed-birch"),
            ("game:logsection-placed-walnut-ne-ud", "walnut"),
            ("game:logsection-placed-ne-ud", null),         // too few parts
            ("game:debarkedlog-oak-ud", null),
        };
        // A null entry means the code is not taken as a log of any wood.
        foreach (var (code, wood) in cases) Assert.Equal(wood, manager.GetWoodType(new AssetLocation(code)));

        Assert.True(manager.IsResinBearingLog(new AssetLocation("game:log-resin-pine-ud")));
        // Only the plain "resin" state bears resin; "resinharvested" does not, though both codes
        // contain "resin".
        Assert.False(manager.IsResinBearingLog(new AssetLocation("game:log-resinharvested-maple-ud")));
        Assert.Equal(new AssetLocation("game:log-grown-oak-ud"), manager.GetUprightLogCode("grown-oak"));
        // "maple" is a bare wood with no grown form, so it has no upright log code.
        Assert.Null(manager.GetUprightLogCode("maple"));
        Assert.Equal(new AssetLocation("game:log-placed-oak-ns"), manager.GetPlacedLogCode("oak", "ns"));
        Assert.Equal(new AssetLocation("game:debarkedlog-pine-ud"), manager.GetDebarkedLogCode("pine"));
        Assert.Equal(new AssetLocation("game:supportbeam-birch"), manager.GetSupportBeamCode("birch"));
    }

    [Fact]
    public void SizeClassesAndFootprints()
    {
        (int Logs, string Size)[] sizes = { (0, "xs"), (3, "xs"), (4, "sm"), (8, "sm"), (9, "md"), (15, "md"), (16, "lg"), (24, "lg"), (25, "xl"), (35, "xl"), (36, "xxl") };
        // Each class starts at a square count: 4, 9, 16, 25 and 36 logs; for example, 3 gives xs
        // and 35 still gives xl.
        foreach (var (logs, size) in sizes) Assert.Equal(size, BlockTreeTrunk.GetSizeClass(logs));

        // An xl trunk facing south spans x - 1..x, y..y + 1 and z - 1..z + 2 around its anchor.
        var anchor = P(10, 0, 10);
        (BlockPos Cell, bool Free)[] cells = { (P(9, 1, 12), false), (P(10, 0, 9), false), (P(11, 0, 10), true), (P(10, 0, 13), true), (P(10, 2, 10), true) };
        // One cell is blocked at a time; the 30-log trunk is xl, so placing it fails only when the
        // cell lies in its footprint, for example (10,0,9) at z - 1, while (11,0,10) at x + 1 is
        // outside.
        foreach (var (cell, free) in cells)
        {
            Set(cell, "game:log-placed-oak-ud");
            Hold(Trunk("oak", 30));
            Assert.Equal(free ? null : "notenoughspace", Host.Place(Player, anchor));
            // The anchor is cleared as well because a successful placement leaves the trunk there.
            Set(cell, "game:air");
            Set(anchor, "game:air");
        }
    }

    [Fact]
    public void BigTreeSplitsIntoTrunksWithBranchAndResinShares()
    {
        // Marks of collected blocks outlive a world, so each felled tree stands in its own place.
        BlockPos Q(int x, int y, int z) => P(x + 200, y, z);
        // With a cap of 10 logs, the 25-log column splits 10, 10 and 5, which gives md, md and sm.
        Boot("{ \"MaxLogsPerTrunk\": 10 }");
        // Two resin logs sit among 23 grown ones, and all of them are counted as pine trunk logs.
        for (int y = 0; y < 25; y++) Set(Q(0, y, 0), y is 5 or 6 ? "game:log-resin-pine-ud" : "game:log-grown-pine-ud");
        foreach (var leaf in new[] { Q(1, 24, 0), Q(-1, 24, 0), Q(0, 24, 1), Q(0, 24, -1), Q(0, 25, 0) })
            Set(leaf, "game:leavesbranchy-grown-pine");
        Hold("game:axe");
        // Breaking the base log with an axe fells the whole column and spawns trunk items.
        Host.Break(Player, Q(0, 0, 0));

        var trunks = SpawnedStacks("loggingmod:treetrunk");
        Assert.Equal(new[] { "md-yes", "md-yes", "sm-no" }, trunks.Select(t => t.Block.Variant["size"] + "-" + t.Block.Variant["branches"]));
        Assert.Equal(new[] { 10, 10, 5 }, trunks.Select(LogsIn));
        // 5 branches at 0.8 give 4, shared 2, 2 and the rest 0; 2 resin logs are shared 1, 1 and 0.
        Assert.Equal(new[] { 2, 2, 0 }, trunks.Select(t => t.Attributes.GetInt("branchCount")));
        Assert.Equal(new[] { 1, 1, 0 }, trunks.Select(t => t.Attributes.GetInt("resinLogCount")));
        // The trunk without a resin log still gets a capacity of 200.
        Assert.Equal(new[] { 2400f, 2400f, 200f }, trunks.Select(t => t.Attributes.GetFloat("resinMaxMl")));
    }

    [Fact]
    public void FellingScanKeepsToTheConeAndTheTreesOwnLeaves()
    {
        // Marks of collected blocks outlive a world, so each felled tree stands in its own place.
        BlockPos Q(int x, int y, int z) => P(x + 100, y, z);
        foreach (var log in new[] { Q(0, -1, 0), Q(0, 0, 0), Q(0, 1, 0), Q(0, 2, 0), Q(1, 1, 0), Q(2, 1, 0), Q(3, 1, 0), Q(1, 0, 0) })
            Set(log, "game:log-grown-oak-ud");
        // (1,4,0) touches only leaves, so the leaf pass reaches it.
        foreach (var leaf in new[] { Q(0, 3, 0), Q(1, 3, 0), Q(1, 2, 0), Q(1, 4, 0) }) Set(leaf, "game:leavesbranchy-grown-oak");
        // This pine leaf touches the oak canopy, but it is of another class and must stay
        // standing.
        Set(Q(-1, 3, 0), "game:leavesbranchy-grown-pine");
        // The leaf pass keeps to the leaf class most seen beside the logs; (0,4,1) is of another.
        var otherClass = new Block
        {
            Code = new AssetLocation("game:leavesbranchy-old-oak"), Id = Host.World.BlockList.Count, BlockMaterial = EnumBlockMaterial.Leaves,
            Attributes = new JsonObject(JObject.Parse("{ \"treeFellingGroupCode\": \"2oak\", \"treeFellingGroupSpreadIndex\": 1 }")),
        };
        // The new block is registered under the next Id, with its own felling group, so that Set
        // can place it.
        Host.World.BlockList.Add(otherClass);
        Set(Q(0, 4, 1), "game:leavesbranchy-old-oak");

        Hold("game:axe");
        Host.Break(Player, Q(0, 0, 0));

        // The start, (0,1,0), (0,2,0), (1,1,0) and (2,1,0): (3,1,0) is outside the cone, and
        // (1,0,0) and (0,-1,0) are not above the start. 4 branches at 0.8 round to 3.
        var trunk = Assert.Single(SpawnedStacks("loggingmod:treetrunk"));
        Assert.Equal(5, LogsIn(trunk));
        Assert.Equal(3, trunk.Attributes.GetInt("branchCount"));

        // With an empty hand, breaking fells nothing, and each block left standing drops only
        // itself.
        Hold(null);
        foreach (var pos in new[] { Q(3, 1, 0), Q(1, 0, 0), Q(0, -1, 0), Q(-1, 3, 0), Q(0, 4, 1), Q(2, 1, 0), Q(1, 4, 0) })
            Host.Break(Player, pos);
        // The three logs the felling skipped, (3,1,0), (1,0,0) and (0,-1,0), drop here; (2,1,0) is
        // already gone.
        Assert.Equal(3, Spawned("game:log-grown-oak-ud"));
        Assert.Equal(1, Spawned("game:leavesbranchy-grown-pine"));
        Assert.Equal(1, Spawned("game:leavesbranchy-old-oak"));
        // All grown-oak leaves, (1,4,0) included, went with the tree, so breaking their cells
        // drops nothing.
        Assert.Equal(0, Spawned("game:leavesbranchy-grown-oak"));
    }

    [Fact]
    public void TakeAllRecoversLogsAtTheConfiguredRate()
    {
        Boot("{ \"LogRecoveryRate\": 0.5 }");
        // 2.5 and 1.5 round to even; 0.5 rounds to 0 and is raised to the floor of 1.
        foreach (var (logs, recovered) in new[] { (5, 2), (3, 2), (1, 1) })
        {
            var inventory = new TreeTrunkInventory(Host, null);
            inventory.TrySetLogs("oak", logs);
            Assert.Equal(recovered, inventory.TakeAll().StackSize);
            // TakeAll empties the inventory whatever number it returns.
            Assert.True(inventory.Empty);
        }
    }

    [Fact]
    public void AdvancedSawhorseGivesTheTwoLogBonusOnlyForTrunks()
    {
        var pos = P(0, 0, 0);
        Set(pos, "loggingmod:sawhorseadvanced-oak-south");
        var station = Entity<BEWorkstation>(pos);
        Hold(Trunk("oak", 5));
        Use(pos);
        Hold("game:axe");
        // Splitting the five-log trunk with an axe drops 3 placed logs and leaves 3 on the
        // station.
        Use(pos, 1);
        Assert.Equal(3, Spawned("game:log-placed-oak-ud"));
        Assert.Equal(3, station.Inventory.LogCount);
        AfterHold();
        OffHand("game:knife");
        // The knife with two held logs turns them into three debarked logs, leaving 1 of 3.
        Use(pos, 1);
        Assert.Equal(3, Spawned("game:debarkedlog-oak-ud"));
        Assert.Equal(1, station.Inventory.LogCount);
        AfterHold();
        Use(pos, 1); // a single log gives a single debarked log
        Assert.Equal(4, Spawned("game:debarkedlog-oak-ud"));
        Assert.True(station.Inventory.Empty);

        OffHand(null);
        Hold("game:log-placed-oak-ud", 4);
        Use(pos);
        AfterHold();
        Hold("game:axe");
        // Plain logs, unlike a trunk, give one log per axe use, so 4 becomes 3 with a single drop.
        Use(pos, 1);
        Assert.Equal(3 + 1, Spawned("game:log-placed-oak-ud"));
        Assert.Equal(3, station.Inventory.LogCount);
    }

    [Fact]
    public void ResinRackDrainsOnlyInTheHeatBandCharsAboveItAndScrapesWholeUnits()
    {
        // At 1000 ml per second, one second of draining banks 1000 ml.
        Boot("{ \"ResinDrainMlPerSecond\": 1000 }");
        // The band is 150 to 480 inclusive, so 149 drains nothing and 481 lies above it.
        float[] temperatures = { 149, 150, 480, 481 };
        var racks = temperatures.Select((temperature, i) =>
        {
            Set(P(i * 3, 0, 0), "game:firepit");
            Entity<BlockEntityFirepit>(P(i * 3, 0, 0)).furnaceTemperature = temperature;
            Set(P(i * 3, 1, 0), "loggingmod:resinrack-blue-south");
            var trunk = Trunk("pine", 4);
            trunk.Attributes.SetFloat("resinMaxMl", 2500);
            var rack = Entity<BEResinRack>(P(i * 3, 1, 0));
            rack.TryStoreTrunk(trunk, Player);
            return rack;
        }).ToArray();

        Host.AdvanceTime(1);
        Assert.Equal(new[] { 0f, 1000f, 1000f, 0f }, racks.Select(r => r.BankedMl));
        // After 75 seconds in all, only the rack at 481 has charred.
        Host.AdvanceTime(74);
        Assert.Equal(new[] { false, false, false, true }, racks.Select(r => r.IsCharred));
        // The 2500 ml capacity caps the bank, so draining stops there.
        Assert.Equal(2500, racks[1].BankedMl); // the trunk is spent

        Hold("game:knife");
        // Scraping takes whole 1000 ml units: 2500 gives 2 resin and keeps 500.
        Use(P(3, 1, 0), 2);
        Assert.Equal(2, Carried("game:resin"));
        Assert.Equal(500, racks[1].BankedMl);
        // 500 ml is less than one unit, so the scrape is refused.
        Assert.False(Use(P(3, 1, 0), 2));
    }

    [Fact]
    public void HoldsCompleteWithinATenthOfASecondAndBlockARestartFor300Ms()
    {
        var sel = new BlockSelection { Position = P(0, 0, 0) };
        var harvest = new HarvestHoldInteraction((_, _, _) => true, 2f);
        // A 2 s hold completes from 1.9 s; 1.85 falls short.
        Assert.False(harvest.TryComplete(Host.World, Player, sel, 1.85f));
        Assert.True(harvest.OnStart(Host.World, Player, sel));
        Assert.True(harvest.TryComplete(Host.World, Player, sel, 1.9f));
        // Right after a completion, a restart is refused until AfterHold lets the block lapse.
        Assert.False(harvest.OnStart(Host.World, Player, sel));
        AfterHold();
        Assert.True(harvest.OnStart(Host.World, Player, sel));

        // The bind needs 3 s and takes 4 nails from the held 10, leaving 6.
        var nails = Hold("game:metalnailsandstrips-iron", 10);
        OffHand("game:hammer");
        var bind = new NailBindInteraction(path => path == "metalnailsandstrips-iron", 4, 3f);
        Assert.False(bind.TryComplete(Host.World, Player, 2.85f));
        Assert.True(bind.TryComplete(Host.World, Player, 2.9f));
        Assert.Equal(6, nails.StackSize);
        Assert.False(bind.OnStart(Player));
        AfterHold();
        OffHand(null);
        // Once the restart block has passed, the bind still needs a hammer in the off hand to
        // start.
        Assert.False(bind.OnStart(Player));
        OffHand("game:hammer");
        Assert.True(bind.OnStart(Player));
    }
}
