// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): the enumerations the parts pass to
// ranges, searches, copies, page breaks and SaveAs.
namespace SpreadsheetGear
{
    /// <summary>File formats for IWorkbook.SaveAs; only Open XML (.xlsx) is written.</summary>
    public enum FileFormat
    {
        OpenXMLWorkbook
    }

    /// <summary>Horizontal alignment of cells.</summary>
    public enum HAlign
    {
        General,
        Left,
        Center,
        Right
    }

    /// <summary>What IRange.Find compares: the displayed values.</summary>
    public enum FindLookIn
    {
        Values
    }

    /// <summary>IRange.Find matches the whole cell text.</summary>
    public enum LookAt
    {
        Whole
    }

    /// <summary>Order in which IRange.Find walks the cells.</summary>
    public enum SearchOrder
    {
        ByRows,
        ByColumns
    }

    /// <summary>Direction in which IRange.Find walks the cells.</summary>
    public enum SearchDirection
    {
        Next
    }

    /// <summary>What IRange.Copy pastes.</summary>
    public enum PasteType
    {
        ValuesAndNumberFormats,
        Formats,
        ColumnWidths
    }

    /// <summary>Arithmetic applied while pasting; only a plain paste is done.</summary>
    public enum PasteOperation
    {
        None
    }

    /// <summary>Page break above a range.</summary>
    public enum PageBreak
    {
        None,
        Manual
    }
}
