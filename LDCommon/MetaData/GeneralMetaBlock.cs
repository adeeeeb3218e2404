namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    /// <summary>
    /// The general information a user adds to a data record.
    /// </summary>
    public class GeneralMetaBlock
    {
        public GeneralInfo GeneralInfo { get; set; } = new GeneralInfo();
    }

    /// <summary>
    /// User, location, job description and note of a data record.
    /// </summary>
    public class GeneralInfo
    {
        public string User { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string JobDescription { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }
}
