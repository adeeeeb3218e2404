/*
 * Reduces a chart axis label's text to its last space-separated word, for the heat map's x-axis;
 * only the one-way conversion is supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Syncfusion.UI.Xaml.Charts;

namespace BrireTo.SelmeVex.MelvaNia.Converters
{
    public class HeatMapXAxisLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string valueStr = (value as ChartAxisLabel).LabelContent.ToString();
            // With no space, LastIndexOf gives -1, so the whole text is kept; "ab cd 5" yields
            // "5".
            valueStr = valueStr.Substring(valueStr.LastIndexOf(' ') + 1, 
                valueStr.Length - valueStr.LastIndexOf(' ') - 1);

            return valueStr;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
