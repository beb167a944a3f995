using HarmonyLib;
using LoggingMod;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

[HarmonyPatch(typeof(Block), nameof(Block.SpawnDropsAndRemoveBlock))]
public static class SpawnDropsAndRemoveBlockPatch
{
    /// <summary>
    /// Prefix. For positions flagged through FellingDropSuppression the
    /// drops are skipped. The block entity break hook, the break sound and
    /// the particles still run, and the block is replaced by air.
    /// </summary>
    public static bool Prefix(Block __instance, IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier)
    {
        // A flag is consumed on first check, so one suppression covers exactly one removal.
        // Unflagged positions fall through to the normal method.
        if (!FellingDropSuppression.TryConsume(pos)) return true;

        // Let a block entity, if any, react to being broken.
        if (__instance.EntityClass != null)
        {
            var be = world.BlockAccessor.GetBlockEntity(pos);
            be?.OnBlockBroken(byPlayer);
        }

        // Server-side break sound, skipped for creative players.
        if (world.Side == EnumAppSide.Server && (byPlayer == null || byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative))
        {
            if (__instance.Sounds != null)
                world.PlaySoundAt(__instance.Sounds.GetBreakSound(byPlayer), pos, 0, byPlayer);
        }
        __instance.SpawnBlockBrokenParticles(pos, byPlayer);

        // Block id 0 is air; skipping this would leave the block in place after the drops were
        // suppressed.
        world.BlockAccessor.SetBlock(0, pos);
        // False skips the original method, so no drops spawn.
        return false;
    }
}
