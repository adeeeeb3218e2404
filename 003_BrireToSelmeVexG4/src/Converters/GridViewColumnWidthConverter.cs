using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrireTo.SelmeVex.G4.Converters
{
    /// <summary>
    /// Gives the last GridView column the ListView width left after the other columns.
    /// Alternatively it gives a fraction of the whole ListView width.
    /// </summary>
    public class GridViewColumnWidthConverter : IValueConverter
    {
        /// <summary>
        /// Converts to width of column
        /// </summary>
        /// <param name="value">ListView's Instance</param>
        /// <param name="type"></param>
        /// <param name="parameter">Minimum width that required</param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return null;

            double width = 0d;

            var listView = value as ListView;
            var gridView = listView.View as GridView;
            int minimumWidth = 0;

            // An integer parameter is the minimum width for the last column, and a null parameter
            // means minimum 0. Any other parameter is a multiplier with its last character
            // dropped, e.g. "0.5*" gives half the ListView width.
            if (parameter != null && !int.TryParse(parameter.ToString(), out minimumWidth))
            {
                // the whole width of listview
                string parameterString = parameter.ToString();
                double multiplier = double.Parse(parameterString.Substring(0, parameterString.Length - 1));

                width = listView.ActualWidth * multiplier;
            }
            else
            {
                double columnWidthSum = 0d;

                // Summarize all the visible column lengths
                // The length of the last column is substracted since it is not full
                for (int i = 0; i < gridView.Columns.Count - 1; i++)
                {
                    columnWidthSum += gridView.Columns[i].ActualWidth;
                }

                //  the area left for the last column 
                double lastColumnWidth = listView.ActualWidth - columnWidthSum;

                // E.g. a ListView 500 wide with other columns 120 and 180 leaves 200. With
                // parameter "250" the result is 250.
                if (lastColumnWidth > minimumWidth)
                    width = lastColumnWidth;
                else
                    width = minimumWidth;
            }

            return width;
        }

        public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
