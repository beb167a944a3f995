using System;
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LoggingMod;

/// <summary>
/// Shared hold-to-harvest interaction. The player holds the interaction on an eligible
/// block; progress is shown while holding, and completion is accepted once the hold
/// duration (less a small tolerance) has passed. Completion only succeeds server-side.
/// </summary>
public class HarvestHoldInteraction
{
    private readonly Func<IWorldAccessor, IPlayer, BlockSelection, bool> _isEligible;
    private readonly float _holdDuration;
    // The start may re-fire right after a completed harvest while the button is still
    // held — must not restart a fresh hold. Kept per player, as one instance serves them all.
    private readonly ConcurrentDictionary<IPlayer, long> _suppressStartUntilMs = new();
    private readonly HeldInteractionProgressBar _progress = new();

    public HarvestHoldInteraction(
        Func<IWorldAccessor, IPlayer, BlockSelection, bool> isEligible,
        float holdDuration)
    {
        _isEligible = isEligible;
        _holdDuration = holdDuration;
    }

    public bool OnStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // TickCount64 is a monotonic time in milliseconds and is not affected by changes to the
        // wall clock.
        if (_suppressStartUntilMs.TryGetValue(byPlayer, out long until) && Environment.TickCount64 < until)
        {
            return false;
        }
        return _isEligible(world, byPlayer, blockSel);
    }

    public bool OnStep(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, float secondsUsed)
    {
        if (!_isEligible(world, byPlayer, blockSel))
        {
            _progress.Clear(world);
            return false;
        }
        if (world.Side == EnumAppSide.Client)
        {
            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemAttack);
        }
        _progress.Update(world, secondsUsed, _holdDuration);
        // Returning false ends the hold once the duration is reached, and after that the game
        // calls completion.
        return secondsUsed < _holdDuration;
    }

    public bool TryComplete(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, float secondsUsed)
    {
        _progress.Clear(world);
        // A 0.1 s tolerance: a 2 s hold completes at 1.9 s or later.
        if (secondsUsed < _holdDuration - 0.1f)
        {
            return false;
        }
        // The suppression is set on both sides before the side check, so a restart that fires
        // straight after completion is blocked on the client as well.
        _suppressStartUntilMs[byPlayer] = Environment.TickCount64 + 300L;
        if (world.Side != EnumAppSide.Server)
        {
            return false;
        }
        // Eligibility is checked again, because the block may have changed during the hold.
        return _isEligible(world, byPlayer, blockSel);
    }

    public void OnCancel(IWorldAccessor world) => _progress.Clear(world);
}
