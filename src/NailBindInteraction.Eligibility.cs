using Vintagestory.API.Common;

namespace LoggingMod
{
    public partial class NailBindInteraction
    {
        /// <summary>
        /// True when the active slot holds enough of a valid material and, when an off-hand tool
        /// is required, the off hand holds a tool of that kind.
        /// </summary>
        private bool IsEligible(IPlayer byPlayer)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            string path = slot?.Itemstack?.Collectible?.Code?.Path;
            if (path == null || !_isValidMaterial(path)) return false;
            if (slot.StackSize < _requiredCount) return false;
            if (_requiredOffhandTool == null) return true;
            return byPlayer.Entity.LeftHandItemSlot?.Itemstack?.Collectible?.Tool == _requiredOffhandTool;
        }
    }
}
