// Stand-in for the host game's server API: written from the mod's calls, not the game itself.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public delegate void BlockBreakDelegate(IServerPlayer byPlayer, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling);
    public delegate bool CanUseDelegate(IServerPlayer byPlayer, BlockSelection blockSel);

    public interface IServerEventAPI
    {
        event BlockBreakDelegate BreakBlock;
        event CanUseDelegate CanUseBlock;
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        IServerEventAPI Event { get; }
    }

    public interface IServerPlayer : IPlayer
    {
        void SendIngameError(string errorCode, string text = null, params object[] langparams);
    }
}
