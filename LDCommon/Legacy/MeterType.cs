namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The instrument models. The names are stored (registry, meter catalogue) and matched by
    /// substring ("831", "LxT"), so every model has exactly one name.
    /// </summary>
    public enum MeterType
    {
        None = 0,
        Unknown,
        M831,
        M831C,
        S831,
        s831,
        H831,
        H831C,
        LxT,
        LxTII,
        SLM,
        HVM100,
        HVM200,
        HVM300,
        MTE_HVM,
        Noisepad,
        NTi,
        E9,
        Spark8xx,
        Solo,
        Blaze,
        BlazeSE,
        SoundExplorer,
        SoundPro,
        PCVersion
    }
}
