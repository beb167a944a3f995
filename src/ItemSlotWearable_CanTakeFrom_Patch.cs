/*
 * A Harmony prefix on ItemSlotWearable.CanTakeFrom. For stacks accepted by
 * AttachableStorageBypass.Applies, the slot takes the stack only if it matches a wearable dress
 * type, the slot is empty or can merge it, and space remains. Any other stack runs the game's own
 * check.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace LoggingMod;

[HarmonyPatchCategory("loggingmod.attachablestoragebypass")]
[HarmonyPatch(typeof(ItemSlotWearable), nameof(ItemSlotWearable.CanTakeFrom))]
public static class ItemSlotWearable_CanTakeFrom_Patch
{
    private static bool Prefix(ItemSlotWearable __instance, ItemSlot sourceSlot, EnumMergePriority priority,
                              ref bool __result)
    {
        var stack = sourceSlot?.Itemstack;
        if (!AttachableStorageBypass.Applies(stack)) return true;

        // A stack of the wrong dress type is refused at once, without checking merge or space.
        if (!__instance.IsDressType(stack, __instance.canHoldWearableCodes))
        {
            __result = false;
            return false;
        }

        // empty slot or mergeable stack, and room left in the slot
        __result = sourceSlot.Itemstack.Collectible != null
                   && (__instance.Itemstack == null
                       || __instance.Itemstack.Collectible.GetMergableQuantity(__instance.Itemstack, stack, priority) > 0)
                   && __instance.GetRemainingSlotSpace(stack) > 0;
        // Returning false skips the original method and reports __result.
        return false;
    }
}
