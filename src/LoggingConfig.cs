/*
 * Holds the mod's tunable settings in one shared instance that callers read through Current, as
 * BlockWorkstation does for the branch-removal rule. Until Load runs, Current returns the defaults
 * written on each property. Load reads LoggingMod.json, falls back to defaults when nothing is
 * returned, and then stores the result back to the same file.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Util;

namespace LoggingMod;

public class LoggingConfig
{
    /// <summary>
    /// Starts with defaults so Current is usable before Load runs.
    /// </summary>
    private static LoggingConfig _instance = new();

    public static LoggingConfig Current => _instance;

    public static void Load(ICoreAPI api)
    {
        // A null result, such as when there is no config file yet, falls back to the defaults.
        _instance = api.LoadModConfig<LoggingConfig>("LoggingMod.json") ?? new LoggingConfig();
        // Writes back even after a successful read, so the file always reflects the loaded values.
        api.StoreModConfig(_instance, "LoggingMod.json");
    }

    // ── Tree trunk ───────────────────────────────────────────────────────
    public int MinLogsForTrunk { get; set; } = 1;

    // ── Workstations: tool requirement ──────────────────────────────────
    public bool RequireAxeToProcess { get; set; } = true;

    // ── Log recovery ────────────────────────────────────────────────────
    public float LogRecoveryRate { get; set; } = 1.0f;

    // ── Workstation capacity ─────────────────────────────────────────────
    public int MaxLogsPerTrunk { get; set; } = 48;

    // ── Tree trunk handling ─────────────────────────────────────────────
    public bool RequireBranchRemovalForProcessing { get; set; } = true;
    /// <summary>
    /// A ratio, 0.8 by default.
    /// </summary>
    public double StickYieldRatio { get; set; } = 0.8;
    public bool TreeTrunkBackpackOnly { get; set; } = true;

    // ── Tree trunk (hand-crafted station) ────────────────────────────────
    public int TreeTrunkLogYield { get; set; } = 1;
    public int TreeTrunkDebarkYield { get; set; } = 1;
    /// <summary>
    /// Default plank yields rise by station: tree trunk 6, primitive 9, standard 12, advanced 18.
    /// </summary>
    public int TreeTrunkPlankYield { get; set; } = 6;

    // ── Primitive Surveyor's Sawhorse ────────────────────────────────────
    public int PrimitiveSawhorseLogYield { get; set; } = 1;
    public int PrimitiveSawhorseDebarkYield { get; set; } = 1;
    public int PrimitiveSawhorsePlankYield { get; set; } = 9;

    // ── Standard Surveyor's Sawhorse ─────────────────────────────────────
    public int StandardSawhorseLogYield { get; set; } = 1;
    public int StandardSawhorseDebarkYield { get; set; } = 1;
    public int StandardSawhorsePlankYield { get; set; } = 12;

    // ── Advanced Surveyor's Sawhorse ─────────────────────────────────────
    public int AdvancedSawhorseLogYield { get; set; } = 3;
    public int AdvancedSawhorseDebarkYield { get; set; } = 3;
    /// <summary>
    /// Only the advanced sawhorse defaults log and debark yields above 1, at 3 each.
    /// </summary>
    public int AdvancedSawhorsePlankYield { get; set; } = 18;

    // ── Primitive Splitting block ────────────────────────────────────────
    public int PrimitiveSplittingLogFirewoodYield { get; set; } = 6;
    public int PrimitiveSplittingLogBeamYield { get; set; } = 2;

    // ── Advanced Splitting block ─────────────────────────────────────────
    public int AdvancedSplittingLogFirewoodYield { get; set; } = 8;
    /// <summary>
    /// The advanced defaults exceed the primitive ones: 8 firewood against 6, and 3 beams against
    /// 2.
    /// </summary>
    public int AdvancedSplittingLogBeamYield { get; set; } = 3;

    // ── Log splitting stick yield ────────────────────────────────────────
    public int PrimitiveSplittingLogStickYield { get; set; } = 1;

    /// <summary>
    /// Twice the primitive default of 1.
    /// </summary>
    public int AdvancedSplittingLogStickYield { get; set; } = 2;

    // ── Resin harvesting (heat + burn fuel) ──────────────────────────────
    public float MinHeatForResin { get; set; } = 150f;
    /// <summary>
    /// Together with MinHeatForResin, this forms a 150 to 480 range by default.
    /// </summary>
    public float MaxHeatForResin { get; set; } = 480f;
    public float ResinHeatSecondsRequired { get; set; } = 90f;
    public float CharHeatSecondsRequired { get; set; } = 75f;
    /// <summary>
    /// Wood type names, pine and acacia by default.
    /// </summary>
    public string[] ResinCapableWoods { get; set; } = ["pine", "acacia"];

    public float MlPerLog { get; set; } = 40f;

    public float MlPerLeakyLog { get; set; } = 2000f;

    public float ResinDrainMlPerSecond { get; set; } = 15f;

    /// <summary>
    /// At the defaults, one unit equals 1000 / 40 = 25 times MlPerLog.
    /// </summary>
    public float MlPerResinUnit { get; set; } = 1000f;
}
