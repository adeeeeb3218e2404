// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): reads and writes A1-style
// addresses ("B7", "$B$7", "A1:H40", "C:C", "5:7", "Sheet1!A1"), 0-based.
using System;
using System.Text;

namespace SpreadsheetGear
{
    internal static class CellAddress
    {
        /// <summary>Reads an address into 0-based first and last row and column.</summary>
        internal static void Parse(string address, out int row1, out int col1, out int row2, out int col2)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new ArgumentException("An address is required.", nameof(address));
            }
            string text = address.Trim();
            int bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                text = text.Substring(bang + 1);
            }
            string[] parts = text.Split(':');
            if (parts.Length > 2)
            {
                throw new ArgumentException($"Not a range address: {address}", nameof(address));
            }
            ParseRef(parts[0], address, out int r1, out int c1);
            int r2 = r1, c2 = c1;
            if (parts.Length == 2)
            {
                ParseRef(parts[1], address, out r2, out c2);
            }
            // A whole column ("C:C") has no row; a whole row ("5:5") has no column.
            if (r1 < 0 || r2 < 0)
            {
                if (c1 < 0 || c2 < 0)
                {
                    throw new ArgumentException($"Not a range address: {address}", nameof(address));
                }
                r1 = 0;
                r2 = Worksheet.MaxRow;
            }
            if (c1 < 0 || c2 < 0)
            {
                c1 = 0;
                c2 = Worksheet.MaxColumn;
            }
            row1 = Math.Min(r1, r2);
            row2 = Math.Max(r1, r2);
            col1 = Math.Min(c1, c2);
            col2 = Math.Max(c1, c2);
        }

        private static void ParseRef(string reference, string address, out int row, out int col)
        {
            row = -1;
            col = -1;
            int i = 0;
            string s = reference.Trim().ToUpperInvariant();
            if (i < s.Length && s[i] == '$')
            {
                i++;
            }
            int letters = 0;
            int c = 0;
            while (i < s.Length && s[i] >= 'A' && s[i] <= 'Z')
            {
                c = c * 26 + (s[i] - 'A' + 1);
                i++;
                letters++;
            }
            if (letters > 0)
            {
                col = c - 1;
            }
            if (i < s.Length && s[i] == '$')
            {
                i++;
            }
            int digits = 0;
            int r = 0;
            while (i < s.Length && char.IsDigit(s[i]))
            {
                r = r * 10 + (s[i] - '0');
                i++;
                digits++;
            }
            if (digits > 0)
            {
                row = r - 1;
            }
            if (i != s.Length || (letters == 0 && digits == 0) || (digits > 0 && r == 0)
                || col > Worksheet.MaxColumn || row > Worksheet.MaxRow)
            {
                throw new ArgumentException($"Not a range address: {address}", nameof(address));
            }
        }

        /// <summary>Column letters of a 0-based column: 0 is "A", 27 is "AB".</summary>
        internal static string ColumnName(int column)
        {
            var sb = new StringBuilder();
            int n = column + 1;
            while (n > 0)
            {
                int rem = (n - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                n = (n - rem - 1) / 26;
            }
            return sb.ToString();
        }

        /// <summary>Absolute address of a block, as "$B$7", "$A$1:$H$40", "$C:$C" or "$5:$7".</summary>
        internal static string Format(int row1, int col1, int row2, int col2)
        {
            bool wholeColumns = row1 == 0 && row2 == Worksheet.MaxRow;
            bool wholeRows = col1 == 0 && col2 == Worksheet.MaxColumn;
            if (wholeColumns && !wholeRows)
            {
                return $"${ColumnName(col1)}:${ColumnName(col2)}";
            }
            if (wholeRows && !wholeColumns)
            {
                return $"${row1 + 1}:${row2 + 1}";
            }
            string first = $"${ColumnName(col1)}${row1 + 1}";
            if (row1 == row2 && col1 == col2)
            {
                return first;
            }
            return first + $":${ColumnName(col2)}${row2 + 1}";
        }
    }
}
