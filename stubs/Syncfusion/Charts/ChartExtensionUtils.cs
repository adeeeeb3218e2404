// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion SfChart): ChartExtensionUtils.
using System;

namespace Syncfusion.UI.Xaml.Charts
{
    public static class ChartExtensionUtils
    {
        /// <summary>
        /// The DateTime of an OLE Automation date, the unit of a DateTimeAxis.
        /// </summary>
        public static DateTime FromOADate(this double value)
        {
            return DateTime.FromOADate(value);
        }
    }
}
