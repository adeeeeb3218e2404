/*
 * Asks for a download sub-folder under the default files path and returns it in customSubFolder.
 * OK normalises the entry, then either closes the window or warns and keeps it open. Cancel closes
 * with customSubFolder set to an empty string, which is how a caller can tell the two outcomes
 * apart.
 */
using System;
using System.Windows;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class SpecifyDownloadFolder : Window
    {
        public string customSubFolder = App.DefFilesPath;
        /// <summary>
        /// Includes the period, so any dot in the entry is rejected.
        /// </summary>
        string invalidChars = "*.”[]:;|=,";

        public SpecifyDownloadFolder()
        {
            InitializeComponent();
            rootFilePath.Text = App.DefFilesPath; 
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Okay_Button_Click(object sender, RoutedEventArgs e)
        {
            // A trailing backslash is always added and forward slashes become backslashes, so
            // logs/day1 becomes logs\day1\ before validation.
            customSubFolder = tbSubFolder.Text + @"\";
            customSubFolder = customSubFolder.Replace('/', '\\');
            if (!IsValidPath(customSubFolder))
            {
                var msg = String.Empty;
                foreach (var ch in invalidChars.ToCharArray())
                {
                    msg += ch.ToString() + "  ";
                }
                MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_invalidCharacters + Environment.NewLine + Environment.NewLine + msg,
                    BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Warning,
                    MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                // Cycles the window state so the dialog is shown again after the message box.
                this.WindowState = WindowState.Minimized;
                this.Show();
                this.WindowState = WindowState.Normal;
            }
            else
            {
                this.Close();
            }
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            customSubFolder = string.Empty;
            this.Close();
        }

        private bool IsValidPath(string str)
        {
            return str.IndexOfAny(invalidChars.ToCharArray()) == -1;
        }
    }
}
