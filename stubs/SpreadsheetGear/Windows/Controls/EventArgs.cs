// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): the events of WorkbookView, their
// delegates and event args.
using System;

namespace SpreadsheetGear.Windows.Controls
{
    public delegate void CellBeginEditEventHandler(object sender, CellBeginEditEventArgs e);

    public delegate void RangeChangedEventHandler(object sender, RangeChangedEventArgs e);

    public delegate void RangeSelectionChangedEventHandler(object sender, RangeSelectionChangedEventArgs e);

    public delegate void ActiveTabChangedEventHandler(object sender, ActiveTabChangedEventArgs e);

    public delegate void ScrollPositionChangedEventHandler(object sender, ScrollPositionChangedEventArgs e);

    /// <summary>Raised before a cell is edited; setting Cancel refuses the edit.</summary>
    public class CellBeginEditEventArgs : EventArgs
    {
        public CellBeginEditEventArgs(IRange range)
        {
            Range = range;
        }

        public IRange Range { get; }

        public bool Cancel { get; set; }
    }

    /// <summary>Raised after the cells of a range have been changed by the user.</summary>
    public class RangeChangedEventArgs : EventArgs
    {
        public RangeChangedEventArgs(IRange range)
        {
            Range = range;
        }

        public IRange Range { get; }
    }

    /// <summary>Raised after the selection has moved.</summary>
    public class RangeSelectionChangedEventArgs : EventArgs
    {
        public RangeSelectionChangedEventArgs(IRange rangeSelection)
        {
            RangeSelection = rangeSelection;
        }

        public IRange RangeSelection { get; }
    }

    /// <summary>Raised after another worksheet has become the active one.</summary>
    public class ActiveTabChangedEventArgs : EventArgs
    {
        public ActiveTabChangedEventArgs(IWorksheet activeWorksheet)
        {
            ActiveWorksheet = activeWorksheet;
        }

        public IWorksheet ActiveWorksheet { get; }
    }

    /// <summary>Raised after the view has scrolled.</summary>
    public class ScrollPositionChangedEventArgs : EventArgs
    {
        public ScrollPositionChangedEventArgs(int topRow, int leftColumn)
        {
            TopRow = topRow;
            LeftColumn = leftColumn;
        }

        public int TopRow { get; }

        public int LeftColumn { get; }
    }
}
