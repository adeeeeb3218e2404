using System.Reflection;
using System.Windows;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The screen's logical resolution, for text measured in device pixels and for windows placed
    /// in screen coordinates.
    /// </summary>
    public static class DpiUtilities
    {
        private const double StandardDpi = 96.0;

        public static int DpiX
        {
            get { return ReadSystemDpi("DpiX"); }
        }

        /// <summary>
        /// Device pixels per device-independent unit (1.0 at 96 dpi, 1.5 at 144 dpi).
        /// </summary>
        public static double PixelsPerDip
        {
            get { return DpiX / StandardDpi; }
        }

        private static int ReadSystemDpi(string propertyName)
        {
            // SystemParameters keeps the system dpi in internal static properties.
            PropertyInfo property = typeof(SystemParameters).GetProperty(propertyName, BindingFlags.NonPublic | BindingFlags.Static);
            if (property != null)
            {
                int dpi = (int)property.GetValue(null, null);
                if (dpi > 0)
                    return dpi;
            }
            return (int)StandardDpi;
        }
    }
}
