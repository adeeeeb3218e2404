/*
 * Its code only loads the XAML, so the chart and its data come from the XAML bindings and whatever
 * DataContext the view receives.
 */
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Charts;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for CalHistoryGraphView.xaml
    /// </summary>
    public partial class CalHistoryGraphView : UserControl
    {
        public CalHistoryGraphView()
        {
            InitializeComponent();
        }
    }
}
