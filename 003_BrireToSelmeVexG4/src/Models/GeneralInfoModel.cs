namespace BrireTo.SelmeVex.G4.Models
{
    /// <summary>
    /// The general information attached to the files of a download (and written beside a
    /// recording as its .meta file): the meter, and what the user typed in the download dialog.
    /// </summary>
    public class GeneralInfoModel
    {
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string JobDescription { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public bool DisplayLimitLine { get; set; }
        public double LimitLineValue { get; set; }
    }
}
