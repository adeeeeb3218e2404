namespace BrireTo.SelmeVex.G4.ViewModels
{
    using System.Windows.Input;

    using SpreadsheetGear.Windows.Controls;

    using BrireTo.SelmeVex.G4.Models;
    using BrireTo.SelmeVex.LDCommon.Legacy;

    public partial class FftFileViewModel
    {
        /// <summary>
        /// The record whose FFT data the tab shows.
        /// </summary>
        public SlmRecord SlmRecord { get; set; }

        /// <summary>
        /// The model that built the spreadsheet of the tab; it loads, saves and reads it back.
        /// </summary>
        public BaseFileModel BaseModel { get; set; }

        /// <summary>
        /// The temporary xlsx file the spreadsheet was loaded from.
        /// </summary>
        public string TmpFolderFileName { get; set; }

        /// <summary>
        /// Where the user is in the spreadsheet: the sheet shown, the cells selected and the first
        /// row and column in view.
        /// </summary>
        public string ActiveSheetName { get; private set; }
        public string SelectedRange { get; private set; }
        public int TopRow { get; private set; }
        public int LeftColumn { get; private set; }

        private void workbookView_ActiveTabChanged(object sender, ActiveTabChangedEventArgs e)
        {
            ActiveSheetName = e.ActiveWorksheet?.Name;
            OnPropertyChanged("ActiveSheetName");
        }

        private void workbookView_RangeSelectionChanged(object sender, RangeSelectionChangedEventArgs e)
        {
            SelectedRange = e.RangeSelection?.Address;
            OnPropertyChanged("SelectedRange");
        }

        private void DataViewSpreadSheet_ScrollPositionChanged(object sender, ScrollPositionChangedEventArgs e)
        {
            TopRow = e.TopRow;
            LeftColumn = e.LeftColumn;
        }

        /// <summary>
        /// Clicking or scrolling the sheet gives it the keyboard, so the arrow keys then move in
        /// it rather than in the charts.
        /// </summary>
        private void DataViewSpreadSheet_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            DataViewSpreadSheet?.Focus();
        }

        private void DataViewSpreadSheet_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            DataViewSpreadSheet?.Focus();
        }
    }
}
