/*
 * WPF converters for chart labels. CalCheckLabelConverter rewrites the label of a Syncfusion chart
 * series in place, as a fixed-width name plus the point's Y value, and returns an empty string.
 * MultiValueConverter joins two bound values into one text and splits text back apart on spaces.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Charts;
using BrireTo.SelmeVex.LDCommon;
using BrireTo.SelmeVex.G4.Models;

namespace BrireTo.SelmeVex.G4.Converters {
    public class CalCheckLabelConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Pass through the formatting to reformat the label as needed.
            if (value is ChartPointInfo pointInfo) {
                var _ = pointInfo.Series.Name.Length;

                // Keeps the first 8 characters and pads to 9, so the label needs at least 8
                // characters; "Calibration" becomes "Calibrat ".
                string label = pointInfo.Series.Label.Substring(0,8).PadRight(9);

                if (!string.IsNullOrEmpty(pointInfo.ValueY)) {
                    // Y is shown with two decimals, so "93.5" gives "Calibrat 93.50"; a later call
                    // trims this back to the same first 8 characters.
                    var valuey = string.Format("{0:F2}",System.Convert.ToDouble(pointInfo.ValueY));
                    label = label + valuey;
                }
                // The result goes into the series itself, while the binding target only gets the
                // empty string.
                pointInfo.Series.Label = label;
                }
                return "";
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
        public class MultiValueConverter : IMultiValueConverter {

            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {

                string retvalue;
                string formatting = (string)parameter;
                // Only the first two values are used, joined by a colon and two spaces: "Leq" and
                // 80 give "Leq:  80".
                retvalue = values[0] + ":  " + values[1];
                return retvalue;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
                // Splits at every single space, so "Leq:  80" gives three parts: "Leq:", an empty
                // string and "80".
                string[] parts = ((string)value).Split(new Char[] { ' ' });
                return parts;
            }

        }
    }
