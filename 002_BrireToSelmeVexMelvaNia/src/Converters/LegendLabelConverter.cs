/*
 * Builds the legend label text for a chart point; whatever the input, the value handed back is an
 * empty string, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Syncfusion.UI.Xaml.Charts;

namespace BrireTo.SelmeVex.MelvaNia.Converters
{
    public class LegendLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ChartPointInfo cpi = value as ChartPointInfo;

            // A value that is not a ChartPointInfo skips the formatting and splitting steps below.
            if (cpi != null)
            {
                string.Format("{0:F0}", System.Convert.ToDouble(cpi.ValueY));

                cpi.Series.Label.Split(' ');  // Number, Series Label, and Unit Label
            }

            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
