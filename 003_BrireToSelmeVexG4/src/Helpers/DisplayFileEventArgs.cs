/*
 * Event data carrying a file path and four settable boolean options for whoever handles the event.
 */
using System;

namespace BrireTo.SelmeVex.G4.Helpers
{
    public class DisplayFileEventArgs : EventArgs
    {
        public string FileToTranslate { get; set; }
        public bool ExportToXlsx { get; set; }
        public bool DisplayXlsxFile { get; set; }
        public bool AutomergeHvm100Recs { get; set; }
        public bool FileWasDownloaded { get; set; }

        public DisplayFileEventArgs()
        {
        }
    }
}
