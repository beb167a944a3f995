/*
 * Required plank and nail counts for the standard sawhorse frame.
 */
namespace LoggingMod
{
    public static class StandardSawhorseFrameConstants
    {
        public const int RequiredPlanks = 36;
        public const int RequiredNails = 20;
    }
}
