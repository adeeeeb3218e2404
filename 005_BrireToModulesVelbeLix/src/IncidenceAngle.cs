/*
 * Angles stored as their degree values, e.g. FortyFive is 45.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum IncidenceAngle
    {
        Zero = 0,
        FortyFive = 45,
        Ninety = 90
    }
}
