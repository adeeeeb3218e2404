// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): a cell's value as shown with its
// number format (IRange.Text, IRange.Find), formatted by ExcelNumberFormat, which ClosedXML brings.
using System;
using System.Collections.Generic;
using System.Globalization;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal static class CellText
    {
        // The built-in number formats an .xlsx file may name by id alone.
        private static readonly Dictionary<int, string> BuiltInFormats = new Dictionary<int, string>
        {
            { 0, "General" }, { 1, "0" }, { 2, "0.00" }, { 3, "#,##0" }, { 4, "#,##0.00" },
            { 9, "0%" }, { 10, "0.00%" }, { 11, "0.00E+00" }, { 12, "# ?/?" }, { 13, "# ??/??" },
            { 14, "m/d/yyyy" }, { 15, "d-mmm-yy" }, { 16, "d-mmm" }, { 17, "mmm-yy" },
            { 18, "h:mm AM/PM" }, { 19, "h:mm:ss AM/PM" }, { 20, "h:mm" }, { 21, "h:mm:ss" },
            { 22, "m/d/yyyy h:mm" }, { 37, "#,##0 ;(#,##0)" }, { 38, "#,##0 ;[Red](#,##0)" },
            { 39, "#,##0.00;(#,##0.00)" }, { 40, "#,##0.00;[Red](#,##0.00)" }, { 45, "mm:ss" },
            { 46, "[h]:mm:ss" }, { 47, "mmss.0" }, { 48, "##0.0E+0" }, { 49, "@" }
        };

        /// <summary>The format code of a cell's number format ("General" when it has none).</summary>
        internal static string FormatCode(IXLNumberFormat numberFormat)
        {
            if (!string.IsNullOrEmpty(numberFormat.Format))
            {
                return numberFormat.Format;
            }
            return BuiltInFormats.TryGetValue(numberFormat.NumberFormatId, out string code) ? code : "General";
        }

        internal static string Shown(IXLCell cell, CultureInfo culture)
        {
            if (cell.IsEmpty())
            {
                return string.Empty;
            }
            object value = cell.Value;
            switch (value)
            {
                case null:
                    return string.Empty;
                case string s:
                    return s;
                case bool b:
                    return b ? "TRUE" : "FALSE";
                case TimeSpan t:
                    value = t.TotalDays;
                    break;
            }
            var format = new ExcelNumberFormat.NumberFormat(FormatCode(cell.Style.NumberFormat));
            try
            {
                if (format.IsValid)
                {
                    return format.Format(value, culture);
                }
            }
            catch (Exception)
            {
                // A format the formatter cannot apply shows the plain value, as below.
            }
            return Convert.ToString(value, culture);
        }
    }
}
