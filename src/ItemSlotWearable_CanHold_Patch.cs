/*
 * A Harmony prefix on ItemSlotWearable.CanHold. For stacks that AttachableStorageBypass.Applies
 * accepts, it decides the result itself; any other stack runs the game's own check.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace LoggingMod;

/// <summary>
/// The category means the patch takes effect only when that Harmony category is patched.
/// </summary>
[HarmonyPatchCategory("loggingmod.attachablestoragebypass")]
[HarmonyPatch(typeof(ItemSlotWearable), nameof(ItemSlotWearable.CanHold))]
public static class ItemSlotWearable_CanHold_Patch
{
    private static bool Prefix(ItemSlotWearable __instance, ItemSlot itemstackFromSourceSlot, ref bool __result)
    {
        var stack = itemstackFromSourceSlot?.Itemstack;
        if (!AttachableStorageBypass.Applies(stack)) return true;

        // dress type plus the inventory's own containment rule
        __result = __instance.IsDressType(stack, __instance.canHoldWearableCodes)
                   && __instance.Inventory.CanContain(__instance, itemstackFromSourceSlot);
        // Returning false skips the original method, so __result is the final answer.
        return false;
    }
}
