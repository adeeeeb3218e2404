// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): SpreadsheetGear.Color and
// SpreadsheetGear.Colors, the RGB colours given to fonts and cell interiors.
namespace SpreadsheetGear
{
    /// <summary>An opaque RGB colour.</summary>
    public struct Color
    {
        private Color(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public static Color FromArgb(int red, int green, int blue)
        {
            return new Color((byte)red, (byte)green, (byte)blue);
        }

        public override string ToString()
        {
            return $"Color [R={R}, G={G}, B={B}]";
        }
    }

    /// <summary>Named colours.</summary>
    public static class Colors
    {
        public static Color DarkBlue
        {
            get { return Color.FromArgb(0, 0, 139); }
        }
    }
}
