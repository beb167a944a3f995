using System;
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LoggingMod
{
    /// <summary>
    /// Shared hold-to-bind interaction logic for consuming bulk materials from the
    /// active hotbar slot (stack-of-planks and stick-storage bundling). One
    /// instance per binding use case on a block -- the per-tick method bodies stay
    /// in each block's own OnHeldInteractStep/Start/Stop overrides, which delegate
    /// to this class.
    /// </summary>
    public partial class NailBindInteraction
    {
        private readonly HeldInteractionProgressBar _progress = new();
        private readonly Func<string, bool> _isValidMaterial;
        private readonly int _requiredCount;
        private readonly float _holdDuration;
        private readonly EnumTool? _requiredOffhandTool;

        // The server calls OnHeldInteractStart every tick while right-click is
        // held. Without this, a completed hold immediately re-arms the
        // interaction on the next tick, rebinding the next set of inputs. Kept per
        // player, as one instance serves them all.
        private readonly ConcurrentDictionary<IPlayer, long> _suppressStartUntilMs = new();

        public NailBindInteraction(Func<string, bool> isValidMaterial, int requiredCount, float holdDuration, EnumTool? requiredOffhandTool = EnumTool.Hammer)
        {
            _isValidMaterial = isValidMaterial;
            _requiredCount = requiredCount;
            _holdDuration = holdDuration;
            _requiredOffhandTool = requiredOffhandTool;
        }

        public bool OnStart(IPlayer byPlayer)
        {
            // Inside the suppression window a new start is refused even when the player is still
            // eligible.
            if (_suppressStartUntilMs.TryGetValue(byPlayer, out long until) && Environment.TickCount64 < until) return false;
            return IsEligible(byPlayer);
        }

        /// <summary>
        /// Returns true to keep the interaction playing for another tick; false to
        /// stop it. Invariant after a false return: OnCancel must be called later
        /// to clear the progress bar.
        /// </summary>
        public bool OnStep(IWorldAccessor world, IPlayer byPlayer, float secondsUsed)
        {
            // Eligibility is checked again every tick, so swapping or using up the material
            // mid-hold stops it and clears the bar.
            if (!IsEligible(byPlayer))
            {
                _progress.Clear(world);
                return false;
            }

            if (world.Side == EnumAppSide.Client)
                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);

            _progress.Update(world, secondsUsed, _holdDuration);
            // Keeps going until the hold reaches the duration; for example, with a 3 s hold the
            // step at 3.0 s returns false.
            return secondsUsed < _holdDuration;
        }

        /// <summary>
        /// Returns true on successful completion (material consumed). Invariant:
        /// after a full-length hold, a new OnStart() returns false for a short
        /// suppression window -- guards against per-tick re-arm during a held
        /// completion, which otherwise binds a fresh set of inputs with no fresh
        /// right-click.
        /// </summary>
        public bool TryComplete(IWorldAccessor world, IPlayer byPlayer, float secondsUsed)
        {
            _progress.Clear(world);

            // 0.1 s of slack allows for tick timing; with a 3 s hold, 2.9 s still counts as
            // complete.
            if (secondsUsed < _holdDuration - 0.1f) return false;

            // Suppression is armed on both sides and before the server check, so the client also
            // refuses to re-arm for 300 ms.
            _suppressStartUntilMs[byPlayer] = Environment.TickCount64 + 300L;

            // Only the server consumes material; the client always returns false here.
            if (world.Side != EnumAppSide.Server) return false;
            // Eligibility is checked again just before taking the stack, because the slot may have
            // changed during the hold.
            if (!IsEligible(byPlayer)) return false;

            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            slot.TakeOut(_requiredCount);
            slot.MarkDirty();
            return true;
        }

        public void OnCancel(IWorldAccessor world) => _progress.Clear(world);
    }
}
