// Stand-in for the other mod the compatibility patch targets: only the method the patch names,
// doing the cast the mod's comment describes. Written from the mod's comment, not that mod.
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace PlayerModelLib
{
    public class WearablesTesselatorBehavior
    {
        /// <summary>
        /// Adds the slot's wearable to the shapes drawn on the player. It takes the stack as a
        /// wearable item, so a block stack fails here.
        /// </summary>
        public virtual void ProcessSlot(ItemSlot slot, IInventory inventory, ref Shape shape, ref string[] wearableCodes)
        {
            if (slot?.Itemstack == null) return;
            var wearable = (ItemWearable)slot.Itemstack.Item;
            wearableCodes = [.. wearableCodes ?? [], wearable.WearableCode];
        }
    }
}
