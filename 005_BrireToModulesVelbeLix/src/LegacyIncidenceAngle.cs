/*
 * Angles stored as positions 0 to 2, so Degrees45 is 1, not 45.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum LegacyIncidenceAngle
    {
        Degrees0 = 0,
        Degrees45 = 1,
        Degrees90 = 2,
    }
}
