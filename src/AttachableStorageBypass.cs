using System.Collections.Generic;
using Vintagestory.API.Common;

namespace LoggingMod
{
    /// <summary>
    /// Registry of collectible code paths that bypass the attachable storage
    /// restrictions.
    /// </summary>
    public static class AttachableStorageBypass
    {
        private static readonly HashSet<string> bypassedCodes = new HashSet<string>();

        public static void Register(string code) => bypassedCodes.Add(code);

        /// <summary>
        /// True if the stack's collectible code path has been registered.
        /// </summary>
        public static bool Applies(ItemStack itemstack)
        {
            // Null stack, collectible or code never bypasses.
            if (itemstack?.Collectible?.Code == null) return false;
            // Only the path is compared, so the same path under any domain matches.
            return bypassedCodes.Contains(itemstack.Collectible.Code.Path);
        }
    }
}
