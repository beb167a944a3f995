using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LoggingMod;

/// <summary>
/// Plays a hold animation on a player and tracks the active animation code so it can
/// be stopped again.
/// </summary>
public class HeldAnimationController
{
    private string? _activeCode;

    public void Start(IPlayer byPlayer, string animCode)
    {
        if (string.IsNullOrEmpty(animCode)) return;
        // don't restart an animation that's already playing.
        if (_activeCode == animCode) return;
        // Stops the previous animation first, so at most one tracked animation is ever playing.
        Stop(byPlayer);
        byPlayer.Entity.AnimManager?.StartAnimation(animCode);
        _activeCode = animCode;
    }

    public void Stop(IPlayer byPlayer)
    {
        if (_activeCode == null) return;
        byPlayer.Entity.AnimManager?.StopAnimation(_activeCode);
        _activeCode = null;
    }
}
