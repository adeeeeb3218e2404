namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Which axis of an HVM measurement a value or heat map belongs to. The heat maps and the
    /// report name the same axis in several ways; those names share one value.
    /// </summary>
    public enum LDAxis
    {
        X = 0,
        Y = 1,
        Z = 2,
        Combined = 3,
        AxisX = X,
        AxisY = Y,
        AxisZ = Z,
        XYZSum = Combined,
        Sum = Combined
    }

    /// <summary>
    /// RMS or peak series. G4 hands its OBA names to MelvaNia, which compares them with Rms and
    /// Peak, so the spellings of one series share one value.
    /// </summary>
    public enum SeriesName
    {
        Rms = 0,
        Peak = 1,
        RMS = Rms,
        OBARMS = Rms,
        OBA_RMS = Rms,
        OBAPeak = Peak,
        OBA_PEAK = Peak
    }

    /// <summary>
    /// Full-octave or third-octave band data.
    /// </summary>
    public enum ObaType
    {
        Full = 0,
        Third = 1,
        FullOba = Full,
        OctOB = Full,
        ThirdOba = Third,
        ThirdOB = Third
    }

    /// <summary>
    /// Band width of an OBA heat map: 13 full-octave or 39 third-octave bands.
    /// </summary>
    public enum ObaBandwidth
    {
        Full = 0,
        ThirdOct = 1,
        FullOctave = Full,
        L1FullBandwidth = Full,
        ThirdOctave = ThirdOct,
        L3FullBandwidth = ThirdOct
    }

    /// <summary>
    /// Kind of HVM record: a summary only, or a data record with its time history.
    /// </summary>
    public enum HvmType
    {
        Summary = 0,
        Data = 1
    }

    /// <summary>
    /// Whether the meter stored the peak values beside the RMS values of each interval.
    /// </summary>
    public enum StorePeakEn
    {
        eNoStore = 0,
        eStoke = 1
    }

    /// <summary>
    /// The kind of device or link a record or connection came through.
    /// </summary>
    public enum DeviceType
    {
        Hvm = 0,
        Serial = 1,
        USB = 2
    }

    /// <summary>
    /// How a note is drawn: Text and Brand as a pencil icon, VLine as a vertical line.
    /// </summary>
    public enum AnnotationTypes
    {
        Text = 0,
        Brand = 1,
        VLine = 2
    }

    public enum AnnotChange
    {
        Added = 0
    }
}
