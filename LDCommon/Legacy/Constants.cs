/*
 * Holds compile-time factors for converting seconds to minutes and minutes to hours.
 */
namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public static class Constants
    {
        public const int SECONDS_PER_MINUTE = 60;
        public const int MINUTES_PER_HOUR = 60;
    }
}
