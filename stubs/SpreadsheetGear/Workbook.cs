// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): a workbook and its worksheet
// collection, held in a ClosedXML workbook, which also reads and writes the .xlsx file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal sealed class Workbook : IWorkbook
    {
        private readonly List<Worksheet> sheets = new List<Worksheet>();
        private Worksheet activeSheet;

        internal Workbook(XLWorkbook xl, CultureInfo culture)
        {
            Xl = xl;
            Culture = culture;
            foreach (IXLWorksheet xlSheet in xl.Worksheets.OrderBy(s => s.Position))
            {
                sheets.Add(new Worksheet(this, xlSheet));
            }
            Worksheets = new WorksheetCollection(this);
        }

        internal XLWorkbook Xl { get; }

        internal CultureInfo Culture { get; }

        /// <summary>What a view locks (GetLock) while it works on this workbook.</summary>
        internal object SyncRoot { get; } = new object();

        public IWorksheets Worksheets { get; }

        /// <summary>The sheet a view shows; the first sheet until another is made active.</summary>
        internal Worksheet ActiveWorksheet
        {
            get { return activeSheet ?? sheets.FirstOrDefault(); }
        }

        public bool IsModified { get; set; }

        internal void SetActive(Worksheet sheet)
        {
            activeSheet = sheet;
        }

        internal void Changed()
        {
            IsModified = true;
        }

        public void SaveAs(string fileName, FileFormat fileFormat)
        {
            // fileFormat is ignored here: ClosedXML writes the file in its own Open XML workbook
            // format whatever format is passed, unlike SpreadsheetGear, which writes the format
            // asked for.
            Xl.SaveAs(fileName);
            IsModified = false;
        }

        private sealed class WorksheetCollection : IWorksheets
        {
            private readonly Workbook book;

            internal WorksheetCollection(Workbook book)
            {
                this.book = book;
            }

            public IWorksheet this[int index]
            {
                get { return book.sheets[index]; }
            }

            public IWorksheet this[string name]
            {
                get { return book.sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
            }

            public IWorksheet Add()
            {
                int n = book.sheets.Count + 1;
                while (this["Sheet" + n] != null)
                {
                    n++;
                }
                var sheet = new Worksheet(book, book.Xl.Worksheets.Add("Sheet" + n));
                book.sheets.Add(sheet);
                book.Changed();
                return sheet;
            }
        }
    }
}
