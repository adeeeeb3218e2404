/*
 * Lets the user pick a hosts text file and enter a model, port, password and append choice, then
 * packs them into Results on OK. Cancel sets Results to null, and the caller reads it after the
 * window closes.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for ImportHostNames.xaml
    /// </summary>
    public partial class ImportHostNames : Window
    {
        public Tuple<string, string, int, string, bool> Results;

        public ImportHostNames()
        {
            InitializeComponent();
        }

        private void ImportHostsFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.FileName = "Hosts.txt";
            ofd.DefaultExt = ".txt";
            ofd.Filter = "Hosts File (.txt)|*.txt";
            // Cancelling the file picker keeps any earlier path, so OK stays enabled once a file
            // has been chosen.
            if (ofd.ShowDialog().Value == true)
            {
                ImportHostsFileName.Text = ofd.FileName;
            }
            if (!string.IsNullOrEmpty(ImportHostsFileName.Text))
                ImportHostsButtonOk.IsEnabled = true;
        }

        private void ImportHostsButtonOk_Click(object sender, RoutedEventArgs e)
        {
            int port = 0;
            // The port stays 0 when the text is empty or not an integer; for example, "abc" gives
            // 0.
            int.TryParse(ImportHostsPort.Text, out port);
            Results = new Tuple<string, string, int, string, bool>(ImportHostsFileName.Text, ImportHostsModel.Text, port, ImportHostsPassword.Text, ImportHostsAppendChkBx.IsChecked.Value);
            Close();
        }
        private void ImportHostsButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Results = null;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting false and then true always raises Checked, whatever the XAML start value
            // was, and leaves append on by default.
            ImportHostsAppendChkBx.IsChecked = false;
            ImportHostsAppendChkBx.IsChecked = true;
        }
    }
}
