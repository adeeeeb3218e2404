/*
 * Describes one data file listed for display and download: its index, icon, name, size, raw
 * timestamp, mode and extension, plus flags that track selection, download, translation and
 * deletion. Files whose location is USB get a USB marker image that all instances share.
 */
using System.Windows.Media.Imaging;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// Container class that stores information about a contained data file.
    /// </summary>
    public class DataFileInfo
    {
        public int Index { get; set; }
        public BitmapImage Icon { get; set; }
        public BitmapImage USB { get; set; }
        /// <summary>
        /// Loaded by the first constructor call and then reused by every later instance.
        /// </summary>
        private static BitmapImage USBIcon;
        public string FileName { get; set; }
        public uint FileSize { get; set; }
        public ulong DateTime { get; set; }
        public InstrumentMode Mode { get; set; }
        public bool IsSelected { get; set; }
        public bool MarkedForDownload { get; set; }
        public bool DownloadSucceeded { get; set; }
        public bool TranslateSucceeded { get; set; }
        public bool MarkedForDelete { get; set; }
        public string Extension { get; set; }
        public bool OnUSB { get; set; }

        static DataFileInfo()
        {
        }

        /// <summary>
        /// The USB image is set only for PathType.USB and stays null otherwise, and OnUSB records
        /// the same test. MarkedForDelete is not assigned here and keeps its default of false.
        /// </summary>
        public DataFileInfo(int index, BitmapImage icon, string fileName, uint filesize, ulong datetime, InstrumentMode mode, string ext, PathType location)
        {
            if(USBIcon == null)
            {
                USBIcon = new BitmapImage(new System.Uri(@"..\Images\USBFile.png", System.UriKind.RelativeOrAbsolute));
            }
            if(location == PathType.USB)
            {
                USB = USBIcon;
            }
            Index = index;
            Icon = icon;
            FileName = fileName;
            FileSize = filesize;
            DateTime = datetime;
            Mode = mode;
            IsSelected = false;
            MarkedForDownload = false;
            DownloadSucceeded = false;
            TranslateSucceeded = false;
            Extension = ext;
            OnUSB = (PathType.USB == location);
        }
    }
}
