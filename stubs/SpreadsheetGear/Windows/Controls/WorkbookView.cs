// Stand-in for SpreadsheetGear 2017 (SpreadsheetGear2017.Windows.WPF): the WorkbookView control. A
// plain stand-in: it holds the workbook, its active sheet and the selection, and locks the workbook,
// but draws no grid and takes no input, so none of its events is raised; print preview shows nothing.
// Like the real control it always has a context menu (here an empty one).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;

namespace SpreadsheetGear.Windows.Controls
{
    public class WorkbookView : Control, IDisposable
    {
        private readonly Stack<object> heldLocks = new Stack<object>();
        private readonly object ownLock = new object();
        private IWorkbook activeWorkbook;
        private IRange rangeSelection;

        public WorkbookView()
        {
            ContextMenu = new ContextMenu();
        }

        public WorkbookView(IWorkbook workbook) : this()
        {
            activeWorkbook = workbook;
        }

        public event CellBeginEditEventHandler CellBeginEdit;

        public event RangeChangedEventHandler RangeChanged;

        public event RangeSelectionChangedEventHandler RangeSelectionChanged;

        public event ActiveTabChangedEventHandler ActiveTabChanged;

        public event ScrollPositionChangedEventHandler ScrollPositionChanged;

        public IWorkbook ActiveWorkbook
        {
            get { return activeWorkbook; }
            set
            {
                activeWorkbook = value;
                rangeSelection = null;
            }
        }

        public IWorksheet ActiveWorksheet
        {
            get { return (activeWorkbook as Workbook)?.ActiveWorksheet; }
            set
            {
                var sheet = value as Worksheet;
                if (sheet == null || !ReferenceEquals(sheet.Book, activeWorkbook))
                {
                    throw new ArgumentException("The worksheet is not in the view's workbook.", nameof(value));
                }
                sheet.Select();
                rangeSelection = null;
            }
        }

        /// <summary>The selected cells of the active sheet; A1 until a selection is made.</summary>
        public IRange RangeSelection
        {
            get
            {
                if (rangeSelection == null || !ReferenceEquals(((Range)rangeSelection).Sheet, ActiveWorksheet))
                {
                    rangeSelection = ActiveWorksheet?.Cells["A1"];
                }
                return rangeSelection;
            }
        }

        /// <summary>Locks the workbook for this thread; calls nest and each needs a ReleaseLock.</summary>
        public void GetLock()
        {
            object target = (activeWorkbook as Workbook)?.SyncRoot ?? ownLock;
            Monitor.Enter(target);
            heldLocks.Push(target);
        }

        public void ReleaseLock()
        {
            if (heldLocks.Count > 0)
            {
                Monitor.Exit(heldLocks.Pop());
            }
        }

        /// <summary>Print preview is not shown by this stand-in.</summary>
        public void PrintPreview()
        {
        }

        public void Dispose()
        {
            while (heldLocks.Count > 0)
            {
                Monitor.Exit(heldLocks.Pop());
            }
            activeWorkbook = null;
            rangeSelection = null;
        }
    }
}
