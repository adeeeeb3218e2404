namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// How a band's frequency is written on axis labels: LDNomenclature is the meters' own way
    /// ("31.5", "1k", "12.5k").
    /// </summary>
    public enum LabelFormat
    {
        LDNomenclature = 0
    }
}
