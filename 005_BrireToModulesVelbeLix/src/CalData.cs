/*
 * Gathers one calibration's results into a single marshaled record: a test ID and result codes,
 * the setup, then per-test data blocks, and closing notes. Each block is either an inline array of
 * NUMTRANSDUCERS (5) elements or a single element. Every nested struct is embedded by value, so
 * this record's unmanaged size is the sum of all of them, and a size change in any nested struct
 * shifts every later field.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct CalData
    {
        public int TestID;
        /// <summary>
        /// Eighty four-byte integers held inline, 320 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80, ArraySubType = UnmanagedType.I4)]
        public int[] TestResults;

        public TestSetupData Setup;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public HearingLevelData[] HLfreq; //[MAUD_HEARINGTEST];
        /// <summary>
        /// Same shape as HLfreq; each R-suffixed array below likewise mirrors its unsuffixed
        /// partner.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public HearingLevelData[] HLfreqR; //[MAUD_HEARINGTEST];
        /// <summary>
        /// A single record rather than five; NarrowBandB and SpeechB follow the same pattern.
        /// </summary>
        public HearingLevelData HLfreqB;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public LinearityData[] Linearity;//[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public LinearityData[] LinearityR;//[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public DistortionData[] Distortion; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public DistortionData[] DistortionR; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public PulseData[] Pulse; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public CrossTalkData[] CrossTalk;//[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public FreqModulationData[] FreqMod; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public FreqModulationData[] FreqModR; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public NarrowBandData[] NarrowBand; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public NarrowBandData[] NarrowBandR; //[MAUD_HEARINGTEST];
        public NarrowBandData NarrowBandB;
        /// <summary>
        /// Each BroadBandData element carries 1203 FFT floats, so this five-element array alone
        /// adds over 24,000 bytes inline.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public BroadBandData[] BroadBand; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public BroadBandData[] BroadBandR; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public SpeechData[] Speech; //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
        public SpeechData[] SpeechR; //[MAUD_HEARINGTEST];
        public SpeechData SpeechB;
        public TestNoteData Notes;
    }
}
