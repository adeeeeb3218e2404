// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): SpreadsheetGear.Factory creates
// workbooks; opening and creating hand on to ClosedXML.
using System.Globalization;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    public static class Factory
    {
        /// <summary>A new workbook with one empty sheet, "Sheet1".</summary>
        public static IWorkbook GetWorkbook()
        {
            var xl = new XLWorkbook();
            xl.Worksheets.Add("Sheet1");
            return new Workbook(xl, CultureInfo.CurrentCulture);
        }

        /// <summary>Opens an .xlsx file.</summary>
        public static IWorkbook GetWorkbook(string fileName)
        {
            return GetWorkbook(fileName, CultureInfo.CurrentCulture);
        }

        /// <summary>Opens an .xlsx file; the culture is the one its text is shown in.</summary>
        public static IWorkbook GetWorkbook(string fileName, CultureInfo culture)
        {
            return new Workbook(new XLWorkbook(fileName), culture ?? CultureInfo.CurrentCulture);
        }
    }
}
