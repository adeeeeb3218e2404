namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    /// <summary>
    /// What the user adds to a data record after the measurement: general information and edit
    /// bands. IsModified is set when either changes, so the record can be saved again.
    /// </summary>
    public class MetaRecord
    {
        public GeneralMetaBlock GeneralBlock { get; set; }
        public EditBandBlock EditBandBlock { get; set; } = new EditBandBlock();
        public bool IsModified { get; set; }
    }
}
