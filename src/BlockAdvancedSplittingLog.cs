using Vintagestory.API.Common;

namespace LoggingMod
{
    // Advanced Splitting Log: same behaviour as the Primitive one (extends it), with its
    // own configured yields and language codes so its interactions read distinctly.
    public class BlockAdvancedSplittingLog : BlockSplittingLog
    {
        /// <summary>
        /// Advanced yields replace the primitive ones; all splitting behaviour is inherited
        /// unchanged.
        /// </summary>
        protected override int FirewoodYield => LoggingConfig.Current.AdvancedSplittingLogFirewoodYield;
        protected override int BeamYield => LoggingConfig.Current.AdvancedSplittingLogBeamYield;
        protected override int StickYield => LoggingConfig.Current.AdvancedSplittingLogStickYield;
        protected override string AxeLangCode => "loggingmod:wi-advancedsplittinglog-axe";
        protected override string SawLangCode => "loggingmod:wi-advancedsplittinglog-saw";
    }
}
