/*
 * Array sizes shared by the marshaled structs through SizeConst, so changing one changes their
 * unmanaged layout; as consts they are compiled into callers, which must be rebuilt to see a
 * change.
 */
namespace BrireTo.Modules.VelbeLix
{
    public static class AuditConstants
    {
        public const int NUMAUDTESTS        = 16;
        public const int NUMTRANSDUCERS     = 5;
        public const int NUMLOWFREQS        = 25;
        public const int NUMHIFREQS         = 14;
        public const int NUMTOTFREQS        = 39; // NUMLOWFREQS+NUMHIFREQS
        public const int NUM3RDOCTFREQS     = 33;
        public const int T_NUMTESTS         = 15;
        public const int NUMLINLEVELS       = 141;
        public const int NUMSPEECHTESTS     = 5;    
    }
}
