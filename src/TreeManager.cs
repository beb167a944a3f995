/*
 * Builds lookup tables between wood-type strings and block or item codes in one pass over
 * registered blocks and one over items, then publishes itself through Instance. Wood types are cut
 * from fixed hyphen-separated segment positions. Logs map both ways, debarked logs, support beams
 * and planks map from wood type only, and log sections from code only. Getters return null for
 * unknown keys, so AssetsFinalize must run first.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace LoggingMod
{
    // Discovers wood types on any asset set by probing the registered block and
    // item codes for log, debarked-log, support-beam and plank patterns
    // (log-{type}-ud / debarkedlog-{type}-ud and so on).
    public class TreeManager
    {
        /// <summary>
        /// Static entry point, set when AssetsFinalize completes.
        /// </summary>
        public static TreeManager? Instance { get; private set; }

        /// <summary>
        /// Mod must be set first, because the closing summary line writes through Mod.Logger.
        /// </summary>
        public void AssetsFinalize(ICoreAPI api)
        {
            foreach (var block in api.World.Blocks)
            {
                if (block?.Code == null) continue;
                string path = block.Code.Path;

                if (path.StartsWith("log-"))
                {
                    string[] split = path.Split('-');
                    if (split.Length < 3) continue;

                    string lastPart = split[^1];
                    // Example: log-resin-pine-ud splits into four parts, so baseWood is pine, and
                    // the type becomes grown-pine only if log-grown-pine-ud exists in the same
                    // domain.
                    bool isResinHarvested = split.Length == 4 && (split[1] == "resin" || split[1] == "resinharvested");
                    string woodType;
                    if (isResinHarvested)
                    {
                        string baseWood = split[2];
                        woodType = api.World.GetBlock(new AssetLocation(block.Code.Domain, $"log-grown-{baseWood}-ud")) != null
                            ? $"grown-{baseWood}"
                            : baseWood;
                    }
                    else
                    {
                        // Drops the log prefix and the last segment, so log-grown-oak-ud gives
                        // grown-oak and log-birch-ud gives birch.
                        woodType = string.Join("-", split, 1, split.Length - 2);
                    }
                    _logToWood[block.Code] = woodType;

                    // Resin logs never become the wood's main log. Otherwise the first code seen
                    // is kept until a variant ending in ud appears, so the ud code wins whatever
                    // the iteration order.
                    if (!isResinHarvested && (!_woodToLog.ContainsKey(woodType) || lastPart == "ud"))
                        _woodToLog[woodType] = block.Code;
                }
                else if (path.StartsWith("debarkedlog-"))
                {
                    string[] split = path.Split('-');
                    if (split.Length < 3) continue;

                    string lastPart = split[^1];
                    string woodType = string.Join("-", split, 1, split.Length - 2);
                    // Same ud-preferred rule as plain logs.
                    if (!_woodToDebarkedLog.ContainsKey(woodType) || lastPart == "ud")
                        _woodToDebarkedLog[woodType] = block.Code;
                }
                else if (path.StartsWith("supportbeam-"))
                {
                    string[] split = path.Split('-');
                    if (split.Length != 2) continue;  // only supportbeam-{wood}

                    string woodType = split[1];
                    // The first matching code wins, and later duplicates are ignored.
                    if (!_woodToSupportBeam.ContainsKey(woodType))
                        _woodToSupportBeam[woodType] = block.Code;
                }
                else if (path.StartsWith("logsection-"))
                {
                    // logsection-{stage}-{wood}-... -- needs at least 5 segments;
                    // the wood type is the third. Recorded in _logToWood only,
                    // never _woodToLog.
                    if (path.Split('-').Length < 5) continue;
                    // For logsection-a-oak-b-c the wood type is oak.
                    string woodType = path.Split('-')[2];
                    _logToWood[block.Code] = woodType;
                }
            }

            foreach (var item in api.World.Items)
            {
                if (item?.Code == null) continue;
                string path = item.Code.Path;
                if (!path.StartsWith("plank-")) continue;

                string[] split = path.Split('-');
                // Only plank-{wood} is accepted, so longer plank codes are skipped, and the first
                // code per wood type is kept.
                if (split.Length != 2) continue;

                string woodType = split[1];
                if (!_woodToPlank.ContainsKey(woodType))
                    _woodToPlank[woodType] = item.Code;
            }

            // Set only after both loops, so a non-null Instance already has its tables filled.
            Instance = this;
            Mod.Logger.Notification($"[LoggingMod] TreeManager: {_woodToLog.Count} wood types, {_woodToDebarkedLog.Count} debarked logs, {_woodToPlank.Count} planks, {_woodToSupportBeam.Count} support beams.");
        }

        public bool IsLog(AssetLocation code)
        {
            return _logToWood.ContainsKey(code);
        }

        public bool IsResinBearingLog(AssetLocation code)
        {
            // Reads only the code path, not the tables, so it works before AssetsFinalize, and
            // resinharvested logs return false.
            string[] split = code.Path.Split('-');
            return split.Length == 4 && split[0] == "log" && split[1] == "resin";
        }

        public string? GetWoodType(AssetLocation code)
        {
            // Null for codes not recorded, including any debarked log, support beam or plank.
            _logToWood.TryGetValue(code, out string? woodType);
            return woodType;
        }

        // Upright (ud) log code recorded for the given wood type, if any.
        public AssetLocation? GetUprightLogCode(string wood)
        {
            // Holds the ud code when one was registered, otherwise the first log code seen for
            // that wood.
            _woodToLog.TryGetValue(wood, out var code);
            return code;
        }

        // Tries the placed- wood type first, then grown-, then the bare wood type.
        public AssetLocation? GetPlacedLogCode(string wood) => GetUprightLogCode("placed-" + wood) ?? GetUprightLogCode("grown-" + wood) ?? GetUprightLogCode(wood);

        // Same resolution as above, with the trailing "ud" of the upright code
        // replaced by the given rotation. Codes that don't end in "-ud" are
        // returned unchanged.
        public AssetLocation? GetPlacedLogCode(string wood, string rotation)
        {
            var upright = GetPlacedLogCode(wood);
            if (upright == null) return null;

            // Substring keeps the hyphen: log-placed-oak-ud with rotation ns gives
            // log-placed-oak-ns in the same domain.
            string path = upright.Path;
            return path.EndsWith("-ud")
                ? new AssetLocation(upright.Domain, path.Substring(0, path.Length - 2) + rotation)
                : upright;
        }

        public AssetLocation? GetDebarkedLogCode(string wood)
        {
            _woodToDebarkedLog.TryGetValue(wood, out var code);
            return code;
        }

        public AssetLocation? GetPlankCode(string wood)
        {
            // Keys never contain a hyphen, since only two-segment plank codes are recorded, so a
            // type like grown-oak finds nothing.
            _woodToPlank.TryGetValue(wood, out var code);
            return code;
        }

        public AssetLocation? GetSupportBeamCode(string wood)
        {
            // As with planks, keys never contain a hyphen.
            _woodToSupportBeam.TryGetValue(wood, out var code);
            return code;
        }

        /// <summary>
        /// Set by the caller before AssetsFinalize, and used only for the summary log.
        /// </summary>
        public Mod? Mod { get; set; } = null;

        /// <summary>
        /// Keyed by the full code including domain, so the same path in another domain is a
        /// separate entry.
        /// </summary>
        private readonly Dictionary<AssetLocation, string> _logToWood = new();
        private readonly Dictionary<string, AssetLocation> _woodToLog = new();
        private readonly Dictionary<string, AssetLocation> _woodToDebarkedLog = new();
        private readonly Dictionary<string, AssetLocation> _woodToPlank = new();
        private readonly Dictionary<string, AssetLocation> _woodToSupportBeam = new();
    }
}
