/*
 * Stays on screen during a meter connection attempt. It closes when the messenger sends "Close the
 * Cancel Connection Dialog". The Cancel button sends "Cancel Meter Connection Attempt", waits 100
 * ms while still handling window messages, then closes and reactivates the owner. Passing
 * hideButton hides Cancel.
 */
using System.Windows;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for ConnectCancelDlg.xaml
    /// </summary>
    public partial class ConnectCancelDlg : Window
    {
        public ConnectCancelDlg(bool hideButton = false)
        {
            InitializeComponent();

            App.Messenger.Register<string>("Close the Cancel Connection Dialog", (string p) =>
            {
                CloseDialog();
            });


            if (hideButton)
            {
                CancelButton.Visibility = Visibility.Collapsed;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            App.Messenger.NotifyColleagues("Cancel Meter Connection Attempt", "");
            MessagePump.SleepWithPump(100);
            this.Close();
            // Unlike CloseDialog, this does not check Owner, so an owner must be set when Cancel
            // is clicked.
            this.Owner.Activate();
        }

        public void CloseDialog()
        {
            this.Close();
            if(this.Owner!=null)this.Owner.Activate();
        }
    }
}
