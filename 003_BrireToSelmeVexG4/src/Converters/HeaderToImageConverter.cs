/*
 * Chooses the icon for a header string. Text that contains a backslash gets the disk drive image,
 * and any other text gets the folder image; both come from the application's pack resources. The
 * static Instance lets XAML refer to one shared converter without declaring its own.
 */
using System.Linq;
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace BrireTo.SelmeVex.G4.Converters
{
    [ValueConversion(typeof(string), typeof(bool))]
    public class HeaderToImageConverter : IValueConverter
    {
        public static HeaderToImageConverter Instance = new HeaderToImageConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var uri = new Uri("pack://application:,,,/Images/folder.png");
            var source = new BitmapImage(uri);

            // The folder image is built first and is replaced only when the header contains a
            // backslash.
            if ((value as string).Contains("\\"))
            {
                uri = new Uri("pack://application:,,,/Images/diskdrive.png");
                source = new BitmapImage(uri);
            }

            return source;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
