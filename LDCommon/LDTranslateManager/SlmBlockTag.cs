namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Tags of the blocks an SLM data record is made of (BlockHeader_t.tag). A record starts with
    /// a RecordHeader block whose "records" count gives the number of blocks that follow.
    /// </summary>
    public enum SlmBlockTag : uint
    {
        SystemPreferences = 1,
        MeasurementProperties = 2,
        RecordHeader = 0x10,
        Metrics = 0x11,
        TimeHistory = 0x12,
        EventTimeHistory = 0x13,
        Events = 0x14,
        Overloads = 0x15,
        Fft = 0x16,
        SoundRecords = 0x17,
        MetaData = 0x18,
    }
}
