// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): a worksheet's page setup and
// window info. Page setup goes to the ClosedXML worksheet (margins there are in inches); the window
// info measures columns and rows in points from the sheet's widths and heights.
using System;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal sealed class PageSetup : IPageSetup
    {
        private const double PointsPerInch = 72.0;
        private readonly Worksheet sheet;
        private string centerHeader = string.Empty;
        private string printArea = string.Empty;

        internal PageSetup(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        private IXLPageSetup Xl
        {
            get { return sheet.Xl.PageSetup; }
        }

        public string CenterHeader
        {
            get { return centerHeader; }
            set
            {
                centerHeader = value ?? string.Empty;
                Xl.Header.Center.Clear(XLHFOccurrence.AllPages);
                Xl.Header.Center.AddText(centerHeader, XLHFOccurrence.AllPages);
                sheet.Book.Changed();
            }
        }

        public int Zoom
        {
            get { return Xl.Scale; }
            set
            {
                Xl.Scale = value;
                sheet.Book.Changed();
            }
        }

        public string PrintArea
        {
            get { return printArea; }
            set
            {
                printArea = value ?? string.Empty;
                Xl.PrintAreas.Clear();
                if (printArea.Length > 0)
                {
                    Xl.PrintAreas.Add(printArea);
                }
                sheet.Book.Changed();
            }
        }

        public double LeftMargin
        {
            get { return Xl.Margins.Left * PointsPerInch; }
            set { SetMargin(m => m.Left = value / PointsPerInch); }
        }

        public double RightMargin
        {
            get { return Xl.Margins.Right * PointsPerInch; }
            set { SetMargin(m => m.Right = value / PointsPerInch); }
        }

        public double TopMargin
        {
            get { return Xl.Margins.Top * PointsPerInch; }
            set { SetMargin(m => m.Top = value / PointsPerInch); }
        }

        public double BottomMargin
        {
            get { return Xl.Margins.Bottom * PointsPerInch; }
            set { SetMargin(m => m.Bottom = value / PointsPerInch); }
        }

        public double HeaderMargin
        {
            get { return Xl.Margins.Header * PointsPerInch; }
            set { SetMargin(m => m.Header = value / PointsPerInch); }
        }

        private void SetMargin(Action<IXLMargins> set)
        {
            set(Xl.Margins);
            sheet.Book.Changed();
        }
    }

    internal sealed class WorksheetWindowInfo : IWorksheetWindowInfo
    {
        // Column widths are in characters of the default font (Calibri 11: 7 pixels a character
        // plus 5 pixels of padding); 96 pixels make 72 points.
        private const double PixelsPerCharacter = 7.0;
        private const double PaddingPixels = 5.0;
        private const double PointsPerPixel = 72.0 / 96.0;

        private readonly Worksheet sheet;

        internal WorksheetWindowInfo(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public double ColumnToPoints(double column)
        {
            return Measure(column, ColumnPoints);
        }

        public double RowToPoints(double row)
        {
            return Measure(row, RowPoints);
        }

        private static double Measure(double position, Func<int, double> size)
        {
            if (position <= 0)
            {
                return 0;
            }
            int whole = (int)Math.Floor(position);
            double points = 0;
            for (int i = 0; i < whole; i++)
            {
                points += size(i);
            }
            return points + (position - whole) * size(whole);
        }

        private double ColumnPoints(int column)
        {
            IXLColumn xl = sheet.Xl.Column(column + 1);
            if (xl.IsHidden)
            {
                return 0;
            }
            // The 7-pixel character and 5-pixel padding are used whatever font the workbook's
            // Normal style has, while SpreadsheetGear measures column widths with that font, so a
            // workbook with another standard font gets different distances here.
            double pixels = Math.Truncate(xl.Width * PixelsPerCharacter + PaddingPixels);
            return pixels * PointsPerPixel;
        }

        private double RowPoints(int row)
        {
            IXLRow xl = sheet.Xl.Row(row + 1);
            return xl.IsHidden ? 0 : xl.Height;
        }
    }
}
