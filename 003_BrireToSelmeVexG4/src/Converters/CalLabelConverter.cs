/*
 * Turns a chart point into an empty string, which is what the binding displays, and as a side
 * effect rewrites that point's series label. The new label is the series name with underscores
 * turned into spaces and padded, followed by the Y value in dB re. 1V/Pa. Both branches return "",
 * so the label change is the real output.
 */
using System;

using Syncfusion.UI.Xaml.Charts;

using System.Globalization;
using System.Windows.Data;

namespace BrireTo.SelmeVex.G4.Converters
{
    public class CalLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ChartPointInfo item = value as ChartPointInfo;
            if (item == null)
            {
                return "";
            }
            else
            {
                int width = item.Series.Name.Length;
                
                // Replace keeps the length, so the padding adds exactly two spaces after the name.
                // For example, "Mic_A" becomes "Mic A" plus two spaces, ahead of the value.
                string Label = item.Series.Name.Replace("_", " ").PadRight(width+2);
                
                if (!string.IsNullOrEmpty(item.ValueY))
                {
                    string deviation = string.Format("{0:F2}", System.Convert.ToDouble(item.ValueY));
                    Label += deviation + " dB re. 1V/Pa";
                }
                item.Series.Label = Label;
                return "";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
