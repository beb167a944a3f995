using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace LoggingMod
{
    /// <summary>
    /// Stores the contents of a felled tree trunk after harvest. The
    /// TreeTrunkInventory tracks what wood type and how many logs remain.
    /// BranchCount records the number of branches on the trunk.
    /// </summary>
    public class BETreeTrunk : BlockEntity
    {
        public TreeTrunkInventory Inventory { get; private set; } = null;

        /// <summary>
        /// Number of branches remaining on the felled trunk.
        /// </summary>
        public int BranchCount { get; set; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // A trunk filled by FromTreeAttributes before Initialize keeps its inventory.
            if (Inventory == null)
                Inventory = new TreeTrunkInventory(api, Pos);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            Inventory?.ToTreeAttributes(tree);
            tree.SetInt("branchCount", BranchCount);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // A fresh inventory on every load, so state never carries over from an older load.
            Inventory = new TreeTrunkInventory(worldAccessForResolve.Api, Pos);
            Inventory.FromTreeAttributes(tree);
            // Missing branch counts read as 0, which hides the branch line in the hover info.
            BranchCount = tree.GetInt("branchCount", 0);
        }

        /// <summary>
        /// Shows wood type, remaining log count, and branch count in the block's hover info.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            if (Inventory == null || Inventory.Empty)
            {
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-empty"));
            }
            else
            {
                string wood = Inventory.WoodType ?? "unknown";
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-wood",
                    Lang.Get("loggingmod:wood-" + wood, wood)));
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-logs", Inventory.LogCount));
                if (BranchCount > 0)
                    dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-branches", BranchCount));
            }
        }
    }
}
