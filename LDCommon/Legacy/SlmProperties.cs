using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Head of every block of a meter data record and of a property file: what the block holds
    /// (tag), its length in bytes including this head, and how many entries it holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BlockHeader_t
    {
        public UInt32 tag;
        public UInt32 length;
        public UInt32 records;
    }

    /// <summary>
    /// Head of a property file: its block head and the file's name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct PropFileHeader_t
    {
        public BlockHeader_t BlockHead;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string name;
    }

    /// <summary>A whole-number property setting.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PropU32_t
    {
        public UInt32 data;
    }

    /// <summary>A real-number property setting.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PropFloat_t
    {
        public float data;
    }

    /// <summary>
    /// The measurement properties (measurement controls) of an SLM record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SlmMeasProperties
    {
        /// <summary>Index into SlmRecord.TimeHistoryPeriods.</summary>
        public PropU32_t TimeHistoryPeriod;
        /// <summary>Start of the day period, seconds after midnight.</summary>
        public PropU32_t DayStart;
        /// <summary>Start of the evening period, seconds after midnight.</summary>
        public PropU32_t EveningStart;
        /// <summary>Start of the night period, seconds after midnight.</summary>
        public PropU32_t NightStart;
        /// <summary>Penalty added to evening levels (dB).</summary>
        public PropFloat_t EveningPenalty;
        /// <summary>Penalty added to night levels (dB).</summary>
        public PropFloat_t NightPenalty;
        /// <summary>RMS frequency weighting (FrequencyWeighting).</summary>
        public PropU32_t RmsWeighting;
        /// <summary>Frequency weighting of the spectra (FrequencyWeighting).</summary>
        public PropU32_t SpectrumWeighting;
        /// <summary>Index into SlmConstants.FftFreqSpanLookup.</summary>
        public PropU32_t FftFreqSpan;
        /// <summary>Index into SlmConstants.FftLinesLookup.</summary>
        public PropU32_t FftLines;
        /// <summary>FFT window (FftWindow).</summary>
        public PropU32_t FftWindow;
        /// <summary>Tonality standard (FftTonalityStandard).</summary>
        public PropU32_t FftTonality;
        /// <summary>Tone-seek delta of the tonality assessment (dB).</summary>
        public PropFloat_t FftToneSeekDelta;
        /// <summary>Regression range of the tonality assessment (critical bandwidths).</summary>
        public PropFloat_t FftRegressionRange;
    }

    /// <summary>
    /// The user preferences of a meter kept with an SLM record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SlmUserProperties
    {
        /// <summary>0: year-month-day; otherwise day-month-year.</summary>
        public PropU32_t DateFormat;
    }

    /// <summary>
    /// The system preferences of a meter kept with an SLM record. G4 reads none of them and only
    /// sends the block back to a meter, so it is kept as the block's bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SlmSysProperties
    {
        public const int Size = 64;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Size)]
        public byte[] data;
    }

    /// <summary>
    /// The body of a system-preferences file: the sizes of the user and system blocks, then the
    /// blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SysPrefsFile_t
    {
        public int userPropSiz;
        public int sysPropSize;
        public SlmUserProperties UserProps;
        public SlmSysProperties SysProps;
    }

    /// <summary>
    /// A measurement property file (.sp) as sent to a meter: head (tag 2) and measurement
    /// controls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BareMeasPropFile_t
    {
        public PropFileHeader_t PropHeader;
        public SlmMeasProperties MeasProps;
    }

    /// <summary>
    /// A system-preferences file as sent to a meter: head (tag 1) and the user and system blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BareSystemPreferencesFile_t
    {
        public PropFileHeader_t PropHeader;
        public SysPrefsFile_t SysPrefs;
    }
}
