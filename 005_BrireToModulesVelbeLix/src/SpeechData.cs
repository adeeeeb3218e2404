/*
 * Speech test results and speech distortion results, both in fixed marshaling layouts sized from
 * NUMSPEECHTESTS (5).
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct SpeechData
    {
        public float SelectedHL;
        /// <summary>
        /// Five floats, one per NUMSPEECHTESTS entry; SpeechTestType also has five members before
        /// Count.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMSPEECHTESTS, ArraySubType = UnmanagedType.R4)]
        public float[] MeasuredSpl; //[MAUD_NUM_SPEECH];
        public float NotUsed_LevelAt1000Hz;
        /// <summary>
        /// Both BOOL fields here take four bytes, unlike HearingLevelData.Forehead, which takes
        /// one.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Forehead;
        public short IncidenceAngle;

        [MarshalAs(UnmanagedType.Bool)]
        public bool Binaural;
    }

    [Serializable]
    public struct SpeechDistortionData
    {
        /// <summary>
        /// NUMSPEECHTESTS - 1 gives four entries per array, one fewer than MeasuredSpl.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMSPEECHTESTS - 1, ArraySubType = UnmanagedType.R4)]
        public float[] FundamentalLevel; //[MAUD_NUM_SPEECH - 1];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMSPEECHTESTS - 1, ArraySubType = UnmanagedType.R4)]
        public float[] Harmonic2; //[MAUD_NUM_SPEECH - 1];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMSPEECHTESTS - 1, ArraySubType = UnmanagedType.R4)]
        public float[] Harmonic3; //[MAUD_NUM_SPEECH - 1];
    }
}
