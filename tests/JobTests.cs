using System;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using HostStandIn;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LoggingMod.Tests;

/// <summary>One test per job of the mod, each acting as a player in the stand-in server.</summary>
public class JobTests : ModTest
{
    /// <summary>
    /// Builds a ground-storage pile without any placing interaction: it sets the block, then writes
    /// the stack straight into slot 0 of its container. The frame tests then turn such piles into
    /// frames.
    /// </summary>
    private void Pile(BlockPos pos, string code, int size)
    {
        Set(pos, "game:groundstorage");
        ((IBlockEntityContainer)Host.World.GetBlockEntity(pos)).Inventory[0].Itemstack = Stack(code, size);
    }

    /// <summary>
    /// Places whatever stack is held, a trunk or a picked block. Place gives null on success and an
    /// error code otherwise (PlacingATrunk checks notenoughspace), so any refusal fails the calling
    /// test at this point.
    /// </summary>
    private void PlaceTrunk(BlockPos pos, ItemStack trunk)
    {
        Hold(trunk);
        Assert.Null(Host.Place(Player, pos));
    }

    [Fact]
    public void Start()
    {
        // The start-up log lines fix the counts the mod finds and patches. A change in the block
        // list or in the mod's filters changes these strings.
        var lines = Host.Logger.Lines;
        Assert.Contains(lines, l => l.Contains("TreeManager: 8 wood types, 4 debarked logs, 4 planks, 4 support beams"));
        Assert.Contains(lines, l => l.Contains("Applied LogConvert to 4 log blocks"));
        Assert.Contains(lines, l => l.Contains("Applied SawhorseConstruct to 1 groundstorage blocks"));
        Assert.Contains(lines, l => l.Contains("Restricted 192 tree trunk variants"));
        // The config file is written on start even when no settings text is given, and it carries
        // MaxLogsPerTrunk at 48.
        Assert.Contains("\"MaxLogsPerTrunk\": 48", File.ReadAllText(Path.Combine(DataFolder, "ModConfig", "LoggingMod.json")));

        // Only the upright placed log carries LogConvert, added after its own behaviours. The ns
        // variant checked next gets no behaviour at all.
        Assert.IsType<BlockBehaviorLogConvert>(((Block)C("game:log-placed-oak-ud")).BlockBehaviors.Last());
        Assert.Empty(((Block)C("game:log-placed-oak-ns")).BlockBehaviors);
        Assert.IsType<BlockBehaviorSawhorseConstruct>(((Block)C("game:groundstorage")).BlockBehaviors[0]);
        var trunk = C("loggingmod:treetrunk-pine-xl-yes-west");
        // Trunks carry only the Backpack storage flag, which BackpackOnlyTrunks relies on when the
        // player is given one.
        Assert.Equal(EnumItemStorageFlags.Backpack, trunk.StorageFlags);
        Assert.True(AttachableStorageBypass.Applies(new ItemStack(trunk)));
        Assert.NotNull(TreeManager.Instance.GetPlankCode("acacia"));

        // Both patched methods are found by reflection, and Owners lists the Harmony ids that
        // patch them.
        var drops = typeof(Block).GetMethod(nameof(Block.SpawnDropsAndRemoveBlock));
        var canHold = typeof(ItemSlotWearable).GetMethod(nameof(ItemSlotWearable.CanHold));
        Assert.Contains("loggingmod", Harmony.GetPatchInfo(drops).Owners);
        Assert.Contains("loggingmod", Harmony.GetPatchInfo(canHold).Owners);

        // Disposing the host unloads the mod, which must take its patches off. GetPatchInfo can
        // give null once no patch is left, hence the fallback to an empty list.
        Host.Dispose();
        Assert.DoesNotContain("loggingmod", Harmony.GetPatchInfo(drops)?.Owners ?? []);
        Assert.DoesNotContain("loggingmod", Harmony.GetPatchInfo(canHold)?.Owners ?? []);
        // Without the felling hook, an axe breaks a grown log as usual.
        Set(P(0, 0, 0), "game:log-grown-oak-ud");
        Set(P(0, 1, 0), "game:log-grown-oak-ud");
        Hold("game:axe");
        Host.Break(Player, P(0, 0, 0));
        Assert.Equal(1, Spawned("game:log-grown-oak-ud"));

        // A new Boot puts the patches back, so unpatching on dispose does not block a later start.
        Boot();
        Assert.Contains("loggingmod", Harmony.GetPatchInfo(canHold).Owners);
    }

    [Fact]
    public void Settings()
    {
        // A settings text overrides one value. The written file keeps that value and fills the
        // rest with defaults, such as MlPerResinUnit at 1000.
        Boot("{ \"TreeTrunkPlankYield\": 10 }");
        string written = File.ReadAllText(Path.Combine(DataFolder, "ModConfig", "LoggingMod.json"));
        Assert.Contains("\"TreeTrunkPlankYield\": 10", written);
        Assert.Contains("\"MlPerResinUnit\": 1000.0", written);

        // The yield setting reaches the saw: one sawing of the four-log oak trunk drops exactly 10
        // planks.
        PlaceTrunk(P(0, 0, 0), Trunk("oak", 4));
        Hold("game:saw");
        Use(P(0, 0, 0), 1);
        Assert.Equal(10, Spawned("game:plank-oak"));
    }

    [Fact]
    public void Felling()
    {
        // The tree is five upright oak logs, with five branchy leaves beside and above the top
        // log. One plain leaf touches the crown, and another plain leaf lies far off at 5, 0, 5.
        for (int y = 0; y < 5; y++) Set(P(0, y, 0), "game:log-grown-oak-ud");
        foreach (var leaf in new[] { P(1, 4, 0), P(-1, 4, 0), P(0, 4, 1), P(0, 4, -1), P(0, 5, 0) })
            Set(leaf, "game:leavesbranchy-grown-oak");
        Set(P(1, 5, 0), "game:leaves-grown-oak");
        Set(P(5, 0, 5), "game:leaves-grown-oak");

        Hold("game:axe");
        // Breaking the bottom log with an axe fells the tree into one trunk item instead of log
        // drops. The trunk is sized sm for five logs and faces north as an item.
        Host.Break(Player, P(0, 0, 0));

        var trunk = Assert.Single(SpawnedStacks("loggingmod:treetrunk"));
        Assert.Equal("loggingmod:treetrunk-oak-sm-yes-north", trunk.Collectible.Code.ToString());
        Assert.Equal(4, trunk.Attributes.GetInt("branchCount")); // 5 branches at 0.8
        Assert.False(trunk.Attributes.HasAttribute("resinMaxMl"));
        Assert.Equal(5, LogsIn(trunk));
        // The broken base turns to air, and no grown log drops for it.
        Assert.Equal(0, At(P(0, 0, 0)).Id);
        Assert.Equal(0, Spawned("game:log-grown-oak-ud"));

        // The collected logs and branches break later without drops; other blocks drop themselves.
        Hold(null);
        // With an empty hand, a log and a branchy leaf that went into the trunk break without
        // drops, so the trunk stays the only spawned item.
        Host.Break(Player, P(0, 1, 0));
        Host.Break(Player, P(1, 4, 0));
        Assert.Single(Host.World.SpawnedItems);
        // The plain leaf next to the crown was not collected, so it drops itself. The far leaf
        // also drops itself, even when broken with an axe.
        Host.Break(Player, P(1, 5, 0));
        Assert.Equal(1, Spawned("game:leaves-grown-oak"));
        Hold("game:axe");
        Host.Break(Player, P(5, 0, 5));
        Assert.Equal(2, Spawned("game:leaves-grown-oak"));
        Hold("game:knife");
        Host.Break(Player, P(0, 2, 0));
        Assert.Equal(0, Spawned("game:log-grown-oak-ud")); // still suppressed
        // A separate two-log tree broken with the knife drops just the one grown log.
        Set(P(9, 0, 9), "game:log-grown-oak-ud");
        Set(P(9, 1, 9), "game:log-grown-oak-ud");
        Host.Break(Player, P(9, 0, 9));
        Assert.Equal(1, Spawned("game:log-grown-oak-ud"));

        // With MinLogsForTrunk at 3, a two-log birch is too small to fell: the axe break gives no
        // trunk and one ordinary log.
        Boot("{ \"MinLogsForTrunk\": 3 }");
        Set(P(0, 0, 0), "game:log-grown-birch-ud");
        Set(P(0, 1, 0), "game:log-grown-birch-ud");
        Hold("game:axe");
        Host.Break(Player, P(0, 0, 0));
        Assert.Empty(SpawnedStacks("loggingmod:treetrunk"));
        Assert.Equal(1, Spawned("game:log-grown-birch-ud"));
    }

    [Fact]
    public void PlacingATrunk()
    {
        // At yaw 0 the player looks north, so the trunk is placed facing south. Ten logs give the
        // md size, and the whole held stack is used up.
        PlaceTrunk(P(0, 0, 0), Trunk("oak", 10));
        Assert.Equal("loggingmod:treetrunk-oak-md-no-south", CodeAt(P(0, 0, 0)));
        Assert.Equal(10, Entity<BETreeTrunk>(P(0, 0, 0)).Inventory.LogCount);
        Assert.True(Player.ActiveHotbarSlot.Empty);

        Player.Entity.Pos.Yaw = (float)Math.PI / 2; // looks west
        // Three logs and five branches give the xs-yes variant, turned east, away from the look
        // west. The branch count moves into the block entity.
        PlaceTrunk(P(5, 0, 0), Trunk("pine", 3, 5));
        Assert.Equal("loggingmod:treetrunk-pine-xs-yes-east", CodeAt(P(5, 0, 0)));
        Assert.Equal(5, Entity<BETreeTrunk>(P(5, 0, 0)).BranchCount);

        // A branched variant that carries no branches is placed bare.
        var bare = Stack("loggingmod:treetrunk-birch-xs-yes-north");
        bare.Attributes = (ITreeAttribute)Trunk("birch", 2).Attributes.Clone();
        PlaceTrunk(P(10, 0, 0), bare);
        Assert.Equal("loggingmod:treetrunk-birch-xs-no-east", CodeAt(P(10, 0, 0)));

        Player.Entity.Pos.Yaw = 0;
        // At yaw 0 a twelve-log acacia trunk needs room to the north. A placed log two cells
        // north, at z 18, makes placing fail with notenoughspace.
        Set(P(20, 0, 18), "game:log-placed-oak-ud");
        Hold(Trunk("acacia", 12));
        Assert.Equal("notenoughspace", Host.Place(Player, P(20, 0, 20)));
        // A trunk stack without log data is refused with trunk-empty. Neither refused placing
        // leaves a block behind.
        Hold("loggingmod:treetrunk-oak-xs-no-north");
        Assert.Equal("loggingmod:trunk-empty", Host.Place(Player, P(30, 0, 0)));
        Assert.Equal(0, At(P(20, 0, 20)).Id);
        Assert.Equal(0, At(P(30, 0, 0)).Id);
    }

    [Fact]
    public void WorkingAPlacedTrunk()
    {
        var pos = P(0, 0, 0);
        PlaceTrunk(pos, Trunk("oak", 5, 20));
        var trunk = Entity<BETreeTrunk>(pos);

        // While branches remain, the axe use still counts as handled but only shows the error, and
        // the logs stay at 5.
        Hold("game:axe");
        Assert.True(Use(pos, 1));
        Assert.Contains(Host.IngameErrors, e => e.Message == "Remove the branches first");
        Assert.Equal(5, trunk.Inventory.LogCount);

        // Shears drop one sapling and leave 8 of the 20 branches. The knife turns those 8 into 8
        // sticks, and the block switches to its no-branch variant.
        Hold("game:shears");
        Use(pos, 2);
        Assert.Equal(1, Spawned("game:sapling-oak-free"));
        Assert.Equal(8, trunk.BranchCount);
        Hold("game:knife");
        Use(pos, 2);
        Assert.Equal(8, Spawned("game:stick"));
        Assert.Equal("loggingmod:treetrunk-oak-sm-no-south", CodeAt(pos));

        // Every tool draws on the same log count. The axe takes it from 5 to 3 with one placed
        // log, and the off-hand hammer from 3 to 1 with one debarked log. The saw then turns the
        // last log into 6 planks and removes the block.
        Hold("game:axe");
        Use(pos, 1);
        Assert.Equal(1, Spawned("game:log-placed-oak-ud"));
        Assert.Equal(3, trunk.Inventory.LogCount);
        AfterHold();
        OffHand("game:hammer");
        Use(pos, 1);
        Assert.Equal(1, Spawned("game:debarkedlog-oak-ud"));
        Assert.Equal(1, trunk.Inventory.LogCount);
        Hold("game:saw");
        Use(pos, 1);
        Assert.Equal(6, Spawned("game:plank-oak"));
        Assert.Equal(0, At(pos).Id);

        // An empty-handed use on a branchless trunk picks it up. The block goes, and the player
        // carries an xs north item whatever way it was placed.
        PlaceTrunk(pos, Trunk("pine", 2));
        Assert.True(Use(pos));
        Assert.Equal(0, At(pos).Id);
        Assert.Equal(1, Carried("loggingmod:treetrunk-pine-xs-no-north"));
    }

    [Fact]
    public void Sawhorses()
    {
        // A primitive sawhorse refuses a trunk that still has branches: the use is handled, the
        // error shows and nothing is loaded.
        var primitive = P(0, 0, 0);
        Set(primitive, "loggingmod:sawhorse-south");
        Hold(Trunk("oak", 4, 3));
        Assert.True(Use(primitive));
        Assert.Contains(Host.IngameErrors, e => e.Message == "Remove the branches first");
        Assert.True(Entity<BEWorkstation>(primitive).Inventory.Empty);

        // A bare four-log trunk loads from the hand. The axe, the off-hand knife and the saw each
        // take one log, the saw giving 9 planks. The one log left comes back later as an xs trunk.
        Hold(Trunk("oak", 4));
        Use(primitive);
        Assert.True(Player.ActiveHotbarSlot.Empty);
        Hold("game:axe");
        Use(primitive, 1);
        Assert.Equal(1, Spawned("game:log-placed-oak-ud"));
        AfterHold();
        OffHand("game:knife");
        Use(primitive, 1);
        Assert.Equal(1, Spawned("game:debarkedlog-oak-ud"));
        OffHand(null);
        AfterHold();
        Hold("game:saw");
        Use(primitive, 1);
        Assert.Equal(9, Spawned("game:plank-oak"));

        var advanced = P(6, 0, 0);
        Set(advanced, "loggingmod:sawhorseadvanced-birch-south");
        // With an empty hand, the advanced sawhorse pulls the trunk from backpack slot 6. One
        // sawing there gives 18 planks, twice the primitive's 9.
        Player.Backpack[6].Itemstack = Trunk("birch", 8);
        Hold(null);
        Use(advanced);
        Assert.True(Player.Backpack[6].Empty);
        AfterHold();
        Hold("game:saw");
        Use(advanced, 1);
        Assert.Equal(18, Spawned("game:plank-birch"));
        Hold(null);
        Use(primitive);
        Assert.Equal(1, Carried("loggingmod:treetrunk-oak-xs-no-north"));

        var standard = P(3, 0, 0);
        // The standard sawhorse loads 16 of the 20 held placed logs, leaving 4 in hand. One sawing
        // gives 12 planks, and an empty hand then takes back 15 logs.
        Set(standard, "loggingmod:sawhorsestandard-pine-copper-south");
        Hold("game:log-placed-pine-ud", 20);
        Use(standard);
        Assert.Equal(4, Player.ActiveHotbarSlot.StackSize);
        AfterHold();
        Hold("game:saw");
        Use(standard, 1);
        Assert.Equal(12, Spawned("game:plank-pine"));
        Hold(null);
        Use(standard);
        Assert.Equal(15, Carried("game:log-placed-pine-ud"));

        // A picked advanced sawhorse keeps its load: 8 birch logs less the one sawn leave 7 in the
        // block placed from it.
        var picked = At(advanced).OnPickBlock(Host.World, advanced);
        PlaceTrunk(P(9, 0, 0), picked);
        Assert.Equal(7, Entity<BEWorkstation>(P(9, 0, 0)).Inventory.LogCount);

        // Breaking a loaded primitive sawhorse drops its six-log trunk whole as sm, plus its own
        // materials. Those are 14 sticks from the 18 it was built with and 3 rope from the 4,
        // rounded as in ReturnMaterials.
        Hold(Trunk("oak", 6));
        Use(primitive);
        Hold(null);
        Host.Break(Player, primitive);
        Assert.Single(SpawnedStacks("loggingmod:treetrunk-oak-sm-no-north"));
        Assert.Equal(14, Spawned("game:stick"));
        Assert.Equal(3, Spawned("game:rope"));
    }

    [Fact]
    public void SplittingLogs()
    {
        var primitive = P(0, 0, 0);
        // Three placed logs load. The axe splits one into 6 firewood and the saw turns one into 2
        // support beams, leaving 1.
        Set(primitive, "loggingmod:splittinglog-oak");
        Hold("game:log-placed-oak-ud", 3);
        Use(primitive);
        Hold("game:axe");
        Use(primitive, 1);
        Assert.Equal(6, Spawned("game:firewood"));
        AfterHold();
        Hold("game:saw");
        Use(primitive, 1);
        Assert.Equal(2, Spawned("game:supportbeam-oak"));
        Assert.Equal(1, Entity<BEWorkstation>(primitive).Inventory.LogCount);

        var advanced = P(3, 0, 0);
        Set(advanced, "loggingmod:advancedsplittinglog-pine");
        // The advanced splitting log takes a two-log pine trunk. One log gives 8 firewood, on top
        // of the earlier 6, and the other gives 3 beams.
        Hold(Trunk("pine", 2));
        Use(advanced);
        AfterHold();
        Hold("game:axe");
        Use(advanced, 1);
        Assert.Equal(6 + 8, Spawned("game:firewood"));
        AfterHold();
        Hold("game:saw");
        Use(advanced, 1);
        Assert.Equal(3, Spawned("game:supportbeam-pine"));

        // Five firewood load as five logs and mark the load as coming from firewood. The saw then
        // makes no new beam and keeps all 5, while the axe turns one into 2 sticks.
        Hold("game:firewood", 5);
        Use(advanced);
        Assert.True(Player.ActiveHotbarSlot.Empty);
        Assert.True(Entity<BEWorkstation>(advanced).Inventory.LoadedFromFirewood);
        AfterHold();
        Hold("game:saw");
        Use(advanced, 1);
        Assert.Equal(3, Spawned("game:supportbeam-pine"));
        Assert.Equal(5, Entity<BEWorkstation>(advanced).Inventory.LogCount);
        AfterHold();
        Hold("game:axe");
        Use(advanced, 1);
        Assert.Equal(2, Spawned("game:stick"));
        Assert.Equal(4, Entity<BEWorkstation>(advanced).Inventory.LogCount);
    }

    [Fact]
    public void SplittingLogUpgrades()
    {
        var pos = P(0, 0, 0);
        Set(pos, "game:log-placed-oak-ud");
        // An axe used on a placed oak log turns it into a splitting log with a workstation entity,
        // and the axe is left at 99 durability.
        var axe = Hold("game:axe");
        Assert.True(Use(pos));
        Assert.Equal("loggingmod:splittinglog-oak", CodeAt(pos));
        Assert.IsType<BEWorkstation>(Host.World.GetBlockEntity(pos));
        Assert.Equal(99, axe.Itemstack.Collectible.GetRemainingDurability(axe.Itemstack));

        // A chisel in hand with a hammer in the off hand debarks the splitting log.
        Hold("game:chisel");
        OffHand("game:hammer");
        Use(pos);
        Assert.Equal("loggingmod:debarkedsplittinglog-oak", CodeAt(pos));

        // Hoops need 2: one alone is refused, and three leave one behind.
        Hold("game:hoop-iron", 1);
        Assert.False(Use(pos));
        var hoops = Hold("game:hoop-iron", 3);
        Use(pos);
        Assert.Equal("loggingmod:boundsplittinglog-oak", CodeAt(pos));
        Assert.Equal(1, hoops.StackSize);

        // Nails need 8: seven are refused untouched, while eight are all used. The workstation
        // entity survives every upgrade step.
        var nails = Hold("game:metalnailsandstrips-iron", 7);
        Assert.False(Use(pos, 3));
        Assert.Equal(7, nails.StackSize);
        nails = Hold("game:metalnailsandstrips-iron", 8);
        Use(pos, 3);
        Assert.Equal("loggingmod:advancedsplittinglog-oak", CodeAt(pos));
        Assert.True(nails.Empty);
        Assert.IsType<BEWorkstation>(Host.World.GetBlockEntity(pos));
    }

    [Fact]
    public void FramesFromPiles()
    {
        // With a knife, a 6-stick pile becomes a stick storage frame, and an 18-stick pile becomes
        // a sawhorse frame facing south at yaw 0.
        Hold("game:knife");
        Pile(P(0, 0, 0), "game:stick", 6);
        Assert.True(Use(P(0, 0, 0)));
        Assert.Equal("loggingmod:stickstorageframe", CodeAt(P(0, 0, 0)));

        Pile(P(3, 0, 0), "game:stick", 18);
        Assert.True(Use(P(3, 0, 0)));
        Assert.Equal("loggingmod:sawhorseframe-south", CodeAt(P(3, 0, 0)));

        // The sawhorse frame needs its filler cell free, which at yaw 0 is north, at z - 1. A log
        // there leaves the pile in place and shows the error.
        Pile(P(6, 0, 0), "game:stick", 18);
        Set(P(6, 0, -1), "game:log-placed-oak-ud");
        Use(P(6, 0, 0));
        Assert.Equal("game:groundstorage", CodeAt(P(6, 0, 0)));
        Assert.Contains(Host.IngameErrors, e => e.Message == "Not enough space to build a sawhorse here");
        Player.Entity.Pos.Yaw = (float)Math.PI / 2; // looks west: the frame faces east, its filler cell is west of it
        Pile(P(21, 0, 0), "game:stick", 18);
        Set(P(20, 0, 0), "game:log-placed-oak-ud");
        Use(P(21, 0, 0));
        Assert.Equal("game:groundstorage", CodeAt(P(21, 0, 0)));
        Player.Entity.Pos.Yaw = 0;

        // 17 sticks are one short: the use is not handled, and the pile keeps all 17.
        Pile(P(9, 0, 0), "game:stick", 17);
        Assert.False(Use(P(9, 0, 0)));
        Assert.Equal(17, ((IBlockEntityContainer)Host.World.GetBlockEntity(P(9, 0, 0))).Inventory[0].StackSize);

        // With a hammer, 36 planks make a plank frame, while 35 leave the pile as it is.
        Hold("game:hammer");
        Pile(P(12, 0, 0), "game:plank-pine", 36);
        Assert.True(Use(P(12, 0, 0)));
        Assert.Equal("loggingmod:plankframe-pine-south", CodeAt(P(12, 0, 0)));
        Pile(P(15, 0, 0), "game:plank-pine", 35);
        Use(P(15, 0, 0));
        Assert.Equal("game:groundstorage", CodeAt(P(15, 0, 0)));
    }

    [Fact]
    public void FinishingFrames()
    {
        // One of the two red bowls turns a sawhorse frame into a heating rack frame. Then 6 rope
        // make the resin rack, 5 being too few.
        Set(P(0, 0, 0), "loggingmod:sawhorseframe-east");
        var bowls = Hold("game:bowl-red-fired", 2);
        Assert.True(Use(P(0, 0, 0)));
        Assert.Equal("loggingmod:heatingrackframe-red-east", CodeAt(P(0, 0, 0)));
        Assert.Equal(1, bowls.StackSize);
        Hold("game:rope", 5);
        Assert.False(Use(P(0, 0, 0), 3));
        var rope = Hold("game:rope", 6);
        Use(P(0, 0, 0), 3);
        Assert.Equal("loggingmod:resinrack-red-east", CodeAt(P(0, 0, 0)));
        Assert.True(rope.Empty);

        // 4 rope turn a sawhorse frame into a working sawhorse with its workstation entity, 3
        // being too few.
        Set(P(3, 0, 0), "loggingmod:sawhorseframe-west");
        Hold("game:rope", 3);
        Assert.False(Use(P(3, 0, 0), 3));
        rope = Hold("game:rope", 4);
        Use(P(3, 0, 0), 3);
        Assert.Equal("loggingmod:sawhorse-west", CodeAt(P(3, 0, 0)));
        Assert.True(rope.Empty);
        Assert.IsType<BEWorkstation>(Host.World.GetBlockEntity(P(3, 0, 0)));

        // The plank frame's filler cell (north: z + 1) must be free; a blocked one refunds the logs.
        Set(P(6, 0, 0), "loggingmod:plankframe-oak-north");
        Set(P(6, 0, 1), "game:log-placed-oak-ud");
        var logs = Hold("game:debarkedlog-oak-ud", 2);
        Assert.False(Use(P(6, 0, 0)));
        Assert.Equal(2, logs.StackSize);
        Assert.Equal("loggingmod:plankframe-oak-north", CodeAt(P(6, 0, 0)));
        Set(P(6, 0, 1), "game:air");
        // With the filler cell cleared, the debarked logs make the standard frame. It then takes
        // 20 tinbronze nails, 19 being refused, and the nail metal names the finished sawhorse.
        Use(P(6, 0, 0));
        Assert.Equal("loggingmod:standardsawhorseframe-oak-north", CodeAt(P(6, 0, 0)));
        OffHand("game:hammer");
        Hold("game:metalnailsandstrips-tinbronze", 19);
        Assert.False(Use(P(6, 0, 0), 3));
        var nails = Hold("game:metalnailsandstrips-tinbronze", 20);
        Use(P(6, 0, 0), 3);
        Assert.True(nails.Empty);
        Assert.Equal("loggingmod:sawhorsestandard-oak-tinbronze-north", CodeAt(P(6, 0, 0)));

        // A standard frame becomes the advanced sawhorse in three steps: 2 iron plates, then 4
        // iron rods (3 are refused), then 20 iron nails.
        Set(P(9, 0, 0), "loggingmod:standardsawhorseframe-birch-south");
        var plates = Hold("game:metalplate-iron", 2);
        Use(P(9, 0, 0));
        Assert.True(plates.Empty);
        Assert.Equal("loggingmod:advancedsawhorseframea-birch-south", CodeAt(P(9, 0, 0)));
        Hold("game:rod-iron", 3);
        Assert.False(Use(P(9, 0, 0)));
        var rods = Hold("game:rod-iron", 4);
        Use(P(9, 0, 0));
        Assert.Equal("loggingmod:advancedsawhorseframeb-birch-south", CodeAt(P(9, 0, 0)));
        Assert.True(rods.Empty);
        nails = Hold("game:metalnailsandstrips-iron", 20);
        Use(P(9, 0, 0), 3);
        Assert.True(nails.Empty);
        Assert.Equal("loggingmod:sawhorseadvanced-birch-south", CodeAt(P(9, 0, 0)));

        // The storage rack frame's filler cell (east: x - 1) must be free too; a pile there stays.
        Set(P(18, 0, 0), "loggingmod:plankframe-pine-east");
        Pile(P(17, 0, 0), "game:stick", 5);
        Hold("game:rod-iron", 4);
        Assert.False(Use(P(18, 0, 0)));
        Assert.Equal(4, Player.ActiveHotbarSlot.StackSize);
        Assert.Equal("loggingmod:plankframe-pine-east", CodeAt(P(18, 0, 0)));
        Assert.Equal("game:groundstorage", CodeAt(P(17, 0, 0)));

        // 4 rods make a storage rack frame. Its 10 nails are refused while the off hand is empty
        // and are all used once a hammer is there, giving an empty trunk storage.
        Set(P(12, 0, 0), "loggingmod:plankframe-pine-south");
        Hold("game:rod-iron", 4);
        Use(P(12, 0, 0));
        Assert.Equal("loggingmod:storagerackframe-pine-south", CodeAt(P(12, 0, 0)));
        OffHand(null);
        nails = Hold("game:metalnailsandstrips-iron", 10);
        Assert.False(Use(P(12, 0, 0), 3));
        OffHand("game:hammer");
        Use(P(12, 0, 0), 3);
        Assert.True(nails.Empty);
        Assert.Equal("loggingmod:trunkstorage-pine-empty-south", CodeAt(P(12, 0, 0)));

        Set(P(15, 0, 0), "loggingmod:stickstorageframe");
        // 4 of the 5 cattail tops finish the stick storage frame, leaving 1.
        var tops = Hold("game:cattailtops", 5);
        Use(P(15, 0, 0), 3);
        Assert.Equal("loggingmod:stickstorage", CodeAt(P(15, 0, 0)));
        Assert.Equal(1, tops.StackSize);
    }

    [Fact]
    public void StickStorage()
    {
        var pos = P(0, 0, 0);
        Set(pos, "loggingmod:stickstorage");
        var storage = Entity<BEStickStorage>(pos);
        // A plain use stores one stick and a sneak use stores the rest of the held 10. Of 200
        // held, only 118 fit under the 128 cap, leaving 82, and a full store refuses the next use.
        var sticks = Hold("game:stick", 10);
        Use(pos);
        Assert.Equal(1, storage.StickCount);
        Player.Entity.Controls.ShiftKey = true;
        Use(pos);
        Assert.Equal(10, storage.StickCount);
        Assert.True(sticks.Empty);
        sticks = Hold("game:stick", 200);
        Use(pos);
        Assert.Equal(128, storage.StickCount);
        Assert.Equal(82, sticks.StackSize);
        Assert.False(Use(pos));

        // Taking works the same way with an empty hand: a plain use takes one stick, then a sneak
        // use takes the other 127, so 128 are carried.
        Hold(null);
        Player.Entity.Controls.ShiftKey = false;
        Use(pos);
        Assert.Equal(1, Carried("game:stick"));
        Player.Entity.Controls.ShiftKey = true;
        Use(pos);
        Assert.Equal(128, Carried("game:stick"));
        Assert.True(storage.IsEmpty);

        storage.AddSticks(5);
        Host.Break(Player, pos);
        Assert.Equal(5 + 5, Spawned("game:stick")); // the stored sticks and 75 % of the 6 sticks
        // The three cattail tops are the rounded three quarters of the 4 used to finish the frame
        // in FinishingFrames.
        Assert.Equal(3, Spawned("game:cattailtops"));
    }

    [Fact]
    public void TrunkStorage()
    {
        var pos = P(0, 0, 0);
        Set(pos, "loggingmod:trunkstorage-oak-empty-south");
        // Each of four different trunks steps the code from 1trunk up to full. The wood in the
        // code stays the rack's own oak.
        string[] fills = { "1trunk", "2trunk", "3trunk", "full" };
        string[] woods = { "oak", "pine", "birch", "acacia" };
        for (int i = 0; i < 4; i++)
        {
            Hold(Trunk(woods[i], 4));
            Assert.True(Use(pos));
            Assert.Equal($"loggingmod:trunkstorage-oak-{fills[i]}-south", CodeAt(pos));
        }
        // A full rack refuses a fifth trunk, which stays in the hand.
        var fifth = Hold(Trunk("oak", 20));
        Assert.False(Use(pos));
        Assert.False(fifth.Empty);

        // An empty hand takes the last trunk stored, the acacia, which comes back as a bare
        // north-facing sm item.
        Hold(null);
        Use(pos);
        Assert.Equal(1, Carried("loggingmod:treetrunk-acacia-sm-no-north"));
        Assert.Equal("loggingmod:trunkstorage-oak-3trunk-south", CodeAt(pos));
        Use(pos);
        Use(pos);
        Use(pos);
        Assert.Equal("loggingmod:trunkstorage-oak-empty-south", CodeAt(pos));
        Use(pos); // an empty rack takes a trunk from the inventory
        Assert.Equal(1, Entity<BETrunkStorage>(pos).TrunkCount);

        // A picked rack keeps its one trunk, and the block placed from it shows 1trunk. Breaking
        // it drops that trunk whole, with 27 planks (three quarters of 36) and 8 nails (7.5 of 10,
        // rounded).
        var picked = At(pos).OnPickBlock(Host.World, pos);
        PlaceTrunk(P(3, 0, 0), picked);
        Assert.Equal(1, Entity<BETrunkStorage>(P(3, 0, 0)).TrunkCount);
        Assert.Equal("loggingmod:trunkstorage-oak-1trunk-south", CodeAt(P(3, 0, 0)));
        Host.Break(Player, P(3, 0, 0));
        Assert.Single(SpawnedStacks("loggingmod:treetrunk"));
        Assert.Equal(27, Spawned("game:plank-oak"));
        Assert.Equal(8, Spawned("game:metalnailsandstrips-iron"));
    }

    [Fact]
    public void ResinRack()
    {
        var rack = P(0, 1, 0);
        // The rack sits on a firepit whose temperature the test sets directly, to drive the resin
        // flow.
        Set(P(0, 0, 0), "game:firepit");
        Set(rack, "loggingmod:resinrack-blue-south");
        var firepit = Entity<BlockEntityFirepit>(P(0, 0, 0));
        var trunk = Trunk("pine", 10);
        trunk.Attributes.SetInt("resinLogCount", 1); // 10 x 40 ml + 2000 ml
        Hold(trunk);
        Assert.True(Use(rack));
        var be = Entity<BEResinRack>(rack);

        // At 300, 70 s of time bank 1050 ml. A knife harvest turns 1000 ml into one resin, the
        // MlPerResinUnit default, leaving 50.
        firepit.furnaceTemperature = 300;
        Host.AdvanceTime(70);
        Assert.Equal(1050, be.BankedMl, 1);
        Hold("game:knife");
        Use(rack, 2);
        Assert.Equal(1, Carried("game:resin"));
        Assert.Equal(50, be.BankedMl, 1);

        // At 500 the trunk chars within 80 s, and a charred trunk banks nothing more at 300, so
        // the 50 ml stay.
        firepit.furnaceTemperature = 500;
        Host.AdvanceTime(80);
        Assert.True(be.IsCharred);
        firepit.furnaceTemperature = 300;
        Host.AdvanceTime(10);
        Assert.Equal(50, be.BankedMl, 1);

        // Taking the trunk back carries the drained 1050 ml, the char and the 2400 ml maximum in
        // its attributes.
        Hold(null);
        Use(rack);
        Assert.True(be.IsEmpty);
        var back = Player.AllStacks.Single(s => s.Block?.Code.Path.StartsWith("treetrunk") == true);
        Assert.Equal(1050, back.Attributes.GetFloat("resinDrainedMl"), 1);
        Assert.True(back.Attributes.GetBool("charred"));
        Assert.Equal(2400, back.Attributes.GetFloat("resinMaxMl"), 1);

        Use(rack); // stores it again from the inventory
        // A picked rack keeps its trunk, the char and the banked resin, and placing it over
        // another firepit restores all three.
        var picked = At(rack).OnPickBlock(Host.World, rack);
        Set(P(5, 0, 0), "game:firepit");
        PlaceTrunk(P(5, 1, 0), picked);
        var placed = Entity<BEResinRack>(P(5, 1, 0));
        Assert.False(placed.IsEmpty);
        Assert.True(placed.IsCharred);
        Assert.Equal(50, placed.BankedMl, 1);
    }

    [Fact]
    public void ReturnMaterials()
    {
        // Each break drops about three quarters of what building the block used, rounded, using
        // the counts from FramesFromPiles and FinishingFrames. For the standard sawhorse that is
        // 36 planks, 2 logs and 20 nails.
        Set(P(0, 0, 0), "loggingmod:sawhorsestandard-oak-tinbronze-south");
        Host.Break(Player, P(0, 0, 0));
        Assert.Equal(27, Spawned("game:plank-oak"));         // 36: 27
        Assert.Equal(2, Spawned("game:debarkedlog-oak-ud"));  // 2: 1.5 rounds to 2
        // 15 is three quarters of the 20 tinbronze nails.
        Assert.Equal(15, Spawned("game:metalnailsandstrips-tinbronze"));

        Set(P(1, 0, 0), "loggingmod:resinrack-black-south");
        Host.Break(Player, P(1, 0, 0));
        Assert.Equal(14, Spawned("game:stick"));             // 18: 13.5 rounds to 14
        Assert.Equal(5, Spawned("game:rope"));               // 6: 4.5 rounds to 5
        Assert.Equal(1, Spawned("game:bowl-black-fired"));   // 1: 0.75 rounds to 1

        // The advanced splitting log gives back one debarked log, 2 hoops for the 2 used (1.5) and
        // 6 of its 8 nails.
        Set(P(2, 0, 0), "loggingmod:advancedsplittinglog-birch");
        Host.Break(Player, P(2, 0, 0));
        Assert.Equal(1, Spawned("game:debarkedlog-birch-ud"));
        Assert.Equal(2, Spawned("game:hoop-iron"));
        Assert.Equal(6, Spawned("game:metalnailsandstrips-iron"));

        // The advanced sawhorse gives 3 of its 4 rods, 2 plates for the 2 used, and 15 of its 20
        // nails on top of the 6 before.
        Set(P(3, 0, 0), "loggingmod:sawhorseadvanced-pine-south");
        Host.Break(Player, P(3, 0, 0));
        Assert.Equal(3, Spawned("game:rod-iron"));
        Assert.Equal(2, Spawned("game:metalplate-iron"));
        Assert.Equal(6 + 15, Spawned("game:metalnailsandstrips-iron"));

        // A plain splitting log gives back the placed log it was made from.
        Set(P(4, 0, 0), "loggingmod:splittinglog-acacia");
        Host.Break(Player, P(4, 0, 0));
        Assert.Equal(1, Spawned("game:log-placed-acacia-ud"));
    }

    [Fact]
    public void InfoTexts()
    {
        var pos = P(0, 0, 0);
        PlaceTrunk(pos, Trunk("oak", 5, 3));
        var info = new StringBuilder();
        Entity<BETreeTrunk>(pos).GetBlockInfo(Player, info);
        // Line ends are stripped of carriage returns, so the check holds with either newline
        // style.
        Assert.Equal("Wood: Oak\nLogs: 5\nBranches: 3\n", info.ToString().Replace("\r", ""));

        var slot = Hold(Trunk("pine", 10));
        // Held info shows resin as the maximum less the drained amount: 400 - 120.5 = 279.5,
        // printed as 279.
        slot.Itemstack.Attributes.SetFloat("resinMaxMl", 400);
        slot.Itemstack.Attributes.SetFloat("resinDrainedMl", 120.5f);
        info.Clear();
        slot.Itemstack.Block.GetHeldItemInfo(slot, info, Host.World, false);
        Assert.Equal("Wood: Pine\nLogs: 10\nResin: 279 / 400 ml\n", info.ToString().Replace("\r", ""));

        Set(P(2, 0, 0), "loggingmod:stickstorage");
        info.Clear();
        Host.World.GetBlockEntity(P(2, 0, 0)).GetBlockInfo(Player, info);
        // A fresh stick storage shows 0 sticks against its 128 cap.
        Assert.Equal("Sticks: 0 / 128\n", info.ToString().Replace("\r", ""));

        // Every interaction help of every block reads a lang text.
        foreach (var block in Host.World.BlockList.Where(b => b.Code.Domain == "loggingmod"))
        {
            // Each mod block is placed first, so its help can read the placed block. Lang.Get
            // gives the code back when no text exists, so an equal result would mean a missing
            // text.
            Set(P(5, 0, 0), block.Code.ToString());
            var help = block.GetPlacedBlockInteractionHelp(Host.World, new BlockSelection { Position = P(5, 0, 0) }, Player);
            Assert.All(help, h => Assert.NotEqual(h.ActionLangCode, Lang.Get(h.ActionLangCode)));
        }
    }

    [Fact]
    public void BackpackOnlyTrunks()
    {
        // TryGiveItemstack checks each slot's storage type against the trunk's Backpack flag. The
        // General hotbar slots refuse it, and the first of the four backpack-flagged bag slots
        // takes it.
        Assert.True(Player.TryGiveItemstack(Trunk("oak", 4)));
        Assert.True(Player.Hotbar.All(s => s.Empty));
        Assert.False(Player.Backpack[0].Empty);

        var source = new ItemSlot(null) { Itemstack = Trunk("oak", 4) };
        // A wearable slot for the back accepts and merges the trunk, while a slot for the head
        // refuses it.
        var wearable = new ItemSlotWearable(Player.Backpack, ["back"]);
        Assert.False(Player.Hotbar[1].CanHold(source));
        Assert.True(wearable.CanHold(source));
        Assert.True(wearable.CanTakeFrom(source, EnumMergePriority.AutoMerge));
        Assert.False(new ItemSlotWearable(Player.Backpack, ["head"]).CanHold(source));

        // With TreeTrunkBackpackOnly off, hotbar slot 0 can take the trunk.
        Boot("{ \"TreeTrunkBackpackOnly\": false }");
        Assert.True(Player.TryGiveItemstack(Trunk("oak", 4)));
        Assert.False(Player.Hotbar[0].Empty);
    }

    [Fact]
    public void CompatibilityPatch()
    {
        var tesselator = new PlayerModelLib.WearablesTesselatorBehavior();
        var blockSlot = new ItemSlot(null) { Itemstack = Trunk("oak", 4) };
        Shape shape = null;
        string[] codes = null;
        // Without the patch, ProcessSlot casts the block stack to a wearable and throws.
        Assert.ThrowsAny<Exception>(() => tesselator.ProcessSlot(blockSlot, null, ref shape, ref codes));

        // Booting with playermodellib named applies the patch. The same call then returns without
        // adding a wearable code, so codes stays null.
        Boot(null, EnumAppSide.Server, "playermodellib");
        Assert.Contains(Host.Logger.Lines, l => l.Contains("Patched PlayerModelLib.WearablesTesselatorBehavior.ProcessSlot"));
        tesselator.ProcessSlot(blockSlot, null, ref shape, ref codes);
        Assert.Null(codes);
    }

    [Fact]
    public void DrawingContents()
    {
        var tesselator = new HostTesselator();
        int Vertices(BlockPos pos)
        {
            var pool = new MeshPool();
            Host.World.GetBlockEntity(pos).OnTesselation(pool, tesselator);
            return pool.Meshes.Sum(m => m.VerticesCount);
        }

        Set(P(0, 0, 0), "loggingmod:sawhorse-north");
        Hold(Trunk("oak", 4));
        Use(P(0, 0, 0));
        // The sums count 8 vertices per box: 2 boxes for the trunk on the sawhorse, and 1 for the
        // firewood on the splitting log.
        Assert.Equal(2 * 8, Vertices(P(0, 0, 0)));
        Set(P(1, 0, 0), "loggingmod:splittinglog-oak");
        Hold("game:firewood", 3);
        Use(P(1, 0, 0));
        Assert.Equal(8, Vertices(P(1, 0, 0)));

        Set(P(2, 0, 0), "loggingmod:stickstorage");
        var sticks = Entity<BEStickStorage>(P(2, 0, 0));
        sticks.AddSticks(9);
        // Stick storage draws more boxes as sticks are added: 3 boxes at 9 sticks, and 32 at the
        // full 128.
        Assert.Equal(3 * 8, Vertices(P(2, 0, 0)));
        sticks.AddSticks(119);
        Assert.Equal(32 * 8, Vertices(P(2, 0, 0)));

        Set(P(3, 0, 0), "loggingmod:trunkstorage-oak-empty-south");
        Entity<BETrunkStorage>(P(3, 0, 0)).PushTrunk(Trunk("oak", 4));
        Entity<BETrunkStorage>(P(3, 0, 0)).PushTrunk(Trunk("pine", 4));
        // Each stored trunk is drawn as 4 boxes.
        Assert.Equal(2 * 4 * 8, Vertices(P(3, 0, 0)));

        Set(P(4, 0, 0), "game:firepit");
        Set(P(4, 1, 0), "loggingmod:resinrack-blue-south");
        var rack = Entity<BEResinRack>(P(4, 1, 0));
        rack.TryStoreTrunk(Trunk("pine", 4), Player);
        Entity<BlockEntityFirepit>(P(4, 0, 0)).furnaceTemperature = 200;
        // Two seconds over a heated firepit make the rack draw a fill box besides the trunk's two.
        Host.AdvanceTime(2);
        Assert.Equal(2 * 8 + 8, Vertices(P(4, 1, 0))); // the trunk and the fill level
        var synced = new TreeAttribute();
        // The server rack's attributes are saved here to be loaded into a rack on a client start.
        // There they start the draining animation.
        rack.ToTreeAttributes(synced);

        Boot(null, EnumAppSide.Client);
        Set(P(4, 1, 0), "loggingmod:resinrack-blue-south");
        var clientRack = Entity<BEResinRack>(P(4, 1, 0));
        clientRack.FromTreeAttributes(synced, Host.World);
        var animatable = clientRack.GetBehavior<BEBehaviorAnimatable>();
        Assert.True(animatable.animUtil.activeAnimationsByAnimCode.ContainsKey("draining"));
    }

    [Fact]
    public void HoldFeedback()
    {
        Boot(null, EnumAppSide.Client);
        var pos = P(0, 0, 0);
        Set(pos, "loggingmod:treetrunk-oak-xs-yes-south");
        var trunk = Entity<BETreeTrunk>(pos);
        trunk.Inventory.TrySetLogs("oak", 3);
        trunk.BranchCount = 12;
        var bars = Host.GetModSystem<ModSystemProgressBar>();

        Hold("game:knife");
        var progress = new System.Collections.Generic.List<float>();
        // On the client, a knife held on a branched trunk shows a progress bar, which the callback
        // samples during the 1.9 s hold. The tenth sample reads 0.5 and the last 0.95, and the bar
        // is gone after the hold.
        Assert.True(Host.Use(Player, pos, 1.9f, _ => progress.Add(bars.Bars.Single().Progress)));
        Assert.Equal(0.5f, progress[9], 3);
        Assert.Equal(0.95f, progress.Last(), 3);
        Assert.Empty(bars.Bars);
        Assert.Equal(12, trunk.BranchCount); // only the server changes the trunk
        Assert.Contains(EnumHandInteract.HeldItemAttack, ((ClientPlayer)Player).FpAnimations);
    }
}
