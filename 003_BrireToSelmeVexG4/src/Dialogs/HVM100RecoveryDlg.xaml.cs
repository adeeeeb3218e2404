/*
 * Passes a code and serial number to the view model's ClickedRestoreHVM100 and waits for a true or
 * false result in a callback. OK stays disabled until both boxes hold text. When the window closes
 * with DialogResult set to false, it broadcasts messages that cancel the meter connection attempt.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Properties;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for HVM100RecoveryDlg.xaml
    /// </summary>
    public partial class HVM100RecoveryDlg : Window
    {
        MeterViewModel _vm;

        public HVM100RecoveryDlg()
        {
            InitializeComponent();
        }
        public HVM100RecoveryDlg(MeterViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            _vm = viewModel;
        }

        private void OKButtonClick(object sender, RoutedEventArgs e)
        {
            // A false result leaves the dialog open so the entries can be corrected and sent
            // again.
            _vm.ClickedRestoreHVM100(Code.Text, Serial.Text, b =>
            {
                if (b)
                {
                    MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_RESTORE_SUCCESSFUL, "", MessageBoxButton.OK, MessageBoxImage.None);
                    Close();
                }
            });
        }

        private void Field_TextChanged(object sender, TextChangedEventArgs e)
        {
            OKBtn.IsEnabled = !(string.IsNullOrEmpty(Code.Text) || string.IsNullOrEmpty(Serial.Text));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A null DialogResult counts as true, so the cancel messages go out only when
            // DialogResult was explicitly set to false.
            if (!(DialogResult ?? true))
            {
                App.Messenger.NotifyColleagues("Cancel Meter Connection Attempt", "");
                App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");
            }
            base.OnClosing(e);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog, and the true value keeps
            // OnClosing from sending the cancel messages.
            this.DialogResult = true;
        }
    }
}
