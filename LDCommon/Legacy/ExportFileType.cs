namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Kinds of data file G4 translates: SLM .ldbin (Bin) and legacy .slmdl files, HVM200 and
    /// HVM100 files, and spreadsheets that are opened as they are.
    /// </summary>
    public enum ExportFileType
    {
        Bin,
        Slmdl,
        Hvm200Csv,
        Hvm100Csv,
        Xlsx,
    }
}
