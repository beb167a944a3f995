using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace LoggingMod;

/// <summary>
/// Tracks blocks collected into a trunk by <see cref="FellingListener"/>, which must NOT
/// drop their own items when broken.
/// </summary>
public static class FellingDropSuppression
{
    /// <summary>
    /// Keyed by BlockPos value equality. A position that is marked but never broken stays in the
    /// set until the same position is broken later.
    /// </summary>
    private static readonly HashSet<BlockPos> _suppressed = [];

    public static void MarkRange(IEnumerable<BlockPos> positions)
    {
        // Marking a position twice has no effect, because it is a set.
        foreach (var pos in positions) _suppressed.Add(pos);
    }

    // Returns true at most once per marked position.
    public static bool TryConsume(BlockPos pos) => _suppressed.Remove(pos);

}
