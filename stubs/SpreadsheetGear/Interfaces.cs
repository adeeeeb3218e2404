// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): the workbook, worksheet, range,
// font, interior, style, page setup and window-info interfaces. Rows and columns are numbered from 0,
// worksheets from 0.
using SpreadsheetGear.Shapes;

namespace SpreadsheetGear
{
    public interface IWorkbook
    {
        /// <summary>The worksheets in tab order.</summary>
        IWorksheets Worksheets { get; }

        /// <summary>True after any change made since it was opened or saved.</summary>
        bool IsModified { get; set; }

        void SaveAs(string fileName, FileFormat fileFormat);
    }

    public interface IWorksheets
    {
        /// <summary>The sheet at a 0-based position.</summary>
        IWorksheet this[int index] { get; }

        /// <summary>The sheet of that name (case ignored), or null.</summary>
        IWorksheet this[string name] { get; }

        /// <summary>Adds an empty sheet after the last one, named "SheetN".</summary>
        IWorksheet Add();
    }

    public interface IWorksheet
    {
        string Name { get; set; }

        /// <summary>Every cell of the sheet.</summary>
        IRange Cells { get; }

        /// <summary>The same as Cells, indexed by address.</summary>
        IRange Range { get; }

        /// <summary>From the first to the last cell holding a value or a format; A1 on an empty sheet.</summary>
        IRange UsedRange { get; }

        IPageSetup PageSetup { get; }

        IShapes Shapes { get; }

        IWorksheetWindowInfo WindowInfo { get; }
    }

    public interface IRange
    {
        /// <summary>A range by A1 address ("B2", "A1:H40", "C:C", "5:7"), relative to this range's first cell.</summary>
        IRange this[string address] { get; }

        /// <summary>One cell, relative to this range's first cell.</summary>
        IRange this[int row, int column] { get; }

        /// <summary>A block of cells, relative to this range's first cell.</summary>
        IRange this[int row1, int column1, int row2, int column2] { get; }

        IRange Cells { get; }

        /// <summary>The same cells seen as columns (Hidden then hides the columns).</summary>
        IRange Columns { get; }

        IRange EntireRow { get; }

        int Row { get; }

        int Column { get; }

        int RowCount { get; }

        /// <summary>Absolute address, as "$B$7" or "$A$1:$H$40".</summary>
        string Address { get; }

        /// <summary>The first cell's value (double, string, bool or null; dates as OLE automation
        /// numbers); for several cells an object[,]. Setting a value that is not an array sets every cell.</summary>
        object Value { get; set; }

        /// <summary>The first cell's value as shown with its number format.</summary>
        string Text { get; }

        string NumberFormat { get; set; }

        HAlign HorizontalAlignment { get; set; }

        IFont Font { get; }

        IInterior Interior { get; }

        IStyle Style { get; }

        /// <summary>Hides or shows the rows (or, for Columns and whole columns, the columns).</summary>
        bool Hidden { get; set; }

        /// <summary>A manual page break above the first row.</summary>
        PageBreak PageBreak { get; set; }

        /// <summary>Copies what pasteType names to the block starting at destination's first cell.</summary>
        void Copy(IRange destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose);

        /// <summary>The first cell after 'after' (or after the first cell) whose shown text is 'what'; null if none.</summary>
        IRange Find(object what, IRange after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase);
    }

    public interface IFont
    {
        double Size { get; set; }

        bool Bold { get; set; }

        Color Color { get; set; }
    }

    public interface IInterior
    {
        Color Color { get; set; }
    }

    public interface IStyle
    {
        IFont Font { get; }
    }

    public interface IPageSetup
    {
        string CenterHeader { get; set; }

        /// <summary>Print scale, in percent.</summary>
        int Zoom { get; set; }

        string PrintArea { get; set; }

        /// <summary>Margins in points (72 to the inch).</summary>
        double LeftMargin { get; set; }

        double RightMargin { get; set; }

        double TopMargin { get; set; }

        double BottomMargin { get; set; }

        double HeaderMargin { get; set; }
    }

    public interface IWorksheetWindowInfo
    {
        /// <summary>Distance in points from the left edge of the sheet to the (fractional) column.</summary>
        double ColumnToPoints(double column);

        /// <summary>Distance in points from the top edge of the sheet to the (fractional) row.</summary>
        double RowToPoints(double row);
    }
}
