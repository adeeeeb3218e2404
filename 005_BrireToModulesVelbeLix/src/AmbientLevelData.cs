/*
 * Declares one AUDit booth ambient record as a serializable struct whose strings and level array
 * have fixed marshalling sizes, so the import can unmarshal it from the bytes AUDit stored.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// One booth ambient noise test: the measuring equipment and the third octave levels.
    /// </summary>
    [Serializable]
    public struct AmbientLevelData
    {
        public SlmInfo Slm;
        public PreampInfo Preamp;
        public MicrophoneInfo Mic;
        public CalibratorInfo Calibrator;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string BoothDescription;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string TestName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string TestDate;

        /// <summary>
        /// Holds exactly AuditConstants.NUM3RDOCTFREQS 4-byte floats, one level per third octave
        /// band.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUM3RDOCTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Measured3rdOctSpl;
    }
}
