namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Operating mode of a meter, of a data file on a meter, and of a translated data record.
    /// The meter reports its mode as a number (status "nMode"); SLM .. AudCal are the modes it can
    /// report, so several names stand for the same number: the file suffixes .s/.f/.r/.a give
    /// Spectrum/Fft/Run/Huddle, the status gives SLM/FFT/Protocol/AudCal, and the mode buttons use
    /// the INSTRUMENT_* names.
    /// </summary>
    public enum InstrumentMode
    {
        Unknown = -4,
        Stopped = -3,
        Error = -2,
        None = -1,
        NONE = None,

        SLM = 0,
        INSTRUMENT_LEVEL = SLM,
        Spectrum = SLM,
        /// <summary>SLM record with time history (shown as a spreadsheet).</summary>
        Ltd = SLM,

        FFT = 1,
        Fft = FFT,
        INSTRUMENT_SPECTRUM = FFT,

        RT60 = 2,
        Protocol = RT60,
        INSTRUMENT_RT60 = RT60,
        /// <summary>Record of spectra (shown in the FFT view, with tonality).</summary>
        Run = RT60,

        AudCal = 3,
        Audio = AudCal,
        Huddle = AudCal,
        VIB_MON = AudCal,

        HVM = 4,
        HvmArchive = HVM,
        AudioOnlyHvm200 = 5,
        HagScan = 6,
        /// <summary>SLM record without a time history (shown as a spreadsheet).</summary>
        Pt = 7,

        SPECTRAN_V3 = 8,
        SPECTRAN_REVERB_V3 = 9,
        SPECTRAN_FLUTTER_V3 = 10,
    }
}
