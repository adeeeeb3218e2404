/*
 * Older coupler codes; C201 = 6 has no CouplerType equivalent, so Count is 7.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum LegacyCouplerType
    {
        None = 0,
        C318 = 1,
        C9A = 2,
        C711 = 3,
        CHA1 = 4,
        CHA2 = 5,
        C201 = 6,
        Count = 7
    }
}
