// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): a block of cells of a worksheet.
// Values, number formats, fonts, fills, alignment, sizes and page breaks are read from and written to
// the ClosedXML worksheet behind it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal sealed class Range : IRange
    {
        // Set for the range returned by Columns: Hidden then acts on the columns.
        private readonly bool asColumns;

        internal Range(Worksheet sheet, int row1, int col1, int row2, int col2, bool asColumns = false)
        {
            Sheet = sheet;
            Row1 = Math.Max(0, Math.Min(row1, SpreadsheetGear.Worksheet.MaxRow));
            Col1 = Math.Max(0, Math.Min(col1, SpreadsheetGear.Worksheet.MaxColumn));
            Row2 = Math.Max(Row1, Math.Min(row2, SpreadsheetGear.Worksheet.MaxRow));
            Col2 = Math.Max(Col1, Math.Min(col2, SpreadsheetGear.Worksheet.MaxColumn));
            this.asColumns = asColumns;
        }

        internal Worksheet Sheet { get; }

        internal int Row1 { get; }

        internal int Col1 { get; }

        internal int Row2 { get; }

        internal int Col2 { get; }

        private bool IsWholeRows
        {
            get { return Col1 == 0 && Col2 == SpreadsheetGear.Worksheet.MaxColumn; }
        }

        private bool IsWholeColumns
        {
            get { return Row1 == 0 && Row2 == SpreadsheetGear.Worksheet.MaxRow; }
        }

        private IXLCell FirstCell
        {
            get { return Sheet.Xl.Cell(Row1 + 1, Col1 + 1); }
        }

        #region Sub-ranges

        public IRange this[string address]
        {
            get
            {
                CellAddress.Parse(address, out int r1, out int c1, out int r2, out int c2);
                bool wholeColumns = r1 == 0 && r2 == SpreadsheetGear.Worksheet.MaxRow;
                bool wholeRows = c1 == 0 && c2 == SpreadsheetGear.Worksheet.MaxColumn;
                return new Range(Sheet,
                    wholeColumns ? 0 : Row1 + r1, wholeRows ? 0 : Col1 + c1,
                    wholeColumns ? SpreadsheetGear.Worksheet.MaxRow : Row1 + r2, wholeRows ? SpreadsheetGear.Worksheet.MaxColumn : Col1 + c2);
            }
        }

        public IRange this[int row, int column]
        {
            get { return new Range(Sheet, Row1 + row, Col1 + column, Row1 + row, Col1 + column); }
        }

        public IRange this[int row1, int column1, int row2, int column2]
        {
            get { return new Range(Sheet, Row1 + row1, Col1 + column1, Row1 + row2, Col1 + column2); }
        }

        public IRange Cells
        {
            get { return this; }
        }

        public IRange Columns
        {
            get { return new Range(Sheet, Row1, Col1, Row2, Col2, true); }
        }

        public IRange EntireRow
        {
            get { return new Range(Sheet, Row1, 0, Row2, SpreadsheetGear.Worksheet.MaxColumn); }
        }

        public int Row
        {
            get { return Row1; }
        }

        public int Column
        {
            get { return Col1; }
        }

        public int RowCount
        {
            get { return Row2 - Row1 + 1; }
        }

        internal int ColumnCount
        {
            get { return Col2 - Col1 + 1; }
        }

        public string Address
        {
            get { return CellAddress.Format(Row1, Col1, Row2, Col2); }
        }

        #endregion

        #region Values

        public object Value
        {
            get
            {
                if (Row1 == Row2 && Col1 == Col2)
                {
                    return ReadValue(FirstCell);
                }
                if ((long)RowCount * ColumnCount > 10000000)
                {
                    throw new InvalidOperationException($"The range {Address} is too large to read as an array.");
                }
                var values = new object[RowCount, ColumnCount];
                foreach (IXLCell cell in UsedCells(false))
                {
                    values[cell.Address.RowNumber - 1 - Row1, cell.Address.ColumnNumber - 1 - Col1] = ReadValue(cell);
                }
                return values;
            }
            set
            {
                if (value is object[,] values)
                {
                    for (int r = 0; r < values.GetLength(0) && Row1 + r <= Row2; r++)
                    {
                        for (int c = 0; c < values.GetLength(1) && Col1 + c <= Col2; c++)
                        {
                            WriteValue(Sheet.Xl.Cell(Row1 + r + 1, Col1 + c + 1), values[r, c]);
                        }
                    }
                }
                else
                {
                    if ((long)RowCount * ColumnCount > 1000000)
                    {
                        throw new InvalidOperationException($"The range {Address} is too large to fill.");
                    }
                    for (int r = Row1; r <= Row2; r++)
                    {
                        for (int c = Col1; c <= Col2; c++)
                        {
                            WriteValue(Sheet.Xl.Cell(r + 1, c + 1), value);
                        }
                    }
                }
                Sheet.Book.Changed();
            }
        }

        public string Text
        {
            get
            {
                return CellText.Shown(FirstCell, Sheet.Book.Culture);
            }
        }

        /// <summary>A cell's value as SpreadsheetGear gives it: double, string, bool or null; dates
        /// and times as OLE automation numbers.</summary>
        internal static object ReadValue(IXLCell cell)
        {
            object value = cell.Value;
            switch (value)
            {
                case null:
                    return null;
                case string s:
                    return s.Length == 0 ? null : s;
                case DateTime d:
                    return d.ToOADate();
                case TimeSpan t:
                    return t.TotalDays;
                case bool b:
                    return b;
                case IConvertible n when IsNumber(value):
                    return n.ToDouble(CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        /// <summary>Stores a value in a cell; text stays text, numbers are stored as numbers.</summary>
        internal static void WriteValue(IXLCell cell, object value)
        {
            switch (value)
            {
                case null:
                    cell.Clear(XLClearOptions.Contents);
                    break;
                case string s:
                    cell.SetValue(s);
                    break;
                case DateTime d:
                    cell.SetValue(d);
                    break;
                case TimeSpan t:
                    cell.SetValue(t);
                    break;
                case bool b:
                    cell.SetValue(b);
                    break;
                case IConvertible n when IsNumber(value):
                    cell.SetValue(n.ToDouble(CultureInfo.InvariantCulture));
                    break;
                default:
                    cell.SetValue(value.ToString());
                    break;
            }
        }

        private static bool IsNumber(object value)
        {
            return value is double || value is float || value is decimal || value is int || value is long
                || value is short || value is byte || value is sbyte || value is uint || value is ulong || value is ushort;
        }

        /// <summary>The cells of this range that hold a value (or, with formats, a format too).</summary>
        private IEnumerable<IXLCell> UsedCells(bool withFormats)
        {
            return Sheet.Xl.CellsUsed(withFormats).Where(c =>
                c.Address.RowNumber - 1 >= Row1 && c.Address.RowNumber - 1 <= Row2
                && c.Address.ColumnNumber - 1 >= Col1 && c.Address.ColumnNumber - 1 <= Col2);
        }

        #endregion

        #region Formats

        /// <summary>Applies a change to the style of every cell of the range (whole rows or
        /// columns through the row or column style).</summary>
        internal void ApplyStyle(Action<IXLStyle> change)
        {
            if (IsWholeRows && IsWholeColumns)
            {
                change(Sheet.Xl.Style);
            }
            else if (IsWholeRows)
            {
                change(Sheet.Xl.Rows(Row1 + 1, Row2 + 1).Style);
            }
            else if (IsWholeColumns)
            {
                change(Sheet.Xl.Columns(Col1 + 1, Col2 + 1).Style);
            }
            else
            {
                change(Sheet.Xl.Range(Row1 + 1, Col1 + 1, Row2 + 1, Col2 + 1).Style);
            }
            Sheet.Book.Changed();
        }

        /// <summary>The style of the first cell, read for the getters.</summary>
        internal IXLStyle FirstStyle
        {
            get { return FirstCell.Style; }
        }

        public string NumberFormat
        {
            get
            {
                return CellText.FormatCode(FirstStyle.NumberFormat);
            }
            set { ApplyStyle(s => s.NumberFormat.Format = value); }
        }

        public HAlign HorizontalAlignment
        {
            get
            {
                switch (FirstStyle.Alignment.Horizontal)
                {
                    case XLAlignmentHorizontalValues.Left:
                        return HAlign.Left;
                    case XLAlignmentHorizontalValues.Center:
                        return HAlign.Center;
                    case XLAlignmentHorizontalValues.Right:
                        return HAlign.Right;
                    // Justified, filled, distributed and centred-across-selection alignments all
                    // read back as General here, and the setter writes General for any HAlign
                    // other than Left, Center and Right, whereas SpreadsheetGear keeps and reports
                    // each of them as its own value.
                    default:
                        return HAlign.General;
                }
            }
            set
            {
                XLAlignmentHorizontalValues xl;
                switch (value)
                {
                    case HAlign.Left:
                        xl = XLAlignmentHorizontalValues.Left;
                        break;
                    case HAlign.Center:
                        xl = XLAlignmentHorizontalValues.Center;
                        break;
                    case HAlign.Right:
                        xl = XLAlignmentHorizontalValues.Right;
                        break;
                    default:
                        xl = XLAlignmentHorizontalValues.General;
                        break;
                }
                ApplyStyle(s => s.Alignment.Horizontal = xl);
            }
        }

        public IFont Font
        {
            get { return new CellFont(this); }
        }

        public IInterior Interior
        {
            get { return new CellInterior(this); }
        }

        public IStyle Style
        {
            get { return new CellStyle(this); }
        }

        public bool Hidden
        {
            get
            {
                if (asColumns || (IsWholeColumns && !IsWholeRows))
                {
                    return Sheet.Xl.Column(Col1 + 1).IsHidden;
                }
                return Sheet.Xl.Row(Row1 + 1).IsHidden;
            }
            set
            {
                if (asColumns || (IsWholeColumns && !IsWholeRows))
                {
                    IXLColumns columns = Sheet.Xl.Columns(Col1 + 1, Col2 + 1);
                    if (value)
                    {
                        columns.Hide();
                    }
                    else
                    {
                        columns.Unhide();
                    }
                }
                else
                {
                    IXLRows rows = Sheet.Xl.Rows(Row1 + 1, Row2 + 1);
                    if (value)
                    {
                        rows.Hide();
                    }
                    else
                    {
                        rows.Unhide();
                    }
                }
                Sheet.Book.Changed();
            }
        }

        public PageBreak PageBreak
        {
            // ClosedXML keeps a break by the row it follows: a break above 0-based row r follows
            // 1-based row r.
            get { return Sheet.Xl.PageSetup.RowBreaks.Contains(Row1) ? PageBreak.Manual : PageBreak.None; }
            set
            {
                List<int> breaks = Sheet.Xl.PageSetup.RowBreaks;
                if (value == PageBreak.Manual)
                {
                    if (Row1 > 0 && !breaks.Contains(Row1))
                    {
                        Sheet.Xl.PageSetup.AddHorizontalPageBreak(Row1);
                    }
                }
                else
                {
                    breaks.RemoveAll(r => r == Row1);
                }
                Sheet.Book.Changed();
            }
        }

        private int LastUsedColumn()
        {
            IXLColumn last = Sheet.Xl.LastColumnUsed(true);
            return last == null ? Col1 + 1 : last.ColumnNumber();
        }

        #endregion

        #region Copy and Find

        /// <summary>
        /// pasteOperation is ignored, so Add, Subtract and the other operations overwrite the
        /// targets here instead of combining with what is there, as they do in SpreadsheetGear.
        /// </summary>
        public void Copy(IRange destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose)
        {
            var target = (Range)destination;
            IXLWorksheet to = target.Sheet.Xl;
            switch (pasteType)
            {
                // Widths are copied only up to the sheet's last used column, so source columns
                // past it leave the target widths unchanged, while SpreadsheetGear copies the
                // width of every column of the source.
                case PasteType.ColumnWidths:
                    int lastColumn = Math.Min(Col2, LastUsedColumn() - 1);
                    for (int c = Col1; c <= lastColumn; c++)
                    {
                        to.Column(target.Col1 + (c - Col1) + 1).Width = Sheet.Xl.Column(c + 1).Width;
                    }
                    break;
                case PasteType.Formats:
                    foreach (IXLCell cell in UsedCells(true).ToList())
                    {
                        TargetCell(to, target, cell, transpose).Style = cell.Style;
                    }
                    break;
                // Every other paste type is handled alike, copying values and number formats:
                // formulas arrive as their results and fonts, fills and alignment stay behind,
                // whereas in SpreadsheetGear PasteType.All copies all of them and PasteType.Values
                // leaves number formats alone.
                default:
                    if (!skipBlanks)
                    {
                        // Blank source cells blank their targets too.
                        int rows = transpose ? ColumnCount : RowCount;
                        int columns = transpose ? RowCount : ColumnCount;
                        to.Range(target.Row1 + 1, target.Col1 + 1,
                            Math.Min(target.Row1 + rows, SpreadsheetGear.Worksheet.MaxRow + 1),
                            Math.Min(target.Col1 + columns, SpreadsheetGear.Worksheet.MaxColumn + 1)).Clear(XLClearOptions.Contents);
                    }
                    foreach (IXLCell cell in UsedCells(false).ToList())
                    {
                        IXLCell into = TargetCell(to, target, cell, transpose);
                        WriteValue(into, ReadCopiedValue(cell));
                        // A custom format code, when there is one, is set after the id so it wins.
                        into.Style.NumberFormat.NumberFormatId = cell.Style.NumberFormat.NumberFormatId;
                        if (!string.IsNullOrEmpty(cell.Style.NumberFormat.Format))
                        {
                            into.Style.NumberFormat.Format = cell.Style.NumberFormat.Format;
                        }
                    }
                    break;
            }
            target.Sheet.Book.Changed();
        }

        private IXLCell TargetCell(IXLWorksheet to, Range target, IXLCell source, bool transpose)
        {
            int dr = source.Address.RowNumber - 1 - Row1;
            int dc = source.Address.ColumnNumber - 1 - Col1;
            if (transpose)
            {
                int t = dr;
                dr = dc;
                dc = t;
            }
            return to.Cell(target.Row1 + dr + 1, target.Col1 + dc + 1);
        }

        // Dates and times keep their own type when copied, so the number format shows them as before.
        private static object ReadCopiedValue(IXLCell cell)
        {
            object value = cell.Value;
            if (value is DateTime || value is TimeSpan)
            {
                return value;
            }
            return ReadValue(cell);
        }

        /// <summary>
        /// lookIn, lookAt and searchDirection are ignored: the whole shown text must match and the
        /// search always runs forward, whereas SpreadsheetGear also matches part of a cell's text
        /// with LookAt.Part and searches backward with SearchDirection.Previous.
        /// </summary>
        public IRange Find(object what, IRange after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase)
        {
            string wanted = Convert.ToString(what, CultureInfo.CurrentCulture) ?? string.Empty;
            StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            bool byRows = searchOrder == SearchOrder.ByRows;

            List<IXLCell> cells = UsedCells(false)
                .OrderBy(c => byRows ? c.Address.RowNumber : c.Address.ColumnNumber)
                .ThenBy(c => byRows ? c.Address.ColumnNumber : c.Address.RowNumber)
                .ToList();
            if (cells.Count == 0)
            {
                return null;
            }

            // The search starts just after 'after' (the first cell when there is none) and wraps
            // round, so that cell itself is looked at last.
            var start = after as Range;
            int startRow = start != null && start.Sheet == Sheet ? start.Row1 + 1 : Row1 + 1;
            int startCol = start != null && start.Sheet == Sheet ? start.Col1 + 1 : Col1 + 1;
            long startKey = Key(byRows, startRow, startCol);
            int first = cells.FindIndex(c => Key(byRows, c.Address.RowNumber, c.Address.ColumnNumber) > startKey);
            if (first < 0)
            {
                first = 0;
            }

            for (int i = 0; i < cells.Count; i++)
            {
                IXLCell cell = cells[(first + i) % cells.Count];
                string shown = CellText.Shown(cell, Sheet.Book.Culture);
                if (string.Equals(shown, wanted, comparison))
                {
                    int r = cell.Address.RowNumber - 1;
                    int c = cell.Address.ColumnNumber - 1;
                    return new Range(Sheet, r, c, r, c);
                }
            }
            return null;
        }

        private static long Key(bool byRows, int row, int column)
        {
            return byRows ? ((long)row << 20) | (uint)column : ((long)column << 21) | (uint)row;
        }

        #endregion

        public override string ToString()
        {
            return Sheet.Name + "!" + Address;
        }
    }
}
