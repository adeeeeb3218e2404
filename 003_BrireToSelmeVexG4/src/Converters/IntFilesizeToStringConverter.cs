/*
 * Formats a byte count as display text. Below 10 MiB it shows whole kilobytes, from there up to
 * one less than UInt32.MaxValue it shows whole megabytes, and at exactly UInt32.MaxValue it shows
 * "> 4 GB".
 */
using System.Windows.Data;
using System;

namespace BrireTo.SelmeVex.G4.Converters
{
    public class IntFilesizeToStringConverter : IValueConverter
    {
        public IntFilesizeToStringConverter()
        {
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string returnValue = "";

            UInt32 intValue = System.Convert.ToUInt32(value);
            // 10 * 1048576 = 10,485,760 bytes. For example, 2,500,000 / 1024 = 2441.4 gives "2,441
            // KB", and 52,428,800 / 1048576 = 50 gives "50 MB". Convert.ToUInt32 throws for
            // negative input or input above UInt32.MaxValue, so only exactly MaxValue reaches the
            // last branch. Very small counts round to 0, and "#,###" formats 0 as an empty string,
            // so they show as " KB".
            if (intValue < (10 * 1048576))
                returnValue = Math.Round((decimal)intValue / 1024, 0).ToString("#,###") + " KB";
            else if (intValue < UInt32.MaxValue)
                returnValue = Math.Round((decimal)intValue / 1048576, 0).ToString("#,###") + " MB";
            else
                returnValue = "> 4 GB";

            return returnValue;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
