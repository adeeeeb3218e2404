/*
 * Opens the links in the calibration-due notice through the shell. Web links go through as their
 * absolute URI, and phone links go through as a "tel:" URI. Any exception, such as a sender that
 * is not a Hyperlink, is caught and ignored, so the dialog stays open.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for AudCalDueNotificationDlg.xaml
    /// </summary>
    public partial class AudCalDueNotificationDlg : Window
    {
        public AudCalDueNotificationDlg()
        {
            InitializeComponent();
        }
        [DllImport("shell32.dll")]
        public static extern IntPtr ShellExecute(IntPtr hwnd, String lpOperation,
           String lpFile, String lpParameters, String lpDirectory, Int32 nShowCmd);
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The ShellExecute return value is not checked, so the catch sees only managed
                // exceptions raised before or during the call.
                ShellExecute(IntPtr.Zero, "open", (sender as Hyperlink).NavigateUri.AbsoluteUri, "", "", 4);
            }
            catch
            {
            }
        }

        private void PhoneHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // "tel:" is put in front of the raw NavigateUri string instead of its AbsoluteUri.
                ShellExecute(IntPtr.Zero, "open", "tel:" + (sender as Hyperlink).NavigateUri.ToString(), "", "", 4);
            }
            catch
            {
            }
        }
    }
}
