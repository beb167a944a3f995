// Stand-in for the host game's API (translations and constants): written from the mod's calls.
using System.Collections.Generic;

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const string hotBarInvClassName = "hotbar";
        public const string backpackInvClassName = "backpack";
    }

    /// <summary>Translations loaded from each domain's lang/en.json, keyed "domain:key".</summary>
    public static class Lang
    {
        private static readonly Dictionary<string, string> _entries = new();

        public static void Load(string domain, IDictionary<string, string> entries)
        {
            foreach (var entry in entries)
                _entries[entry.Key.Contains(':') ? entry.Key : domain + ":" + entry.Key] = entry.Value;
        }

        /// <summary>The text with its {0}, {1}… filled in; the key itself when there is no entry.</summary>
        public static string Get(string key, params object[] args)
        {
            string fullKey = key.Contains(':') ? key : "game:" + key;
            if (!_entries.TryGetValue(fullKey, out var text)) return key;
            return args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
