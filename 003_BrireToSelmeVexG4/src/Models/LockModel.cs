/*
 * Holds a meter's lock settings (the LockMode, a numeric unlock code and the CalWhenLocked flag),
 * all set in the constructor and freely changeable afterwards.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.G4.Models
{
    public class LockModel
    {
        private LockMode _lockMode;
        private int _unlockCode;
        private bool _calWhenLocked;

        public LockModel(LockMode lockMode, int unlockCode, bool calWhenLocked)
        {
            LockingMode = lockMode;
            UnlockCode = unlockCode;
            CalWhenLocked = calWhenLocked;
        }

        public LockMode LockingMode
        {
            get { return _lockMode; }
            set { _lockMode = value; }
        }

        public int UnlockCode
        {
            get { return _unlockCode; }
            set { _unlockCode = value; }
        }

        public bool CalWhenLocked
        {
            get { return _calWhenLocked; }
            set { _calWhenLocked = value; }
        }
    }
}
