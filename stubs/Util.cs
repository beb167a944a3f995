// Stand-in for the host game's API (helpers): written from the mod's calls.
using System;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, T[] other) => (array ?? []).Concat(other ?? []).ToArray();
    }

    public static class StringExtensions
    {
        public static bool EndsWithOrdinal(this string text, string end) => text.EndsWith(end, StringComparison.Ordinal);
    }

    public static class ObjectCacheUtil
    {
        /// <summary>The value cached under the key for this API, created on the first call.</summary>
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> create)
        {
            if (api.ObjectCache.TryGetValue(key, out var cached)) return (T)cached;
            T value = create();
            api.ObjectCache[key] = value;
            return value;
        }

        public static ItemStack[] GetToolStacks(ICoreAPI api, EnumTool tool) =>
            api.World.Collectibles.Where(c => c?.Tool == tool).Select(c => new ItemStack(c)).ToArray();
    }
}
