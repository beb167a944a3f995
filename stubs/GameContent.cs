// Stand-in for the host game's own content classes: only what the mod looks up, written from the
// mod's calls and comments, not the game itself.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// The game's axe. Its own tree felling is not rebuilt: FindTree finds nothing here, so the
    /// mod's own tree scan runs.
    /// </summary>
    public class ItemAxe : Item
    {
        public Stack<BlockPos> FindTree(IWorldAccessor world, BlockPos startPos, out int resistance, out int woodTier)
        {
            resistance = 0;
            woodTier = 0;
            return new Stack<BlockPos>();
        }
    }

    /// <summary>Something worn on the body; its wearable code is its "clothescategory" attribute.</summary>
    public class ItemWearable : Item
    {
        public string WearableCode => Attributes?["clothescategory"].AsString();
    }

    /// <summary>A slot on the body that takes only the wearable codes it lists.</summary>
    public class ItemSlotWearable : ItemSlot
    {
        public string[] canHoldWearableCodes;

        public ItemSlotWearable(InventoryBase inventory, string[] canHoldWearableCodes) : base(inventory)
        {
            this.canHoldWearableCodes = canHoldWearableCodes;
        }

        public bool IsDressType(ItemStack itemstack, string[] wearableCodes)
        {
            string code = itemstack?.Collectible?.Attributes?["clothescategory"].AsString();
            return code != null && wearableCodes.Contains(code);
        }

        public override bool CanHold(ItemSlot itemstackFromSourceSlot) =>
            base.CanHold(itemstackFromSourceSlot) && IsDressType(itemstackFromSourceSlot.Itemstack, canHoldWearableCodes);

        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) =>
            base.CanTakeFrom(sourceSlot, priority) && IsDressType(sourceSlot.Itemstack, canHoldWearableCodes);
    }

    public interface IProgressBar
    {
        float Progress { get; set; }
    }

    /// <summary>Client mod system that shows progress bars; here they are only listed.</summary>
    public class ModSystemProgressBar : ModSystem
    {
        private class Bar : IProgressBar { public float Progress { get; set; } }

        public readonly List<IProgressBar> Bars = new();

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;

        public IProgressBar AddProgressbar()
        {
            var bar = new Bar();
            Bars.Add(bar);
            return bar;
        }

        public void RemoveProgressbar(IProgressBar bar) => Bars.Remove(bar);
    }

    /// <summary>Animations of a block entity: which are running, by code.</summary>
    public class BlockEntityAnimationUtil
    {
        public object animator;
        public Vec3f rotation;
        public readonly Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = new();

        public void InitializeAnimator(string cacheDictKey, Shape shape, object texSource, Vec3f rotationDeg)
        {
            animator = cacheDictKey;
            rotation = rotationDeg;
        }

        public bool StartAnimation(AnimationMetaData meta)
        {
            if (activeAnimationsByAnimCode.ContainsKey(meta.Code)) return false;
            activeAnimationsByAnimCode[meta.Code] = meta;
            return true;
        }

        public void StopAnimation(string code) => activeAnimationsByAnimCode.Remove(code);
    }

    public class BEBehaviorAnimatable : BlockEntityBehavior
    {
        public BlockEntityAnimationUtil animUtil = new();
        public BEBehaviorAnimatable(BlockEntity blockentity) : base(blockentity) { }
    }

    /// <summary>The fire pit's entity: only its temperature, which the caller sets.</summary>
    public class BlockEntityFirepit : BlockEntity
    {
        public float furnaceTemperature;
    }

    /// <summary>A pile of items on the ground.</summary>
    public class BlockEntityGroundStorage : BlockEntity, IBlockEntityContainer
    {
        public InventoryGeneric inventory;
        public IInventory Inventory => inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory ??= new InventoryGeneric(4, "groundstorage-" + Pos, api) { Pos = Pos };
        }
    }
}
