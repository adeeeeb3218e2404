// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): the font, interior and style of a
// range, read from its first cell and written to all its cells in the ClosedXML worksheet.
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal sealed class CellFont : IFont
    {
        private readonly Range range;

        internal CellFont(Range range)
        {
            this.range = range;
        }

        public double Size
        {
            get { return range.FirstStyle.Font.FontSize; }
            set { range.ApplyStyle(s => s.Font.FontSize = value); }
        }

        public bool Bold
        {
            get { return range.FirstStyle.Font.Bold; }
            set { range.ApplyStyle(s => s.Font.Bold = value); }
        }

        public Color Color
        {
            get { return ColorConvert.FromXl(range.FirstStyle.Font.FontColor, Color.FromArgb(0, 0, 0)); }
            set { range.ApplyStyle(s => s.Font.FontColor = ColorConvert.ToXl(value)); }
        }
    }

    internal sealed class CellInterior : IInterior
    {
        private readonly Range range;

        internal CellInterior(Range range)
        {
            this.range = range;
        }

        public Color Color
        {
            get { return ColorConvert.FromXl(range.FirstStyle.Fill.BackgroundColor, Color.FromArgb(255, 255, 255)); }
            set
            {
                range.ApplyStyle(s =>
                {
                    s.Fill.PatternType = XLFillPatternValues.Solid;
                    s.Fill.BackgroundColor = ColorConvert.ToXl(value);
                });
            }
        }
    }

    /// <summary>The style of a range's cells (each cell keeps its own style in the file).</summary>
    internal sealed class CellStyle : IStyle
    {
        private readonly Range range;

        internal CellStyle(Range range)
        {
            this.range = range;
        }

        public IFont Font
        {
            get { return new CellFont(range); }
        }
    }

    internal static class ColorConvert
    {
        internal static XLColor ToXl(Color color)
        {
            return XLColor.FromArgb(color.R, color.G, color.B);
        }

        /// <summary>An RGB colour as is; a theme or indexed colour (not resolved here) gives the fallback.</summary>
        internal static Color FromXl(XLColor color, Color fallback)
        {
            if (color == null || color.ColorType != XLColorType.Color)
            {
                return fallback;
            }
            System.Drawing.Color c = color.Color;
            return Color.FromArgb(c.R, c.G, c.B);
        }
    }

    /// <summary>A font held as plain values (chart titles).</summary>
    internal sealed class PlainFont : IFont
    {
        public double Size { get; set; } = 10;

        public bool Bold { get; set; }

        public Color Color { get; set; }
    }
}
