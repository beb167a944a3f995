using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LoggingMod
{
    /// <summary>
    /// Owns a client-side IProgressBar that fills against a held interaction's
    /// HeldInteractionDuration, displayed by the game's ModSystemProgressBar.
    /// Per-interaction: each instance creates and disposes its own bar, so a
    /// fresh Update after Clear naturally draws a new bar from zero.
    /// </summary>
    public class HeldInteractionProgressBar
    {
        private ModSystemProgressBar? _system;
        private IProgressBar? _bar;

        public void Update(IWorldAccessor world, float secondsUsed, float duration)
        {
            // Only the client draws a bar; on the server both Update and Clear do nothing.
            if (world.Side != EnumAppSide.Client) return;
            _system ??= world.Api.ModLoader.GetModSystem<ModSystemProgressBar>(true);
            // The bar is created lazily on the first step, so a hold that never ticks never adds
            // one.
            _bar    ??= _system?.AddProgressbar();
            // Clamped so a step that overshoots the duration, or a zero duration, never shows past
            // full.
            if (_bar != null) _bar.Progress = GameMath.Clamp(secondsUsed / duration, 0f, 1f);
        }

        public void Clear(IWorldAccessor world)
        {
            if (world.Side != EnumAppSide.Client) return;
            if (_bar == null) return;
            _system?.RemoveProgressbar(_bar);
            // Nulling the bar lets the next Update add a fresh one starting from zero.
            _bar = null;
        }
    }
}
