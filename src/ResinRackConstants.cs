/*
 * Constants for the resin rack's scrape hold, and a stick-storage frame's required inputs and hold
 * time.
 */
namespace LoggingMod
{
    public static class ResinRackConstants
    {
        public const float ScrapeHoldDuration = 2.0f;
    }

    public static class StickStorageFrameConstants
    {
        public const int RequiredSticks = 6;
        public const int RequiredCattailTops = 4;
        public const float HoldDuration = 3.0f;
    }
}
