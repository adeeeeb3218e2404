/*
 * Turns the header's two Checked events into the matching ShowMeter value on the view model. Each
 * handler checks the DataContext type first, so with any other DataContext, including null, it
 * does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for CalHistoryHeaderView.xaml
    /// </summary>
    public partial class CalHistoryHeaderView : UserControl
    {
        public CalHistoryHeaderView()
        {
            InitializeComponent();
        }

        private void ShowAll_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is CalHistoryViewModel vm)
                vm.ShowMeter = ShowMeter.All;
        }

        private void ShowOne_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is CalHistoryViewModel vm)
                vm.ShowMeter = ShowMeter.One;
        }
    }
}
