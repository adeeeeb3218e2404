/*
 * Binds the given AnalogConnectionViewModel as DataContext, drops typed characters that
 * NumPasswordTextAllowed rejects, and copies the site phone box's text to SelectedSitePhone when
 * that box loses focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4.Views
{
    public partial class ConnectViaAnalogView : UserControl
    {
        AnalogConnectionViewModel _vm;
        public int Errors = 0;

        public ConnectViaAnalogView( AnalogConnectionViewModel viewModel)
        {
            InitializeComponent();

            this.DataContext = viewModel;
            _vm = viewModel;
        }

        private void dlgProperty_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled stops rejected characters from ever reaching the text box.
            e.Handled = !AnalogConnectionViewModel.NumPasswordTextAllowed(e.Text);
        }

        private void dlgSitePhone_LostFocus(object sender, RoutedEventArgs e)
        {
            _vm.SelectedSitePhone = this.dlgSitePhone.Text;
        }

    }
}
