/*
 * Binds the history view to the shared CalHistoryManager and refreshes its active histories each
 * time a view is built.
 */
using System.Windows;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Core;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// CalibrationHistoryView.xaml
    /// </summary>
    public partial class CalibrationHistoryView : UserControl
    {
        public CalibrationHistoryView()
        {
            InitializeComponent();
            DataContext = MainWindow.CalHistoryManager;
            // This call needs MainWindow.CalHistoryManager to be set before the view is built.
            MainWindow.CalHistoryManager.UpdateActiveHistories();
        }
    }
}
