// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): a worksheet over a ClosedXML
// worksheet; its shapes are kept in a plain list (not written to the file).
using ClosedXML.Excel;
using SpreadsheetGear.Shapes;

namespace SpreadsheetGear
{
    internal sealed class Worksheet : IWorksheet
    {
        internal const int MaxRow = 1048575;
        internal const int MaxColumn = 16383;

        internal Worksheet(Workbook book, IXLWorksheet xl)
        {
            Book = book;
            Xl = xl;
            PageSetup = new PageSetup(this);
            Shapes = new ShapeCollection(this);
            WindowInfo = new WorksheetWindowInfo(this);
        }

        internal Workbook Book { get; }

        internal IXLWorksheet Xl { get; }

        public string Name
        {
            get { return Xl.Name; }
            set
            {
                Xl.Name = value;
                Book.Changed();
            }
        }

        public IRange Cells
        {
            get { return new Range(this, 0, 0, MaxRow, MaxColumn); }
        }

        public IRange Range
        {
            get { return Cells; }
        }

        public IRange UsedRange
        {
            get
            {
                IXLRange used = Xl.RangeUsed(true);
                if (used == null)
                {
                    return new Range(this, 0, 0, 0, 0);
                }
                return new Range(this,
                    used.RangeAddress.FirstAddress.RowNumber - 1, used.RangeAddress.FirstAddress.ColumnNumber - 1,
                    used.RangeAddress.LastAddress.RowNumber - 1, used.RangeAddress.LastAddress.ColumnNumber - 1);
            }
        }

        public IPageSetup PageSetup { get; }

        public IShapes Shapes { get; }

        public IWorksheetWindowInfo WindowInfo { get; }

        /// <summary>Makes this the workbook's active sheet.</summary>
        internal void Select()
        {
            Book.SetActive(this);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
