using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for CalHistoryListView.xaml
    /// </summary>
    public partial class CalHistoryListView : UserControl
    {
        public CalHistoryListView()
        {
            // Set before InitializeComponent so the grids format dates and numbers in the user's
            // culture instead of the WPF default en-US.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
            InitializeComponent();
            // The message carries the selected view type. LegacyCalibration picks the calibration list, and
            // any other value picks the cal-check list.
            App.Messenger.Register<string>("Return focus of CalHistory tab to the CalHistoryList", (p) => SetFocusToListView(p));
        }
        private void SetFocusToListView(string selView)
        {
            // Find the DataGrid associated with the selected View Type tab
            DataGrid dataGrid = selView == CalibrationType.LegacyCalibration.ToString() ? lvCalHistoryList : lvCalCheckHistoryList;
            // -1 means nothing is selected, and then no focus is moved.
            int index = dataGrid.SelectedIndex; // find out what row is currently selected
            if (index >= 0) // if any row is selected
            {
                // find the DataGridRow corresponding to the selected row.  Notice that these two objects are really completely different, although they 
                // both end up showing what appears to the user as a row of a grid.  We need to get our hands on the row of the grid because we are going to 
                // need to grab the first cell out of it later....
                DataGridRow dataGridRow = dataGrid.ItemContainerGenerator.ContainerFromIndex(dataGrid.SelectedIndex) as DataGridRow;
                // With row virtualization, a container exists only for rows that are realized.
                // Null means this row has not been generated yet.
                if (dataGridRow == null)
                {
                    // if grabbing the row of the grid fails, probably due to timing issues, update the UI and add an explicit scrollintovie call
                    dataGrid.UpdateLayout();
                    // Scrolling the item into view makes the generator create its row container.
                    dataGrid.ScrollIntoView(dataGrid.Items[index]);
                    dataGridRow = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(index);
                }

                if (dataGridRow != null) // is a grid row is found after the explicit call, proceed to select the target graph row already
                {
                    DataGridCell cell = GetCell(dataGrid, dataGridRow, 0);
                    if (cell != null) // if a grid cell in the selected row is fount, set focus to the grid cell
                    {
                        cell.Focus();
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first search that returns the first descendant of type T, or null when there is
        /// none.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                    return (T)child;

                T childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }
        public static DataGridCell GetCell(DataGrid dataGrid, DataGridRow rowContainer, int column)
        {
            if (rowContainer != null)
            {
                // The cells presenter exists only after the row template has been applied.
                var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(rowContainer);
                if (presenter == null)
                {
                    rowContainer.ApplyTemplate();
                    presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(rowContainer);
                }
                if (presenter != null)
                {
                    DataGridCell cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                    if (cell == null)
                    {
                        // Scrolling to the column realizes a virtualized cell. column must be a
                        // valid index into Columns.
                        dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[column]);
                        cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                    }
                    return cell;
                }
            }
            return null;
        }
    }
}
