using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace LoggingMod
{
    // PlayerModelLib's WearablesTesselatorBehavior.ProcessSlot does a hard cast
    // `(ItemWearable)slot.Itemstack.Item`, which crashes for block stacks in a
    // clothing slot. This Prefix skips ProcessSlot for Block-class stacks and
    // falls through to the original code path otherwise.
    internal static class PlayerModelLibBlockStackFix
    {
        private const string HarmonyId = "loggingmod.playermodellib.processslot-blockstack-fix";

        public static void TryApply(ICoreAPI api)
        {
            // Without PlayerModelLib loaded there is nothing to patch.
            if (!api.ModLoader.IsModEnabled("playermodellib")) return;

            try
            {
                const string typeName = "PlayerModelLib.WearablesTesselatorBehavior";
                Type? t = AccessTools.TypeByName(typeName);
                if (t == null)
                {
                    api.Logger.Notification($"[LoggingMod] {typeName} not found — skipping ProcessSlot compat patch (PML may have renamed/removed it).");
                    return;
                }

                // The by-ref Shape and string[] parameters must match exactly, or the lookup
                // returns null and the patch is skipped.
                MethodInfo? target = AccessTools.Method(
                    t,
                    "ProcessSlot",
                    new[] { typeof(ItemSlot), typeof(IInventory), typeof(Shape).MakeByRefType(), typeof(string[]).MakeByRefType() }
                );
                if (target == null)
                {
                    api.Logger.Notification($"[LoggingMod] {typeName}.ProcessSlot signature not found — skipping ProcessSlot compat patch (PML may have changed it).");
                    return;
                }

                MethodInfo prefix = AccessTools.Method(typeof(PlayerModelLibBlockStackFix), nameof(Prefix));
                // A fixed Harmony id keeps this patch separate from other Harmony patches.
                var harmony = new Harmony(HarmonyId);
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                api.Logger.Notification($"[LoggingMod] Patched {typeName}.ProcessSlot to skip Block-class stacks.");
            }
            catch (Exception ex)
            {
                // Any reflection or patching failure is logged and swallowed, so a PlayerModelLib
                // change cannot stop this mod from loading.
                api.Logger.Notification($"[LoggingMod] Could not apply PlayerModelLib ProcessSlot compat patch — proceeding without it: {ex.Message}");
            }
        }

        // Harmony Prefix on PlayerModelLib.WearablesTesselatorBehavior.ProcessSlot.
        // Returning false skips the original method for Block-class stacks;
        // returning true continues to the original behavior.
        public static bool Prefix(ItemSlot slot)
        {
            // A null slot or empty stack gives null, which differs from Block, so the original
            // method still runs for those.
            return slot?.Itemstack?.Class != EnumItemClass.Block;
        }
    }
}
