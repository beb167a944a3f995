namespace LoggingMod;

// Standard sawhorse: same base behaviour, but reads the standard yield settings.
public class BlockSawhorseStandard : BlockSawhorse
{
    /// <summary>
    /// Axe lang code is inherited, so the standard tier reuses the primitive felling hint.
    /// </summary>
    protected override int LogYield => LoggingConfig.Current.StandardSawhorseLogYield;
    protected override int DebarkYield => LoggingConfig.Current.StandardSawhorseDebarkYield;
    protected override int PlankYield => LoggingConfig.Current.StandardSawhorsePlankYield;
    protected override string SawLangCode => "loggingmod:wi-sawhorsestandard-saw";
    protected override string DebarkLangCode => "loggingmod:wi-sawhorsestandard-debark";
}
