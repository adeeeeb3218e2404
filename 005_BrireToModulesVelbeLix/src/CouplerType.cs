/*
 * Coupler codes 0 to 5; NBS9A and IEC711 are aliases sharing the values 2 and 3, so Count is 6.
 */
namespace BrireTo.Modules.VelbeLix
{
    public enum CouplerType
    {
        None        = 0,
        IEC60318_1  = 1,
        IEC60318_3  = 2,
        NBS9A       = 2,
        IEC60318_4  = 3,
        IEC711      = 3,
        HA1         = 4,
        HA2         = 5,
        Count       = 6
    }
}
